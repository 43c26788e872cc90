using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MySql.Data.MySqlClient;
using NorviLin;
using NUnit.Framework;

namespace GatewayTests
{
    /// <summary>
    /// The local MariaDB (scripts/setup-db.sh) and mail servers (scripts/setup-mail.sh): each
    /// test run starts from the schema with the rows of local_data.sql and empty mailboxes.
    /// </summary>
    [SetUpFixture]
    public class Local
    {
        /// <summary>
        /// Each helper opens a new connection and disposes it when done; with pooling off, no
        /// session outlives the call.
        /// </summary>
        public const string ConnStr = "SERVER=localhost; DATABASE=norritor301; UID=gateway; PASSWORD=gateway; Pooling=false;";
        public const string GatewayCode = "10001";
        public static readonly string Repo = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../.."));

        [OneTimeSetUp]
        public void ResetDatabaseAndMail()
        {
            // One batch holds a TRUNCATE for every table in the schema, followed by the seed file.
            // Running it as a single Exec puts the seed rows into tables that are already empty.
            string tables = "";
            foreach (object table in Rows("select table_name from information_schema.tables where table_schema='norritor301'"))
                tables += "TRUNCATE TABLE `" + table + "`; ";
            Exec(tables + File.ReadAllText(Path.Combine(Repo, "MotoTRBO_SOC/db/local_data.sql")));
            // Mailbox files are emptied, not deleted, and a box that does not exist is skipped.
            foreach (string box in new[] { "gateway", "sender" })
                if (File.Exists("/var/mail/" + box)) File.WriteAllText("/var/mail/" + box, "");
        }

        public static void Exec(string sql)
        {
            using (MySqlConnection c = new MySqlConnection(ConnStr))
            {
                c.Open();
                // ExecuteNonQuery runs the whole string, so one call can carry several statements,
                // as the reset does.
                new MySqlCommand(sql, c).ExecuteNonQuery();
            }
        }

        public static object Scalar(string sql)
        {
            using (MySqlConnection c = new MySqlConnection(ConnStr))
            {
                c.Open();
                return new MySqlCommand(sql, c).ExecuteScalar();
            }
        }

        public static System.Collections.Generic.List<object> Rows(string sql)
        {
            var rows = new System.Collections.Generic.List<object>();
            using (MySqlConnection c = new MySqlConnection(ConnStr))
            {
                c.Open();
                using (MySqlDataReader r = new MySqlCommand(sql, c).ExecuteReader())
                    while (r.Read()) rows.Add(r.GetValue(0));
            }
            return rows;
        }

        public static long Count(string sql)
        {
            return Convert.ToInt64(Scalar(sql));
        }

        /// <summary>Polls cond until it holds or the time runs out; returns its last value.</summary>
        public static bool Until(Func<bool> cond, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so one that already holds returns true
            // at once. A miss after the deadline returns false without another check, so the
            // default 15 seconds allows about 75 checks at 200 ms apart.
            while (!cond())
            {
                if (DateTime.Now > end) return false;
                Thread.Sleep(200);
            }
            return true;
        }

        /// <summary>
        /// stubs/geocoder.py on these ports, once its HTTP port (bound after the server port) accepts.
        /// </summary>
        public static Process StartAddressStandIn(int httpPort, int serverPort)
        {
            Process standIn = Process.Start(new ProcessStartInfo("python3",
                Path.Combine(Repo, "stubs/geocoder.py") + " " + httpPort + " " + serverPort) { UseShellExecute = false });
            // The result of Until is not checked, so the process is returned whether or not the
            // port accepted in time.
            Until(() => { try { new TcpClient("127.0.0.1", httpPort).Close(); return true; } catch (SocketException) { return false; } });
            return standIn;
        }

        public static string Mailbox(string user)
        {
            string path = "/var/mail/" + user;
            // A mailbox file that does not exist reads as empty.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }

    /// <summary>
    /// A radio played by the test over UDP: its address is 12 + its id, added to lo while it runs,
    /// bound on the gateway's location and text ports, and an ARS socket on a free port.
    /// </summary>
    public class TestRadio : IDisposable
    {
        public const int LocPort = 14001, ArsPort = 14005, SmsPort = 14007;

        public readonly UdpClient Loc, Sms, Ars;
        readonly string address;

        public TestRadio(int id)
        {
            address = Utils.ID2IP("12", id.ToString());
            // The address must be on lo before the sockets can bind to it.
            OnLoopback("add");
            IPAddress ip = IPAddress.Parse(address);
            Loc = Bind(ip, LocPort);
            Sms = Bind(ip, SmsPort);
            // Port 0 lets the system pick a free port.
            Ars = Bind(ip, 0);
        }

        static UdpClient Bind(IPAddress ip, int port)
        {
            UdpClient u = new UdpClient();
            // ReuseAddress only affects binds made after it is set, so it is set before Bind.
            u.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            u.Client.Bind(new IPEndPoint(ip, port));
            return u;
        }

        public static void Send(UdpClient u, int port, byte[] data)
        {
            u.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, port));
        }

        /// <summary>The first packet that wanted accepts, or null when none comes in time.</summary>
        public static byte[] Receive(UdpClient u, Func<byte[], bool> wanted, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                // Poll waits at most 200000 µs (0.2 s), so the deadline is checked at least that
                // often. Packets that wanted rejects are dropped.
                if (!u.Client.Poll(200000, SelectMode.SelectRead)) continue;
                IPEndPoint from = null;
                byte[] data = u.Receive(ref from);
                if (wanted(data)) return data;
            }
            return null;
        }

