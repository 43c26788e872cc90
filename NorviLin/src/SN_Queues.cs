using System.Collections;

namespace NorviLin
{
    /// <summary>
    /// The tables and queues that the gateway's threads share, each created once.
    /// </summary>
    public static class SN_Queues
    {
        public static Hashtable ht_SUInfo = new Hashtable();               // suid -> SUinfo
        public static Hashtable ht_POLL_List = new Hashtable();            // poll DBid -> POLLmsg
        public static Hashtable ht_addressList = new Hashtable();          // address hash -> Address
        public static Hashtable ht_pendingMsg = new Hashtable();           // request id -> MotoTRBOcmdMsg
        public static Hashtable ht_location_hash = new Hashtable();        // suid -> DateTime of last GPS
        public static Hashtable ht_ReadSMSFromDB_List = new Hashtable();   // DBmsg_id -> SMSmsg
        public static ArrayList waitConfSMSList = new ArrayList();         // SMSmsg waiting for an ACK

        public static InterthreadMessageQueue<MotoTRBOcmdMsg> locationQueue = new InterthreadMessageQueue<MotoTRBOcmdMsg>();
        public static InterthreadMessageQueue<ArsMSG> arsMsgQueue = new InterthreadMessageQueue<ArsMSG>();
        public static InterthreadMessageQueue<htCell_t> DBQueueLocation = new InterthreadMessageQueue<htCell_t>();
        public static InterthreadMessageQueue<POLLmsg> sentPOLLQueue = new InterthreadMessageQueue<POLLmsg>();
        public static InterthreadMessageQueue<POLLmsg> recvPOLLQueue = new InterthreadMessageQueue<POLLmsg>();
        public static InterthreadMessageQueue<SMSmsg> sendSMSQueue = new InterthreadMessageQueue<SMSmsg>();
        public static InterthreadMessageQueue<SMSmsg> confSMSQueue = new InterthreadMessageQueue<SMSmsg>();
        public static InterthreadMessageQueue<SUinfo> NewIntervalQueue = new InterthreadMessageQueue<SUinfo>();
        public static InterthreadMessageQueue<Address> computeAddressQueue = new InterthreadMessageQueue<Address>();
        public static InterthreadMessageQueue<Alert> alertQueue = new InterthreadMessageQueue<Alert>();
    }
}
