/*
 * Records a unit's latest position and activity. It holds coordinates both as strings and as
 * doubles, speed, altitude with accuracy and confidence, digital input text, sequence IDs in
 * string and numeric form, and a list of telemetry ID and value pairs. Telemetry is a plain pair
 * of properties.
 */
using System;

namespace NorviLin
{
    public class htCell_t
    {
        public string lat;
        public string lng;
        public string spd;
        public string spd_v;
        public DateTime location_time;
        public double radius;
        public string di;
        public DateTime activity_time;
        public string suid;
        public byte requestID; //value=number/0 => trigger/
        public bool triggered;

        public double d_lat;
        public double d_lng;
        public int altitude;
        public int altitude_accuracy;
        public int level_confidence;
        public string seq_ID;
        public long seqID;
        public bool isCSBK;

        /// <summary>
        /// No list is created here, so this stays null until a caller assigns one.
        /// </summary>
        public System.Collections.Generic.List<Telemetry> telemetryList;
    }

    public class Telemetry
    {
        private int id;
        private int telemetryValue;

        public int ID
        {
            get { return id; }
            set { id = value; }
        }
        public int TelemetryValue
        {
            get { return telemetryValue; }
            set { telemetryValue = value; }
        }
    }
}
