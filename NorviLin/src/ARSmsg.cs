namespace NorviLin
{
    public class ARSmsg
    {
        public string SUID;
        public string status;
    }
}
