/*
 * Holds one radio gateway's identifiers and network settings as plain properties, with no
 * behaviour of its own.
 */
namespace NorviLin
{
    public class RadioGateway
    {
        int id;
        string ip;
        string interfaceIP;
        int imei;
        int gw_id;
        int gw_voice;
        int subnetwork;
        

        public int Id
        {
            get { return id; }
            set { id = value; }
        }

        public string Ip
        {
            get { return ip; }
            set { ip = value; }
        }

        /// <summary>
        /// The constructor does not set this value, so it remains null until it is assigned through
        /// this property.
        /// </summary>
        public string InterfaceIP
        {
            get { return interfaceIP; }
            set { interfaceIP = value; }
        }

        public int Imei
        {
            get { return imei; }
            set { imei = value; }
        }

        public int Gw_id
        {
            get { return gw_id; }
            set { gw_id = value; }
        }

        public int Gw_voice
        {
            get { return gw_voice; }
            set { gw_voice = value; }
        }

        public int Subnetwork
        {
            get { return subnetwork; }
            set { subnetwork = value; }
        }


        /// <summary>
        /// Every field except interfaceIP is assigned directly from the matching argument, with no
        /// validation.
        /// </summary>
        public RadioGateway(int id, string ip, int imei, int gw_id, int gw_voice, int subnetwork)
        {

            this.id = id;
            this.ip = ip;
            this.gw_id = gw_id;
            this.imei = imei;
            this.gw_voice = gw_voice;
            this.subnetwork = subnetwork;


        }

    }
}
