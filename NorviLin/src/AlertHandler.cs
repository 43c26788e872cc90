/*
 * Sends e-mail notifications for alerts taken from the shared alert queue. The constructor stores
 * the mail server settings and starts a background thread that loops forever. For each dequeued
 * alert, that thread writes the alert to the database, loads its notification recipients, and
 * sends one HTML message per recipient through EmailServerSSL.sendEmail. TestSendEmail uses the
 * same settings but runs on the caller's thread.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Net.Mail;


namespace NorviLin
{
    public class AlertHandler
    {

        DBhandle DB;
        System.Threading.Thread handleThread;
        string serverIP;
        string port;
        string logName;
        string pass;
        bool ssl;
        string sourceADR;

        public AlertHandler(DBhandle _DB, string _serverIP,string _port, string _logName, string _pass, bool _ssl)
        {

            Utils.ConsWrite(DebugMSG_Type.ALERTS, "Alertt constructor !!");
            DB = _DB;
            serverIP = _serverIP;
            port = _port;
            logName = _logName;
            pass = _pass;
            ssl = _ssl;
            // Every field is assigned before the thread starts, so HandleMethod sees the final
            // settings. As a background thread it does not keep the process alive at exit.
            handleThread = new System.Threading.Thread(new System.Threading.ThreadStart(HandleMethod));
            handleThread.IsBackground = true;
            handleThread.Start();


        }


        private void HandleMethod()
        {
            Utils.ConsWrite(DebugMSG_Type.ALERTS, "Alertt handle thread...");
            while (true)
            {
                try
                {
                    // A null result means no alert was taken, and the loop simply polls again.
                    Alert alertItem = SN_Queues.alertQueue.GetItem(100);
                    if (alertItem != null)
                    {
                        Utils.ConsWrite(DebugMSG_Type.ALERTS, "Unit SUID: " + alertItem.UnitIMEI + " generated an DI alert for mask: " + alertItem.DImask1);

                        //Write to db AlertEvent table
                        DB.Insert_Alert_Event(alertItem);
                        // This runs after the insert and before the recipient loop, and
                        // Notification_email is only read after this call on the same alert item.
                        DB.Get_Alert_Notification(alertItem);


                        if (alertItem.Notification_email.Count > 0)
                        {
                            for (int i = 0; i < alertItem.Notification_email.Count; i++)
                            {
                                // Each recipient has its own try, so one failed address does not
                                // stop delivery to the remaining ones.
                                try
                                {
                                    using (MailMessage mail = new MailMessage())
                                    {
                                        // logName is the From address and is also passed, with
                                        // pass, to sendEmail.
                                        mail.From = new MailAddress(logName);
                                        mail.To.Add((string)alertItem.Notification_email[i]);
                                        mail.Subject = alertItem.Alert_name + " on " + alertItem.UnitName;

                                        // The alert texts are HTML-encoded because the body is
                                        // sent as HTML. For example, a name "A<B" arrives as
                                        // A&lt;B.
                                        mail.Body = System.Net.WebUtility.HtmlEncode(alertItem.Alert_name) + " on " + System.Net.WebUtility.HtmlEncode(alertItem.UnitName) + " Alert description: " + System.Net.WebUtility.HtmlEncode(alertItem.Alert_description);
                                        mail.IsBodyHtml = true;

                                        EmailServerSSL.sendEmail(serverIP, port, logName, pass, mail, ssl);
                                        Utils.ConsWrite(DebugMSG_Type.ALERTS, "$$$$$ EMAIL sent to:" + alertItem.Notification_email[i]);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Utils.ConsWrite(DebugMSG_Type.always, "EMAIL to " + alertItem.Notification_email[i] + " failed: " + ex.ToString());
                                }
                            }

                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any error outside the per-recipient catch, including one from the database
                    // calls, marks the database as disconnected, and then the loop keeps running.
                    Utils.ConsWrite(DebugMSG_Type.always, ex.ToString());
                    DB.DBconnected = false;
                }
            }

        }


        /// <summary>
        /// Sends one test message with the same server settings. Nothing is caught here, so send
        /// failures reach the caller, and msg goes into the HTML body unchanged.
        /// </summary>
        public void TestSendEmail(string dest_address, string msg)
        {

            MailMessage mail = new MailMessage();

            mail.From = new MailAddress(logName);
            mail.To.Add(dest_address);
            mail.Subject = "test email";
            mail.Body = msg;
            mail.IsBodyHtml = true;

            EmailServerSSL.sendEmail(serverIP, port, logName, pass, mail, ssl);
        }





    }

}
