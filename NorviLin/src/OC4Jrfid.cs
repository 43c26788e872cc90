/*
 * Pairs a unit ID string with an RFID value string.
 */
namespace NorviLin
{
    public class OC4Jrfid
    {
        public string suid;
        public string rfid;
    }
}
