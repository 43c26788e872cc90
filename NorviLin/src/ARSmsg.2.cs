namespace NorviLin
{
    public class ArsMSG
    {
        public string suid;
        public string msg;
        public string imei;
        public string gatewayID;
    }
}
