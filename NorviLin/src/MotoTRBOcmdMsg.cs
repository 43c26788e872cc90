/*
 * A unit command with code and payload, plus a sequence number and time.
 */
using System;

namespace NorviLin
{
    public class MotoTRBOcmdMsg
    {
        public string m_suid;
        public int m_cmd;
        public string m_payload;
        public int m_seqID;
        public DateTime m_time;
    }
}
