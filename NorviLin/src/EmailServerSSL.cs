/*
 * Provides mail access in two independent paths. The constructor prepares an OpenPOP POP3 client
 * with server, port and login details and hooks its seven progress events. The static sendEmail
 * sends one message over SMTP with optional SSL. The two paths share no state, and sendEmail takes
 * all of its settings as arguments.
 */
using System;
using OpenPOP.POP3;
using System.Net.Mail;
using System.Net;

namespace NorviLin
{
    public class EmailServerSSL
    {
        POPClient popClient;

        string serverIP, loginNAme, password;
        int port;

        /// <summary>
        /// The port string must parse as an int; otherwise the constructor prints an error and
        /// returns before storing the other settings or creating popClient, which leaves popClient
        /// null.
        /// </summary>
        public EmailServerSSL(string _serverIP, string _port, string _logName, string _pass)
        {
            if (!int.TryParse(_port, out port))
            {
                Console.WriteLine("Email port not numeric, error in EmailServerSSL constructor.");
                return;
            }
            serverIP = _serverIP;
            loginNAme = _logName;
            password = _pass;

            popClient = new POPClient();
            // Each handler passes only its own event name to AddEvent.
            popClient.AuthenticationBegan += new EventHandler(popClient_AuthenticationBegan);
            popClient.AuthenticationFinished += new EventHandler(popClient_AuthenticationFinished);
            popClient.CommunicationBegan += new EventHandler(popClient_CommunicationBegan);
            popClient.CommunicationOccured += new EventHandler(popClient_CommunicationOccured);
            popClient.CommunicationLost += new EventHandler(popClient_CommunicationLost);
            popClient.MessageTransferBegan += new EventHandler(popClient_MessageTransferBegan);
            popClient.MessageTransferFinished += new EventHandler(popClient_MessageTransferFinished);

        }                        

        #region Events...       

        private void AddEvent(string strEvent)
        {
        }

        private void popClient_CommunicationBegan(object sender, EventArgs e)
        {
            AddEvent("CommunicationBegan");
        }
        private void popClient_CommunicationOccured(object sender, EventArgs e)
        {
            AddEvent("CommunicationOccured");
        }
        private void popClient_AuthenticationBegan(object sender, EventArgs e)
        {
            AddEvent("AuthenticationBegan");
        }
        private void popClient_AuthenticationFinished(object sender, EventArgs e)
        {
            AddEvent("AuthenticationFinished");
        }
        private void popClient_MessageTransferBegan(object sender, EventArgs e)
        {
            AddEvent("MessageTransferBegan");
        }
        private void popClient_MessageTransferFinished(object sender, EventArgs e)
        {
            AddEvent("MessageTransferFinished");
        }
        private void popClient_CommunicationLost(object sender, EventArgs e)
        {
            AddEvent("CommunicationLost");
        }

        #endregion

        /// <summary>
        /// A non-numeric port prints a message and sends nothing. Send runs synchronously inside
        /// the using block, which disposes the client afterward. Exceptions from Send are not
        /// caught here and reach the caller, so the log line runs only after a successful send; it
        /// shows only the first To address.
        /// </summary>
        public static void sendEmail(string server, string _port, string user, string pass, MailMessage mailMessage, bool enableSSL)
        {
            int port = 0;
            if (int.TryParse(_port, out port))
            {
                using (SmtpClient client = new SmtpClient())
                {
                    client.Host = server;
                    client.Port = port; //may want communication to change, just for sending mail specifically.
                    NetworkCredential credentials = new NetworkCredential(user, pass);
                    client.Credentials = credentials;

                    client.EnableSsl = enableSSL;

                    client.Send(mailMessage);
                }

                Console.WriteLine("------Sending email on " + server + " TO: " + mailMessage.To[0].ToString() + "--------------");
            }
            else
            {
                Console.WriteLine("Email port not numeric, error in sendEmail.");
            }
        }


    }
}
