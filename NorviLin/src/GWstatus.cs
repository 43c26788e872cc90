namespace NorviLin
{
    /// <summary>
    /// Status report keyed by gw_id; the status codes are listed beside the field.
    /// </summary>
    public class GWstatus
    {
        public string gw_id;
        public int status; //0: running 1: issue 2: stop 3: unknown
        public string message;
    }
}
