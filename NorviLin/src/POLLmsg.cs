/*
 * One position poll for a unit: database and request IDs, a timestamp for each stage, and the
 * returned position as strings.
 */
using System;

namespace NorviLin
{
    public class POLLmsg
    {
        public int DBid;
        public string suid;
        public DateTime created;
        public DateTime read;
        public DateTime sent;
        public DateTime response;
        public string lat;
        public string lng;
        public string speed;
        public int requestID;
    }
}
