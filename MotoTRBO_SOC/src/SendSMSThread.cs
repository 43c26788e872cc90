/*
 * Sends text messages to radios over UDP. HandleConnection takes SMSmsg items from
 * SN_Queues.sendSMSQueue one at a time, and SendSMSmsg packs each with PackSMS and sends it
 * through the shared MotoTRBO_GW.smsUDPclient to the radio's address on remoteSMSport. A message
 * that asks for confirmation and went out is added to SN_Queues.waitConfSMSList with the sequence
 * number it was packed with. sms_seq_id cycles through 1 to 100, and HandleConnection reads it
 * right after packing to recover that number.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using NorviLin;
using System.Threading;




namespace MotoTRBO_SOC
{
    public class SendSMSThread
    {

        private int remoteSMSport;
        public delegate void SMSSentDEl(string message, string radioID);
        public event SMSSentDEl OnSMSSent;

        /// <summary>
        /// Characters past this count are not packed.
        /// </summary>
        private int MAX_SMS_SIZE = 120;
        private int MAX_ID_VAL = 100;

        /// <summary>
        /// Used and then incremented by PackSMS; reset to 1 before use once it passes MAX_ID_VAL,
        /// so packed values run from 1 to 100.
        /// </summary>
        private int sms_seq_id = 1;

        public SendSMSThread(int p_remoteSMSport)
        {
            remoteSMSport = p_remoteSMSport;
        }


        /// <summary>
        /// The 1200 ms pause after every message, sent or not, spaces consecutive sends. Any
        /// exception is logged and the loop takes the next message.
        /// </summary>
        public void HandleConnection()
        {
            bool lockTaken = false;
            while (MotoTRBO_GW.running)
            {
                try
                {
                    SMSmsg cur_msg = SN_Queues.sendSMSQueue.GetItem(-1);

                    // Only a message that went out waits for its confirmation.
                    if (SendSMSmsg (cur_msg) && cur_msg.req_conf)
                    {
                        lockTaken = false;
                        try
                        {
                            Monitor.Enter(SN_Queues.waitConfSMSList.SyncRoot, ref lockTaken);  

                            // PackSMS has already incremented the counter, so subtracting one
                            // gives the number actually packed: a message packed with 100 leaves
                            // 101 here and stores 100.
                            cur_msg.seq_no = sms_seq_id - 1;
                            cur_msg.waitConfSMSList_time = DateTime.Now;
                            SN_Queues.waitConfSMSList.Add(cur_msg);

                        }
                        finally
                        {
                            if (lockTaken) Monitor.Exit(SN_Queues.waitConfSMSList.SyncRoot);     
                        }
                    }

                    Thread.Sleep(1200);

                }
                catch (Exception e)
                {
                    Utils.ConsWrite(DebugMSG_Type.ERROR, "Exception in OC4JconnThread:HandleConnection(): \r\n" +
                                    "\tData=" + e.Data + "\r\n" +
                                    "\tSource=" + e.Source + "\r\n" +
                                    "\tStackTrace=" + e.StackTrace + "\r\n" +
                                    "\tMessage=" + e.Message + "\r\n" +
                                    "\tInnerException=" + e.InnerException);
                }
            }
        }


        /// <summary>
        /// Returns false if packing, sending or an OnSMSSent handler throws. A handler exception
        /// therefore reports false even though the datagram was already sent.
        /// </summary>
        public bool SendSMSmsg(SMSmsg p_msg)
        {
            try
            {
                byte[] bodyPacket = PackSMS(p_msg.msg, p_msg.req_conf);
                Utils.ConsWrite(DebugMSG_Type.SMS, "««« SMS [" + p_msg.msg + "] to " + p_msg.suid);
                MotoTRBO_GW.smsUDPclient.Send(bodyPacket, bodyPacket.Length, Utils.ID2IP("12", p_msg.suid), remoteSMSport);
                if (OnSMSSent != null) OnSMSSent(p_msg.msg, p_msg.suid);
                return true;
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.ERROR, e.ToString());                
            }

            return false;
        }


        /// <summary>
        /// Layout: two length bytes, the flag byte, a zero byte, two sequence bytes, then two bytes
        /// per character. For "HI", len 2 gives total_len 2*2+4 = 8 and a 10-byte array starting
        /// 0x00, 0x08.
        /// </summary>
        private byte[] PackSMS(string msg_body, bool confirm)
        {

            // Error checking
            int len = msg_body.Length;
            if (len > MAX_SMS_SIZE)
            {
                len = MAX_SMS_SIZE;
                Utils.ConsWrite(DebugMSG_Type.SMS, "Warning: SMS truncked to " + len);
            }
            if (sms_seq_id > MAX_ID_VAL) sms_seq_id = 1;

            // Truncate the SMS (ignore exceeding characters)
            if (len > msg_body.Length)
            {
                msg_body = msg_body.Remove(MAX_SMS_SIZE);
            }

            // calculate the total number of bytes
            int total_len = len;
            total_len *= 2;
            total_len += 4;
            byte[] ret = new byte[total_len + 2];

            // send the message length
            int hi_len = ((total_len & (255 << 8)) >> 8);
            ret[0] = (byte)(hi_len & 255);
            ret[1] = (byte)(total_len & 255);

            // send the sms flag
            if (confirm)
            {
                ret[2] = 0xE0;
            }
            else
            {
                ret[2] = 0xA0;
            }

            // send the empty state byte
            ret[3] = 0;

            // send the sms seq id byte
            byte ll = (byte)(sms_seq_id & 31);
            // The low five bits of the ID go into this byte with 128 set. For ID 40, 40&31 = 8
            // gives 0x88.
            ret[4] = (byte)(128 | ll);

            byte hh = (byte)(sms_seq_id & 96);
            // Bits 5 and 6 of the ID stay in place with 4 added. For ID 40, 40&96 = 32 gives 36,
            // and for ID 1 this byte is 0x04.
            ret[5] = (byte)(hh | 4);

            // send the sms message (in unicode)
            for (int i = 0; i < len; i++)
            {
                // Each character takes two bytes, the low byte first.
                ret[6 + i * 2] = (byte)msg_body[i];
                ret[6 + i * 2 + 1] = (byte)(msg_body[i] >> 8);
            }

            // update the sms id
            sms_seq_id++;

            return ret;

        }


    }
}
