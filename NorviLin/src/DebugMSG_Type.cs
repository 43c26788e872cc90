/*
 * Tags for Utils.ConsWrite output. Values are implicit from ARS = 0, so ALERTS is 14, and
 * inserting a member renumbers the later ones.
 */
namespace NorviLin
{
    public enum DebugMSG_Type : int
    {
        ARS,
        SMS,
        CTRL,
        ALL,
        POLL,
        always,
        DB,
        GPS,
        DEV,
        Email,
        Debug,
        Address,
        CFG,
        Routes,
        ALERTS,
        test,
        Application_Life_Cycle,
        Email_ARS,
        EXCEPT,
        WARN,
        Location,
        ERROR,
        COMM,
        GEOF

    }

    
}
