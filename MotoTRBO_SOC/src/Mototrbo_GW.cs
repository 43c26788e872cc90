/*
 * Runs the gateway process and handles its email side. EmailServerSSL polls a POP3 mailbox over
 * SSL and pulls an id and a message text out of each mail with processMessage. It deletes the
 * mails that yield both and returns them as EmailtoSMS objects, while its static sendEmail sends a
 * prepared message through SMTP. MotoTRBO_GW holds process-wide static state and contains Main,
 * which handles command-line switches and then starts a single-instance Windows Forms application
 * whose main form is FormMain. The console window is found by its title, so Console.Title must be
 * set before setConsoleWindowVisibility is called.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NorviLin;
using MySql.Data.MySqlClient;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.VisualBasic.ApplicationServices;
using Nini.Config;
using System.CodeDom;

using System.Net.Mail;
using OpenPOP.POP3;
using OpenPOP.MIMEParser;
using System.Collections;

namespace MotoTRBO_SOC
{
   /// <summary>
   /// Keeps the account settings and one POPClient across polls; getEmails reconnects with them on
   /// every call.
   /// </summary>
   public class EmailServerSSL  
    {
        

        private POPClient popClient;
        private string serverIP;
        private int port;
        private string loginNAme;
        private string password;
        
        /// <summary>
        /// The port arrives as text. If it does not parse, the error is printed and no other field
        /// is set, leaving popClient null, so every later getEmails call fails inside its try and
        /// returns an empty list.
        /// </summary>
        public EmailServerSSL(string _serverIP, string _port, string _logName, string _pass)
        {
            bool res = Int32.TryParse(_port, out port);
        
              if (!res)
              {
                  Console.WriteLine("Email port not numeric, error in EmailServerSSL constructor.");
              
              }
              else
              {
            serverIP = _serverIP;
            loginNAme = _logName;
            password = _pass;

           popClient = new POPClient();

            popClient.AuthenticationBegan += new EventHandler(popClient_AuthenticationBegan);
            popClient.AuthenticationFinished += new EventHandler(popClient_AuthenticationFinished);
            popClient.CommunicationBegan += new EventHandler(popClient_CommunicationBegan);
            popClient.CommunicationOccured += new EventHandler(popClient_CommunicationOccured);
            popClient.CommunicationLost += new EventHandler(popClient_CommunicationLost);
            popClient.MessageTransferBegan += new EventHandler(popClient_MessageTransferBegan);
            popClient.MessageTransferFinished += new EventHandler(popClient_MessageTransferFinished);




              }
            
        }
        


        private void AddEvent(string strEvent)
        {
        }

        private void popClient_CommunicationBegan(object sender, EventArgs e)
        {
            AddEvent("CommunicationBegan");
        }

        private void popClient_CommunicationOccured(object sender, EventArgs e)
        {
            AddEvent("CommunicationOccured");
        }

        private void popClient_AuthenticationBegan(object sender, EventArgs e)
        {
            AddEvent("AuthenticationBegan");
        }

        private void popClient_AuthenticationFinished(object sender, EventArgs e)
        {
            AddEvent("AuthenticationFinished");
        }

        private void popClient_MessageTransferBegan(object sender, EventArgs e)
        {
            AddEvent("MessageTransferBegan");
        }

        private void popClient_MessageTransferFinished(object sender, EventArgs e)
        {
            AddEvent("MessageTransferFinished");
        }

        private void popClient_CommunicationLost(object sender, EventArgs e)
        {
            AddEvent("CommunicationLost");
        }

        /// <summary>
        /// Returns only the mails that yielded both an id and a text, and deletes each of those on
        /// the server. Any exception, from connecting through parsing, is logged and ends the walk,
        /// and the mails collected so far are still returned.
        /// </summary>
        public ArrayList getEmails()
        {
            ArrayList emails = new ArrayList();
            try
            {
            // SSL is switched on at every poll, whatever the constructor was given.
            popClient.IsUsingSsl = true;

        // Called before Connect so that a session left open by an earlier failed call does not
        // carry over into this one.
        popClient.Disconnect();

        popClient.Connect(serverIP, port);

        popClient.Authenticate(loginNAme, password);

        int count = popClient.GetMessageCount();
        Utils.ConsWrite(DebugMSG_Type.Email_ARS, "Got " + count + " emails");
        
       
        // POP3 numbers the messages from 1 to count; the walk runs from the highest number down to
        // 1.
        for (int i = count; i >= 1; i--)
        {
            OpenPOP.MIMEParser.Message message = popClient.GetMessage(i, false);

            
            
            // A message without a text part has no id and text to give.
            if (message != null && message.MessageBody.Count > 0)
            {
                Utils.ConsWrite(DebugMSG_Type.Email_ARS, "-----------------------------------------------------------------");
                Utils.ConsWrite(DebugMSG_Type.Email_ARS, "From: " + message.FromEmail);
                if(message.TO.Length >0)
                Utils.ConsWrite(DebugMSG_Type.Email_ARS, "To: " + message.TO[0]);
                Utils.ConsWrite(DebugMSG_Type.Email_ARS, "Subject: " + message.Subject);
                if (message.MessageBody.Count > 0)
                {
                    Utils.ConsWrite(DebugMSG_Type.Email_ARS, "Text: " + message.MessageBody[message.MessageBody.Count-1]);
                }

                // The last body part is taken as the text to parse; when there is a single part,
                // that is the one used.
                EmailtoSMS process = processMessage(message.Subject,(string) message.MessageBody[message.MessageBody.Count - 1] , message.FromEmail);
                // An id with empty text means an ID[...] marker was found but no complete
                // BODY[...] marker. Such a mail is logged and stays on the server, so it is parsed
                // again on the next poll. Mails with no id are neither deleted nor returned.
                if (process.id != "" && process.text == "")
                {

                    Utils.ConsWrite(DebugMSG_Type.Email_ARS, "Incorrect email body " + message.MessageBody[message.MessageBody.Count - 1]);

                }
                else if (process.id != "" && process.text != "")
                {
                    popClient.DeleteMessage(i);
                    
                    emails.Add(process);
                }
            }
            else
            {
                Utils.ConsWrite(DebugMSG_Type.Email_ARS, "-----------------------------------------------------------------");

                    Utils.ConsWrite(DebugMSG_Type.Email_ARS, "BAD email");
            }
        }
        popClient.Disconnect();
            }
        catch (Exception e)
        {
            Utils.ConsWrite(DebugMSG_Type.Email_ARS, "getEmails() from EmailServerSSL Exception: " + e.Message + e.ToString());
        }

         return emails;
            
    }

    
    /// <summary>
    /// Looks for the id as ID[...] first in the subject and, only when that yields nothing, in the
    /// body. The text always comes from BODY[...] in the body and is searched for only once an id
    /// exists. Markers are matched case-insensitively through an upper-cased copy. An id from the
    /// subject is cut from that copy and comes out upper-cased, while the text and a body id are
    /// cut from the original body and keep their case.
    /// </summary>
    private EmailtoSMS processMessage(string subj, string body, string from)
    {
        // from email body extract id and message 
        // from email subject extract

        EmailtoSMS email = new EmailtoSMS();
        email.from = from;
        string strCompareVar = subj.ToUpper();
        // get id
            // first check subject
        if ( strCompareVar.Contains("ID[") && strCompareVar.IndexOf("]", strCompareVar.IndexOf("ID[")) > 0)
        {

            email.id = strCompareVar;
           
           
            email.id = email.id.Remove(0, strCompareVar.IndexOf("ID[")+3);
            email.id = email.id.Remove(email.id.IndexOf("]"));
        }
        //from email body extract message start with " body[" end with ]

        if (email.id.Length > 0 )
        {
            strCompareVar = body.ToUpper();
            if (strCompareVar.Contains("BODY[") && strCompareVar.IndexOf("]", strCompareVar.IndexOf("BODY[")) > 0)
            {
                email.text = body;
                // The text ends at the first ] after BODY[, so it can never contain a ]. Example:
                // body "ID[12] Body[Hello]" gives the text Hello.
                email.text = email.text.Remove(0, strCompareVar.IndexOf("BODY[") + 5);
                email.text = email.text.Remove(email.text.IndexOf("]"));
                // Caps the SMS text at 140 characters: a 200-character segment keeps its first
                // 140, and one of exactly 140 is left as it is.
                if (email.text.Length > 139) email.text = email.text.Remove(140);


            }
        }
        else // use emal body to extract id and text
        {
             //ID[55796]....Body[message]
            strCompareVar = body.ToUpper();
            if (strCompareVar.Contains("ID[") && strCompareVar.IndexOf("]", strCompareVar.IndexOf("ID[")) > 0)
            {

                // Cut from the original body, so this id keeps its case. Example: body "ID[55796]
                // BODY[On my way]" gives id 55796 and text On my way.
                email.id = body;


                email.id = email.id.Remove(0, strCompareVar.IndexOf("ID[") + 3);
                email.id = email.id.Remove(email.id.IndexOf("]"));
            }

            if (email.id.Length >0)
            {
                strCompareVar = body.ToUpper();
                if (strCompareVar.Contains("BODY[") && strCompareVar.IndexOf("]", strCompareVar.IndexOf("BODY[")) > 0)
                {
                    email.text = body;
                    email.text = email.text.Remove(0, strCompareVar.IndexOf("BODY[") + 5);
                    email.text = email.text.Remove(email.text.IndexOf("]"));
                    if (email.text.Length > 139) email.text = email.text.Remove(140);


                }
            }
            
        }

        Utils.ConsWrite(DebugMSG_Type.Email_ARS, "ID: " + email.id);
        Utils.ConsWrite(DebugMSG_Type.Email_ARS, "Text: " + email.text);
         Utils.ConsWrite(DebugMSG_Type.Email_ARS, "-----------------------------------------------------------------");


        return email;

    }


   

    /// <summary>
    /// Static, so it needs no mailbox instance. It opens an SmtpClient with the given host, numeric
    /// port, credentials and SSL flag, sends the message and disposes the client. A non-numeric
    /// port is only logged, and nothing is sent. Exceptions from Send are not caught here and reach
    /// the caller.
    /// </summary>
    public static void sendEmail(string server, string _port, string user, string pass, System.Net.Mail.MailMessage mailMessage, bool enableSSL )
    {
        int port = 0;
        bool res = Int32.TryParse(_port, out port);
        
        if (res)
        {
                using (SmtpClient smtpClient = new SmtpClient())
                {
                    smtpClient.Host = server;
                    smtpClient.Port = port;

                    NetworkCredential NetworkCred = new NetworkCredential(user, pass);
                    smtpClient.Credentials = NetworkCred;
                    smtpClient.EnableSsl = enableSSL;

                    smtpClient.Send(mailMessage);
                }
                
                // Reads the first To address, so the message must carry at least one recipient for
                // this line to succeed.
                Utils.ConsWrite(DebugMSG_Type.Email_ARS, "------Sending email on " + server + " TO: " + mailMessage.To[0].ToString() + "--------------" );
        }
        else
        {
             Utils.ConsWrite(DebugMSG_Type.Email_ARS, "Email port not numeric, error in sendEmail." );
              
        
        }
    }

    
    }

    /// <summary>
    /// All three fields start as empty strings, so getEmails compares them with "" without null
    /// checks; an empty id means no usable ID[...] marker was found.
    /// </summary>
    public class EmailtoSMS
    {
        public string from;
        public string id;

        public string text;

        public EmailtoSMS()
        {
            from = "";
            id = ""; 
            text = "";
        }


    }
}
namespace MotoTRBO_SOC
{
    /// <summary>
    /// Every member is static and lives for the whole process, so all code in the program reads and
    /// writes the same configuration, worker and thread instances.
    /// </summary>
    public static class MotoTRBO_GW
    {
        public static RouteManager routeManager;

        public static Config cfg;
        public static EmailHandler emailH;

        public static LOGS hLOG;

        public static long lastDBEntry;
        public static DateTime lastSMSThreadUpdate;
        public static DateTime lastARSThreadUpdate;
        public static DateTime lastPositionThreadUpdate;
        public static DateTime lastEntry = DateTime.Now;
 

        public static NorviLin.DebugMSG_Type debugMSG_type = NorviLin.DebugMSG_Type.ALL;


       
        public static System.Net.Sockets.UdpClient smsUDPclient = null;


        public static bool unitsLoaded = false;
        public static bool addressLoaded = false;

       public static LocationThread LocationConnection = null;
        public static DBconnThread DBConnection = null;
        public static ReceiveSMSThread ReceiveSMSthr = null;
        public static SendSMSThread SendSMSthr = null;
        public static ARSThread ARSConnection = null;

        

        public static Thread LocationThreadobj = null;
        public static Thread ARSThreadobj = null;
        public static Thread DBThreadobjARS = null;
        public static Thread DBThreadobjGPS = null;
        public static Thread DBThreadobjAux = null;
        public static Thread DBThreadobjSMS = null;
        public static Thread DBThreadobjSMS_conf = null;
        public static Thread DBThreadobjAddr = null;
        public static Thread DBThreadobjPOLL = null;
        public static Thread ReceiveSMSThreadobj = null;
        public static Thread SendSMSThreadobj = null;
        public static Thread CompAddrThread = null;

        
        public static bool running = true;
        /// <summary>
        /// Holds the last value passed to setConsoleWindowVisibility, which overwrites it on every
        /// call.
        /// </summary>
        public static bool isConsoleEnabled = false;

        /// <summary>
        /// Win32 lookup used to locate the console window by its title text.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr FindWindow(System.String lpClassName, System.String lpWindowName);

        
        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);


        /// <summary>
        /// With IsSingleInstance set, a second launch does not open another window. The framework
        /// raises StartupNextInstance in the running instance, and the new process ends.
        /// </summary>
        public class SingleInstanceController : WindowsFormsApplicationBase
        {
            public SingleInstanceController()
            {
                IsSingleInstance = true;

                // Set up the startup event Startup
                this.Startup +=
                    new StartupEventHandler(SingleInstanceController_Startup);

                //  Handle StartupNextInstance event.  This event is fired when the user is already using this app.
                this.StartupNextInstance +=
                    new StartupNextInstanceEventHandler(this_StartupNextInstance);
            }

            void SingleInstanceController_Startup(
                object sender,
                StartupEventArgs e
            )
            {
                //// The user hasn't loaded this app up yet, so we'll
                //// allow the app GUI to load up normally.
            }

            void this_StartupNextInstance(
                object sender,
                StartupNextInstanceEventArgs e
            )
            {
                //// This code will run when the user has already started the app,
                //// but somehow he or she managed to try and start it again.
                //// This code will restore the main form and bring it to the front
                //// if it has been minimized
                FormMain mf = MainForm as FormMain;
                // Only a minimized form is restored and brought forward; a form that is already
                // open is left as it is.
                if (mf.WindowState == FormWindowState.Minimized)
                {
                    mf.Show();
                    mf.ShowInTaskbar = true;
                   mf.WindowState = FormWindowState.Normal;
                    mf.Activate();
                }
            }

            /// <summary>
            /// Called by the framework during Run; FormMain becomes the main form, and closing it
            /// ends the application.
            /// </summary>
            protected override void OnCreateMainForm()
            {
                MainForm = new FormMain();
                
            }

            public static ReadOnlyCollection<string> CommandLineArgs = null;
        }

        /// <summary>
        /// Windows Forms requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Set first because setConsoleWindowVisibility finds the window by this exact text.
            Console.Title = "MotoTrbo_GWConsole";
            // Shown at start so that the switches below can print to it; on a normal start without
            // -c it is hidden again.
            setConsoleWindowVisibility(true, Console.Title);

            // A false result means a one-shot switch (-v, -h, help, -d, -e) has already run, so no
            // form is started.
            if (!HandleCommandLineArgs(args))
                return;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Create a single instance controler and run it.  
            // The arguments will automatically be randled by the class appropriately
            SingleInstanceController controller = new SingleInstanceController();
           
            // Runs the message loop until the main form closes. When another instance is already
            // running, the launch is handed to that instance instead of showing a new form.
            controller.Run(args);
        }

        /// <summary>
        /// Only the first argument selects the mode. -d and -e need two more arguments; with fewer
        /// they fall through to the final else, so "-d abc" hides the console and starts the
        /// application normally. -c keeps the console visible and turns on log writing, -l hides it
        /// but also turns on log writing, and any other argument or none just hides it.
        /// </summary>
        private static bool HandleCommandLineArgs(string[] CommandLineArgs)
        {
            if (CommandLineArgs.Length > 0)
            {
                if (CommandLineArgs[0] == "-v")
                {
                    Utils.WriteLine("Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(), ConsoleColor.Yellow);
                    Console.ReadKey();
                    Utils.ConsWrite(DebugMSG_Type.Application_Life_Cycle, "Application ended!!!!");
                    Application.Exit();
                    return false;

                }

                if (CommandLineArgs[0] == "-h" || CommandLineArgs[0] == "help")
                {
                    Console.WriteLine("\nOptions:\n");
                    Console.WriteLine("-d [to decrypt] [key]\t Decrypts a string using the specified key");
                    Console.WriteLine("-e [to encrypt] [key]\t Encrypts a string using the specified key");
                    Console.ReadKey();
                    Application.Exit();
                    return false;
                }

                if (CommandLineArgs[0] == "-d" && CommandLineArgs.Length > 2 && CommandLineArgs[1] != null && CommandLineArgs[2] != null)
                {
                    // Any exception from Decrypt is swallowed, so a wrong key shows only the exit
                    // prompt.
                    try
                    {
                        Console.WriteLine(Encryption.Decrypt(CommandLineArgs[1], CommandLineArgs[2]));
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        Console.WriteLine("Press any key to exit...");
                        Console.ReadKey();
                        Application.Exit();
                    }
                    return false;
                }

                if (CommandLineArgs[0] == "-e" && CommandLineArgs.Length > 2 && CommandLineArgs[1] != null && CommandLineArgs[2] != null)
                {
                    try
                    {
                        Console.WriteLine(Encryption.Encrypt(CommandLineArgs[1], CommandLineArgs[2]));
                    }
                    catch (Exception ex)
                    {
                    }
                    finally
                    {
                        Console.WriteLine("Press any key to exit...");
                        Console.ReadKey();
                        Application.Exit();
                    }
                    return false;
                }

                if (CommandLineArgs[0] == "-c")
                {
                    isConsoleEnabled = true;
                    setConsoleWindowVisibility(true, Console.Title);
                    LOGS.WRITE_LOGS = true;
                }
                else if (CommandLineArgs[0] == "-l")
                {
                    isConsoleEnabled = false;
                    setConsoleWindowVisibility(false, Console.Title);
                    LOGS.WRITE_LOGS = true;
                }
                else
                {
                    setConsoleWindowVisibility(false, Console.Title);
                }
            }
            else
                setConsoleWindowVisibility(false, Console.Title);
            return true;
        }

        /// <summary>
        /// Polls every 100 ms until a window with exactly this title exists, so it blocks for as
        /// long as none is found. The flag is stored before the search starts. Once the window is
        /// found it is hidden or shown, and the loop ends after one more sleep.
        /// </summary>
        public static void setConsoleWindowVisibility(bool visible, String title)
        {
            isConsoleEnabled = visible;
            IntPtr hWnd = IntPtr.Zero;
            while (hWnd == IntPtr.Zero)
            {
                hWnd = FindWindow(null, title);
                if (hWnd != IntPtr.Zero)
                {
                    if (!visible)
                    {
                        // Hide the window
                        ShowWindow(hWnd, 0); // 0 = SW_HIDE

                    }
                    else
                    {
                        // Show window again
                        ShowWindow(hWnd, 1); // 1 = SW_SHOWNORMAL
                    }
                }
                Thread.Sleep(100);
            }
           }

    }

}
