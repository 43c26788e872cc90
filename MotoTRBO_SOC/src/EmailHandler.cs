/*
 * Links mail and radio texts. A background thread polls the POP3 account every 5 s, queues each
 * mail as a text to the radio it names, and records the mail's sender for that radio. A handler on
 * ReceiveSMSThread mails each text from a radio to the sender recorded for it. The senders table
 * is the only link between the two paths, so texts from a radio that was never mailed are dropped.
 */
using System;
using System.Collections;
using System.Net.Mail;
using System.Threading;
using NorviLin;

namespace MotoTRBO_SOC
{
    /// <summary>
    /// Email to text: each mail with ID[radio] and BODY[text] becomes a text to that radio, and the
    /// radio's texts are mailed back to the last sender that wrote to it.
    /// </summary>
    public class EmailHandler
    {
        private EmailServerSSL emailServer;
        /// <summary>
        /// Synchronized because the mail thread writes to it while the text event reads it on
        /// another thread. A later mail to the same radio replaces the earlier sender.
        /// </summary>
        private Hashtable senders = Hashtable.Synchronized(new Hashtable()); // radio id -> sender address

        public EmailHandler()
        {
            Config cfg = MotoTRBO_GW.cfg;
            emailServer = new EmailServerSSL(cfg.pop3Server, cfg.pop3Port, cfg.user, cfg.psw);
            // MotoTRBO_GW.ReceiveSMSthr must already exist; FormMain creates it before this
            // handler.
            MotoTRBO_GW.ReceiveSMSthr.OnSMSReceived += new ReceiveSMSThread.SMSReceivedDEl(SMSReceived);
            Thread readThread = new Thread(new ThreadStart(ReadEmails));
            readThread.IsBackground = true;
            readThread.Start();
        }

        private void ReadEmails()
        {
            while (MotoTRBO_GW.running)
            {
                foreach (EmailtoSMS email in emailServer.getEmails())
                {
                    senders[email.id] = email.from;
                    SMSmsg sms = new SMSmsg();
                    sms.suid = email.id;
                    sms.msg = email.text;
                    SN_Queues.sendSMSQueue.PostItem(sms);
                }
                // The 5 s pause is the interval between mail checks.
                Thread.Sleep(5000);
            }
        }

        private void SMSReceived(String sms, String radioID)
        {
            String sender = (String)senders[radioID];
            if (sender == null) return;
            Config cfg = MotoTRBO_GW.cfg;
            try
            {
                MailMessage mail = new MailMessage();
                mail.From = new MailAddress(cfg.user);
                mail.To.Add(sender);
                // The subject carries the radio id in the same ID[...] form that incoming mail
                // uses.
                mail.Subject = "ID[" + radioID + "]";
                mail.Body = sms;
                EmailServerSSL.sendEmail(cfg.smtpServer, cfg.smtpPort, cfg.user, cfg.psw, mail, cfg.sslState);
            }
            catch (Exception e)
            {
                // A failed send is only logged, and the text is not sent again.
                Utils.ConsWrite(DebugMSG_Type.Email_ARS, "Could not mail the text of " + radioID + " to " + sender + ": " + e.Message);
            }
        }
    }
}
