/*
 * Listens on a port and gives each accepted client its own background thread. That thread raises
 * OnConnectionRecv once with the client's stream and IP, then OnMessageRecv for each chunk read,
 * until the peer closes or a read fails. Handlers reply through Send on the stream they were
 * given. The accept loop ends for good on its first exception, for example when the listener has
 * been stopped.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace NorviLin
{
    /// <summary>
    /// TCP server for the debug console: each client is read on its own thread, and every
    /// connection and read is raised as an event.
    /// </summary>
    public class TCPServer
    {
        public delegate void ConnectionRecv(NetworkStream ns, string IP);
        public event ConnectionRecv OnConnectionRecv;
        public delegate void MessageRecv(byte[] data, int recv, NetworkStream ns);
        public event MessageRecv OnMessageRecv;

        private TcpListener listener;

        public void Start(int port)
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Thread acceptThread = new Thread(new ThreadStart(AcceptClients));
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        private void AcceptClients()
        {
            while (true)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // client is a new local on each pass, so each thread's closure holds its own
                    // client.
                    Thread clientThread = new Thread(new ThreadStart(delegate { HandleClient(client); }));
                    clientThread.IsBackground = true;
                    clientThread.Start();
                }
                catch (Exception e)
                {
                    Utils.ConsWrite(DebugMSG_Type.Debug, "TCPServer accept error: " + e.Message);
                    return;
                }
            }
        }

        private void HandleClient(TcpClient client)
        {
            try
            {
                NetworkStream ns = client.GetStream();
                if (OnConnectionRecv != null) OnConnectionRecv(ns, ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());
                // The same buffer is reused for every read. Handlers must use only the first recv
                // bytes and copy them if they keep them.
                byte[] data = new byte[1024];
                int recv;
                // Read returns 0 when the peer closes, which ends the loop; the finally block then
                // closes the client.
                while ((recv = ns.Read(data, 0, data.Length)) > 0)
                {
                    if (OnMessageRecv != null) OnMessageRecv(data, recv, ns);
                }
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Debug, "TCPServer client error: " + e.Message);
            }
            finally
            {
                client.Close();
            }
        }

        public void Send(byte[] data, int count, NetworkStream ns)
        {
            // Writes on the caller's thread, so a write error reaches the caller.
            ns.Write(data, 0, count);
        }
    }
}
