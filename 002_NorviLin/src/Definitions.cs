using System;

namespace NorviLin
{
    public class Definitions
    {
        public static string GetCallStatus4UI(int callStatus)
        {
            switch (callStatus)
            {
                case (int)DB_CallStatus.In_Progress:
                    return "In Progress";
                case (int)DB_CallStatus.Hang_Time:
                    return "Hang Time";
                case (int)DB_CallStatus.Ended:
                    return "Ended";
                default:
                    return "Unknown";
            }
        }

        public static string GetCallType4UI(int callType)
        {
            switch (callType)
            {
                case (int)DB_CallType.ALL:
                    return "All Call";
                case (int)DB_CallType.PRIVATE:
                    return "Private Call";
                case (int)DB_CallType.GROUP:
                    return "Group Call";
                case (int)DB_CallType.EMERGENCY:
                    return "Emergency Call";
                default:
                    return "Unknown";
            }
        }
    }
}
