/*
 * Links the gateway service to a MySQL database. It loads units, alert definitions, addresses and
 * controller settings into the shared tables of SN_Queues. It writes positions, ARS events, text
 * messages, alert events and gateway status rows, and turns pending SMS and poll rows into items
 * on SN_Queues queues. A constructor must run before the query methods because they all build
 * their connections from the static connection string, and most of them also bind the static
 * gateway code. StartDB opens the one long-lived connection used by Insert_ARSmsg and
 * Insert_messages, while every other method opens a short connection of its own per call. Most
 * failures are logged through Utils.ConsWrite and returned as false, null or an empty result
 * rather than thrown.
 */
using System;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using OpenPOP.MIMEParser;
using OpenPOP.POP3;
using System.Diagnostics;


namespace NorviLin
{
    /// <summary>
    /// The shared connection and the connection flags belong to one instance, but the connection
    /// string, gateway code and check timer are static and so shared by every instance.
    /// Constructing a second instance replaces the connection string for all of them.
    /// </summary>
    public class DBhandle
    {
        public static string gatewayID;

        /// <summary>
        /// Long-lived connection opened by StartDB. Insert_ARSmsg and Insert_messages run their
        /// commands on it, so StartDB has to succeed before those two are called.
        /// </summary>
        MySqlConnection connection;
        MySqlCommand command;

        /// <summary>
        /// Static, so the last constructor called decides which database every instance reaches,
        /// including the static GetUnComputeAddr and UpdateAddressValue.
        /// </summary>
        private static String MyConString;

