// Stand-in for OpenPOP 1.x's POP3 client (not served by any registry): only the members that
// EmailServerSSL calls, handing the work on to MailKit's Pop3Client. Certificate checks stay on.
using System;
using MailKit.Net.Pop3;
using MailKit.Security;

namespace OpenPOP.POP3
{
    public class POPClient
    {
        private readonly Pop3Client client = new Pop3Client();

        public bool IsUsingSsl { get; set; }

        public event EventHandler CommunicationBegan;
        public event EventHandler CommunicationOccured;
        public event EventHandler CommunicationLost;
        public event EventHandler AuthenticationBegan;
        public event EventHandler AuthenticationFinished;
        public event EventHandler MessageTransferBegan;
        public event EventHandler MessageTransferFinished;

        private void Raise(EventHandler handler)
        {
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public void Connect(string host, int port)
        {
            Raise(CommunicationBegan);
            client.Connect(host, port, IsUsingSsl ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.None);
            Raise(CommunicationOccured);
        }

        public void Authenticate(string user, string password)
        {
            Raise(AuthenticationBegan);
            client.Authenticate(user, password);
            Raise(AuthenticationFinished);
        }

        public int GetMessageCount()
        {
            return client.GetMessageCount();
        }

        /// <summary>POP3 numbers messages from 1. Only whole messages are fetched (the callers pass false).</summary>
        public OpenPOP.MIMEParser.Message GetMessage(int number, bool onlyHeader)
        {
            Raise(MessageTransferBegan);
            OpenPOP.MIMEParser.Message message = new OpenPOP.MIMEParser.Message(client.GetMessage(number - 1));
            Raise(MessageTransferFinished);
            return message;
        }

        public void DeleteMessage(int number)
        {
            client.DeleteMessage(number - 1);
        }

        /// <summary>Ends the session (QUIT commits the deletions); does nothing when not connected.</summary>
        public void Disconnect()
        {
            if (!client.IsConnected) return;
            client.Disconnect(true);
            Raise(CommunicationLost);
        }
    }
}
