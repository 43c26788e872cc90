/*
 * Holds one alert rule for a unit and checks incoming positions against it. The rule covers the
 * unit IDs and name, the alert type, a speed threshold, a point list and notification addresses.
 * The properties simply read and write private fields. Both constructors create an empty email
 * list, but only the second fills the unit, type, points and speed. ProcessAlert handles only the
 * SPEED type: it compares the point's speed with the stored threshold and reports the outcome
 * through Utils.ConsWrite, which also queues it for the log file. Any other type only logs that it
 * has no handler. Nothing is returned or thrown to the caller.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace NorviLin
{
    public class Alert
    {
        private int unitDbID;
        private string unitIMEI;
        private string unitName;
        private Alert_TYPE type;
        private int alertDbID;
        private List<GeoPoint> pointList;
        private int speed;
        private string alert_class;
        private int DImask;
        private System.Collections.ArrayList notification_email;
        private string alert_name;
        private string alert_description;

        public int UnitDbID
        {
            get { return unitDbID; }
            set { unitDbID = value; }
        }

        public string UnitIMEI
        {
            get { return unitIMEI; }
            set { unitIMEI = value; }
        }

        public string UnitName
        {
            get { return unitName; }
            set { unitName = value; }
        }

        public Alert_TYPE Type
        {
            get { return type; }
            set { type = value; }
        }

        public int AlertDbID
        {
            get { return alertDbID; }
            set { alertDbID = value; }
        }

        public int Speed
        {
            get { return speed; }
            set { speed = value; }
        }

        public string Alert_class
        {
            get { return alert_class; }
            set { alert_class = value; }
        }

        public int DImask1
        {
            get { return DImask; }
            set { DImask = value; }
        }

        public System.Collections.ArrayList Notification_email
        {
            get { return notification_email; }
            set { notification_email = value; }
        }
        public string Alert_name
        {
            get { return alert_name; }
            set { alert_name = value; }
        }
        public string Alert_description
        {
            get { return alert_description; }
            set { alert_description = value; }
        }


        /// <summary>
        /// Leaves speed at 0, so if Type is later set to SPEED, any point speed above 0 counts as
        /// an alert.
        /// </summary>
        public Alert()
        {
            notification_email = new System.Collections.ArrayList();
        }

        public Alert(int _unitDbID, int _alertDbID, string _unitIMEI, Alert_TYPE _type, List<GeoPoint> _pointList, int _speed)
        {
            unitDbID = _unitDbID;
            alertDbID = _alertDbID;
            type = _type;
            unitIMEI = _unitIMEI;
            pointList = _pointList;
            speed = _speed;
            notification_email = new System.Collections.ArrayList();
        }

        //check point and decides if there is an alert
        public void ProcessAlert(GeoPoint point)
        {
            switch (type)
            {
                case Alert_TYPE.SPEED:
                    // The test is strictly greater, so a point at exactly the threshold takes the
                    // no-alert branch; for example 80 against a threshold of 80.
                    if (point.speed > speed)
                    {
                        Utils.ConsWrite(DebugMSG_Type.ALERTS, "Unit " + unitIMEI + " has a speed alert!!! Unit speed:" + point.speed + " speed treshhold:" + speed);
                    }
                    else
                    {
                        Utils.ConsWrite(DebugMSG_Type.ALERTS, "Unit " + unitIMEI + " has NO speed alert!!! Unit speed:" + point.speed + " speed treshhold:" + speed);
                    }
                    break;
                default:
                    Utils.ConsWrite(DebugMSG_Type.ALERTS, "There is no alert type for:" + type);
                    break;
            }
        }
    }
}
