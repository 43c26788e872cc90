/*
 * Checks NorviLin's parts used directly by callers: alerts posted to SN_Queues.alertQueue are
 * stored and mailed, StartDB keeps retrying an unreachable server until StopDB, LOGS writes errors
 * to its error log, DBhandle's queries answer from the test rows, and Address returns text from
 * two local lookup services. Connect runs before every test, so each test starts with a fresh
 * handle and the unit table loaded into SN_Queues.ht_SUInfo. The fixture is not run in parallel
 * because its tests change static settings such as LOGS.WRITE_LOGS, WebRequest.DefaultWebProxy and
 * Address's server host and port.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using NorviLin;
using NUnit.Framework;

namespace GatewayTests
{
    /// <summary>What NorviLin offers callers other than the gateway program.</summary>
    [NonParallelizable]
    public class LibraryTests
    {
        /// <summary>
        /// Set afresh by Connect before every test; the alert test and DbCallsAnswerFromTheirRows
        /// use it.
        /// </summary>
        DBhandle db;

        [SetUp]
        public void Connect()
        {
            db = new DBhandle(Local.ConnStr, Local.GatewayCode);
            // Fills SN_Queues.ht_SUInfo with this gateway's units, which the alert test takes its
            // first alert from.
            db.LoadUnitInfo(Local.GatewayCode);
        }

        [Test]
        public void QueuedAlertIsStoredAndMailedToItsContact()
        {
            // The subject checked below joins alert name and unit name as "name on unit", just as
            // "Stopped" on "Radio 1234" gives "Stopped on Radio 1234" further down.
            Alert alert = ((SUinfo)SN_Queues.ht_SUInfo["1234"]).alertList[0];
            // Without SSL, as set, on postfix's port that offers no TLS.
            new AlertHandler(db, "localhost", "2525", "gateway@localhost", "gateway", false);
            SN_Queues.alertQueue.PostItem(alert);

            // Both checks wait instead of asserting at once, since storing and mailing can happen
            // after PostItem returns.
            Assert.That(Local.Until(() => Local.Count("select count(*) from alert_event where alert_type_id=1 and unit_id=1") == 1));
            Assert.That(Local.Until(() => Local.Mailbox("sender").Contains("Subject: Speeding on Radio 1234")));

            // A contact the mail server refuses doesn't keep the mail from the next one.
            Local.Exec("insert into alert_definition (id, class, name, notification_type_id) values (2, 'norritor.SpeedAlertDefinition', 'Stopped', 1);"
                + "insert into contact (id, email) values (2, 'nosuchuser@localhost'), (3, 'sender@localhost');"
                + "insert into alert_definition_contact values (2, 2), (2, 3)");
            // AlertDbID 2 is the definition just inserted, whose first contact the mail server
            // refuses, so the mail to the second contact must still arrive.
            SN_Queues.alertQueue.PostItem(new Alert { AlertDbID = 2, UnitDbID = 1, UnitName = "Radio 1234", Alert_name = "Stopped", Alert_description = "" });
            Assert.That(Local.Until(() => Local.Mailbox("sender").Contains("Subject: Stopped on Radio 1234")));
        }

        [Test]
        public void StartDBKeepsTryingWhileTheServerIsUnreachable()
        {
            // Nothing listens on port 1, so every connection attempt fails.
            DBhandle unreachable = new DBhandle("SERVER=127.0.0.1; PORT=1; DATABASE=norritor301; UID=gateway; PASSWORD=gateway; Pooling=false;", Local.GatewayCode);
            // StartDB gets its own thread because it doesn't return while it keeps retrying; as a
            // background thread it can't keep the test process alive.
            Thread loop = new Thread(unreachable.StartDB);
            loop.IsBackground = true;
            loop.Start();
            try
            {
                // Attempts come every 10 s: the loop is still on after the second one failed.
                Assert.That(loop.Join(12000), Is.False);
                // After StopDB the loop must end within two seconds.
                unreachable.StopDB();
                Assert.That(loop.Join(2000), Is.True);
            }
            finally
            {
                // Runs in finally, so a handle on the working connection string is made last
                // whatever the asserts did.
                new DBhandle(Local.ConnStr, Local.GatewayCode);
            }
        }

        [Test]
        public void LoggedErrorsReachTheErrorLog()
        {
            // A fresh directory per run, so an error.log left by an earlier run can't satisfy the
            // check.
            string dir = Path.Combine(Path.GetTempPath(), "logtest_" + Guid.NewGuid().ToString("N"));
            // WRITE_LOGS is static, so it is switched off again in finally for the tests that
            // follow.
            LOGS.WRITE_LOGS = true;
            try
            {
                new LOGS(dir);
                LOGS.LOG_Error("no route to radio 1234");
                string errorLog = Path.Combine(dir, "Logs", "error.log");
                // The file is expected in a Logs subfolder of the directory given to LOGS; the
                // wait allows the write to come later.
                Assert.That(Local.Until(() => File.Exists(errorLog) && File.ReadAllText(errorLog).Contains("no route to radio 1234")));
            }
            finally
            {
                LOGS.WRITE_LOGS = false;
            }
        }

        [Test]
        public void DbCallsAnswerFromTheirRows()
        {
            // Gateway 10001 has an enabled row and 10002 a disabled one.
            Assert.That(db.CheckGatewayIsEnabled("10001"), Is.True);
            Assert.That(db.CheckGatewayIsEnabled("10002"), Is.False);

            Assert.That(db.Insert_GW_status("10001", (int)GatewayStatus.ONLINE, "running"), Is.True);
            Assert.That(Local.Count("select count(*) from gateway_status where gateway_id=10001 and is_connected=1 and message='running'"), Is.EqualTo(1));

            Assert.That(db.GetGatewayIDForCredentials("operator", "operator"), Is.EqualTo(new List<long> { 10001 }));
            // A wrong password gives an empty list, not null.
            Assert.That(db.GetGatewayIDForCredentials("operator", "wrong"), Is.Empty);

            ConnPlussCFG cfg = db.LoadGWConfig();
            // Comparing object arrays checks the three values pairwise: host, ARS port and SMS
            // port of the stored configuration.
            Assert.That(new object[] { cfg.IP, cfg.ars_port, cfg.r_sms_port }, Is.EqualTo(new object[] { "127.0.0.1", 4005, 4008 }));

            Local.Exec("insert into text_message (id, message_content, unit_id, date_created, message_type) values (90, 'pending', 1, UTC_TIMESTAMP(), 'OUT')");
            // Unit 1234 has database id 1, so the row just inserted is among its pending texts;
            // 999 is not this gateway's unit and gets none.
            List<SMSmsg> pending = db.CheckSMSinDB_for_unit("1234");
            Assert.That(pending.Exists(m => m.DBmsg_id == 90 && m.msg == "pending"), Is.True);
            Assert.That(db.CheckSMSinDB_for_unit("999"), Is.Empty);
        }

        [Test]
        public void AddressSourcesGiveTextOrTheirFailure()
        {
            Process standIn = Local.StartAddressStandIn(18091, 18092);
            try
            {
                // Geocoder requests go through the default proxy, set to the lookup process's
                // first port; the server lookup uses Address's static host and port, set to its
                // second.
                WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:18091");
                Address.serverHost = "127.0.0.1";
                Address.serverPort = 18092;
                Address address = new Address();
                bool ok;

                Assert.That(address.GetADDrFromGeocoder("44.4268", "26.1025", out ok), Is.EqualTo("4268 Parallel 44.4268 N Meridian 26.1025 E 44/26 134206"));
                Assert.That(ok, Is.True);
                // Latitude 91 is past 90, so both lookups fail: the geocoder gives an empty
                // string, the server gives N/A, and ok is false each time.
                Assert.That(address.GetADDrFromGeocoder("91", "0", out ok), Is.Empty);
                Assert.That(ok, Is.False);

                Assert.That(address.GetADDrFromServer("44.4268", "26.1025", out ok), Is.EqualTo("Near 44.4268 N, 26.1025 E"));
                Assert.That(ok, Is.True);
                Assert.That(address.GetADDrFromServer("91", "0", out ok), Is.EqualTo("N/A"));
                Assert.That(ok, Is.False);
                address.StopAddressThread();
            }
            finally
            {
                standIn.Kill();
            }
        }
    }
}
