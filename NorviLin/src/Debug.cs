/*
 * Runs a TCP console for inspecting shared state at run time. The constructor attaches connection
 * and message handlers to a TCPServer before starting it on the given port. A new client is sent a
 * command list, and each received chunk is decoded as ASCII, trimmed and matched exactly against
 * the commands. Each command walks one SN_Queues hashtable under its SyncRoot lock and sends back
 * a text dump on the same stream, or "Error" plus the exception text.
 */
using System;
using System.Linq;
using System.Text;
using System.Net.Sockets;
using System.Net.Mail;


namespace NorviLin
{
    public class Debug
    {
        private TCPServer tcp;//debug tcp server

        public Debug(int debugPort) 
        {
            tcp = new TCPServer();
            tcp.OnConnectionRecv += new TCPServer.ConnectionRecv(tcp_OnConnectionRecv);
            tcp.OnMessageRecv += new TCPServer.MessageRecv(tcp_OnMessageRecv);
            // The handlers are attached before Start, so no connection or message can arrive
            // without one.
            tcp.Start(debugPort);


        }

        void tcp_OnConnectionRecv(NetworkStream ns, string IP)
        {
            Utils.ConsWrite(DebugMSG_Type.Debug, "Debug client :" + IP);
            string welcome = "Welcome to Connect+GW remote debug."+
                             "\nType -i  for SUinfo;" + 
                             "\nType -r  for Reporting interval;" +
                             "\nType -gl for last GPS time table;" +
                             "\nType -g  for GPS requests pennding messages;\n";
            byte[] buffer = Encoding.ASCII.GetBytes(welcome);
            tcp.Send(buffer, buffer.Length, ns);
        }
        /// <summary>
        /// Each call handles one received buffer. Only the first recv bytes are decoded, and Trim
        /// removes the line ending a terminal adds, so "-i\r\n" becomes "-i".
        /// </summary>
        void tcp_OnMessageRecv(byte[] data, int recv, NetworkStream ns)
        {
            string debugmsg = System.Text.Encoding.ASCII.GetString(data, 0, recv);
            string msgData = debugmsg.Trim();
            Utils.ConsWrite(DebugMSG_Type.Debug, "Debug RX:" + msgData);
            ProcessRequest(msgData, ns);
        }
        void ProcessRequest(string request, System.Net.Sockets.NetworkStream ns)
        {
            string response = "";
            // Matching is exact and case-sensitive, so "-G" or "-i x" falls to the default and is
            // echoed back as an unknown command.
            switch (request)
            {
                case "-i":
                    response = Process_ht_SUInfo();
                    break;
                case "-r":
                    response = Process_ht_UnitsInterval();
                    break;
                case "-g":
                    response = Process_ht_pendingMsg();
                    break;
                case "-gl":
                    response = Process_ht_location_hash();
                    break;
                default:
                    response = "Unknown command :" + request;
                    break;
            }
            byte[] buffer = Encoding.ASCII.GetBytes(response);
            tcp.Send(buffer, buffer.Length, ns);

        }
        //Process the data from ht_SUInfo hashtable in response to -r command
        private string Process_ht_UnitsInterval()
        {
            // The message starts as the error text, so a failure returns "Error\n" followed by the
            // exception rather than a partial dump.
            string message = "Error\n";
            try
            {


                string ret = "ht_UnitsInterval:\n";

                // Holding SyncRoot for the whole enumeration excludes other code that locks it. A
                // Hashtable enumerator throws if the table changes mid-walk, and those other
                // callers block until the dump is built.
                lock (SN_Queues.ht_SUInfo.SyncRoot)
                {
                    foreach (System.Collections.DictionaryEntry hash_item in SN_Queues.ht_SUInfo)
                    {
                        // A value that is not an SUinfo throws InvalidCastException, which is
                        // caught below and returned as the error text.
                        SUinfo temp_suinfo = (SUinfo)hash_item.Value;
                        ret = ret + "suid:" + hash_item.Key + "\t interval:" + temp_suinfo.repInterval + "\n";
                    }
                }
                message = ret;
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "ERROR Process_ht_UnitsIntervalt:\n" + ex.ToString());
                message = message + " " + ex.ToString();
            }
            return message;
        }
        /// <summary>
        /// Follows the same pattern as the -r dump, but prints each entry's own suid field rather
        /// than the table key, along with its ARS flag and check time.
        /// </summary>
        private string Process_ht_SUInfo()
        {
            string message = "Error\n";
            try
            {

                string ret = "ht_SUInfo:\n";

                lock (SN_Queues.ht_SUInfo.SyncRoot)
                {
                    foreach (System.Collections.DictionaryEntry hash_item in SN_Queues.ht_SUInfo)
                    {
                        SUinfo temp_suinfo = (SUinfo)hash_item.Value;
                        ret = ret + "suid:" + temp_suinfo.suid + "\t ARS:" +  temp_suinfo.ARSon + "\t arsCheckTime:" + temp_suinfo.arsCheckTime + "\n";
                    }
                }
                message = ret;
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "ERROR Process_ht_SUInfo:\n" + ex.ToString());
                message = message + " " + ex.ToString();
            }
            return message;
        }
        private string Process_ht_pendingMsg()
        {
            string message = "Error\n";
            LOGS.LOG("Debug: LOCK2");
            // Here the try sits inside the lock. The lock is released even on error, and since
            // every exception is caught, the two LOGS lines always bracket the locked region.
            lock (SN_Queues.ht_pendingMsg.SyncRoot)
            {
                try
                {

                    string ret = "ht_pendingMsg:\n";

                    foreach (System.Collections.DictionaryEntry hash_item in SN_Queues.ht_pendingMsg)
                    {
                        MotoTRBOcmdMsg temp_msg = (MotoTRBOcmdMsg)hash_item.Value;
                        ret = ret + "suid:" + temp_msg.m_suid + "\t m_cmd:" + temp_msg.m_cmd + "\t m_payload:" +
                            temp_msg.m_payload + "\t m_seqID:" + temp_msg.m_seqID + "\t m_time:" + temp_msg.m_time + "\n";
                    }
                    message = ret;
                }
                catch (Exception ex)
                {
                    Utils.ConsWrite(DebugMSG_Type.always, "ERROR Process_ht_pendingMsg:\n" + ex.ToString());
                    message = message + " " + ex.ToString() + "\n";
                }
            }
            LOGS.LOG("Debug: UN-LOCK2"); 
            return message;
        }
        private string Process_ht_location_hash()
        {
            string message = "Error\n";
            try
            {

                string ret = "ht_location_hash:\n";

                lock (SN_Queues.ht_location_hash.SyncRoot)
                {
                    foreach (System.Collections.DictionaryEntry hash_item in SN_Queues.ht_location_hash)
                    {
                        // Values are cast to DateTime and printed in the current culture's default
                        // format. A value of another type is caught below as an error.
                        ret = ret + "suid:" + hash_item.Key + "\t last GPS at:" + ((DateTime)hash_item.Value).ToString() + "\n";
                    }
                }
                message = ret;
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "ERROR Process_ht_location_hash:\n" + ex.ToString());
                message = message + " " + ex.ToString() + "\n";
            }
            return message;
        }
       

    }
}
