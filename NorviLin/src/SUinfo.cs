/*
 * Per-unit state: database and unit IDs, reporting interval, timing fields and alert rules;
 * GPSlasttime starts at the UTC creation time.
 */
using System;
using System.Collections.Generic;

namespace NorviLin
{
    public class SUinfo
    {
        public int DBid;
        public string suid;
        public bool ARSon;
        public DateTime GPSlasttime = DateTime.UtcNow;
        public int repInterval;
        public DateTime arsCheckTime;
        public List<Alert> alertList;
    }
}
