/*
 * Buffers log lines in memory and writes them to files in a Logs folder on a timer. LOG and
 * LOG_Error are static and only timestamp and enqueue. Nothing is written unless WRITE_LOGS is
 * true when a LOGS instance is built, because that constructor creates both queues and starts a
 * five-second timer. Each tick drains the general queue into the current timestamp-named file and
 * the error queue into error.log. It then starts a new general file if the current one is more
 * than six hours old. Error lines go into both queues, so they also appear in the general file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Timers;

namespace NorviLin
{
    public class LOGS
    {
        /// <summary>
        /// Lets callers pause queuing without turning logging off; lines sent while this is false
        /// are dropped, not held.
        /// </summary>
        public static bool active=true;
        private static string path = "";
        public static bool WRITE_LOGS = false;
        /// <summary>
        /// Named yyyyMMdd_HHmm.log from local time; the name is static, so it is shared by all
        /// instances and replaced by Maintenace.
        /// </summary>
        private static string logFileName = "";
        private const int expirationDays = 7;
        static int procID;
        static InterthreadMessageQueue<string> msgQueue;
        static InterthreadMessageQueue<string> msgQueue_Error;
        private System.Timers.Timer aTimer;
        public LOGS(string _path = "")
        {
            // Returning here leaves the queues null, so LOG stays a no-op even if WRITE_LOGS is
            // switched on later.
            if (WRITE_LOGS == false) return;
            
            logFileName = string.Format("{0:yyyyMMdd_HHmm}.{1}", DateTime.Now, "log"); ;
            try
            {
                path = _path;
                Process currentProcess = Process.GetCurrentProcess();
                procID = currentProcess.Id;
                msgQueue = new InterthreadMessageQueue<string>();
                msgQueue_Error = new InterthreadMessageQueue<string>();

                aTimer = new System.Timers.Timer();
                aTimer.Elapsed += new ElapsedEventHandler(OnTimedEvent);
                // Flushes every five seconds; System.Timers.Timer raises Elapsed on pool threads,
                // so a slow flush can overlap the next tick.
                aTimer.Interval = 5 * 1000;
                aTimer.Enabled = true;
            }
            catch (Exception){
                Console.WriteLine("Could not StartLOG!!!");
            }         

        }

        public static void LOG(string msg)
        {
            if (WRITE_LOGS == false)
            {
                return;
            }
            try
            {
                // msgQueue is null until a LOGS instance has been built, so calls made before that
                // are silently dropped.
                if (msgQueue != null && active)
                {
                    msg = string.Format("[### {0:H:mm:ss} ###] {1}", DateTime.Now, msg);
                    msgQueue.PostItem(msg);
                }
            }
            catch (System.Exception e)
            {
                Console.WriteLine("####LOG:  Could not print debug information ####\n" + e.ToString());
            }
        }
        public static void LOG_Error(string msg)
        {
            if (WRITE_LOGS == false)
            {
                return;
            }
            try
            {
                if (msgQueue_Error != null && active)
                {
                    msg = string.Format("[### {0:H:mm:ss} ###] {1}", DateTime.Now, msg);
                    msgQueue_Error.PostItem(msg);
                    // The line is also posted to the general queue, so the main file shows errors
                    // among the other lines.
                    msgQueue.PostItem(msg);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("####LOG_Error:  Could not print debug information ####\n" + e.ToString());
            }
        }

        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            if (WRITE_LOGS == false)
            {
                return;
            }
            try
            {
                string dirPath = "";
                // An empty path means the process working directory; in both cases files go into a
                // Logs subfolder.
                if (path == "")
                    dirPath = Environment.CurrentDirectory + Path.DirectorySeparatorChar + "Logs";
                else
                    dirPath = path + Path.DirectorySeparatorChar + "Logs";

                if (!Directory.Exists(dirPath))
                {
                    Directory.CreateDirectory(dirPath);
                }

                ProcessLogs(dirPath, logFileName, msgQueue);
                ProcessLogs(dirPath, "error.log", msgQueue_Error);

                Maintenace(dirPath, logFileName);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        private void ProcessLogs(string dirPath, string name, InterthreadMessageQueue<string> msgQueue)
        {
            string filepath = "";
            // A new file starts with a header line holding the current UTC time, while the queued
            // lines carry local times.
            if (WRITE_LOGS == true)
            {
                filepath = dirPath + Path.DirectorySeparatorChar + name;
                if (!File.Exists(filepath))
                {
                    // Create a file to write to.
                    using (FileStream fs = File.Create(filepath))
                    {
                        Byte[] title = new System.Text.UTF8Encoding(true).GetBytes(DateTime.UtcNow.ToString() + "\n");
                        fs.Write(title, 0, title.Length);
                    }
                    Console.WriteLine("Creating new file!!! path:" + filepath);
                }
            }
            try
            {
                if (msgQueue != null)
                {
                    // Drains until GetItem returns null; each line reopens the file in append
                    // mode, so every write is closed at once.
                    string peek = msgQueue.GetItem(100);
                    while (peek != null)
                    {
                        // If WRITE_LOGS turns false mid-drain, the remaining lines are still
                        // dequeued but are dropped.
                        if (WRITE_LOGS == true)
                        {
                            using (StreamWriter sw = new StreamWriter(filepath, true))
                            {
                                sw.WriteLine(peek);
                            }
                        }
                        peek = msgQueue.GetItem(100);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
        private void Maintenace(string dirPath, string filename)
        {
            if (WRITE_LOGS == false) return;
            string filepath = dirPath + Path.DirectorySeparatorChar + filename;
            DateTime dt;
            // Parses the name minus its last four characters; if that fails, dt stays
            // DateTime.MinValue, so the age test passes and a new file is started.
            DateTime.TryParseExact(filename.Substring(0, filename.Length - 4), "yyyyMMdd_HHmm", null, System.Globalization.DateTimeStyles.None, out dt);
            DateTime nowtime = DateTime.Now;
            var diff = nowtime.Subtract(dt);
            // For example, a file named at 08:00 is replaced on the first tick after 14:00.
            if (diff.TotalHours > 6)
            {
                logFileName = string.Format("{0:yyyyMMdd_HHmm}.{1}", DateTime.Now, "log");
                // Creates the new file with its header right away; the tick has just drained the
                // queue, so usually nothing more is written now.
                ProcessLogs(dirPath, logFileName, msgQueue);
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Skips any path containing "current" or "error". For each other file, it parses the path
        /// minus its last four characters as yyyyMMdd_HHmm and deletes the file when that time is
        /// more than expirationDays old. A failure on one file is reported, and the loop moves on
        /// to the next.
        /// </summary>
        private void RemoveOlder(string dirPath, int days)
        {
            if (WRITE_LOGS == false) return;
            string[] files = Directory.GetFiles(dirPath);
            for (int i = 0; i < files.Length; i++)
            {
                try
                {
                    if (File.Exists(files[i]))
                    {
                        if (files[i].Contains("current") || files[i].Contains("error"))
                            continue;

                        DateTime dt;
                        DateTime.TryParseExact(files[i].Substring(0, files[i].Length - 4), "yyyyMMdd_HHmm", null, System.Globalization.DateTimeStyles.None, out dt);
                        DateTime nowtime = DateTime.Now;
                        var diff = nowtime.Subtract(dt);

                        if (diff.TotalDays > expirationDays)
                        {
                            if (File.Exists(files[i]))
                            {
                                File.Delete(files[i]);
                            }
                        }
                    }
                }
                catch (Exception e1)
                {
                    Utils.ConsWrite(DebugMSG_Type.always, "Error in RemoveOlder :" + e1.ToString());
                }
            }
        }
    }
}
