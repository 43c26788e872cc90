/*
 * Listens for ARS registration and deregistration datagrams from radios and turns them into
 * gateway state changes, acknowledgements and location requests. When cfg.capPlus is false, the
 * constructor binds one asynchronous UDP socket to each IPv4 address of matching network adapters,
 * and each socket's OnReceiveSink starts a new receive after every datagram. When capPlus is true,
 * it opens a single UdpClient that HandleConnection reads in a blocking loop until StopARSThread
 * clears it. Both paths feed ParseReceivedBytes, which decodes the header with DecodePacket,
 * raises OnArsReceived, updates the shared SN_Queues unit table and queues, and starts a delayed
 * triggered location request. onPowerUPGateway sends a stop and then a new location request to
 * every unit in the table.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections;
using NorviLin;
using System.Windows.Forms;
using System.Net.NetworkInformation;

namespace MotoTRBO_SOC
{
    public class ARSThread
    {
        /// <summary>
        /// UDP port that every ARS socket binds to; it is set once in the constructor.
        /// </summary>
        public ushort       port;
        /// <summary>
        /// Used only in capPlus mode. It stays null in the per-interface mode, and StopARSThread
        /// sets it back to null, which ends the HandleConnection loop.
        /// </summary>
        private UdpClient   udpClient;
        private IPEndPoint  RemoteIpEndPoint;
        /// <summary>
        /// Raised with the unit ID and true for a registration or false for a deregistration;
        /// ParseReceivedBytes raises it only for PDU types 0 and 1.
        /// </summary>
        public delegate void ARSReceivedDEl(String suid, bool isOn);
        public event         ARSReceivedDEl OnArsReceived = null;

        //Delegates

        public delegate void TriggeredLocationRequestDEl(String radioID, Int32 reportingInterval);
        /// <summary>
        /// Raised only after a delayed triggered location request reports success, with the unit ID
        /// and the reporting interval read from its SUinfo entry.
        /// </summary>
        public event         TriggeredLocationRequestDEl OnTriggeredLocationRequest = null;

        /// <summary>
        /// Holds the fields DecodePacket pulls from one ARS datagram; ParseReceivedBytes reads only
        /// pdu_type and events from it.
        /// </summary>
        private struct header_T
        {
            public bool     ext;
            public bool     ack;
            public bool     priority;
            public bool     cntl;
            public byte     pdu_type;
            public header_event events;
            public byte     encoding;
        };

        public ARSThread(ushort p_port)
        {
            Utils.ConsWrite(DebugMSG_Type.ARS, "Initiating ARS Thread on port " + p_port);
            port = p_port;
            // Refreshed again after every datagram and every pass of the receive loop, so it
            // records the last time this thread did work.
            MotoTRBO_GW.lastARSThreadUpdate = System.DateTime.Now;

            if (!MotoTRBO_GW.cfg.capPlus)
            {
                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only adapters whose description contains one of these two words, in any
                    // letter case, get listeners; all other interfaces are ignored.
                    if (networkInterface.Description.ToUpper().Contains("MOTOTRBO") || networkInterface.Description.ToUpper().Contains("MOTOROLA"))
                    {
                        Console.WriteLine("Name: " + networkInterface.Name);
                        Console.WriteLine("Description: " + networkInterface.Description);
                        Console.WriteLine("Addresses: ");
                        IPInterfaceProperties ipProperties = networkInterface.GetIPProperties();
                        foreach (UnicastIPAddressInformation address in ipProperties.UnicastAddresses)
                        {
                            Console.WriteLine(" " + address.Address.ToString());

                            //if ipv6 , not supported in current version
                            if (address.Address.ToString().Contains(":"))
                            { //not supporting ipv6 yet
                            }
                            else
                            {
                                UdpClient newSock = null;
                                try
                                {
                                    IPAddress tmpIP = null;
                                    if (IPAddress.TryParse(address.Address.ToString(), out tmpIP))
                                    {

                                        String ip = tmpIP.ToString();

                                        newSock = new UdpClient(AddressFamily.InterNetwork);

                                        // Set before Bind because a socket option like this only
                                        // affects binds made after it.
                                        newSock.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                                        

                                        // Binding to the interface's own address rather than to
                                        // any address lets each socket know which interface a
                                        // datagram came in on. ParseReceivedBytes later uses that
                                        // interface to register the route.
                                        newSock.Client.Bind(new IPEndPoint(IPAddress.Parse(ip), port));

                                        // The state array carries this socket and its local
                                        // endpoint to OnReceiveSink, which passes the same array
                                        // to every later receive on this socket.
                                        newSock.BeginReceive(new AsyncCallback(OnReceiveSink), new object[] { newSock, new IPEndPoint(IPAddress.Parse(ip), ((IPEndPoint)newSock.Client.LocalEndPoint).Port) });
                                        //Start listening for a new message.
                                    }
                                }
                                catch (Exception e)
                                {
                                    Utils.ConsWrite(DebugMSG_Type.EXCEPT, "ARS socket on " + address.Address + " not started: " + e.Message);
                                    // A failure closes only this socket; the loop goes on, so the
                                    // other addresses still get their listeners.
                                    if (newSock != null) newSock.Close();
                                }

                            }
                        

                        }
                        Console.WriteLine();
                    }
                }
                
            }
            else
            {
                try
                {
                    // In capPlus mode, one client bound to the port on all local addresses serves
                    // every interface.
                    udpClient = new UdpClient(port);
                }
                catch (Exception e)
                {
                    // The port-in-use case is detected only by this text in the exception; any
                    // other failure takes the else branch with a generic message.
                    if (e.ToString().Contains(" Only one usage of each socket address"))
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Utils.ConsWrite(DebugMSG_Type.EXCEPT, "UDP Port for ARS is already in use. Please try again after fixing the error. \n" + e.ToString());
                        Console.ForegroundColor = ConsoleColor.Gray;

                        System.Windows.Forms.MessageBox.Show("UDP Port for ARS is already in use. Please try again after fixing the error.", "ARS Error");

                        // Application.Exit returns normally, so construction still finishes with
                        // udpClient null, and HandleConnection then returns at once.
                        Application.Exit();
                    }
                    else
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Utils.ConsWrite(DebugMSG_Type.EXCEPT, "ARS UDP Exception: " + e.ToString());
                        Console.ForegroundColor = ConsoleColor.Gray;
                        System.Windows.Forms.MessageBox.Show("Could not create UDP Connection for ARS. Application will now close", "ARS Error");

                        Application.Exit();
                    }
                }
            }

        }

        /// <summary>
        /// Completion callback for one per-interface socket. It finishes the receive, parses the
        /// datagram on that same socket and interface, then starts the next receive.
        /// </summary>
        void OnReceiveSink(System.IAsyncResult result)
        {
            IPEndPoint epRecieved = null;
            object[] state = (object[])result.AsyncState;
            UdpClient sockServer = ((UdpClient)state[0]);
            IPEndPoint epServerInterface = (IPEndPoint)state[1];


            //Make sure to parse the rcvd bytes on the same interface on which it was rcvd
            try
            {
                //Complete the receive, and output the message to console.
                //this message sink is triggered for all packets rcvd on each channel
                Byte[] arsRecvBytes = sockServer.EndReceive(result, ref epRecieved);

                Console.WriteLine("Message received from {0} to {1}", epRecieved, epServerInterface);

                ParseReceivedBytes(arsRecvBytes, epRecieved, epServerInterface ,sockServer);
            }
            catch (Exception err)
            {
                Utils.ConsWrite(DebugMSG_Type.EXCEPT, err.ToString());
            }

            // Sits after the try block, so the timestamp and the next BeginReceive run even when
            // receiving or parsing throws; otherwise one bad datagram would stop this interface
            // from listening.
            MotoTRBO_GW.lastARSThreadUpdate = System.DateTime.Now;

            //Start listening for a new message.
            sockServer.BeginReceive(new AsyncCallback(OnReceiveSink), state);



        }

        /// <summary>
        /// Blocking receive loop for capPlus mode. StopARSThread closes the client, which makes
        /// Receive throw; the exception is logged and the loop ends once udpClient is null.
        /// </summary>
        public void HandleConnection()
        {
            while (udpClient != null)
            {
                try
                {
                    MotoTRBO_GW.lastARSThreadUpdate = System.DateTime.Now;
                    // A fresh any-address endpoint is created on each pass, and Receive overwrites
                    // it with the sender's address and port.
                    RemoteIpEndPoint    = new IPEndPoint(IPAddress.Any, 0);
                    Byte[] receiveBytes = udpClient.Receive(ref RemoteIpEndPoint);

                    // The sender is passed as both the reply address and the receiving interface,
                    // because one socket serves every interface in this mode.
                    ParseReceivedBytes(receiveBytes, RemoteIpEndPoint, RemoteIpEndPoint, udpClient);
                }
                catch (Exception err)
                {
                    Utils.ConsWrite(DebugMSG_Type.EXCEPT, err.ToString());
                }
            }

        }


        /// <summary>
        /// The steps run in this order: derive the unit ID from the sender address, decode the
        /// header, raise OnArsReceived, then act only if the unit belongs to this gateway. For
        /// those units it stops any running triggered request, sends the ACK, updates state and
        /// queues, and schedules the new request.
        /// </summary>
        private void ParseReceivedBytes(Byte[] receiveBytes, 
                                        IPEndPoint ep, 
                                        IPEndPoint interfaceReceived,
                                        UdpClient udpClient)
        {

            Char[] sep = { '.' };
            string[] node = ep.Address.ToString().Split(sep);
            UInt32 radioNumber = Convert.ToUInt32(node[3]) + Convert.ToUInt32(node[2]) * 256 + Convert.ToUInt32(node[1]) * 256 * 256;
            String actualIP = node[0] + "." + node[1] + "." + node[2] + "." + node[3];

            String radioID = radioNumber.ToString();

            header_T ARSprops = DecodePacket(receiveBytes);

            // Any other PDU type, such as the 0x0F query ACK, yields "??". It raises no event and
            // gets no ON or OFF handling, though an assigned unit can still be acknowledged below.
            String arsType = ARSprops.pdu_type == 0 ? "ON" :   // PDU_TYPE1 registration message
                   ARSprops.pdu_type == 1 ? "OFF" : "??"; // PDU_TYPE2 Deregistration message

            if (ARSprops.pdu_type == 0 || ARSprops.pdu_type == 1)
            {
                OnArsReceived(radioID, ARSprops.pdu_type == 0);
            }

            Utils.ConsWrite(DebugMSG_Type.ARS, "»»» ARS " + arsType + " from " + radioID);

            // A dbid of zero or less means the unit is not assigned here. Such units are only
            // logged and get no ACK, no state change and no location request.
            Int32 dbid = Utils.GetDBidFromSUID(radioID);
            if (dbid <= 0)
            { 
                Utils.ConsWrite(DebugMSG_Type.ARS, "+++ Unit " + radioID + " not assigned to this gateway");
                //Cannot return here, because need to process RSpoll messages seperatly. 
            }
            else
            {

                // A registration first cancels any triggered location request still running on the
                // radio, before the ACK and before the new request scheduled below.
                if (arsType == "ON")
                    LocationThread.SendTriggeredLocationSTOP(radioID, LocationThread.REQ_ID);

                //If Event Report or emergency report, then send ack. Else don't send any ACK. Many radios send ARS but if ACK is not received they turn GPS off
                if (ARSprops.events == header_event.Initial_Event || ARSprops.events == header_event.Refresh_Event)
                {
                    // This fixed reply goes to the datagram's source address and port through the
                    // same socket that received it, and only for Initial or Refresh events.
                    Byte[] sndBytes = { 0x00, 0x02, 0xBF, 0x00 };
                    udpClient.Send(sndBytes, sndBytes.Length, ep.Address.ToString(), ep.Port);
                    Utils.ConsWrite(DebugMSG_Type.ARS, "««« ARS ACK for " + radioID);

                }

                if (ARSprops.events == header_event.Initial_Event)
                {
                    SMSmsg sms      = new SMSmsg();
                    sms.suid        = radioID;
                    sms.msg         = "GPS started";
                    sms.req_conf    = false;
                }


                // The ON path updates the unit's SUinfo and queues a report-interval command in
                // PerformeARSon, posts the ON status, and then starts the delayed location
                // request.
                if (arsType == "ON")
                {
                    PerformeARSon(radioID);
                    InsertARSinQueue(radioID, "ON");

                    // The delay runs on its own thread so the receive path is not held up. It does
                    // six 500 ms sleeps, about 3 s at most, and stops sleeping early when
                    // MotoTRBO_GW.running clears; the request is sent either way.
                    ThreadStart threadDelegate = new ThreadStart(delegate
                    {
                        //Delay request by 3 seconds after the ack is sent. Found 1 radio ignors ARS, when it gets a location request just after ARS ack.
                        Int32 i = 0;
                        while (MotoTRBO_GW.running && i++ < 6) Thread.Sleep(500);
                        if (LocationThread.SendTriggeredLocationRequest(radioID, ((SUinfo)SN_Queues.ht_SUInfo[radioID]).repInterval))
                            //raise event 
                            if (OnTriggeredLocationRequest != null)     OnTriggeredLocationRequest(radioID, ((SUinfo)SN_Queues.ht_SUInfo[radioID]).repInterval);
                    });

                    Thread th = new Thread(threadDelegate);

                    // The thread is started and never joined, so this method returns at once and
                    // the request goes out later.
                    th.Start();

                    // IF THIS MESSAGE WAS RECEIVED ON A SINGLE IP GATEWAY, WE HAVE TO REGISTER THIS ROUTE!!
                    // For multi ip gateway, packets forwarded through other gateways are registered in 
                    // Routemanager.cs where the packets are received. Dont need to register again 
                    if(!MotoTRBO_GW.cfg.capPlus)
                        RouteManager.RegisterRouteARS(radioID, interfaceReceived);
                }
                else if (arsType == "OFF")
                {
                    // On deregistration the OFF status is queued and the unit's SUinfo entry is
                    // marked not registered, with the time stamped in UTC.
                    InsertARSinQueue(radioID, "OFF");
                    LOGS.LOG("SU " + radioID + " unregistered");
                    ((SUinfo)SN_Queues.ht_SUInfo[radioID]).arsCheckTime = System.DateTime.UtcNow;
                    ((SUinfo)SN_Queues.ht_SUInfo[radioID]).ARSon = false;
                }
            }

        }


        /// <summary>
        /// Reads the flag bits and PDU type from the third byte, then the event and encoding
        /// nibbles from the fourth byte when the ext bit is set. Reading stops at the length given
        /// in the first two bytes.
        /// </summary>
        private header_T DecodePacket(Byte[] data)
        {
            header_T p;

            p.ext       = false;
            p.ack       = false;
            p.priority  = false;
            p.cntl      = false;
            p.pdu_type  = 0;
            p.events    = header_event.UNKNOWN;
            p.encoding  = 0;

            // For example, a header of 0x81 sets ext and gives pdu_type 1, a deregistration; 0xC0
            // sets ext and ack and gives pdu_type 0, a registration.
            Byte header = data[2];
            if ((header & 0x80) != 0) p.ext     = true;
            if ((header & 0x40) != 0) p.ack     = true;
            if ((header & 0x20) != 0) p.priority = true;
            if ((header & 0x10) != 0) p.cntl    = true;
                                      p.pdu_type = (Byte)(header & 0x0F);

            switch (p.pdu_type)
            {
                case 0x00: Utils.ConsWrite(DebugMSG_Type.ARS, "ARS Registration"); break;
                case 0x0F: Utils.ConsWrite(DebugMSG_Type.ARS, "Query ACK"); break;
                case 0x01: Utils.ConsWrite(DebugMSG_Type.ARS, "Deregistration message"); break;
                default: Utils.ConsWrite(DebugMSG_Type.ARS, "Unknown ARS message"); break;
            }

            Int32 i = 3;// In ARS packet, NumberOfAddresses is 0, always.
            // The first two bytes give the length after themselves, so with data[0]=0 and
            // data[1]=2 the end is 4 and only data[3] is read. The end is also capped at the bytes
            // actually received.
            Int32 end = Math.Min(data[0]*256 + data[1] + 2, data.Length);
            if(i >= end)
                    return p;

            //Extract events, if present
            if (p.ext == true)
            {
                // The high nibble of this byte is the event and the low nibble is the encoding;
                // for example, 0x10 gives event 1, Initial_Event per the switch, with encoding 0.
                Byte event_param = (Byte)(data[i] >> 4);

                switch (event_param)
                {

                    case 0x00: p.events = header_event.Unqualified_Event; break;
                    case 0x01: p.events = header_event.Initial_Event; break;
                    case 0x02: p.events = header_event.Refresh_Event; break;
                    default: p.events = header_event.UNKNOWN; break;
                }
                p.events   = (header_event)event_param;
                p.encoding = (Byte)(data[i] & 0x0F);
                i++;
            }
            if (i >= end)
                    return p;
            
            Byte pdu_len  = data[i];
            i++;
            if (i >= end)
                    return p;

            i -= 2;//When parsing the data type of the last TLV, I incremented 2 extra(coming from ARS registration type of data), must substract them.

            return p;
        }


        /// <summary>
        /// Wraps the post to arsMsgQueue and returns false instead of throwing. Both callers in
        /// ParseReceivedBytes ignore the result.
        /// </summary>
        private bool InsertARSinQueue(String p_radioID, String p_message)
        {
            try
            {
                ArsMSG ars      = new ArsMSG();
                ars.imei        = p_radioID;
                ars.msg         = p_message;
                SN_Queues.arsMsgQueue.PostItem(ars);
                return true;
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.EXCEPT, "Error inserting ARS in Queue");
                Utils.ConsWrite(DebugMSG_Type.EXCEPT, e.Message);
                return false;
            }
        }

        /// <summary>
        /// For a unit in the table, this stamps the ARS check time in UTC, marks the unit
        /// registered, and queues a SET_REPORT_INTERVAL command carrying its interval. An unknown
        /// unit is only logged.
        /// </summary>
        private void PerformeARSon(String SUID)
        {
            try
            {
                if (SN_Queues.ht_SUInfo.Contains(SUID))
                {
                    //UPDATE LAST ARS CHECK TIME
                    ((SUinfo)SN_Queues.ht_SUInfo[SUID]).arsCheckTime = System.DateTime.UtcNow;
                    //UPDATE ARS STATUS
                    ((SUinfo)SN_Queues.ht_SUInfo[SUID]).ARSon = true;
                    Int32 rep_interval = ((SUinfo)SN_Queues.ht_SUInfo[SUID]).repInterval;

                    //SEND POLLING MESSAGE
                    MotoTRBOcmdMsg GPSmsg = new MotoTRBOcmdMsg();
                    GPSmsg.m_cmd = (int)MotoTRBOcmd.SET_REPORT_INTERVAL;
                    GPSmsg.m_suid = SUID;
                    GPSmsg.m_payload = rep_interval.ToString();

                    // With an interval of 0 no command is queued, but the unit is still marked
                    // registered, and ParseReceivedBytes still sends a triggered request with
                    // interval 0.
                    if (rep_interval != 0)
                    {
                        SN_Queues.locationQueue.PostItem(GPSmsg);
                    }
                    else
                    {
                        Utils.ConsWrite(DebugMSG_Type.WARN, "SUID:" + SUID + " interval=0 , no GPS reporting needed.");
                        //Nothing else todo
                    }
                }
                else
                {
                    Utils.ConsWrite(DebugMSG_Type.WARN, "!!!!!! SUID:" + SUID + " Not found in DB!!!!!!!");
                    //Nothing else todo
                }
            }
            catch (Exception ee)
            {
                Utils.ConsWrite(DebugMSG_Type.ARS, "SUID:" + SUID + " ERROT in PerformeARSon");
                Utils.ConsWrite(DebugMSG_Type.EXCEPT,ee.ToString());
            }
        }

        /// <summary>
        /// Closes only the capPlus client. The per-interface sockets are held only in their
        /// callbacks' state arrays, so they keep listening.
        /// </summary>
        public void StopARSThread()
        {
            try
            {
                if (udpClient != null)
                {
                    udpClient.Close();
                    udpClient = null;
                }
            }
            catch (Exception) { }
        }


		/// <summary>
		/// For every unit in the table, this stops the running triggered request, waits up to 3 s,
		/// sends a new triggered request, raises OnTriggeredLocationRequest when it succeeds, and
		/// registers the unit's route by ID alone.
		/// </summary>
		public void onPowerUPGateway()
		{
	       // The table lock is held through every wait, so with 10 units other code locking this
	       // SyncRoot can be blocked for up to about 30 s.
	       lock (SN_Queues.ht_SUInfo.SyncRoot)
          	{
            	
                if (SN_Queues.ht_SUInfo != null)
                    {
                    foreach(DictionaryEntry p in SN_Queues.ht_SUInfo)
                        {
                        SUinfo info = (SUinfo)p.Value;
                        Console.WriteLine("    {0,-17}{1}", p.Key, p.Value);
                        LocationThread.SendTriggeredLocationSTOP(info.suid, LocationThread.REQ_ID);
                        Int32 j = 0;
                        while (MotoTRBO_GW.running && j++ < 6) Thread.Sleep(500);
                        if (LocationThread.SendTriggeredLocationRequest(info.suid, ((SUinfo)SN_Queues.ht_SUInfo[info.suid]).repInterval))
                            //raise event 
                            if (OnTriggeredLocationRequest != null)     OnTriggeredLocationRequest(info.suid, ((SUinfo)SN_Queues.ht_SUInfo[info.suid]).repInterval);
                        RouteManager.RegisterRouteARS(info.suid);
                        }
                    }
           	}
		
		}

        

    }

}
