/*
 * Connection settings: one IP address and port numbers for several message channels.
 */
namespace NorviLin
{
    public class ConnPlussCFG
    {
        public string IP;
        public int ars_port;
        public int lrrp_port;
        public int sms_port;
        public int r_lrrp_port;
        public int r_sms_port;
    }
}
