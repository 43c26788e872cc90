/*
 * Static helpers used across the program. They turn a radio ID into a four-part address, format
 * bytes and time values, write console and log output, look up a unit's database ID and detect a
 * second running copy of the process. ConsWrite and WriteLine print to the console and then pass
 * the text to LOGS.LOG. So anything they print is also queued for the log file when logging is on.
 */
using System;

namespace NorviLin
{
    public class Utils
    {
        /// <summary>
        /// Splits a 24-bit ID into three bytes after the prefix; for example, ID 65793 (0x010101)
        /// with prefix "12" gives 12.1.1.1. IDs above 16777215 throw, and negative or non-numeric
        /// text throws from Convert.
        /// </summary>
        public static string ID2IP(string p_CAI, string p_radioID)
        {
            UInt32 radioID = System.Convert.ToUInt32(p_radioID);
            if (radioID > 16777215) //16 777 215
            {
                throw (new Exception("Radio ID out of range"));
            }
            byte IP_low = (byte)(radioID & 0xFF);
            byte IP_mid = (byte)((radioID & 0xFF00) >> 8);
            byte IP_high = (byte)((radioID & 0xFF0000) >> 16);

            string ip = p_CAI + "." + IP_high + "." + IP_mid + "." + IP_low;

            return ip;
        }

        public static byte[] ID2ByteARR(string p_CAI, string p_radioID)
        {
            byte[] addr = new byte[4];
            UInt32 radioID = System.Convert.ToUInt32(p_radioID);
            if (radioID > 16777215) //16 777 215
            {
                throw (new Exception("Radio ID out of range"));
            }
            // The prefix must parse to 0–255 or Convert.ToByte throws; the bytes are ordered
            // prefix first, high ID byte next.
            addr[0] = System.Convert.ToByte(p_CAI);
            addr[3] = (byte)(radioID & 0xFF);
            addr[2] = (byte)((radioID & 0xFF00) >> 8);
            addr[1] = (byte)((radioID & 0xFF0000) >> 16);
            return addr;
        }
        public static string Byte2String(byte[] data, int startIndex, int len)
        {
            string recStr = "";
            // If startIndex equals the length, the loop runs zero times; a len past the end is
            // clipped. For example, {0x0A, 0xFF}, 0, 5 gives "0xA 0xFF ", because X drops leading
            // zeros and a trailing space is kept.
            if (startIndex <= data.Length)
            {
                for (int i = startIndex; (i < (startIndex + len) && i < data.Length); i++)
                {
                    recStr += "0x" + data[i].ToString("X") + " ";
                }
                return recStr;
            }
            return "";
        }
        public static void printBytesArray(byte[] receivedBytes)
        {
            Console.Write("\nData: ");
            for (int i = 0; i < receivedBytes.Length; i++)
            {
                Console.Write("0x{0:X} ", receivedBytes[i]);
            }
            Console.WriteLine();
        }

        /// <summary>
        /// Seconds from 1970 to param, minus the local offset at 1970, minus 3600 more when param
        /// is in daylight time. ToLocalTime treats the unspecified-kind date as UTC, so ts2 is the
        /// offset; in UTC+2 without DST, 02:00 on 1 Jan 1970 gives 0. The cast to int wraps values
        /// beyond int range.
        /// </summary>
        public static int GetSecondsLocalFromDT(DateTime param)
        {
            long time;
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, 0);

            DateTime d = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            DateTime d2 = d.ToLocalTime();
            var ts2 = d2 - d;
            var ts = param - start;

            if (TimeZone.CurrentTimeZone.IsDaylightSavingTime(param))
                time = (long)ts.TotalSeconds - (long)ts2.TotalSeconds - 3600;
            else
                time = (long)ts.TotalSeconds - (long)ts2.TotalSeconds;

            return (int)time;
        }
        public static void ConsWrite(DebugMSG_Type type, string str)
        {
            try
            {
                // DEV messages skip the console but still reach the log call below.
                if (type != DebugMSG_Type.DEV)
                    Console.WriteLine("[### {0:H:mm:ss} ###] " + str, DateTime.Now);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // The line is printed again from the handler; the runtime re-raises the abort when
                // this block ends, so LOGS.LOG is not reached.
                Console.WriteLine("[### {0:H:mm:ss} ###] " + str, DateTime.Now);
            }
            catch (Exception e)
            {
                Console.WriteLine("####ConsWrite:  Could not print debug information ####\n" + e.ToString());
            }
            LOGS.LOG(str);
        }
        public static void ConsWrite(DebugMSG_Type type, string[] strs)
        {
            foreach (string str in strs)
                ConsWrite(type, str);
        }
        public static void WriteLine(string str, ConsoleColor color)
        {
            // The color is reset to Gray afterwards, not to whatever color was set before.
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write(string.Format("[### {0:H:mm:ss} ###] ", DateTime.Now));
            Console.ForegroundColor = color;
            Console.Write(string.Format("{0}\n", str));
            Console.ForegroundColor = ConsoleColor.Gray;
            LOGS.LOG(str);
        }
        public static string Compute4digitALG(double lat, double lng)
        {
            // Joins the two values, each rounded to four decimals, with no separator; 45.1 and 9.5
            // give "45.10009.5000". The decimal mark follows the current culture.
            return String.Format("{0:0.0000}", lat) + String.Format("{0:0.0000}", lng);
        }

        public static int GetDBidFromSUID(string suid)
        {
            int DBid=-1;
            // Returns -1 when the unit ID has no entry; the read happens under the table's
            // SyncRoot lock.
            lock (SN_Queues.ht_SUInfo.SyncRoot)
            {
                if (SN_Queues.ht_SUInfo != null)
                    if (SN_Queues.ht_SUInfo.ContainsKey(suid))
                        DBid = ((SUinfo)SN_Queues.ht_SUInfo[suid]).DBid;
            }
            return DBid;
        }
        public static DateTime UnixTimeStampToDateTime(double unixTimeStamp)
        {
            // Unix timestamp is seconds past epoch
            DateTime dtDateTime = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            // The result has Unspecified kind with no zone shift applied, so its value is UTC
            // time.
            dtDateTime = dtDateTime.AddSeconds(unixTimeStamp);
            return dtDateTime;
        }

        /// <summary>
        /// Counts processes sharing this process's name, this one included, so more than one means
        /// another copy is running. When the current name contains "vshost", nothing is counted and
        /// the result is false.
        /// </summary>
        public static bool TestIfAlreadyRunning()
        {
            System.Diagnostics.Process[] processCollection = System.Diagnostics.Process.GetProcesses();
            System.Diagnostics.Process curProcess = System.Diagnostics.Process.GetCurrentProcess();
            int count = 0;

            foreach (System.Diagnostics.Process process in processCollection)
            {
                if (process.ProcessName.Equals(curProcess.ProcessName))
                {
                    if (!curProcess.ProcessName.Contains("vshost"))
                    {
                        count++;
                    }
                }
            }
            if (count > 1)
            {
                return true;
            }
            else
                return false;
        }
    }
}
