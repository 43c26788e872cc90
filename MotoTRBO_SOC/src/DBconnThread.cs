/*
 * Moves data between the gateway's shared queues and the database on dedicated threads. Each
 * public Handle method is the body of one thread, and all but HandleAddr repeat a step through
 * RunLoop until MotoTRBO_GW.running turns false. The GPS step also updates the shared address and
 * last-location tables and runs the unit's alerts against the new point. StopDB calls StopDB on
 * the ARS and GPS handles, the two that were started.
 */
using System;
using System.Threading;
using NorviLin;

namespace MotoTRBO_SOC
{
    /// <summary>
    /// DB worker. Each Handle* method is the loop of one DB thread of MotoTRBO_GW. The ARS and GPS
    /// loops write through a connection of their own (StartDB), the others share one DBhandle.
    /// </summary>
    public class DBconnThread
    {
        private String gwID;
        private DBhandle DBars;
        private DBhandle DBgps;
        /// <summary>
        /// Used from the Aux, Addr, SMS, SMS_conf and POLL threads at the same time; no StartDB
        /// call is made on it in this class.
        /// </summary>
        private DBhandle DB;

        public DBconnThread(String p_connStr, String p_gwID)
        {
            gwID = p_gwID;
            DBars = new DBhandle(p_connStr, p_gwID);
            DBgps = new DBhandle(p_connStr, p_gwID);
            DB = new DBhandle(p_connStr, p_gwID);
        }

        /// <summary>
        /// Runs step until the gateway stops. Exceptions are logged and the loop goes on.
        /// </summary>
        private void RunLoop(String name, ThreadStart step)
        {
            // The flag is read only between steps, so a step that is waiting on a queue finishes
            // that wait before the loop ends.
            while (MotoTRBO_GW.running)
            {
                try
                {
                    step();
                }
                catch (Exception e)
                {
                    Utils.ConsWrite(DebugMSG_Type.EXCEPT, "DBconnThread " + name + " exception: " + e.ToString());
                    // The one-second pause keeps a step that fails on every pass from spinning and
                    // flooding the log.
                    Thread.Sleep(1000);
                }
            }
        }

        public void HandleARS()
        {
            // StartDB runs once, before the loop, so an exception in a later step does not reopen
            // the connection.
            DBars.StartDB();
            RunLoop("ARS", delegate
            {
                ArsMSG ars = SN_Queues.arsMsgQueue.GetItem(100);
                if (ars != null)
                    DBars.Insert_ARSmsg(Utils.GetDBidFromSUID(ars.imei), ars.msg);
            });
        }

        public void HandleGPS()
        {
            DBgps.StartDB();
            RunLoop("GPS", delegate
            {
                htCell_t cell = SN_Queues.DBQueueLocation.GetItem(100);
                // If the position row is not stored, the address, the last-location time and the
                // alerts are all skipped for this cell.
                if (cell == null || !DBgps.Insert_messages(cell)) return;

                Address addr = new Address(cell);
                bool newAddress;
                // The check and the add share one lock, so two threads cannot both see the hash as
                // new. The address row is written after the lock is released, and only by the
                // thread that added the entry.
                lock (SN_Queues.ht_addressList.SyncRoot)
                {
                    newAddress = !SN_Queues.ht_addressList.ContainsKey(addr.addr_hash);
                    if (newAddress) SN_Queues.ht_addressList.Add(addr.addr_hash, addr);
                }
                if (newAddress) DBgps.Insert_AddressList(cell);

                lock (SN_Queues.ht_location_hash.SyncRoot)
                    SN_Queues.ht_location_hash[cell.suid] = cell.location_time;

                // A unit that is missing from the table gets no alert processing, but its
                // last-location time above has already been recorded.
                SUinfo su = (SUinfo)SN_Queues.ht_SUInfo[cell.suid];
                if (su == null) return;
                su.GPSlasttime = cell.location_time;
                GeoPoint point = new GeoPoint();
                point.lat = cell.d_lat;
                point.lng = cell.d_lng;
                // A speed that does not parse leaves point.speed at 0, because TryParse writes 0
                // on failure.
                int.TryParse(cell.spd, out point.speed);
                foreach (Alert alert in su.alertList)
                    alert.ProcessAlert(point);
            });
        }

        /// <summary>
        /// Loads the units at start and every minute. A new unit or a changed reporting interval
        /// is sent to its radio when the radio is registered.
        /// </summary>
        public void HandleAux()
        {
            // Starting from DateTime.MinValue makes the first pass load the units at once.
            DateTime lastLoad = DateTime.MinValue;
            RunLoop("Aux", delegate
            {
                if (DateTime.Now.Subtract(lastLoad).TotalMinutes >= 1)
                {
                    lastLoad = DateTime.Now;
                    // lastLoad is set before the load, so a failed load is tried again a minute
                    // later. unitsLoaded is set to true only here, and only after a successful
                    // load.
                    if (DB.LoadUnitInfo(gwID)) MotoTRBO_GW.unitsLoaded = true;
                }
                SUinfo su = SN_Queues.NewIntervalQueue.GetItem(1000);
                // Units whose radio is not registered (ARSon false) are taken off the queue
                // without a request being sent.
                if (su != null && su.ARSon)
                    LocationThread.SendTriggeredLocationRequest(su.suid, su.repInterval);
            });
        }

        public void HandleAddr()
        {
            // This runs once rather than in a loop, so addressLoaded keeps the result of this
            // single load.
            MotoTRBO_GW.addressLoaded = DB.LoadAddressList(gwID);
        }

        public void HandleSMS()
        {
            RunLoop("SMS", delegate
            {
                DB.checkSMSinDB();
                // The 3 s sleep inside the step sets how often the database is checked for texts.
                Thread.Sleep(3000);
            });
        }

        public void HandleSMSconf()
        {
            RunLoop("SMS_conf", delegate
            {
                SMSmsg msg = SN_Queues.confSMSQueue.GetItem(100);
                if (msg != null) DB.confirmSMS(msg);
            });
        }

        public void HandlePOLL()
        {
            DateTime lastCheck = DateTime.MinValue;
            RunLoop("POLL", delegate
            {
                // Poll requests are fetched at most every 3 s, and the first pass fetches at once.
                // capPlus chooses which of the two queries is used.
                if (DateTime.Now.Subtract(lastCheck).TotalSeconds >= 3)
                {
                    lastCheck = DateTime.Now;
                    if (MotoTRBO_GW.cfg.capPlus) DB.GetPollRequests();
                    else DB.GetPollRequests4Conventional();
                }

                POLLmsg sent;
                // Takes sent polls from the queue until it returns null, so their sent times are
                // written before the next answer is handled.
                while ((sent = SN_Queues.sentPOLLQueue.GetItem(0)) != null)
                    DB.UpdatePollSentTime(sent.DBid, sent.sent);

                POLLmsg answered = SN_Queues.recvPOLLQueue.GetItem(500);
                if (answered == null) return;
                if (MotoTRBO_GW.cfg.capPlus) DB.UpdatePollGPS(answered);
                else DB.UpdatePollGPSConventional(answered);
                // The answered poll leaves the pending list only after its GPS update has been
                // written. If the update throws, the entry stays in the list.
                lock (SN_Queues.ht_POLL_List.SyncRoot)
                    SN_Queues.ht_POLL_List.Remove(answered.DBid);
            });
        }

        public void StopDB()
        {
            DBars.StopDB();
            DBgps.StopDB();
        }
    }
}
