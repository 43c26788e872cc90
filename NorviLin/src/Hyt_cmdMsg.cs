/*
 * A command for a unit: its ID, a command code and payload text.
 */
namespace NorviLin
{
    public class Hyt_cmdMsg
    {
        public string m_suid;
        public int m_cmd;
        public string m_payload;
    }
}
