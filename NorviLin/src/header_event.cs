/*
 * Header event kinds with explicit values, where UNKNOWN is 3.
 */
namespace NorviLin
{
    #region CONNECT+v2 REL15.1 structs
    public enum header_event: int
    {
        Unqualified_Event = 0,
        Initial_Event = 1,
        Refresh_Event = 2,
        UNKNOWN =3
    }
    #endregion
}