        public void SendArs(bool on)
        {
            // The second byte gives the number of bytes that follow (6), and 0x80 or 0x81 selects
            // on or off.
            Send(Ars, ArsPort, new byte[] { 0, 6, (byte)(on ? 0x80 : 0x81), 0x10, 3, 0x31, 0x32, 0x33 });
        }

        /// <summary>A text as SendSMSThread.PackSMS writes it, asking for an ACK.</summary>
        public void SendText(string text, int seq)
        {
            // Each character takes two bytes with only its low byte set, after a 6-byte header.
            // data[1] counts the bytes after the first two, so it fits in a byte for texts of up
            // to 125 characters.
            byte[] data = new byte[6 + text.Length * 2];
            data[1] = (byte)(data.Length - 2);
            data[2] = 0xE0;
            // The number is split in two. Bits 0–4 go with 0x80 and bits 5–6 go with 4: seq 37
            // gives data[4] = 0x85 and data[5] = 0x24.
            data[4] = (byte)(0x80 | (seq & 31));
            data[5] = (byte)((seq & 96) | 4);
            for (int i = 0; i < text.Length; i++) data[6 + i * 2] = (byte)text[i];
            Send(Sms, SmsPort, data);
        }

        /// <summary>The radio's ACK of text seq, with the number as PackSMS wrote it.</summary>
        public void SendTextAck(int seq)
        {
            Send(Sms, SmsPort, new byte[] { 0, 4, 0xBF, 0, (byte)(0x80 | (seq & 31)), (byte)(seq & 96) });
        }

        public static string TextOf(byte[] data)
        {
            // Decodes the bytes as UTF-16 little-endian, starting at byte 6.
            return System.Text.Encoding.Unicode.GetString(data, 6, data.Length - 6);
        }

        /// <summary>A location report (0x0D triggered, 0x07 poll answer): request id, time, point with radius, speed in m/s.</summary>
        public static byte[] Report(byte doc, byte[] reqId, DateTime t, double lat, double lng, int speed)
        {
            var body = new System.Collections.Generic.List<byte> { 0x22, (byte)reqId.Length };
            body.AddRange(reqId);
            // The time is packed into five bytes: year (12 bits), month 4, day 5, hour 5, minute 6
            // and second 6. For 2024 the first byte is 2024 >> 6 = 31, and the next starts with
            // (2024 & 63) << 2 = 160.
            body.AddRange(new byte[] { 0x34, (byte)(t.Year >> 6), (byte)(((t.Year & 0x3F) << 2) | (t.Month >> 2)),
                (byte)(((t.Month & 3) << 6) | (t.Day << 1) | (t.Hour >> 4)), (byte)(((t.Hour & 0xF) << 4) | (t.Minute >> 2)),
                (byte)(((t.Minute & 3) << 6) | t.Second), 0x51 });
            // Latitude is scaled so that 90° maps to 2^31, with the sign in the top bit; 45° gives
            // 0x40000000. A negative longitude is shifted by 180 and flagged in the top bit, so
            // −90 gives 2^30 | 0x80000000 = 0xC0000000.
            uint la = (uint)Math.Round(Math.Abs(lat) * 2147483648.0 / 90) | (lat < 0 ? 0x80000000u : 0);
            uint ln = (uint)Math.Round((lng < 0 ? lng + 180 : lng) * 4294967296.0 / 360) | (lng < 0 ? 0x80000000u : 0);
            body.AddRange(new byte[] { (byte)(la >> 24), (byte)(la >> 16), (byte)(la >> 8), (byte)la,
                (byte)(ln >> 24), (byte)(ln >> 16), (byte)(ln >> 8), (byte)ln, 10, 0, 0x6C, (byte)speed, 0 });
            // The length byte is the body's count before the insert, so the two header bytes are
            // not counted.
            body.InsertRange(0, new byte[] { doc, (byte)body.Count });
            return body.ToArray();
        }

        /// <summary>The answer to a triggered location request with a result code.</summary>
        public static byte[] Answer(byte[] reqId, byte result)
        {
            // The length covers 0x22, the id-length byte, the id, 0x37 and the result.
            var p = new System.Collections.Generic.List<byte> { 0x0B, (byte)(reqId.Length + 4), 0x22, (byte)reqId.Length };
            p.AddRange(reqId);
            p.AddRange(new byte[] { 0x37, result });
            return p.ToArray();
        }

        public static byte[] RequestId(byte[] request)
        {
            // Expects the id's length at index 3 and the id right after it, the same layout Answer
            // writes.
            byte[] id = new byte[request[3]];
            Array.Copy(request, 4, id, 0, id.Length);
            return id;
        }

        public void Dispose()
        {
            // The sockets are closed before their address is removed from lo.
            Loc.Close();
            Sms.Close();
            Ars.Close();
            OnLoopback("del");
        }

        void OnLoopback(string verb)
        {
            // WaitForExit ensures the address has been added before the binds, or removed before
            // Dispose returns.
            Process.Start(new ProcessStartInfo("ip", "addr " + verb + " " + address + "/32 dev lo") { UseShellExecute = false }).WaitForExit();
        }
    }
}
