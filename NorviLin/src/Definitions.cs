/*
 * Maps numeric call status and call type codes to display text. Each case casts an enum member to
 * int, so a raw int from elsewhere can be switched on directly. Any value matching no listed
 * member, including a number outside the enum, yields "Unknown" instead of an exception.
 */
using System;

namespace NorviLin
{
    public class Definitions
    {
        public static string GetCallStatus4UI(int callStatus)
        {
            switch (callStatus)
            {
                case (int)CallStatus.INPROGRESS:
                    return "In Progress";
                case (int)CallStatus.HANGTIME:
                    return "Hang Time";
                case (int)CallStatus.ENDED:
                    return "Ended";
                default:
                    return "Unknown";
            }
        }

        public static string GetCallType4UI(int callType)
        {
            switch (callType)
            {
                case (int)CallType.ALLCALL:
                    return "All Call";
                case (int)CallType.PRIVATECALL:
                    return "Private Call";
                case (int)CallType.GROUPCALL:
                    return "Group Call";
                case (int)CallType.EMERGENCYCALL:
                    return "Emergency Call";
                default:
                    return "Unknown";
            }
        }
    }
}
