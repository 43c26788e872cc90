/*
 * Two field-only records: a unit ID paired with a status, and a message with IMEI and gateway ID.
 */
namespace NorviLin
{
    public class ARSmsg
    {
        public string SUID;
        public string status;
    }

    public class ArsMSG
    {
        public string suid;
        public string msg;
        public string imei;
        public string gatewayID;
    }
}