        private bool conStatus;
        /// <summary>
        /// True only when the shared connection exists and is in the Open state, so a null
        /// connection before StartDB reads as false. Reading the property also overwrites the
        /// conStatus field.
        /// </summary>
        public bool ConStatusGet
        {
            get
            {
                conStatus = false;
                if (connection != null)
                {
                    if (connection.State == System.Data.ConnectionState.Open)
                    {
                        conStatus = true;
                    }
                    else
                    {
                        conStatus = false;
                    }
                }
                return conStatus;
            }
        }
        /// <summary>
        /// Set true by StartDB after Open succeeds, and cleared by StopDB, CheckConnection and
        /// EvaluateDBQuerryError. The StartDB loop keeps running while it is false.
        /// </summary>
        public bool DBconnected = false;
        /// <summary>
        /// Lets StopDB end a StartDB retry loop running on another thread. StartDB sets it back to
        /// true each time it is entered.
        /// </summary>
        private bool running = false;
        /// <summary>
        /// Static timer handle that StopDB disposes and clears when it is set. CheckConnection has
        /// the TimerCallback signature that such a timer calls.
        /// </summary>
        private static System.Threading.Timer tCheckConnection;
        //Constructor with full connection string
        public DBhandle(string _MyConString, string _gatewayID)
        {
            // Both values go into static fields, so they take effect for every instance and for
            // the static methods.
            MyConString = _MyConString;
            gatewayID = _gatewayID;

        }
        /// <summary>
        /// Builds a key=value connection string with pooling off, so each Open creates a new
        /// physical connection. For example, server "db" and database "gw" give a string starting
        /// "SERVER=db; DATABASE=gw;". The gateway code is not set here.
        /// </summary>
        public DBhandle(string Server, string Database, string User, string Password)
        {
            MyConString = "SERVER=" + Server + "; DATABASE=" + Database + "; UID=" + User + "; PASSWORD=" + Password + "; Pooling=false;";
        }
        /// <summary>
        /// Blocks the calling thread until the shared connection opens or StopDB clears running.
        /// The loop wakes every 500 ms but only tries to connect when the counter is a multiple of
        /// 20. That means one attempt at once, then one every 20 × 500 ms, about 10 seconds.
        /// </summary>
        public void StartDB()
        {
            running = true;
            int trys = 0;
            while (DBconnected == false && running)
            {
                // trys is post-incremented, so the values 0, 20, 40 and so on trigger an attempt,
                // and the 19 passes in between only sleep.
                if (trys++ % 20 == 0)
                {
                    // Releases any earlier connection, failed or dropped, before a new connection
                    // object replaces it.
                    if (connection != null) connection.Close();
                    try
                    {
                        Utils.ConsWrite(DebugMSG_Type.always, "»»»»»»»»»»»»»»»»»»»»»»»»»»»»»»«««««««««««««««««««««««««««««««");
                        Utils.ConsWrite(DebugMSG_Type.always, "»»»»»»»»»»»»»»»» Connecting to MYSQL server ««««««««««««««««");
                        Utils.ConsWrite(DebugMSG_Type.always, "»»»»»»»»»»»»»»»»»»»»»»»»»»»»»»««««««««««««««««««««««««««««««");

                        // A new connection and command are built on every attempt. DBconnected
                        // becomes true only after Open returns, so an exception from Open leaves
                        // the loop running for the next attempt.
                        connection = new MySqlConnection(MyConString);
                        command = connection.CreateCommand();
                        connection.Open();
                        DBconnected = true;

                        Utils.ConsWrite(DebugMSG_Type.always, "»»»»»»»»»»»»»»»»»»»»»»»»»»»»»»««««««««««««««««««««««««««««««");
                        Utils.ConsWrite(DebugMSG_Type.always, "»»»»»»»»»»»»»»» MYSQL Connection established «««««««««««««««");
                        Utils.ConsWrite(DebugMSG_Type.always, "»»»»»»»»»»»»»»»»»»»»»»»»»»»»»»««««««««««««««««««««««««««««««");

                    }
                    catch (Exception e)
                    {
                        Utils.ConsWrite(DebugMSG_Type.always, e.ToString());
                        DBconnected = false;
                        Utils.ConsWrite(DebugMSG_Type.always, "---- Trying to reconnect to DB in 10 seconds.");
                    }
                }
                // The sleep also runs after a successful attempt, so StartDB returns about half a
                // second after connecting.
                Thread.Sleep(500);
            }
        }
        /// <summary>
        /// Clearing running first lets a concurrent StartDB loop exit at its next check. Any
        /// exception from closing or from disposing the timer is logged and swallowed.
        /// </summary>
        public void StopDB()
        {
            try
            {
                running = false;
                if (connection != null)
                    connection.Close();
                DBconnected = false;
                if (tCheckConnection != null)
                {
                    tCheckConnection.Dispose();
                    tCheckConnection = null;
                }
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "StopDB Error " + e.ToString());
            }
        }
        /// <summary>
        /// Only marks DBconnected false when the shared connection is no longer open. It does not
        /// try to reconnect.
        /// </summary>
        private void CheckConnection(object state)
        {
            try
            {
                Utils.ConsWrite(DebugMSG_Type.DB, "Checking DB connection :" + ConStatusGet);
                if (!ConStatusGet)
                {
                    DBconnected = false;
                }

            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
                DBconnected = false;
            }
        }
        /// <summary>
        /// Returns the controller address and ports for this gateway code. The result is null when
        /// no row matches or the query fails. If the join returns several rows, each builds a new
        /// object, so the last row wins.
        /// </summary>
        public ConnPlussCFG LoadGWConfig()
        {
            ConnPlussCFG connPlussConfig = null;
            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        // The column order here fixes the ordinal reads below: 0 is the IP text
                        // and 1 to 5 are the integer ports, in the order they are assigned.
                        lCommand.CommandText = "select cfg.ip,cfg.ars_port,cfg.lrrp_port,cfg.sms_port,cfg.receive_lrrp_port,cfg.receive_sms_port from connect_plus_contr as cfg inner join gateway as g on(cfg.id = g.contr_id) where g.code = @code;";
                        lCommand.Parameters.AddWithValue("@code", gatewayID);
                        lConnection.Open();
                        MySqlDataReader reader = lCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            connPlussConfig = new ConnPlussCFG();
                            connPlussConfig.IP = reader.GetString(0);
                            connPlussConfig.ars_port = reader.GetInt32(1);
                            connPlussConfig.lrrp_port = reader.GetInt32(2);
                            connPlussConfig.sms_port = reader.GetInt32(3);
                            connPlussConfig.r_lrrp_port = reader.GetInt32(4);
                            connPlussConfig.r_sms_port = reader.GetInt32(5);

                        }
                        reader.Close();
                    }
                    lConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "LoadGWConfig error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());

            }
            return connPlussConfig;
        }
        /// <summary>
        /// Converts the numeric code to its decimal text, so code 0 becomes "0" and selects the
        /// units that have no gateway.
        /// </summary>
        public bool LoadUnitInfo(long gatewayCode)
        {
            return LoadUnitInfo("" + gatewayCode);
        }
        /// <summary>
        /// Refreshes SN_Queues.ht_SUInfo from the unit table. Each unit row becomes a new SUinfo
        /// holding its alert definitions and replaces any entry with the same IMEI key. Units
        /// missing from the result are not removed here. Returns true when the outer query
        /// completes, even if some units failed to parse and were skipped.
        /// </summary>
        public bool LoadUnitInfo(string gatewayCode)
        {
            DateTime start = DateTime.Now;
            bool success = false;
            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        // A second connection is needed because the MySQL connector allows only
                        // one open reader per connection, and the outer reader keeps the first one
                        // busy. The alert query for each unit runs here.
                        using (MySqlConnection lConnection2 = new MySqlConnection(MyConString))
                        {
                            lConnection2.Open();
                            using (MySqlCommand lCommand2 = lConnection2.CreateCommand())
                            {
                                Utils.ConsWrite(DebugMSG_Type.DEV, "Getting subscriber info..");
                                // "0" selects units whose gateway_id is NULL. That query returns
                                // only four columns, so the ARS column is read only in the gateway
                                // branch.
                                if (gatewayCode != "0")
                                {
                                   lCommand.CommandText = "SELECT U.id, U.imei, U.reporting_seconds, U.name, IFNULL(lp.is_on, 0) || '' as ars  FROM unit as U INNER JOIN gateway as g ON (U.gateway_id = g.id) LEFT JOIN last_position as lp ON (U.id = lp.unit_id) WHERE g.code = @code AND (is_deactivated != 1) AND (is_deleted != 1);";
                                   lCommand.Parameters.AddWithValue("@code", gatewayCode);
                                }
                                else
                                {
                                    lCommand.CommandText = "select u.id, imei, reporting_seconds, name from unit as u where u.gateway_id is NULL AND (is_deactivated != 1) AND (is_deleted != 1);";
                                }
                                MySqlDataReader reader = lCommand.ExecuteReader();
                                int unitcount = 0;
                                int _newUnits = 0;
                                while (reader.Read())
                                {
                                    try
                                    {
                                        int dbid = reader.GetInt32(0);
                                        // The IMEI is read as a 64-bit integer and turned into its
                                        // decimal text. That text is the key into ht_SUInfo and
                                        // the suid used by the SMS and poll methods.
                                        string suid = "" + reader.GetInt64(1);
                                        SUinfo SUi = new SUinfo();
                                        SUi.DBid = dbid;
                                        SUi.suid = suid;
                                        // Guards the read of column 4, which exists only in the
                                        // gateway query. In the "0" branch, ARSon keeps the SUinfo
                                        // default.
                                        if (gatewayCode != "0")
                                            SUi.ARSon = reader.GetInt32(4) == 1;
                                        SUi.repInterval = reader.GetInt32(2);
                                        String unitName = reader.GetString(3);
                                        bool _newInterval = false;

                                        // Each load builds a fresh alert list, so definitions
                                        // removed or deactivated in the database drop off the unit
                                        // once it is reloaded.
                                        SUi.alertList = new List<Alert>();

                                        // Reuses lCommand2, replacing its text for every unit.
                                        // Only definitions linked to this unit's database id with
                                        // is_deactivated = 0 are returned.
                                        lCommand2.CommandText = "select ad.id, ad.class, ad.digitals_value, ad.name, ad.digital_alert_description, ad.max_speed_in_miles from alert_definition as ad  inner join unit_alert_definition as uad on (ad.id = uad.alert_definition_id)  where uad.unit_alert_definitions_id = " + dbid + " and ad.is_deactivated = 0;";

                                        MySqlDataReader reader2 = lCommand2.ExecuteReader();
                                        while (reader2.Read())
                                        {
                                            try
                                            {
                                                Alert _alert = new Alert();
                                                _alert.UnitDbID = dbid;
                                                _alert.UnitIMEI = suid;
                                                _alert.UnitName = unitName;
                                                _alert.AlertDbID = reader2.GetInt32(0);  
                                                
                                                _alert.Alert_class = reader2.GetString(1);

                                                // Nullable columns get neutral defaults: 0 for the
                                                // digital mask and the speed, and "" for the name
                                                // and description. Columns 0 and 1 are read without
                                                // a NULL check, so a NULL there throws into the
                                                // catch below and only that alert is skipped.
                                                if (!reader2.IsDBNull(2))
                                                    _alert.DImask1 = reader2.GetInt32(2);
                                                else
                                                    _alert.DImask1 = 0;

                                                if (!reader2.IsDBNull(3))
                                                    _alert.Alert_name = reader2.GetString(3);
                                                else
                                                    _alert.Alert_name = "";

                                                if (!reader2.IsDBNull(4))
                                                    _alert.Alert_description = reader2.GetString(4);
                                                else
                                                    _alert.Alert_description = "";

                                                if (!reader2.IsDBNull(5))
                                                    _alert.Speed = reader2.GetInt32(5);
                                                else
                                                    _alert.Speed = 0;

                                                // Maps the stored class name to a type: the digital
                                                // alert class gives DI and the speed alert class
                                                // gives SPEED. Any other string leaves Type at its
                                                // default, but the alert is still added to the list.
                                                switch (_alert.Alert_class)
                                                {
                                                    case ("norritor.DigitalAlertDefinition"):
                                                        _alert.Type = Alert_TYPE.DI;
                                                        break;

                                                    case ("norritor.SpeedAlertDefinition"):
                                                        _alert.Type = Alert_TYPE.SPEED;
                                                        break;
                                                }

                                                SUi.alertList.Add(_alert);
                                            }
                                            catch (Exception ex)
                                            {
                                                Utils.ConsWrite(DebugMSG_Type.always, "LoadUnitInfo (ALERTS)error...");
                                                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
                                            }
                                            
                                        }
                                        reader2.Close();
                                        unitcount++;

                                        // Adds and replaces happen under the table's SyncRoot, so
                                        // other threads that lock the same object see whole
                                        // entries.
                                        lock (SN_Queues.ht_SUInfo.SyncRoot)
                                        {
                                            if (SN_Queues.ht_SUInfo != null)
                                            {
                                                if (SN_Queues.ht_SUInfo.ContainsKey(suid))
                                                {
                                                    // A changed reporting interval counts as new. For
                                                    // example, if the stored interval is 60 seconds and
                                                    // the database now says 30, the entry is replaced
                                                    // and the unit is queued for the new interval.
                                                    if (((SUinfo)SN_Queues.ht_SUInfo[suid]).repInterval != SUi.repInterval) _newInterval = true;
                                                    SN_Queues.ht_SUInfo[suid] = SUi;
                                                }
                                                else
                                                {
                                                    // A unit not seen before is counted in _newUnits and
                                                    // always queued for its interval.
                                                    _newInterval = true;
                                                    _newUnits++;
                                                    SN_Queues.ht_SUInfo.Add(suid, SUi);
                                                }
                                            }
                                        }

                                        // Only new units or changed intervals reach
                                        // NewIntervalQueue. An unchanged unit is replaced in the
                                        // table without being posted.
                                        if (_newInterval)
                                        {
                                            SN_Queues.NewIntervalQueue.PostItem(SUi);
                                        }
                                        else
                                        {
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure for one unit, such as a NULL name, happens
                                        // before the table update. It is logged, the loop moves to
                                        // the next row, and that unit keeps whatever entry the
                                        // table already had.
                                        Utils.ConsWrite(DebugMSG_Type.always, "LoadUnitInfo (parsing unit error)");
                                        Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
                                    }
                                }
                                reader.Close();
                                // unitcount counts the units whose alerts were read, and _newUnits
                                // counts only those added under a new key.
                                Utils.ConsWrite(DebugMSG_Type.always, string.Format("Loaded {0} units [{1} new] in {2} ms", unitcount, _newUnits, (DateTime.Now.Subtract(start)).TotalMilliseconds));
                            }
                            lConnection2.Close();
                        }
                    }
                    lConnection.Close();
                }

                success = true;
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "_____________________");
                Utils.ConsWrite(DebugMSG_Type.always, "LoadUnitInfo error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
                success = false;

            }
            TimeSpan span = DateTime.Now.Subtract(start);
            // Reports the total size of the shared table, which can include units kept from
            // earlier loads as well as the ones read now.
            Utils.ConsWrite(DebugMSG_Type.GEOF, "Done loading " + SN_Queues.ht_SUInfo.Count + " units from DB!!!!!! delta: " + span.Milliseconds + " msecs");
            return success;
        }
        /// <summary>
        /// Loads stored addresses into SN_Queues.ht_addressList keyed by address hash, adding new
        /// keys and replacing existing ones. Nothing is removed. The parameter hides the static
        /// gatewayID, so the caller's value selects the rows, and "0" means addresses without a
        /// gateway.
        /// </summary>
        public bool LoadAddressList(string gatewayID)
        {
            bool success = false;
            try
            {
                Utils.ConsWrite(DebugMSG_Type.DB, "Getting Addresses .");
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        if (gatewayID != "0")
                        {
                            lCommand.CommandText = "select adr.address_hash, adr.address, adr.latitude, adr.longitude from address as adr where adr.gateway_id = (select id from gateway where code=@code);";
                            lCommand.Parameters.AddWithValue("@code", gatewayID);
                        }
                        else
                        {
                            lCommand.CommandText = "select adr.address_hash, adr.address, adr.latitude, adr.longitude from address as adr where adr.gateway_id is NULL;";
                        }
                        MySqlDataReader reader = lCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            Address _Address = new Address();
                            _Address.addr_hash = reader.GetString(0);

                            // An address whose text has not been computed yet is stored as NULL
                            // (see Insert_AddressList) and is kept here as an empty string.
                            _Address.Value = reader.IsDBNull(1) ? "" : reader.GetString(1);
                            // Coordinates are read as float and kept as their default string form.
                            _Address.lat = reader.GetFloat(2).ToString();
                            _Address.lng = reader.GetFloat(3).ToString();

                            // Takes the same SyncRoot lock as other users of the address table, so
                            // each add or replace is atomic for them.
                            lock (SN_Queues.ht_addressList.SyncRoot)
                            {
                                if (SN_Queues.ht_addressList != null)
                                {
                                    if (SN_Queues.ht_addressList.ContainsKey(_Address.addr_hash))
                                    { 
                                        SN_Queues.ht_addressList[_Address.addr_hash] = _Address;
                                    }
                                    else
                                    {
                                        SN_Queues.ht_addressList.Add(_Address.addr_hash, _Address);
                                    }
                                }
                            }
                        }
                        reader.Close();
                    }
                    lConnection.Close();
                }
                success = true;
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "LoadAddressList error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
            }
            return success;
        }
        /// <summary>
        /// Records an ARS on/off event for a unit database id on the shared connection from
        /// StartDB. An id of 0 returns false without a query. Any message other than exactly "ON"
        /// is stored as off. Errors go to EvaluateDBQuerryError, which reports a duplicate row as
        /// success.
        /// </summary>
        public bool Insert_ARSmsg(int DBsuid, String p_message)
        {
            DateTime start = DateTime.Now;
            try
            {
                if (DBsuid == 0) return false;
                // The timestamp is the current UTC time at insert, not a time carried by the
                // message.
                String commandStr = "INSERT into ars_message (message_time,unit_id,is_on) values ('" + DateTime.Now.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") + "'," + DBsuid + "," + (p_message == "ON" ? 1 : 0) + ")";
                MySqlCommand insertCommand = new MySqlCommand(commandStr, connection);
                insertCommand.ExecuteNonQuery();
                Utils.ConsWrite(DebugMSG_Type.DB, String.Format("ARS inserted in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                return true;
            }
            catch (Exception ex)
            {
                return EvaluateDBQuerryError("Insert ARS", ex);
            }
        }
        private void Update_ARSlp(int arsID)
        {
        }
        /// <summary>
        /// Stores a new address row for a cell's coordinates with NULL address text.
        /// GetUnComputeAddr picks such rows up later, and UpdateAddressValue fills them in by hash.
        /// Coordinates are rounded to 4 decimals, so 44.4267891 becomes 44.4268.
        /// </summary>
        public void Insert_AddressList(htCell_t cell)
        {
            DateTime start = DateTime.Now;
            Address _address = new Address(cell);
            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    String commandAddressStr = "INSERT into address (address_hash,address,gateway_id,latitude,longitude) values (@hash,NULL,(select id from gateway where code=@code)," + Math.Round(cell.d_lat, 4) + "," + Math.Round(cell.d_lng, 4) + ")";
                    MySqlCommand insertCommandAddress = new MySqlCommand(commandAddressStr, lConnection);
                    insertCommandAddress.Parameters.AddWithValue("@hash", _address.addr_hash);
                    insertCommandAddress.Parameters.AddWithValue("@code", gatewayID);
                    // Only the hash was needed from the Address object, and it was read when the
                    // parameter was added just above.
                    _address = null;
                    lConnection.Open();
                    insertCommandAddress.ExecuteNonQuery();
                    lConnection.Close();
                    Utils.ConsWrite(DebugMSG_Type.always, String.Format("Address inserted in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                }
            }
            catch (Exception ex)
            {
                // Duplicate-key failures, matched by the exception text, are expected when the
                // hash already exists and are ignored silently. All other failures are logged and
                // not rethrown.
                if (!ex.ToString().Contains("Duplicate"))
                {
                    Utils.ConsWrite(DebugMSG_Type.always, "Error inserting Address in database");
                    Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Writes one position for a cell on the shared connection. If Utils.GetDBidFromSUID maps
        /// the IMEI to -1, the call is logged and returns false without touching the database.
        /// Database errors go through EvaluateDBQuerryError, so a duplicate row counts as success
        /// and a lost connection triggers a blocking reconnect.
        /// </summary>
        public bool Insert_messages(htCell_t cell)
        {
            DateTime start = DateTime.Now;
            Address _address = new Address(cell);

            int DBid = Utils.GetDBidFromSUID(cell.suid);

            if (DBid == -1)
            {
                Utils.ConsWrite(DebugMSG_Type.GPS, "Unit <" + cell.suid + "> not assign to this GW!!!");
                LOGS.LOG("Unit <" + cell.suid + "> not assign to this GW!!!");

                return false;
            }
            try
            {
                LOGS.LOG("Unit <" + cell.suid + ">Time AFTER UTC conversion:" + cell.location_time.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss"));

                // The insert names no columns, so the value order must match the table: time, unit
                // id, address hash, two zeros, latitude, longitude, speed. location_time is
                // converted to UTC first, and coordinates are rounded to 5 decimals, so 44.426789
                // becomes 44.42679.
                string commandUnitStr = "INSERT into position_message "
                + " values ('" + cell.location_time.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss")
                 + "'," + DBid + ","
                 + "@hash"
                 + ",0,0,"
                 + Math.Round(cell.d_lat, 5) + ","
                 + Math.Round(cell.d_lng, 5) + ","
                 + cell.spd + ")";

                LOGS.LOG(commandUnitStr);

                MySqlCommand insertCommandUnit = new MySqlCommand(commandUnitStr, connection);
                insertCommandUnit.Parameters.AddWithValue("@hash", _address.addr_hash);
                // CommandTimeout is in seconds, so this insert may wait up to 500 seconds instead
                // of the usual 30 before failing.
                insertCommandUnit.CommandTimeout = 500;
                insertCommandUnit.ExecuteNonQuery();
                Utils.ConsWrite(DebugMSG_Type.always, String.Format("Position inserted in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                return true;
            }
            catch (Exception ex)
            {
                return EvaluateDBQuerryError("Insert GPS", ex);
            }


        }
        private void Update_lastpos(string addr_hash)
        {
        }
        
        /// <summary>
        /// Static, so it needs no instance. It queues up to 100 coordinates whose address text is
        /// still NULL onto SN_Queues.computeAddressQueue. Rows stay NULL until UpdateAddressValue
        /// writes them, so a later call can queue the same coordinates again.
        /// </summary>
        public static void GetUnComputeAddr()
        {
            try
            {
                Utils.ConsWrite(DebugMSG_Type.DEV, "GetUnComputeAddr.");
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        lCommand.CommandText = "SELECT latitude, longitude FROM address where gateway_id=@gateway and address is NULL LIMIT 100;";
                        lCommand.Parameters.AddWithValue("@gateway", gatewayID);
                        MySqlDataReader reader = lCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            Address _addr = new Address(reader.GetDouble(0),reader.GetDouble(1));
                            SN_Queues.computeAddressQueue.PostItem(_addr);
                        }
                        reader.Close();
                    }
                    lConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "GetUnComputeAddr error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
            }
        }
        /// <summary>
        /// Static. Writes the computed address text to the row with the matching hash. A hash with
        /// no matching row changes nothing and raises no error. On failure, only the exception
        /// message is logged.
        /// </summary>
        public static void UpdateAddressValue(Address addr)
        {
            DateTime start = DateTime.Now;
            try
            {
                MySqlConnection lConnection = new MySqlConnection(MyConString);

                String commandAddressStr = "update address set address=@value where address_hash=@hash;";
                Utils.ConsWrite(DebugMSG_Type.DB, "UpdateAddressValue in DB: " + commandAddressStr);
                MySqlCommand updateCommandAddress = new MySqlCommand(commandAddressStr, lConnection);
                updateCommandAddress.Parameters.AddWithValue("@value", addr.Value);
                updateCommandAddress.Parameters.AddWithValue("@hash", addr.addr_hash);
                lConnection.Open();
                updateCommandAddress.ExecuteNonQuery();
                lConnection.Close();
                Utils.ConsWrite(DebugMSG_Type.always, String.Format("Update Address inserted in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "UpdateAddressValue error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.Message);
            }
        }

        /// <summary>
        /// Records the gateway connection status as is_connected, with the current UTC time,
        /// resolving the gateway id from the code inside the insert. The parameter hides the static
        /// gatewayID. Any failure is logged and gives false.
        /// </summary>
        public bool Insert_GW_status(string gatewayID, int status)
        {
            DateTime start = DateTime.Now;
            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    String commandStr = 
                        "INSERT into gateway_status (date_created,gateway_id,is_connected) values ('" 
                        + DateTime.Now.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") + "'," 
                        + "(select id from gateway where code=@code)," 
                        + status + ")";
                    
                    MySqlCommand insertCommand = new MySqlCommand(commandStr, lConnection);
                    insertCommand.Parameters.AddWithValue("@code", gatewayID);

                    lConnection.Open();
                    insertCommand.ExecuteNonQuery();
                    lConnection.Close();
                }
                Utils.ConsWrite(DebugMSG_Type.DB, string.Format("GW Status inserted in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                return true;
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "Error inserting gateway status in database");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Same as the two-argument form, with an extra message column. The message is bound as a
        /// parameter, so its text is stored exactly as given.
        /// </summary>
        public bool Insert_GW_status(string gatewayID, int status, string message)
        {
            DateTime start = DateTime.Now;
            try
            {
                MySqlConnection lConnection = new MySqlConnection(MyConString);
                String commandStr = "INSERT into gateway_status (date_created,gateway_id, is_connected, message) values ('" + DateTime.Now.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") + "',(select id from gateway where code=@code)," + status + ",@message)";
                MySqlCommand insertCommand = new MySqlCommand(commandStr, lConnection);
                insertCommand.Parameters.AddWithValue("@code", gatewayID);
                insertCommand.Parameters.AddWithValue("@message", message);

                lConnection.Open();
                insertCommand.ExecuteNonQuery();
                lConnection.Close();
                Utils.ConsWrite(DebugMSG_Type.DB, string.Format("GW Status inserted in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                return true;
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "Error inserting gateway status in database");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Records that an alert fired, using the alert definition id and unit database id carried
        /// by the Alert, stamped with the current UTC time. Failures are logged and not reported to
        /// the caller.
        /// </summary>
        public void Insert_Alert_Event(Alert alert)
        {
            DateTime start = DateTime.Now;
            try
            {
                MySqlConnection lConnection = new MySqlConnection(MyConString);
                String commandStr = "INSERT into alert_event (date_created,alert_type_id,unit_id) values ('" + DateTime.Now.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") + "'," + alert.AlertDbID + "," + alert.UnitDbID +")";
                Console.WriteLine("query:" + commandStr);
                MySqlCommand insertCommand = new MySqlCommand(commandStr, lConnection);
                lConnection.Open();
                insertCommand.ExecuteNonQuery();
                lConnection.Close();
                Utils.ConsWrite(DebugMSG_Type.DB, string.Format("Alert inserted in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "Error inserting gateway status in database");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
            }
        }
        /// <summary>
        /// Fills alert.Notification_email with contact addresses when the definition's notification
        /// type has email on. Of the four flags read, only column 2 is used, and if several rows
        /// match, the last one decides. Addresses are appended, so the list must already exist and
        /// a repeated call adds them again.
        /// </summary>
        public void Get_Alert_Notification(Alert alert)
        {
            try
            {
                Utils.ConsWrite(DebugMSG_Type.DEV, "GetUnComputeAddr.");
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        lCommand.CommandText = "SELECT ant.call_notification, ant.desktop, ant.email, ant.sms FROM alert_notification_type as ant inner join alert_definition as ad on (ant.id = ad.notification_type_id) where ad.id=" + alert.AlertDbID;
                        MySqlDataReader reader = lCommand.ExecuteReader();
                        {
                            bool _email = false;
                            while (reader.Read())
                            {
                                _email = reader.GetBoolean(2);
                            }
                            reader.Close();
                            if (_email)
                            {
                                lCommand.CommandText = "SELECT c.email FROM contact as c inner join alert_definition_contact as adc on (c.id = adc.contact_id ) where adc.alert_definition_recipients_id=" + alert.AlertDbID;
                                // The same command object is reused, and the first reader is
                                // closed beforehand, since the connection can hold only one open
                                // reader.
                                reader = lCommand.ExecuteReader();
                                while (reader.Read())
                                {
                                    alert.Notification_email.Add(reader.GetString(0));
                                }
                                reader.Close();
                            } 
                        }
                    }
                    lConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "Get_Alert_Notification error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
            }
        }

        /// <summary>
        /// Stores an incoming text message for the unit whose IMEI is p_radioID. The unit id comes
        /// from the in-memory ht_SUInfo filled by LoadUnitInfo, so an IMEI not loaded yet gives 0
        /// and the call returns false without a query. Both stored times are the current UTC time,
        /// and the row is typed 'IN'.
        /// </summary>
        public bool insertSMSinDB(string p_radioID, string p_message)
        {
            DateTime start = DateTime.Now;
            try
            {
                int unit_id = 0;
                lock (SN_Queues.ht_SUInfo.SyncRoot)
                {
                    if (SN_Queues.ht_SUInfo != null)
                    {
                        if (SN_Queues.ht_SUInfo.ContainsKey(p_radioID))
                            unit_id = ((SUinfo)SN_Queues.ht_SUInfo[p_radioID]).DBid;
                    }
                }
                if (unit_id == 0)
                {
                    Utils.ConsWrite(DebugMSG_Type.Debug, "[SMS] Unit with IMEI:" + p_radioID + " not found in DB!!!!");
                    LOGS.LOG("Unit with IMEI:" + p_radioID + " not found in DB!!!!");
                    return false;
                }

                using (MySqlConnection connection = new MySqlConnection(MyConString))
                {
                    String commandStr = "insert into text_message (message_content,unit_id,date_created,time_sent_or_received,message_type) values (@message," + unit_id + ",'" + DateTime.Now.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") + "','" + DateTime.Now.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") + "','IN')";
                    MySqlCommand insertCommand = new MySqlCommand(commandStr, connection);
                    insertCommand.Parameters.AddWithValue("@message", p_message);
                    connection.Open();
                    insertCommand.ExecuteNonQuery();
                    connection.Close();
                }
                Utils.ConsWrite(DebugMSG_Type.DB, String.Format("SMS inserted in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                return true;
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "Error inserting SMS in DB\n" + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Marks one text message row as read by id. checkSMSinDB calls it when it first queues a
        /// message. Errors are only logged.
        /// </summary>
        public void UpdateSMSRead(int DBid)
        {
            DateTime start = DateTime.Now;
            try
            {
                MySqlConnection connection = new MySqlConnection(MyConString);
                String commandStr = "update text_message set is_read=1 where id =" + DBid;
                MySqlCommand sqlupdate = new MySqlCommand(commandStr, connection);
                connection.Open();
                sqlupdate.ExecuteNonQuery();
                connection.Close();
                Utils.ConsWrite(DebugMSG_Type.always, String.Format("SMS Read Updated in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
            }
            catch (Exception ex) { Utils.ConsWrite(DebugMSG_Type.always, "Error in UpdateSMSRead: " + ex.ToString()); }
        }
        /// <summary>
        /// Marks an outgoing message as sent and stamps the current UTC time. Once is_sent is 1,
        /// the row no longer matches the pending queries in checkSMSinDB and CheckSMSinDB_for_unit.
        /// </summary>
        public void confirmSMS(SMSmsg p_msg)
        {
            DateTime start = DateTime.Now;
            try
            {
                using (MySqlConnection connection = new MySqlConnection(MyConString))
                {
                    String commandStr = "update text_message set is_sent=1,time_sent_or_received='" +
                        DateTime.Now.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") +
                        "' where id=" + p_msg.DBmsg_id;
                    MySqlCommand sqlupdate = new MySqlCommand(commandStr, connection);
                    connection.Open();
                    sqlupdate.ExecuteNonQuery();
                    connection.Close();
                }
                Utils.ConsWrite(DebugMSG_Type.DB, String.Format("SMS Confirmed in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
            }
            catch (Exception ex) { Utils.ConsWrite(DebugMSG_Type.always, "Could not update SMS Confirm: " + ex.ToString()); }
        }
        /// <summary>
        /// Polls for unsent outgoing messages for this gateway created in the last 24 hours (UTC)
        /// and posts each to SN_Queues.sendSMSQueue unless it is already pending. A message is
        /// pending when it is in ht_ReadSMSFromDB_List or waitConfSMSList. An entry that has waited
        /// for confirmation more than 5 minutes is dropped from both lists, so the message is sent
        /// again.
        /// </summary>
        public void checkSMSinDB()
        {
            DateTime start = DateTime.Now;
            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        lCommand.CommandText = "select tm.id,u.imei,tm.message_content from text_message as tm inner join unit as u on(tm.unit_id = u.id) inner join gateway as g on(u.gateway_id = g.id) where g.code = @code and tm.message_type = 'OUT' and tm.is_sent = 0  AND tm.date_created > '" + String.Format("{0:yyyy-MM-dd H:mm:ss}", DateTime.UtcNow.AddHours(-24)) + "';";
                        lCommand.Parameters.AddWithValue("@code", gatewayID);
                        MySqlDataReader reader = lCommand.ExecuteReader();
                        List<SMSmsg> _outMsgs = new List<SMSmsg>();
                        while (reader.Read())
                        {
                            LOGS.LOG("@SMS@ Analyzing message: " + reader.GetInt32(0) + ", " + reader.GetInt64(1) + ", " + reader.GetString(2));
                            SMSmsg tmp_msg = new SMSmsg();
                            tmp_msg.conf = true;
                            tmp_msg.suid = "" + reader.GetInt64(1);
                            tmp_msg.msg = reader.GetString(2);
                            // The id is read as unsigned 32-bit here, and that value is the key
                            // used in both pending lists.
                            tmp_msg.DBmsg_id = reader.GetUInt32(0);

                            _outMsgs.Add(tmp_msg);
                        }
                        reader.Close();
                        int count = 0;
                        foreach (SMSmsg _msg in _outMsgs)
                        {
                            int _fInd = -1;
                            int _dbInd = 0;
                            lock(SN_Queues.waitConfSMSList.SyncRoot)
                            {
                                SMSmsg _sm_tmp = null;
                                // Linear search by message id. _fInd ends as the index of the
                                // match or stays -1 when the message is not waiting.
                                foreach (SMSmsg _wMSG in SN_Queues.waitConfSMSList)
                                {
                                    if (_msg.DBmsg_id == _wMSG.DBmsg_id)
                                    {
                                        _fInd = _dbInd;
                                        // For example, a message posted 7 minutes ago and still
                                        // unconfirmed is picked for resending, while one posted 2
                                        // minutes ago keeps _fInd set and is skipped below.
                                        if (((DateTime.Now.Subtract(_wMSG.waitConfSMSList_time)).TotalMinutes > 5))
                                        {
                                            _sm_tmp = _wMSG;
                                        }
                                        break;
                                    }
                                    _dbInd++;
                                }

                                // Resetting _fInd and removing both records makes the stale
                                // message look new, so the check below queues it again.
                                if (_sm_tmp != null)
                                {
                                    _fInd = -1;
                                    SN_Queues.ht_ReadSMSFromDB_List.Remove(_msg.DBmsg_id);
                                    SN_Queues.waitConfSMSList.Remove(_sm_tmp);
                                }

                            }
                            // Both conditions must hold: the message is not waiting for
                            // confirmation and was not already read in an earlier poll.
                            // ht_ReadSMSFromDB_List is checked and updated outside the
                            // waitConfSMSList lock.
                            if ((_fInd == -1) && (!SN_Queues.ht_ReadSMSFromDB_List.Contains(_msg.DBmsg_id)))
                            {
                                SN_Queues.ht_ReadSMSFromDB_List.Add(_msg.DBmsg_id, _msg);
                                LOGS.LOG("@SMS@ Message added to sendSMSQueue");
                                // The unsigned id is turned back into an int through its decimal
                                // text before marking the row read.
                                UpdateSMSRead(Int32.Parse("" + _msg.DBmsg_id));
                                SN_Queues.sendSMSQueue.PostItem(_msg);
                                count++;
                            }
                            else
                            {
                                LOGS.LOG("@SMS@ Message already in SN_Queues.waitConfSMSList... no need to send it again");
                            }
                        }
                        if (count > 0)
                            Utils.ConsWrite(DebugMSG_Type.DB, "■■■ Got " + count + " SMS requests");
                        Utils.ConsWrite(DebugMSG_Type.always, String.Format("SMS Received in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                    }
                    lConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "checkSMSinDB error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
            }
        }
        /// <summary>
        /// Returns the unsent outgoing messages for one unit by IMEI, with no time limit, without
        /// touching the queues and without marking rows read. Returns an empty list when the IMEI
        /// is not in ht_SUInfo or the query fails.
        /// </summary>
        public List<SMSmsg> CheckSMSinDB_for_unit(string p_radioID)
        {
            List<SMSmsg> _outMsgs = new List<SMSmsg>();
            try
            {
                int unit_id = 0;
                lock (SN_Queues.ht_SUInfo.SyncRoot)
                {
                    if (SN_Queues.ht_SUInfo != null)
                    {
                        if (SN_Queues.ht_SUInfo.ContainsKey(p_radioID))
                            unit_id = ((SUinfo)SN_Queues.ht_SUInfo[p_radioID]).DBid;
                    }
                }
                if (unit_id == 0)
                {
                    Utils.ConsWrite(DebugMSG_Type.Debug, "Unit with IMEI:" + p_radioID + " not found in DB!!!!");
                    LOGS.LOG("Unit with IMEI:" + p_radioID + " not found in DB!!!!");
                    return _outMsgs;
                }

                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        lCommand.CommandText = "select tm.id,u.imei,tm.message_content from text_message as tm inner join unit as u on(tm.unit_id = u.id) inner join gateway as g on(u.gateway_id = g.id) where g.code = @code and tm.message_type = 'OUT' and tm.is_sent = 0 and tm.unit_id=" + unit_id + ";";
                        lCommand.Parameters.AddWithValue("@code", gatewayID);
                        MySqlDataReader reader = lCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            Utils.ConsWrite(DebugMSG_Type.DEV, "Analyzing message: " + reader.GetInt32(0) + ", " + reader.GetInt64(1) + ", " + reader.GetString(2));
                            SMSmsg tmp_msg = new SMSmsg();
                            tmp_msg.conf = true;
                            tmp_msg.suid = "" + reader.GetInt64(1);
                            tmp_msg.msg = reader.GetString(2);
                            tmp_msg.DBmsg_id = reader.GetUInt32(0);
                            _outMsgs.Add(tmp_msg);
                        }
                        reader.Close();
                    }
                    lConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "Error CheckSMSinDB_for_unit \n" + ex.ToString());
            }
            return _outMsgs;
        }
        /// <summary>
        /// Works like GetPollRequests but only takes polls created in the last 10 minutes (UTC),
        /// and it posts the send commands after the reader loop. Every returned row is marked read
        /// in the database, even when its id was already in ht_POLL_List and no command was built.
        /// </summary>
        public void GetPollRequests4Conventional()
        {
            DateTime start = DateTime.Now;

            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        // The cutoff is 10 minutes before now in UTC. For example, at 12:30 UTC
                        // only polls created after 12:20 qualify.
                        DateTime _lastDay = DateTime.Now.ToUniversalTime().AddMinutes(-10);

                        lCommand.CommandText = "select p.id,u.imei,p.date_created from poll as p inner join unit as u on(p.unit_id = u.id) inner join gateway as g on(u.gateway_id = g.id) where g.code = @code and is_read=0 and p.date_created > '" + String.Format("{0:yyyy-MM-dd H:mm:ss}", _lastDay) + "';";
                        lCommand.Parameters.AddWithValue("@code", gatewayID);

                        MySqlDataReader reader = lCommand.ExecuteReader();
                        int count = 0;
                        // Commands are collected under the lock and posted to locationQueue only
                        // after the loop, so ht_POLL_List is not held while posting.
                        List<MotoTRBOcmdMsg> cmdMsgsTMP = new List<MotoTRBOcmdMsg>();
                        while (reader.Read())
                        {
                            count++;
                            POLLmsg tmp_msg = new POLLmsg();
                            tmp_msg.DBid = reader.GetInt32(0);
                            tmp_msg.suid = "" + reader.GetInt64(1);
                            tmp_msg.created = reader.GetDateTime(2);
                            tmp_msg.read = DateTime.Now.ToUniversalTime();

                            lock (SN_Queues.ht_POLL_List.SyncRoot)
                            {
                                if (!SN_Queues.ht_POLL_List.ContainsKey(tmp_msg.DBid))
                                {
                                    SN_Queues.ht_POLL_List.Add(tmp_msg.DBid, tmp_msg);
                                    MotoTRBOcmdMsg cmdMsg = new MotoTRBOcmdMsg();
                                    cmdMsg.m_cmd = (int)MotoTRBOcmd.SEND_POLL;
                                    cmdMsg.m_suid = tmp_msg.suid;
                                    cmdMsg.m_payload = "" + tmp_msg.DBid;

                                    cmdMsgsTMP.Add(cmdMsg);
                                }
                            }
                            // Marks each row read on a separate connection per call, whether or
                            // not a command was built for it.
                            UpdatePollReadTime(tmp_msg.DBid);
                        }
                        reader.Close();

                        if (count > 0)
                            Utils.ConsWrite(DebugMSG_Type.DB, "■■■ Got " + count + " poll requests");

                        foreach (MotoTRBOcmdMsg msg in cmdMsgsTMP)
                        {
                            SN_Queues.locationQueue.PostItem(msg);
                        }
                    }
                    lConnection.Close();
                    Utils.ConsWrite(DebugMSG_Type.DB, String.Format("Poll requests received in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "GetPollRequests error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
            }
        }
        
        /// <summary>
        /// Turns every unread poll for this gateway into a send-poll command on
        /// SN_Queues.locationQueue, with the poll's database id as text for the payload.
        /// ht_POLL_List, keyed by that id, keeps a poll from being queued twice while it is tracked
        /// in memory. Each row is then marked read.
        /// </summary>
        public void GetPollRequests()
        {
            DateTime start = DateTime.Now;

            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        lCommand.CommandText = "select p.id,u.imei,p.date_created from poll as p inner join unit as u on(p.unit_id = u.id) inner join gateway as g on(u.gateway_id = g.id) where g.code = @code and is_read=0;";
                        lCommand.Parameters.AddWithValue("@code", gatewayID);
                        MySqlDataReader reader = lCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            POLLmsg tmp_msg = new POLLmsg();
                            tmp_msg.DBid = reader.GetInt32(0);
                            tmp_msg.suid = "" + reader.GetInt64(1);
                            tmp_msg.created = reader.GetDateTime(2);
                            tmp_msg.read = DateTime.Now.ToUniversalTime();

                            lock (SN_Queues.ht_POLL_List.SyncRoot)
                            {
                                if (!SN_Queues.ht_POLL_List.ContainsKey(tmp_msg.DBid))
                                {
                                    SN_Queues.ht_POLL_List.Add(tmp_msg.DBid, tmp_msg);
                                    MotoTRBOcmdMsg cmdMsg = new MotoTRBOcmdMsg();
                                    cmdMsg.m_cmd = (int)MotoTRBOcmd.SEND_POLL;
                                    cmdMsg.m_suid = tmp_msg.suid;
                                    cmdMsg.m_payload = "" + tmp_msg.DBid;

                                    SN_Queues.locationQueue.PostItem(cmdMsg);
                                    Utils.ConsWrite(DebugMSG_Type.DEV, "Poll for:" + tmp_msg.suid + " added to loc queue ");
                                }
                            }
                            UpdatePollReadTime(tmp_msg.DBid);
                        }
                        reader.Close();
                    }
                    lConnection.Close();
                    Utils.ConsWrite(DebugMSG_Type.always, String.Format("Poll requests received in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "GetPollRequests error...");
                Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
            }
        }

        /// <summary>
        /// Sets is_read on one poll row and is called for each row by both poll readers. Errors are
        /// only logged.
        /// </summary>
        public void UpdatePollReadTime(int DBid)
        {
            DateTime start = DateTime.Now;
            try
            {
                MySqlConnection connection = new MySqlConnection(MyConString);
                String commandStr = "update poll set is_read=1 where id =" + DBid;
                MySqlCommand sqlupdate = new MySqlCommand(commandStr, connection);
                connection.Open();
                sqlupdate.ExecuteNonQuery();
                connection.Close();
                Utils.ConsWrite(DebugMSG_Type.always, String.Format("Poll read updated in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
            }
            catch (Exception ex) { Utils.ConsWrite(DebugMSG_Type.always, "Error in UpdatePollReadTime: " + ex.ToString()); }
        }

        /// <summary>
        /// Marks one poll row as sent by id. Errors are only logged.
        /// </summary>
        public void UpdatePollSentTime(int DBid,DateTime sentTime)
        {
            DateTime start = DateTime.Now;
            try
            {
                MySqlConnection connection = new MySqlConnection(MyConString);
                String commandStr = "update poll set is_sent=1 where id=" + DBid;
                MySqlCommand sqlupdate = new MySqlCommand(commandStr, connection);
                connection.Open();
                sqlupdate.ExecuteNonQuery();
                connection.Close();
                Utils.ConsWrite(DebugMSG_Type.always, String.Format("Poll sent in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
            }
            catch (Exception ex) { Utils.ConsWrite(DebugMSG_Type.always, "Error in UpdatePollSentTime: " + ex.ToString()); }
        }

        /// <summary>
        /// Records a poll response against the poll id in msg.DBid. When msg.lat is not empty, the
        /// row also gets the response time in UTC and the unit's database id, which links it to a
        /// stored position. With an empty latitude, only responded is set. A DBid below 0 is logged
        /// and nothing is written.
        /// </summary>
        public void UpdatePollGPSConventional(POLLmsg msg)
        {
            DateTime start = DateTime.Now;
            try
            {
                if (msg.DBid > -1)
                {
                    if (msg.lat != "")
                    {
                        MySqlConnection connection = new MySqlConnection(MyConString);
                        string commandStr = "update poll set responded=1, position_message_message_time='" + msg.response.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") + "', position_message_unit_id=" + Utils.GetDBidFromSUID(msg.suid) + " where id=" + msg.DBid;
                        LOGS.LOG("Added poll response to DB for unit:" + msg.suid);
                        MySqlCommand sqlupdate = new MySqlCommand(commandStr, connection);
                        connection.Open();
                        sqlupdate.ExecuteNonQuery();
                        connection.Close();
                    }
                    else
                    {
                        MySqlConnection connection = new MySqlConnection(MyConString);
                        string commandStr = "update poll set responded=1 where id=" + msg.DBid;
                        MySqlCommand sqlupdate = new MySqlCommand(commandStr, connection);
                        connection.Open();
                        sqlupdate.ExecuteNonQuery();
                        connection.Close();

                    }
                    Utils.ConsWrite(DebugMSG_Type.always, String.Format("Poll updated in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
                }
                else Utils.ConsWrite(DebugMSG_Type.always, "Poll has no dbID !!! ");     
            }
            catch (Exception ex) { Utils.ConsWrite(DebugMSG_Type.always, "Error in UpdatePollGPS: " + ex.ToString()); }
        }

        /// <summary>
        /// Records a poll response like UpdatePollGPSConventional, but first looks up the poll: the
        /// highest poll id for this IMEI under this gateway, whether or not that poll was already
        /// answered. Then it writes the same fields.
        /// </summary>
        public void UpdatePollGPS(POLLmsg msg)
        {
            DateTime start = DateTime.Now;
            try
            {
                int _pollDBid = -1;
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        lCommand.CommandText = "select max(p.id) from poll as p inner join unit as u on(p.unit_id = u.id) inner join gateway as g on(u.gateway_id = g.id) where g.code = @code and u.imei=@imei";
                        lCommand.Parameters.AddWithValue("@code", gatewayID);
                        lCommand.Parameters.AddWithValue("@imei", msg.suid);
                        Console.WriteLine("Update Poll ####" + lCommand.CommandText);
                        MySqlDataReader reader = lCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            // MAX over no rows returns one NULL row, which leaves _pollDBid at -1
                            // and leads to the not-found log below.
                            if (!reader.IsDBNull(0))
                                _pollDBid = reader.GetInt32(0);

                        }
                        reader.Close();
                    }
                    lConnection.Close();
                }
                if (_pollDBid != -1)
                {

                    if (msg.lat != "")
                    {
                        MySqlConnection connection = new MySqlConnection(MyConString);
                        string commandStr = "update poll set responded=1, position_message_message_time='" +
                            msg.response.ToUniversalTime().ToString("yyyy:MM:dd HH:mm:ss") +
                            "', position_message_unit_id=" + Utils.GetDBidFromSUID(msg.suid) +
                            " where id=" + _pollDBid;
                        LOGS.LOG("Added poll response to DB for unit:" + msg.suid);

                        MySqlCommand sqlupdate = new MySqlCommand(commandStr, connection);
                        connection.Open();
                        sqlupdate.ExecuteNonQuery();
                        connection.Close();
                    }
                    else
                    {
                        MySqlConnection connection = new MySqlConnection(MyConString);
                        string commandStr = "update poll set responded=1 where id=" + _pollDBid;
                        MySqlCommand sqlupdate = new MySqlCommand(commandStr, connection);
                        connection.Open();
                        sqlupdate.ExecuteNonQuery();
                        connection.Close();

                    }
                }
                else Utils.ConsWrite(DebugMSG_Type.always, "Max ID for suid" + msg.suid + " not found");
                Utils.ConsWrite(DebugMSG_Type.always, String.Format("Poll updated in {0} ms [DB]", DateTime.Now.Subtract(start).Milliseconds));
            }
            catch (Exception ex) { Utils.ConsWrite(DebugMSG_Type.always, "Error in UpdatePollGPS: " + ex.ToString()); }
        }

        /// <summary>
        /// Returns true when at least one non-deactivated account is linked to the gateway code.
        /// Returns false when none is or the query fails.
        /// </summary>
        public bool CheckGatewayIsEnabled(string gatewayCode)
        {
            DateTime start = DateTime.Now;
            bool retVal = false;
            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        Utils.ConsWrite(DebugMSG_Type.DEV, "Getting subscriber info..");
                            lCommand.CommandText = "SELECT A.id accountID, A.is_deactivated, G.code  FROM account A  INNER JOIN account_gateway AG ON AG.account_gateways_id = A.id  INNER JOIN gateway G ON G.id = AG.gateway_id  WHERE G.code = @code AND A.is_deactivated = 0";
                            lCommand.Parameters.AddWithValue("@code", gatewayCode);
                            MySqlDataReader reader = lCommand.ExecuteReader();
                            while (reader.Read())
                            {
                                retVal = true;
                            }
                    }
                    lConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "Check Gateway Enable/Disable error..." + ex.ToString());
            }
            TimeSpan span = DateTime.Now.Subtract(start);
            Utils.ConsWrite(DebugMSG_Type.ALERTS, "Done checking gateway enable/disabled from DB!!!!!! [" + span.Milliseconds + "ms]");
            return retVal;
        }

        /// <summary>
        /// Returns the gateway codes linked to the account of a user whose login and password both
        /// match, in ascending order. Codes that cannot be read as 64-bit integers are skipped. No
        /// match or a failure gives an empty list.
        /// </summary>
        public List<long> GetGatewayIDForCredentials(string username, string password)
        {
            List<long> IDs = new List<long>();
            try
            {
                using (MySqlConnection lConnection = new MySqlConnection(MyConString))
                {
                    lConnection.Open();
                    using (MySqlCommand lCommand = lConnection.CreateCommand())
                    {
                        lCommand.CommandText = "SELECT U.login, U.password, G.code FROM norritor301.user U  INNER JOIN account_gateway AG ON AG.account_gateways_id = U.account_id  INNER JOIN gateway G ON AG.gateway_id = G.id  WHERE U.login = @login AND U.password = @password ORDER BY G.code ASC";
                        lCommand.Parameters.AddWithValue("@login", username);
                        lCommand.Parameters.AddWithValue("@password", password);

                        MySqlDataReader reader = lCommand.ExecuteReader();
                        while (reader.Read())
                        {
                            try
                            {
                                IDs.Add(reader.GetInt64(2));
                            }
                            catch (Exception)
                            {
                            }
                        }
                        reader.Close();
                    }
                    lConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(DebugMSG_Type.always, "Error CheckSMSinDB_for_unit \n" + ex.ToString());
            }
            return IDs;
        }

        /// <summary>
        /// Returns a constant true without touching the database.
        /// </summary>
        public bool TestDraraLiaChanges()
        {
            return true;
        }



        /// <summary>
        /// Decides the result of a failed insert on the shared connection from the exception text.
        /// "Duplicate" means the row already exists and counts as success. A closed-connection
        /// message marks the connection lost and calls StartDB, which blocks this thread until it
        /// reconnects or StopDB runs. The failed insert is not retried, and false is returned.
        /// </summary>
        private bool EvaluateDBQuerryError(string function, Exception ex)
        {
            if (ex.ToString().Contains("Duplicate"))
            {
                //duplicate entry, not really an error
                return true;
            }
            else
            {
                if (ex.ToString().Contains("Connection must be valid and open"))
                {
                    DBconnected = false;
                    StartDB();
                }
                return false;
            }
        }

    }
}
