/*
 * Runs the location side of the gateway over one UDP socket. A thread started by the constructor
 * takes poll commands from SN_Queues.locationQueue and sends a poll request for each. It records
 * the request in ht_pendingMsg and in the matching ht_POLL_List entry. handleConnection, run on
 * the caller's thread, binds the shared static socket, receives reports, decodes them with
 * LocationDecoder and posts positions to DBQueueLocation, pairing poll responses with the
 * ht_POLL_List entry whose requestID equals the response's seqID. When a radio answers
 * PROTOCOL_ELEMENT_NOT_SUPPORTED, the loop sends a stop followed by a new triggered request. The
 * static send methods all use the one udpClient, so they fail until handleConnection has bound it,
 * and both loops end once MotoTRBO_GW.running is false.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NorviLin;

namespace MotoTRBO_SOC
{
    public class LocationThread
    {

        public delegate void LocationReceivedDEl(htCell_t position);
        /// <summary>
        /// Raised on the receive thread for each decoded position that is triggered or carries a
        /// non-empty seq_ID, whether or not a poll entry matched it.
        /// </summary>
        public event LocationReceivedDEl OnLocationReceived;
        public delegate void TriggeredLocationRequestDEl(string radioID, int reportingInterval);
        /// <summary>
        /// Raised after a re-sent triggered request goes out, either on the receive thread or on
        /// the helper thread that waits after a stop.
        /// </summary>
        public event TriggeredLocationRequestDEl OnTriggeredLocationRequest;
        public delegate void ImmediateLocationRequestDEl(string radioID);
        /// <summary>
        /// Raised on the poll thread right after each poll request is sent and stored as pending.
        /// </summary>
        public event ImmediateLocationRequestDEl OnImmediateLocationRequest;

        /// <summary>
        /// Static, so every instance shares it: it is both the local port bound for receiving and
        /// the destination port of every request sent to a radio.
        /// </summary>
        private static int port;
        private static UdpClient udpClient;

        private byte[] data = new byte[1024];
        private static byte reqID_lastByte = 0;
        /// <summary>
        /// Written into every triggered request and stop message; being public and static, a change
        /// affects all requests sent afterwards.
        /// </summary>
        public static byte REQ_ID = 0xEE;

        private Thread pollRequestHandlerThread;

        /// <summary>
        /// Incremented before each poll, so the first poll goes out with ID 34.
        /// </summary>
        private int reqID_send = 33;


        /// <summary>
        /// Starts the poll thread at once, but no socket is bound until the caller runs
        /// handleConnection. A poll sent before that throws inside ProcessCommand, which skips the
        /// pending and poll list updates.
        /// </summary>
        public LocationThread(int locationPort)
        {
            port = locationPort;
            pollRequestHandlerThread = new Thread(new ThreadStart(pollRequestHandler));
            pollRequestHandlerThread.Start();
        }


        /// <summary>
        /// GetItem waits at most 100 ms, so MotoTRBO_GW.running is checked again at least that
        /// often while the queue is empty. Commands other than SEND_POLL are taken off the queue
        /// and dropped, and any exception is swallowed so the loop keeps running.
        /// </summary>
        private void pollRequestHandler()
        {
            while (MotoTRBO_GW.running)
            {
                try
                {
                    MotoTRBOcmdMsg cur_msg = SN_Queues.locationQueue.GetItem(100);
                    if (cur_msg == null) continue;
                    if (cur_msg.m_cmd == (int)MotoTRBOcmd.SEND_POLL)
                    {
                        ProcessCommand(cur_msg);
                        Thread.Sleep(5000); // Linea aggiunta per mettere in attesa il gateway e leggere la risposta prima di ripassare
                    }
                    // Other command in the future
                }
                catch (Exception e) { }
            }
        }


        /// <summary>
        /// Blocks the calling thread until MotoTRBO_GW.running turns false. The inner loop receives
        /// while a socket exists; the outer loop re-creates and binds the socket whenever it is
        /// null.
        /// </summary>
        public void handleConnection()
        {
            Utils.ConsWrite(DebugMSG_Type.Location, "Location Thread - Initialized on port "+port);

            
            try
            {
                // Linux: ensure that the socket is not used by other processes
                udpClient = new UdpClient();
                // ReuseAddress must be set before Bind to take effect.
                udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                // When this timeout elapses Receive throws; the catch around the receive logs it
                // and the loop waits again on the same socket.
                udpClient.Client.ReceiveTimeout = 200000000;
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Location, "LocationThread handleConnection exception while creating udpClient: " + e.ToString());
                // Not bound: the loop below binds the port again.
                if (udpClient != null) udpClient.Close();
                udpClient = null;
            }



            // Overwritten by each Receive with the sender's address and port.
            IPEndPoint senderEP = new IPEndPoint(IPAddress.Any, 0);


            while (MotoTRBO_GW.running)
            {
                while (udpClient!=null && MotoTRBO_GW.running)
                {
                    try
                    {
                        // Stamped before blocking in Receive, so it records when the loop last
                        // began waiting, not when data last arrived.
                        MotoTRBO_GW.lastPositionThreadUpdate = DateTime.Now;
                        data = udpClient.Receive(ref senderEP);
                        string[] ipSplit = senderEP.Address.ToString().Split(new char[] { '.' });
                        uint cur_id = Convert.ToUInt32(ipSplit[1]) * 256 * 256 + Convert.ToUInt32(ipSplit[2]) * 256 + Convert.ToUInt32(ipSplit[3]);
                        string suid = cur_id.ToString();
                        Utils.ConsWrite(DebugMSG_Type.Location, "Location Thread received data from " + cur_id);

                        try
                        {
                            LocationDecoder locdec = new LocationDecoder(suid, data, false);

                            switch (locdec.result)
                            { 
                                // Datagrams the decoder reports as syntax errors are dropped
                                // without a log line.
                                case (byte)Result_Codes_ENUM.SYNTAX_ERROR:
                                    break;
                                case (byte)Result_Codes_ENUM.PROTOCOL_ELEMENT_NOT_SUPPORTED:
                                    Utils.ConsWrite(DebugMSG_Type.Location, "PROTOCOL_ELEMENT_NOT_SUPPORTED " + (locdec.cell.isCSBK ? " [CSBK]" : "[LEV_OF_CONFIDENCE]"));

                                    try
                                    {
                                        // CSBK case: a stop with REQ_ID is sent and a triggered
                                        // request follows at once via
                                        // SendTriggeredLocationRequest. A radio missing from
                                        // ht_SUInfo makes the cast-and-read throw, the empty catch
                                        // swallows it, and no request is sent.
                                        if (locdec.cell.isCSBK)
                                        {
                                            SendTriggeredLocationSTOPCSBK(suid, REQ_ID);
                                            if (SendTriggeredLocationRequest(suid, ((SUinfo)SN_Queues.ht_SUInfo[suid]).repInterval))
                                                if (OnTriggeredLocationRequest != null) OnTriggeredLocationRequest(suid, ((SUinfo)SN_Queues.ht_SUInfo[suid]).repInterval);
                                        }
                                        else
                                        {
                                            SendTriggeredLocationSTOP(suid, REQ_ID);
                                            // On a separate thread this waits about 3 seconds (6 ×
                                            // 500 ms) after the stop, so the receive loop is not
                                            // blocked. It stops waiting early on shutdown. A radio
                                            // missing from ht_SUInfo gets no new request.
                                            Thread resend = new Thread(new ThreadStart(delegate
                                            {
                                                int i = 0;
                                                while (MotoTRBO_GW.running && i++ < 6) Thread.Sleep(500);

                                                if (SN_Queues.ht_SUInfo[suid] != null && SendPlainTriggeredLocationRequest(suid, ((SUinfo)SN_Queues.ht_SUInfo[suid]).repInterval))
                                                    if (OnTriggeredLocationRequest != null) OnTriggeredLocationRequest(suid, ((SUinfo)SN_Queues.ht_SUInfo[suid]).repInterval);
                                            }));
                                            resend.Start();
                                        }

                                    }
                                    catch (Exception e)
                                    {
                                    }
                       
                                    break;
                                    // Redundant cases below: leaved here to try them on field
                                case (byte)Result_Codes_ENUM.SUCCESS:  // GPS Information Response 36
                                case (byte)Result_Codes_ENUM.QUERY_INFO_NOT_CURRENTLY_ATTAINABLE:
                                case (byte)Result_Codes_ENUM.QUERY_INFO_NOT_ATTAINABLE:  // GPS Information Response + Additional Data 37
                                    // Only reports carrying a latitude go further; any result code
                                    // without one is ignored.
                                    if (locdec.cell.lat != null)
                                    {
                                        string[] position = new string[4];
                                        position[0] = DateTo70Format(locdec.cell.location_time).ToString();
                                        position[1] = (locdec.cell.spd != null) ? locdec.cell.spd.ToString() : "0";
                                        position[2] = locdec.cell.lat.ToString();
                                        position[3] = locdec.cell.lng.ToString();

                                        locdec.cell.suid = suid;

                                        try
                                        {
                                            // Parsing uses the current culture. If either value
                                            // fails, both coordinates become 0.0 and the report is
                                            // still queued and raised. spd then stays null, since
                                            // the default below is skipped.
                                            locdec.cell.d_lat = Double.Parse(locdec.cell.lat);
                                            locdec.cell.d_lng = Double.Parse(locdec.cell.lng);
                                            if (locdec.cell.spd == null) locdec.cell.spd = "0";
                                        }
                                        catch (Exception e)
                                        {
                                            locdec.cell.d_lat = 0.0;
                                            locdec.cell.d_lng = 0.0;
                                        }

                                        // Flag used to verify if it's a triggered position change or right away
                                        if (locdec.cell.triggered)
                                        {
                                            Utils.ConsWrite(DebugMSG_Type.Location, String.Format("»»» Position [{0:0.0000},{1:0.0000}] from {2}",
                                                            Math.Round(locdec.cell.d_lat, 4), Math.Round(locdec.cell.d_lng, 4), locdec.cell.suid));
                                            // Triggered reports skip poll matching and go straight
                                            // to the database queue.
                                            SN_Queues.DBQueueLocation.PostItem(locdec.cell);
                                        }
                                        else
                                        {
                                            // For Poll Requests
                                            Utils.ConsWrite(DebugMSG_Type.Location, String.Format("»»» Poll Res [{0:0.0000},{1:0.0000}] from {2} [{3}]",
                                                Math.Round(locdec.cell.d_lat, 4), Math.Round(locdec.cell.d_lng, 4), locdec.cell.suid, locdec.cell.seq_ID));


                                            try
                                            {
                                                bool lockTaken = false;
                                                try
                                                {
                                                    // ProcessCommand takes the same lock while it sets
                                                    // requestID, so the two threads never walk or change
                                                    // the list at the same time.
                                                    Monitor.Enter(SN_Queues.ht_POLL_List.SyncRoot, ref lockTaken);  

                                                    foreach (System.Collections.DictionaryEntry item in SN_Queues.ht_POLL_List)
                                                    {

                                                        // seqID here is the value ProcessCommand stored as
                                                        // requestID from reqID_send. Only the first matching
                                                        // entry is updated. A response matching nothing is
                                                        // neither posted to the database nor removed from
                                                        // ht_pendingMsg.
                                                        if (((POLLmsg)item.Value).requestID == locdec.cell.seqID)
                                                        {
                                                            ((POLLmsg)item.Value).response = locdec.cell.location_time;
                                                            ((POLLmsg)item.Value).lat = locdec.cell.lat;
                                                            ((POLLmsg)item.Value).lng = locdec.cell.lng;
                                                            ((POLLmsg)item.Value).speed = locdec.cell.spd;
                                                            SN_Queues.DBQueueLocation.PostItem(locdec.cell);
                                                            SN_Queues.recvPOLLQueue.PostItem((POLLmsg)item.Value);
                                                            // ht_pendingMsg is locked while ht_POLL_List is
                                                            // held. ProcessCommand releases ht_pendingMsg before
                                                            // taking ht_POLL_List, so the two locks are never
                                                            // taken in opposite orders.
                                                            lock (SN_Queues.ht_pendingMsg.SyncRoot) SN_Queues.ht_pendingMsg.Remove((int)locdec.cell.seqID);
                                                            break;                            
                                                        }
                                                    }

                                                }
                                                finally
                                                {
                                                    // Exit only if Enter really took the lock, otherwise
                                                    // Exit would throw.
                                                    if (lockTaken) Monitor.Exit(SN_Queues.ht_POLL_List.SyncRoot);   
                                                }

                                            }
                                            catch (Exception msgE)
                                            {
                                                Utils.ConsWrite(DebugMSG_Type.ERROR, "ERROR processing poll msg suid:" + locdec.cell.suid + "   |  " + msgE.ToString());
                                            }
                                        }

                                        // Drop missing Session msgs
                                        if (locdec.cell.triggered || locdec.cell.seq_ID.Length != 0)
                                        {
                                            if (OnLocationReceived != null) OnLocationReceived(locdec.cell);
                                        }

                                    }

                                    break;



                            }
                        }
                        catch (Exception e)
                        {
                            // Errors while handling a decoded report go to the console rather than
                            // ConsWrite, and the loop carries on.
                            Console.WriteLine(e.ToString());
                        }
                        // A 100 ms pause after every datagram; datagrams arriving meanwhile wait
                        // in the socket's buffer.
                        System.Threading.Thread.Sleep(100);
                    }
                    catch (Exception e)
                    {
                        // Catches receive failures, including the timeout; the socket is kept and
                        // the loop tries again.
                        Utils.ConsWrite(DebugMSG_Type.Location, "##### LocationThread Exception #########\n" + e.ToString());
                    }

                }
                // No bound socket: bind the port again, once a second while that fails.
                if (!MotoTRBO_GW.running) break;
                try
                {
                    udpClient = new UdpClient();
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                    udpClient.Client.ReceiveTimeout = 200000000;                
                }
                catch (Exception e)
                {
                    Utils.ConsWrite(DebugMSG_Type.Location, "LocationThread could not bind port " + port + ": " + e.Message);
                    if (udpClient != null) udpClient.Close();
                    udpClient = null;
                    // The one-second wait keeps a port that stays busy from being retried in a
                    // tight loop.
                    Thread.Sleep(1000);
                }
            }

            Utils.ConsWrite(DebugMSG_Type.Location, "##### LocationThread ENDED #########\n");

        }


        /// <summary>
        /// Each byte becomes "0x" plus unpadded uppercase hex and a space: {0x0A, 0xFF} gives "0xA
        /// 0xFF ". An empty array gives "".
        /// </summary>
        public static string Byte2String(byte[] data)
        {
            string ret = "";

            for (int i = 0; i < data.Length; i++)
            {
                ret += "0x" + data[i].ToString("X") + " ";
            }
            return ret;
        }
        /// <summary>
        /// The range is clipped at the array's end: with 4 bytes, startIndex 2 and len 10, only
        /// bytes 2 and 3 are printed. A startIndex past the end gives "".
        /// </summary>
        public static string Byte2String(byte[] data, int startIndex, int len)
        {
            string ret = "";
            if (startIndex > data.Length) return "";

            for (int i = startIndex; i < startIndex + len && i < data.Length; i++)
            {
                ret += "0x" + data[i].ToString("X") + " ";
            }
            return ret;
        }


        /// <summary>
        /// Seconds since 1970-01-01. DateTime subtraction compares raw ticks, so param is treated
        /// as UTC whatever its Kind. Times before 1970 give a negative count that wraps when cast
        /// to uint.
        /// </summary>
        private uint DateTo70Format(DateTime param)
        {
            Int64 retval = 0;
            DateTime st = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            retval = (Int64)((param - st).TotalSeconds);   // Returns the number of SECONDS since datetime
            return (uint)retval;
        }



        /// <summary>
        /// An interval under 128 takes one byte at index 12, and the trailing zero byte is still
        /// sent. A larger one is split into two 7-bit groups, with the high group flagged by 128
        /// and the second byte raised by one. For example, 300 gives (300&gt;&gt;7)&amp;127 = 2, so
        /// 0x82, then 300&amp;127 = 44. Intervals of 16384 or more lose their high bits. Returns
        /// true as soon as SendTo returns; no reply is awaited.
        /// </summary>
        public static bool SendPlainTriggeredLocationRequest(string SUID, int report_time)
        {
            // Steps through 1 to 254 and then wraps to 0.
            reqID_lastByte++;
            if (reqID_lastByte > 254) reqID_lastByte = 0;

            byte[] sendBytes = new byte[] { 0x09, 0x0b, 0x22, 0x04, 0, 0, 0, 0x0, 0x51, 0x62, 0x34, 0x31, 0x00, 0x00 };

            // Index 7 carries REQ_ID rather than the counter.
            sendBytes[7] = REQ_ID;

            try
            {
                if (report_time < 128)
                {
                    sendBytes[12] = (byte)report_time;
                }
                else
                {
                    sendBytes[1] = (byte)(sendBytes[1] + 1);
                    int cur_rep_time = report_time;
                    cur_rep_time = cur_rep_time >> 7;
                    cur_rep_time = cur_rep_time & 127;
                    cur_rep_time = cur_rep_time | 128;
                    sendBytes[12] = (byte)cur_rep_time;
                    sendBytes[13] = (byte)(report_time & 127);
                }

                // The radio's address comes from Utils.ID2IP with "12" and the radio ID. It is
                // sent to the same port number this gateway listens on.
                udpClient.Client.SendTo(sendBytes, new IPEndPoint(IPAddress.Parse(Utils.ID2IP("12", SUID)), port));
                Utils.ConsWrite(DebugMSG_Type.Location, "««« Triggered location request [" + report_time + " sec] for " + SUID);

                return true;
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Location, "Location Thread SendTriggeredLocationRequest exception: " + e.ToString());
                return false;
            }
        }


        /// <summary>
        /// Same interval encoding as SendPlainTriggeredLocationRequest, on a 17-byte template with
        /// the interval at indices 15 and 16. For example, 60 fits in one byte, so index 15 is 60
        /// and index 16 stays 0.
        /// </summary>
        public static bool SendTriggeredLocationRequest(string SUID, int report_time)
        {
            reqID_lastByte++;
            if (reqID_lastByte > 254) reqID_lastByte = 0;

            byte[] sendBytes = new byte[] { 0x09, 0x0e, 0x22, 0x04, 0, 0, 0, 0x0, 0x51, 0x62, 0x64, 0x61, 0x00, 0x34, 0x31, 0x00, 0x00 };

            sendBytes[7] = REQ_ID;

            try
            {
                if (report_time < 128)
                {
                    sendBytes[15] = (byte)report_time;
                }
                else
                {
                    sendBytes[1] = (byte)(sendBytes[1] + 1);
                    int cur_rep_time = report_time;
                    cur_rep_time = cur_rep_time >> 7;
                    cur_rep_time = cur_rep_time & 127;
                    cur_rep_time = cur_rep_time | 128;
                    sendBytes[15] = (byte)cur_rep_time;
                    sendBytes[16] = (byte)(report_time & 127);
                }

                udpClient.Client.SendTo(sendBytes, new IPEndPoint(IPAddress.Parse(Utils.ID2IP("12", SUID)), port));
                Utils.ConsWrite(DebugMSG_Type.Location, "««« Triggered location request [" + report_time + " sec] for " + SUID);

                return true;
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Location, "Location Thread SendTriggeredLocationRequest exception: " + e.ToString());
                return false;
            }
        }

      
        /// <summary>
        /// Sends a fixed 13-byte request with REQ_ID at index 6. report_time only appears in the
        /// log and is not written into the packet.
        /// </summary>
        public static bool SendTriggeredLocationRequestCSBK(string SUID, int report_time)
        {
            byte[] bytes = new byte[13];
            bytes[0] = 0x09; bytes[1] = 0x0b; bytes[2] = 0x22; bytes[3] = 0x03; bytes[4] = 0x00; bytes[5] = 0x00; bytes[6] = 0x00; bytes[7] = 0x40; bytes[8] = 0x01; bytes[9] = 0x41; bytes[10] = 0x34; bytes[11] = 0x31; bytes[12] = 0x1e;
            bytes[6] = REQ_ID;

            try
            {
                udpClient.Client.SendTo(bytes, new IPEndPoint(IPAddress.Parse(Utils.ID2IP("12", SUID)), port));
                Utils.ConsWrite(DebugMSG_Type.Location, "««« Triggered location request [" + report_time + " sec] for " + SUID);
                return true;
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Location, "Location Thread SendTriggeredLocationRequest exception: " + e.ToString());
                return false;
            }
        }

      
        /// <summary>
        /// Send errors are only logged; the caller cannot tell whether the stop went out.
        /// </summary>
        public static void SendTriggeredLocationSTOP(string SUID, byte reqID)
        {
            byte[] id = Utils.ID2ByteARR("12", SUID);
            byte[] bytes = new byte[] { 0x0f, 0x06, 0x22, 0x04, 0x00, 0x00, 0x00, 0x00 };
            bytes[7] = reqID;

            try
            {
                udpClient.Client.SendTo(bytes, new IPEndPoint(IPAddress.Parse(Utils.ID2IP("12", SUID)), port));
                Utils.ConsWrite(DebugMSG_Type.Location, "««« Triggered location STOP request for " + SUID);
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Location, "Location Thread SendTriggeredLocationSTOP exception: " + e.ToString());
            }
        }

       
        /// <summary>
        /// The same as SendTriggeredLocationSTOP on a 7-byte template, with reqID at index 6.
        /// </summary>
        public static void SendTriggeredLocationSTOPCSBK(string SUID, byte reqID)
        {
            byte[] id = Utils.ID2ByteARR("12", SUID);
            byte[] bytes = new byte[] { 0x0f, 0x05, 0x22, 0x03, 0x00, 0x00, 0x00 };
            bytes[6] = reqID;

            try
            {
                udpClient.Client.SendTo(bytes, new IPEndPoint(IPAddress.Parse(Utils.ID2IP("12", SUID)), port));
                Utils.ConsWrite(DebugMSG_Type.Location, "««« Triggered location STOP request for " + SUID);
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Location, "Location Thread SendTriggeredLocationSTOP exception: " + e.ToString());
            }
        }

       
        /// <summary>
        /// The request ID goes into bytes 4 to 7, most significant byte first: 34 gives 00 00 00
        /// 22. Unlike the other senders it does not catch, so a send failure reaches
        /// ProcessCommand.
        /// </summary>
        public static void SendPollRequest(string SUID, int reqID_send)
        {
            byte[] bits_rev = BitConverter.GetBytes(reqID_send);
            if (BitConverter.IsLittleEndian) Array.Reverse(bits_rev);

            byte[] bytes = new byte[] { 0x05, 0x0a, 0x22, 0x04, 0x00, 0x00, 0x00, 0x00, 0x51, 0x62, 0x61, 0x00 };
            bytes[4] = bits_rev[0]; bytes[5] = bits_rev[1]; bytes[6] = bits_rev[2]; bytes[7] = bits_rev[3];

            udpClient.Client.SendTo(bytes, new IPEndPoint(IPAddress.Parse(Utils.ID2IP("12", SUID)), port));
            Utils.ConsWrite(DebugMSG_Type.Location, "««« POLL location request for " + SUID + " ["+reqID_send+"]");
         }



        /// <summary>
        /// Assigns the next request ID, sends the poll, then records the message in ht_pendingMsg
        /// under that ID. It also stamps the ht_POLL_List entry with the same radio and DBid, and
        /// the receive loop later matches the response to that entry by this ID. If the send
        /// throws, the outer catch skips all of this bookkeeping.
        /// </summary>
        private void ProcessCommand(MotoTRBOcmdMsg p_msg)
        {
            try
            {
                reqID_send++;
                // The ID wraps before reaching Int32.MaxValue: after MaxValue-1 the next one is 1.
                if (reqID_send == Int32.MaxValue) reqID_send = 1;
                p_msg.m_seqID = reqID_send;
                p_msg.m_time = DateTime.Now;

                if (p_msg.m_cmd == (int)MotoTRBOcmd.SEND_POLL)
                {
                    SendPollRequest(p_msg.m_suid, reqID_send);
                    lock (SN_Queues.ht_pendingMsg.SyncRoot) SN_Queues.ht_pendingMsg[reqID_send] = p_msg;
                    if (OnImmediateLocationRequest != null) OnImmediateLocationRequest(p_msg.m_suid);

                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(SN_Queues.ht_POLL_List.SyncRoot, ref lockTaken);   

                        foreach (System.Collections.DictionaryEntry item in SN_Queues.ht_POLL_List)
                        {
                            try
                            {                             
                                // The DBid must equal the command's payload as text. Only the
                                // first matching entry gets the send time in UTC and the request
                                // ID, and only it is posted to sentPOLLQueue.
                                if (((POLLmsg)item.Value).suid == p_msg.m_suid && ((POLLmsg)item.Value).DBid.ToString() == p_msg.m_payload)
                                {           
                                    ((POLLmsg)item.Value).sent = DateTime.Now.ToUniversalTime();
                                    ((POLLmsg)item.Value).requestID = reqID_send;
                                    SN_Queues.sentPOLLQueue.PostItem((POLLmsg)item.Value);
                                    break;
                                }
                            }
                            catch (Exception e)
                            {
                                Utils.ConsWrite(DebugMSG_Type.ERROR, "ERROR in foreach (DictionaryEntry item in SN_Queues.ht_POLL_List):");
                                Utils.ConsWrite(DebugMSG_Type.ERROR, e.Message);
                            }
                        }
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(SN_Queues.ht_POLL_List.SyncRoot);   
                    }


                }
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.ERROR, "Could not send Location Request to unit");
                Utils.ConsWrite(DebugMSG_Type.ERROR, e.Message);
            }
        }


        /// <summary>
        /// False before handleConnection has bound the socket and after a failed bind, until a
        /// rebind succeeds.
        /// </summary>
        public bool isOnline()
        {
            return udpClient != null;
        }
    }
}
