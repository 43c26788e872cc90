/*
 * A text message for a unit with database ID and sequence number. New instances request
 * confirmation, start unconfirmed and record their local creation time.
 */
using System;

namespace NorviLin
{
    public class SMSmsg
    {
        public string suid;
        public string msg;
        public bool conf;
        public UInt32 DBmsg_id;
        public int seq_no;
        public bool req_conf;
        private DateTime added;
        public DateTime waitConfSMSList_time;

        public SMSmsg()
        {
            req_conf = true;
            conf = false;
            added = DateTime.Now;
        }
    }
}
