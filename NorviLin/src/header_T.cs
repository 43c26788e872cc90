/*
 * Holds decoded header fields: four flags, the PDU type, sequence number, encoding, header byte
 * and message text.
 */
namespace NorviLin
{
    #region CONNECT+v2 structs
    public struct header_T
    {
        public bool ext;
        public bool ext2;
        public bool ack;
        public bool cntl;
        public byte pdu_type;
        public byte seq_no;
        public byte encoding;
        public byte header;
        public string message;
    }
    





    #endregion
    





}
