/*
 * Runs the whole gateway in-process through FormMain.StartGateway once for the fixture, then acts
 * as its radios: tests open TestRadio sockets, send ARS, location or text packets to the gateway's
 * ports and check what comes back, the rows written to the database, the in-memory SN_Queues
 * tables, the route table written by the route stubs and the mailboxes. Start-up writes config.ini
 * into a fresh working directory, puts the stubs first on PATH and starts the address lookup
 * process; StopGateway ends the gateway and that process. Lines the gateway shows for a radio are
 * collected in shown. The tests share one gateway and database, so they count rows before and
 * after, or wait for a particular row, instead of expecting empty tables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Text;
using MotoTRBO_SOC;
using NorviLin;
using NUnit.Framework;

namespace GatewayTests
{
    /// <summary>
    /// The gateway started as FormMain starts it, against the local MariaDB and mail servers, with
    /// the tests playing the radios on network 12, their addresses on lo (scripts/setup-radionet.sh).
    /// Units 1234 and 1235 are this gateway's, 999 is not.
    /// </summary>
    [TestFixture, NonParallelizable]
    public class StartedGatewayTests
    {
        /// <summary>
        /// Filled by the display callback passed to StartGateway, which can run on the gateway's
        /// threads, so every access locks it.
        /// </summary>
        static readonly List<string> shown = new List<string>();
        string routeTable;
        Process geocoder;

        [OneTimeSetUp]
        public void StartGateway()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gwtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // config.ini is written below into the current directory the gateway starts from.
            Environment.CurrentDirectory = dir;
            // The MySQL values are written through Encryption.Encrypt; the other sections are
            // plain text.
            File.WriteAllText("config.ini", string.Join("\n",
                "[MotoTRBO_ports]", "LocationPort = " + TestRadio.LocPort, "ARSPort = " + TestRadio.ArsPort, "SMSPort = " + TestRadio.SmsPort,
                "[GATEWAY]", "id = " + Local.GatewayCode, "capPlus = true", "MasterRadioIP = 192.168.10.1",
                "[MySQL]", "SERVER = " + Encryption.Encrypt("localhost"), "DATABASE = " + Encryption.Encrypt("norritor301"),
                "UID = " + Encryption.Encrypt("gateway"), "PASSWORD = " + Encryption.Encrypt("gateway"),
                "[EmailService]", "Enable = true", "User = gateway@localhost", "Pass = gateway", "Pop3Server = localhost", "Pop3Port = 995",
                "SmtpServer = localhost", "SmtpPort = 25", "EnableSSL = true", ""));

            // route.exe / cmd.exe stand-ins and the geocoding stand-in, as the README's start has them.
            routeTable = Path.Combine(dir, "route_table.txt");
            // The route stubs write to the file named by ROUTE_TABLE, and Routes reads it back.
            Environment.SetEnvironmentVariable("ROUTE_TABLE", routeTable);
            // Prepending puts the stubs ahead of any real route command; ':' is the Unix PATH
            // separator.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Local.Repo, "stubs/route") + ":" + Environment.GetEnvironmentVariable("PATH"));
            geocoder = Local.StartAddressStandIn(18089, 18090);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:18089");

            // Another socket holds the location port as the gateway starts: it binds the port once it is free.
            UdpClient holder = new UdpClient();
            // With address reuse off, the gateway can't bind the location port until holder is
            // closed a second after start.
            holder.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            holder.Client.Bind(new IPEndPoint(IPAddress.Any, TestRadio.LocPort));
            FormMain.StartGateway(delegate (string radio, string what) { lock (shown) shown.Add(radio + " " + what); });
            System.Threading.Thread.Sleep(1000);
            // The check that follows waits up to 30 for unit 1234's route through the
            // MasterRadioIP from config.ini, as capPlus is true.
            holder.Close();
            // At start every unit is asked again for triggered locations and gets its route.
            Assert.That(Local.Until(() => Routes().Contains("12.0.4.211  255.255.255.255    192.168.10.1"), 30), Routes());
        }

        [OneTimeTearDown]
        public void StopGateway()
        {
            FormMain.StopGateway();
            geocoder.Kill();
        }

        string Routes()
        {
            // Empty until a stub has written a route, so callers can test with Contains.
            return File.Exists(routeTable) ? File.ReadAllText(routeTable) : "";
        }

        static bool Shown(string line)
        {
            lock (shown) return shown.Contains(line);
        }

        /// <summary>
        /// A packet from the gateway whose first byte is 0x09 counts as a triggered location
        /// request.
        /// </summary>
        static bool IsTriggeredRequest(byte[] p) { return p[0] == 0x09; }

        [Test]
        public void RegistrationIsAckedStoredAndAskedForLocations()
        {
            string rows = "select count(*) from ars_message where unit_id=1 and is_on=";
            // Rows from earlier tests remain, so the checks look for one ON and one OFF row more
            // than these counts.
            long on = Local.Count(rows + "1"), off = Local.Count(rows + "0");
            using (TestRadio radio = new TestRadio(1234))
            {
                radio.SendArs(true);
                // Packets with 0xBF at index 2 are taken as ACKs, here and for texts.
                Assert.That(TestRadio.Receive(radio.Ars, p => p[2] == 0xBF), Is.Not.Null, "ARS ACK");
                Assert.That(Local.Until(() => Local.Count(rows + "1") == on + 1), "ars_message row");
                // ht_SUInfo is the gateway's own in-memory unit table, read here from the same
                // process.
                Assert.That(((SUinfo)SN_Queues.ht_SUInfo["1234"]).ARSon, Is.True);
                Assert.That(TestRadio.Receive(radio.Loc, IsTriggeredRequest), Is.Not.Null, "triggered request 3 s after ON");
                Assert.That(Shown("1234 registration ON"));

                radio.SendArs(false);
                Assert.That(Local.Until(() => Local.Count(rows + "0") == off + 1), "OFF row");
                // Count reads the single is_on value, which OFF must set to 0.
                Assert.That(Local.Count("select is_on from last_position where unit_id=1"), Is.EqualTo(0));
                Assert.That(((SUinfo)SN_Queues.ht_SUInfo["1234"]).ARSon, Is.False);
            }
            using (TestRadio stranger = new TestRadio(999))
            {
                stranger.SendArs(true);
                // The third argument shortens the wait; any packet at all within it fails the
                // test.
                Assert.That(TestRadio.Receive(stranger.Ars, p => true, 3), Is.Null, "no ACK for a unit of another gateway");
                // Unit ids 1 and 2 belong to 1234 and 1235, so no row may exist for 999.
                Assert.That(Local.Count("select count(*) from ars_message where unit_id not in (1, 2)"), Is.EqualTo(0));
            }
        }

        [Test]
        public void RegistrationOutsideCapacityPlusRoutesThroughTheInterface()
        {
            // capPlus is static and every other test expects it on, so it is put back in finally.
            MotoTRBO_GW.cfg.capPlus = false;
            try
            {
                using (TestRadio radio = new TestRadio(1234))
                {
                    radio.SendArs(true);
                    // Received from 12.0.4.210 here: the radio gateway is the address before it.
                    Assert.That(Local.Until(() => Routes().Contains("12.0.4.210  255.255.255.255    12.0.4.209")), Routes());
                }
            }
            finally
            {
                MotoTRBO_GW.cfg.capPlus = true;
            }
        }

        [Test]
        public void TriggeredReportsBecomePositionsWithAddresses()
        {
            DateTime time = new DateTime(2026, 5, 6, 7, 8, 9);
            using (TestRadio radio = new TestRadio(1234))
            {
                TestRadio.Send(radio.Loc, TestRadio.LocPort, TestRadio.Report(0x0D, new byte[] { 0, 0, 0, 0xEE }, time, 44.4268, 26.1025, 20));
                // Speed 20 is stored as 72, the same factor of 3.6 the decoder tests show for 10
                // and 36.
                Assert.That(Local.Until(() => Local.Count("select count(*) from position_message where unit_id=1 and message_time='2026-05-06 07:08:09' and speed=72") == 1), "position row");
                // The address row is keyed by latitude and longitude text joined: 44.4268 and
                // 26.1025 give 44.426826.1025.
                Assert.That(Local.Until(() => "Near 44.4268 N, 26.1025 E".Equals(Local.Scalar("select address from address where address_hash='44.426826.1025'"))), "address text");
                // ht_location_hash keeps the latest report time per radio.
                Assert.That(SN_Queues.ht_location_hash["1234"], Is.EqualTo(time));
            }
        }

        [Test]
        public void AddressLookupFailureStoresNA()
        {
            // A row with no address text; its hash joins 95.0000 and 1.0000, and latitude 95 is
            // past 90 like the 91 that gives N/A in LibraryTests.
            Local.Exec("insert into address values ('95.00001.0000', NULL, 10001, 95, 1)");
            Assert.That(Local.Until(() => "N/A".Equals(Local.Scalar("select address from address where address_hash='95.00001.0000'"))));
        }

        [Test]
        public void RejectedRequestIsStoppedAndSentPlain()
        {
            using (TestRadio radio = new TestRadio(1234))
            {
                TestRadio.Send(radio.Loc, TestRadio.LocPort, TestRadio.Answer(new byte[] { 0, 0, 0, 0xEE }, 11));
                // First byte 0x0F marks the stop the gateway sends for the rejected request.
                Assert.That(TestRadio.Receive(radio.Loc, p => p[0] == 0x0F), Is.Not.Null, "stop request");
                // The plain form lacks the long form's speed and confidence elements (0x64 0x61 0x00).
                byte[] plain = TestRadio.Receive(radio.Loc, p => IsTriggeredRequest(p) && p[1] == 0x0B);
                Assert.That(plain, Is.Not.Null, "plain request");
                // 30 matches the console's interval for 1234; the long form's three extra bytes
                // put the interval at index 15, where the interval test reads 45.
                Assert.That(plain[12], Is.EqualTo(30), "the unit's interval");
            }
        }

        [Test]
        public void PollIsSentAnsweredAndUpdated()
        {
            using (TestRadio radio = new TestRadio(1235))
            {
                // Unit id 2 is radio 1235; the gateway picks the row up and sends a request whose
                // first byte is 0x05.
                Local.Exec("insert into poll (id, unit_id, date_created) values (7, 2, UTC_TIMESTAMP())");
                byte[] request = TestRadio.Receive(radio.Loc, p => p[0] == 0x05);
                Assert.That(request, Is.Not.Null, "poll request");
                Assert.That(Local.Until(() => Local.Count("select count(*) from poll where id=7 and is_read=1 and is_sent=1") == 1), "poll sent");
                Assert.That(Shown("1235 poll request"));

                DateTime time = new DateTime(2026, 5, 6, 7, 9, 0);
                // RequestId copies the request's id, so this report answers that poll.
                TestRadio.Send(radio.Loc, TestRadio.LocPort, TestRadio.Report(0x07, TestRadio.RequestId(request), time, 10, 20, 0));
                Assert.That(Local.Until(() => Local.Count("select count(*) from poll where id=7 and responded=1 and position_message_unit_id=2 and position_message_message_time='2026-05-06 07:09:00'") == 1), "poll answered");
                Assert.That(Local.Until(() => Local.Count("select count(*) from position_message where unit_id=2 and message_time='2026-05-06 07:09:00'") == 1), "position row");
                // The answered poll leaves the gateway's poll table, and nothing stays pending.
                Assert.That(SN_Queues.ht_POLL_List.ContainsKey(7), Is.False);
                Assert.That(SN_Queues.ht_pendingMsg.Count, Is.EqualTo(0));
            }
        }

        [Test]
        public void TextsInAreAckedAndStoredOrAnsweredWhenNotAssigned()
        {
            using (TestRadio radio = new TestRadio(1234))
            {
                // Sent with number 3, which the ACK echoes at index 4.
                radio.SendText("hello gateway", 3);
                byte[] ack = TestRadio.Receive(radio.Sms, p => p[2] == 0xBF);
                Assert.That(ack, Is.Not.Null);
                Assert.That(ack[4], Is.EqualTo(3));
                Assert.That(Local.Until(() => Local.Count("select count(*) from text_message where unit_id=1 and message_type='IN' and message_content='hello gateway'") == 1));
            }
            using (TestRadio stranger = new TestRadio(999))
            {
                stranger.SendText("who am i", 4);
                // The first packet that isn't an ACK is the gateway's reply text.
                byte[] reply = TestRadio.Receive(stranger.Sms, p => p[2] != 0xBF);
                Assert.That(TestRadio.TextOf(reply), Does.StartWith("Unit not assigned"));
            }
        }

        [Test]
        public void TextsOutReachTheRadioAndAreConfirmed()
        {
            using (TestRadio radio = new TestRadio(1235))
            {
                // The non-ASCII letters check that the text reaches the radio unchanged.
                Local.Exec("insert into text_message (id, message_content, unit_id, date_created, message_type) values (50, 'to the radio ăș', 2, UTC_TIMESTAMP(), 'OUT')");
                // Text packets are those with 0xE0 at index 2.
                byte[] text = TestRadio.Receive(radio.Sms, p => p[2] == 0xE0);
                Assert.That(TestRadio.TextOf(text), Is.EqualTo("to the radio ăș"));
                System.Threading.Thread.Sleep(500); // a radio's ACK comes after the text has been sent, not within it
                // The ACK number is rebuilt from the sent packet: bits 0 to 4 of byte 4 and bits 5
                // and 6 of byte 5.
                radio.SendTextAck((text[4] & 31) | (text[5] & 96));
                Assert.That(Local.Until(() => Local.Count("select count(*) from text_message where id=50 and is_sent=1") == 1));

                // A text numbered 40 is matched by both bytes of its ACK's number.
                SMSmsg waiting = new SMSmsg();
                waiting.suid = "1235";
                waiting.DBmsg_id = 51;
                // 40 is 32 + 8: the low five bits alone would give 8, so the match needs bit 5
                // from the second byte too.
                waiting.seq_no = 40;
                waiting.waitConfSMSList_time = DateTime.Now;
                // The list is shared with the gateway's threads; locking its SyncRoot keeps the
                // add from racing them.
                lock (SN_Queues.waitConfSMSList.SyncRoot) SN_Queues.waitConfSMSList.Add(waiting);
                // The row that the wait-list entry points to through DBmsg_id 51.
                Local.Exec("insert into text_message (id, message_content, unit_id, date_created, message_type, is_read) values (51, 'sent before', 2, UTC_TIMESTAMP(), 'OUT', 1)");
                radio.SendTextAck(40);
                Assert.That(Local.Until(() => Local.Count("select count(*) from text_message where id=51 and is_sent=1") == 1));
            }
        }

        [Test]
        public void ChangedIntervalIsSentToTheRegisteredRadio()
        {
            using (TestRadio radio = new TestRadio(1235))
            {
                // Registered through the gateway; the state stays on across the next unit reload.
                radio.SendArs(true);
                Assert.That(TestRadio.Receive(radio.Ars, p => p[2] == 0xBF), Is.Not.Null, "ARS ACK");
                // The stored ON state is awaited first so the reload after the interval change
                // keeps the radio registered.
                Assert.That(Local.Until(() => Local.Count("select count(*) from last_position where unit_id=2 and is_on=1") == 1), "state stored");
                Local.Exec("update unit set reporting_seconds=45 where id=2");
                // 45 is looked for at index 15 of a triggered request; the wait of 75 leaves time
                // for the unit reload.
                Assert.That(TestRadio.Receive(radio.Loc, p => IsTriggeredRequest(p) && p[15] == 45, 75), Is.Not.Null);
            }
        }

        [Test]
        public void DebugConsoleAnswersFromTheLiveTables()
        {
            // The debug console listens on TCP port 30001.
            using (TcpClient client = new TcpClient("127.0.0.1", 30001))
            {
                NetworkStream ns = client.GetStream();
                ns.ReadTimeout = 5000;
                Func<string, string> ask = delegate (string command)
                {
                    // command.Length serves as the byte count because the commands are ASCII.
                    if (command != null) ns.Write(Encoding.ASCII.GetBytes(command), 0, command.Length);
                    byte[] buffer = new byte[4096];
                    // Each answer is expected in a single read of at most 4096 bytes.
                    return Encoding.ASCII.GetString(buffer, 0, ns.Read(buffer, 0, buffer.Length));
                };
                // null sends nothing and only reads the greeting.
                Assert.That(ask(null), Does.StartWith("Welcome"));
                Assert.That(ask("-r"), Does.Contain("suid:1234\t interval:30"));
                Assert.That(ask("-x"), Is.EqualTo("Unknown command :-x"));
            }
        }

        /// <summary>A mail as an entry of the mbox file that dovecot serves.</summary>
        static string Mbox(string subject, string type, string body)
        {
            // The leading "From " line starts an mbox entry, and a blank line separates headers
            // from body.
            return "From sender@localhost Mon Dec 14 17:00:00 2026\nFrom: sender@localhost\nTo: gateway@localhost\nSubject: "
                + subject + "\nContent-Type: " + type + "\n\n" + body + "\n\n";
        }

        [Test]
        public void EmailBecomesTextAndTheAnswerIsMailedBack()
        {
            using (TestRadio radio = new TestRadio(1234))
            {
                SmtpClient smtp = new SmtpClient("localhost", 25);
                // Has an ID but no BODY[ marker, so it gives no text and stays in the mailbox.
                smtp.Send("sender@localhost", "gateway@localhost", "no text", "ID[1234] but no body marker");
                // The subject's ID[1234] picks the radio and BODY[...] holds the text, so the
                // radio gets "hello".
                smtp.Send("sender@localhost", "gateway@localhost", "ID[1234]", "BODY[hello]");
                byte[] text = TestRadio.Receive(radio.Sms, p => p[2] == 0xE0, 30);
                Assert.That(TestRadio.TextOf(text), Is.EqualTo("hello"));
                Assert.That(Local.Until(() => !Local.Mailbox("gateway").Contains("BODY[hello]")), "the mail leaves the mailbox");
                Assert.That(Local.Mailbox("gateway"), Does.Contain("no body marker"));

                // Mails that give no text, newer than a good one and so read before it, leave it be.
                File.AppendAllText("/var/mail/gateway", Mbox("ID[1234]", "text/plain", "BODY[first]")
                    + Mbox("ID[1234]", "text/plain", "ID[1234] BODY[subject id, text unclosed")
                    + Mbox("body id", "text/plain", "ID[1234] BODY[text unclosed")
                    + Mbox("ID[1234]", "application/octet-stream", "AAEC"));
                // Only "first" must be sent; the three later entries have an unclosed BODY[ or a
                // binary content type and must not keep it back.
                Assert.That(TestRadio.Receive(radio.Sms, p => p[2] == 0xE0 && TestRadio.TextOf(p) == "first", 30), Is.Not.Null);

                // The radio's text is expected at the sender's mailbox under the subject ID[1234].
                radio.SendText("got it", 5);
                Assert.That(Local.Until(() => Local.Mailbox("sender").Contains("Subject: ID[1234]") && Local.Mailbox("sender").Contains("got it"), 30));
            }
        }
    }
}
