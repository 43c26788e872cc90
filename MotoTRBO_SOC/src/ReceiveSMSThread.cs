/*
 * Receives SMS datagrams from radios on the gateway's shared SMS socket and tells delivery
 * confirmations apart from incoming text. HandleConnection loops while the gateway runs and hands
 * each datagram to DecodePacket. It then either moves the confirmed message from waitConfSMSList
 * to confirmSMSQueue or raises OnSMSReceived with the text. DecodePacket parses the header, sends
 * the ACK back when asked, and stores incoming text in the database, queuing a reply to the radio
 * when the insert fails.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NorviLin;


namespace MotoTRBO_SOC
{
    public class ReceiveSMSThread
    {
        public ushort port;
        private String gwID;
        private String connStr;
        /// <summary>
        /// Built from the connection string and gateway ID; DecodePacket uses it only to store
        /// incoming text.
        /// </summary>
        private DBhandle DB;
        public delegate void SMSReceivedDEl(String sms, String radioID);
        public event SMSReceivedDEl OnSMSReceived = null;

        private struct header_T
        {

            public string address;
            public bool   ext;
            public bool   ext2;
            public bool   ack;
            public bool   cntl;
            public byte   pdu_type;
            public byte   seq_no;
            public byte   encoding;
            public byte   header;
            public String message;
            public String suid;

        };

        public ReceiveSMSThread(ushort p_port, String p_connStr, String p_gwID)
        {
            port = p_port;
            gwID = p_gwID;
            connStr = p_connStr;
            DB = new DBhandle(p_connStr, p_gwID);
        }
        public void HandleConnection()
        {
            while (MotoTRBO_GW.running)
            {
                try
                {
                    MotoTRBO_GW.lastSMSThreadUpdate = System.DateTime.Now;
                    IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                    Byte[] receiveBytes         = MotoTRBO_GW.smsUDPclient.Receive(ref RemoteIpEndPoint);

                    // By the time the branch below runs, DecodePacket has already sent any
                    // requested ACK and stored any text.
                    header_T p = DecodePacket(receiveBytes, RemoteIpEndPoint);

                    //Check if ACK received
                    if (p.header == 0xBF || p.header == 0x9F)
                    {
                        Utils.ConsWrite(DebugMSG_Type.COMM, "»»» SMS ACK with header " + p.header + " [" + p.seq_no + "]");
                        lock (SN_Queues.waitConfSMSList.SyncRoot)
                        {
                            // rem ends at the last index whose number matches; for example, with
                            // waiting numbers [3, 7, 3] and an ACK for 3, rem is 2.
                            int rem = -1, idx = 0;

                            // The ACK confirms one message: the last one sent with its number.
                            foreach (SMSmsg m in SN_Queues.waitConfSMSList)
                            {
                                if (m.seq_no == p.seq_no)
                                {
                                    rem = idx;
                                }
                                idx++;
                            }
                            if (rem > -1)
                            {
                                // The message is posted before it is removed, and the index stays
                                // valid because the list is locked for the whole search.
                                SN_Queues.confSMSQueue.PostItem((SMSmsg)SN_Queues.waitConfSMSList[rem]);
                                SN_Queues.waitConfSMSList.RemoveAt(rem);
                            }
                        }
                    }
                    else
                    {
                        Utils.ConsWrite(DebugMSG_Type.COMM, "»»» SMS [" + p.message + "] from " + p.suid);
                        // Every datagram that is not an ACK reaches this point, including ones
                        // with no text, for which message is still null.
                        OnSMSReceived(p.message, p.suid);
                    }
                }
                catch (Exception e)
                {
                    Utils.ConsWrite(DebugMSG_Type.EXCEPT, "Exception in SMSThread:HandleConnection()" + e.ToString());
                }
                // Yields briefly between datagrams; Receive itself blocks until data arrives.
                Thread.Sleep(1);
            }
        }
        private header_T DecodePacket(Byte[] data, IPEndPoint RemoteIpEndPoint)
        {
            header_T p;

            p.address  = null;
            p.ext      = false;
            p.ext2     = false;
            p.ack      = false;
            p.cntl     = false;
            p.pdu_type = 0;
            p.seq_no   = 0;
            p.encoding = 0;
            p.header   = 0;
            p.message  = null;
            p.suid     = null;


            Int32 idx   = 0;
            Char[] sep  = { '.' };
            string[] node   = RemoteIpEndPoint.Address.ToString().Split(sep);
            UInt32 radioNumber = Convert.ToUInt32(node[3])
                             + Convert.ToUInt32(node[2]) * 256
                             + Convert.ToUInt32(node[1]) * 256 * 256;
            string radioID = radioNumber.ToString();

            // Big-endian length of everything after the first two bytes; for example, 0x00 0x0A
            // gives 10, so the packet ends at byte 12.
            Int32 length = data[0];
            length <<= 8;
            length   |= data[1];

            Byte header = data[2];
            p.header   = data[2];
            if ((header & 0x80) != 0) p.ext    = true; else p.ext    = false;
            if ((header & 0x40) != 0) { p.ack    = true;     }
            else                        p.ack    = false;
            if ((header & 0x10) != 0) p.cntl   = true; else p.cntl   = false;
            p.pdu_type = (Byte)(header & 0x0F);

            // This byte is used as the number of address bytes to skip, so the parameters start at
            // 4 + adr_type; for example, 3 puts them at byte 7.
            Byte adr_type = data[3];
            Int32 i = 4;
            Int32 j = 0;
            while (j < adr_type) { j++; }
            i += j;

            if (adr_type == 0) //SourceNumberWithName
            { }
            else //UNKNOWN ADDRESS TYPE
            { }


            // If the EXT extension is present, decode parameters
            if (p.ext)
            {
                // Bit 7 marks a second parameter byte and the low 5 bits are the sequence number.
                // With a second byte, its bits 0x60 are added and its low nibble is the encoding;
                // for example, 0x85 then 0x24 gives sequence 0x25 and encoding 4.
                Byte param = data[i];
                if ((param & 0x80) != 0) p.ext2     = true; else p.ext2     = false;
                p.seq_no   = (Byte)(param & 0x1F);
                i++;
                if (p.ext2)
                {
                    p.encoding = (Byte)(data[i] & 0x0F);
                    p.seq_no |= (Byte)(data[i] & 0x60);
                    i++;
                }
            }

            // If the ACK extension is present, send ACK
            if (p.ack)
            {
                // This wait blocks the receive loop for half a second before each ACK.
                Thread.Sleep(500);
                Byte[] sndBytes = new Byte[10];
                sndBytes[0] = 0x00;
                sndBytes[1] = 0x03;
                sndBytes[2] = 0xBF;
                sndBytes[3] = 0x00;
                sndBytes[4] = (Byte)(p.seq_no & 0x1F);

                // Sends sndBytes[1] + 2 = 5 bytes of the 10-byte buffer, with only the low 5 bits
                // of the sequence number.
                MotoTRBO_GW.smsUDPclient.Send(sndBytes, sndBytes[1] + 2, RemoteIpEndPoint.Address.ToString(), RemoteIpEndPoint.Port);
            }

            Int32 txtCheckSum = 0;

            // Extract txt
            if (p.cntl == false && p.pdu_type == 0)
            {
                Char[] msgbytes = new Char[data.Length];
                j = 0;
                Int32 end = Math.Min(length + 2, data.Length);
                // Each nonzero byte becomes one char and zero bytes are dropped; for example,
                // 'H',0,'i',0 becomes "Hi". Reading stops at the declared length or the bytes
                // actually received, whichever is less.
                for (Int32 t = i; t < end; t++)
                {
                    if (data[t] != 0x00)
                    {
                        msgbytes[j++] = (char)data[t];
                        txtCheckSum |= data[t];
                    }
                }

                String txt = new string(msgbytes, 0, j);

                // Line breaks are removed, so a multi-line message arrives as one line.
                txt = txt.Replace("\r\n", "");
                txt = txt.Replace(Environment.NewLine, String.Empty);

                
                p.message = txt;
                p.suid = radioID;

                // Text starting with "Rfid" is not written to the database; the rest of the text
                // after those four characters becomes the RFID value.
                if (txt.StartsWith("Rfid"))
                {
                    String rfid = new String(msgbytes, 4, txt.Length - 4);
                    OC4Jrfid r = new OC4Jrfid();
                    r.suid = radioID;
                    r.rfid = rfid;
                }
                else
                {
                    // When the insert reports failure, the radio gets an unconfirmed SMS saying it
                    // is not assigned to this gateway.
                    if (DB.insertSMSinDB(radioID, txt) == false)
                    {
                        SMSmsg s    = new SMSmsg();
                        s.suid      = radioID;
                        s.msg       = "Unit not assigned to this NorriTor Gateway";
                        s.req_conf  = false;
                        SN_Queues.sendSMSQueue.PostItem(s);
                    }
                }

            }
            return p;
        }
    }
}
