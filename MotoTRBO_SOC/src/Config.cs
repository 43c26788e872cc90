/*
 * Loads the gateway settings from an ini file in the working directory into public fields,
 * repairing the file first. LoadConfig creates the file if it is absent. If the ini parser rejects
 * the file, it backs it up under a timestamped name and replaces it with an empty one. It then
 * walks configStructure to add any missing section or key with its default from ConfigValues, and
 * only after that reads the values into fields. ConfigHeader and ConfigValues are fixed sets of
 * named instances whose ToString gives the section or key text, so the repair pass and the
 * defaults share one set of names. UpdateConfigParameter writes a single value back to the file on
 * demand.
 */
using System;
using System.Collections.Generic;
using Nini.Config;
using System.IO;
using NorviLin;

namespace MotoTRBO_SOC
{
    /// <summary>
    /// Fields are filled only by LoadConfig, so until it has run they hold the C# defaults (0,
    /// false, null) or the initializers below.
    /// </summary>
    public class Config
    {

        public string ctrlIP;
        public int arsPort;
        public int locPort;
        public int smsPort;
        public int locPort_r;
        public int smsPort_r;
        public string gw_id;
        public bool capPlus;
        public string masterRadioIP ;
        public long masterRadioID ;
        public bool confSMS;
        public bool gw_restart;
        public int rep_inter_default;
        public int GPS_refresh;

        public int debug_port;
        public string user;
        public string psw;

        /// <summary>
        /// Becomes true only when the file's autoupdate key converts to true; when the key is
        /// absent at read time it stays false.
        /// </summary>
        public bool autoupdate = false;
        public string SERVER;
        public string DATABASE;
        public string UID;
        public string PASSWORD;

        /// <summary>
        /// Replaced with a freshly parsed instance at each stage of LoadConfig and in
        /// UpdateConfigParameter rather than reused between them.
        /// </summary>
        Nini.Config.IConfigSource source = null;
        /// <summary>
        /// Relative path, resolved against the process's current working directory rather than the
        /// executable's folder.
        /// </summary>
        string CFG_FILE = "config.ini";

        #region Email Server Info load
        /// <summary>
        /// Email settings are kept as text, ports included; EmailServerSSL and sendEmail parse the
        /// port strings themselves and report a non-numeric one.
        /// </summary>
        public string smtpServer = "";
        public string pop3Server = "";
        public string pop3Port = "";
        public string smtpPort = "";
        public bool sslState = false;
        public bool enableEmailService = false;
        #endregion

        public delegate void ConfigFileWasBroken();
        /// <summary>
        /// Raised only when an existing file could not be parsed and has already been replaced by
        /// an empty one, before any defaults are written. Handlers must be attached before
        /// LoadConfig is called to see it.
        /// </summary>
        public event ConfigFileWasBroken OnConfigFileWasBroken;


        /// <summary>
        /// Drives the repair pass in LoadConfig. Each header becomes an ini section and each listed
        /// value a key, which is added with its default when missing. A key that LoadConfig reads
        /// but that is missing from this table would not be created, and its Get would return null.
        /// </summary>
        private Dictionary<ConfigHeader, List<ConfigValues>> configStructure = new Dictionary<ConfigHeader, List<ConfigValues>>
        {
            {
                ConfigHeader.MOTOTRBO_PORTS,
                new List<ConfigValues>{
                    ConfigValues.LOCATION_PORT,
                    ConfigValues.ARS_PORT,
                    ConfigValues.SMS_PORT
                }
            },
            {
                ConfigHeader.GATEWAY,
                new List<ConfigValues>{
                    ConfigValues.ID,
                    ConfigValues.REPORT,
                    ConfigValues.GPS_TRIGGER_REFRESH,
                    ConfigValues.CAP_PLUS,
                    ConfigValues.MASTER_RADIO_IP,
                    ConfigValues.MASTER_RADIO_ID,
                    ConfigValues.CONFIRM_SMS,
                    ConfigValues.GW_RESTART,
                    ConfigValues.AUTO_UPDATE
                }
            },
            {
                ConfigHeader.MYSQL,
                new List<ConfigValues>{
                    ConfigValues.SERVER,
                    ConfigValues.DATABASE,
                    ConfigValues.UID,
                    ConfigValues.PASSWORD
                }
            },
             {
                ConfigHeader.EMAIL_SERVICE,
                new List<ConfigValues>
                { 
                    ConfigValues.ENABLE,
                    ConfigValues.USER,
                    ConfigValues.PASS,
                    ConfigValues.POP3_SERVER,
                    ConfigValues.SMTP_SERVER,
                    ConfigValues.POP3_PORT,
                    ConfigValues.SMTP_PORT,
                    ConfigValues.ENABLE_SSL,
                }
            }

        };

        public Config()
        {
        }
        /// <summary>
        /// Must run before any field is used. It works in three stages, each with its own parse of
        /// the file: make sure a parsable file exists, fill in missing sections and keys, then read
        /// the values. Failures in the first two stages end the process after a key press. A
        /// failure in the read stage is only logged: fields assigned before the failing line keep
        /// their new values and the rest are left unchanged.
        /// </summary>
        public void LoadConfig()
        {
            #region ComprobeFileExists
            if (!File.Exists(CFG_FILE))
            {
                Utils.WriteLine("Config file didn't exist. Creating it...", ConsoleColor.Yellow);
                try
                {
                    // Creates an empty file; the empty using body just releases the handle at once
                    // so the ini parser can open the file next.
                    using (FileStream fs = File.Create(CFG_FILE)) ;
                }
                catch (Exception ex)
                {
                    Utils.ConsWrite(DebugMSG_Type.Application_Life_Cycle, "Application ended!!!! " + CFG_FILE + " could not be created");
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                    Environment.Exit(0);
                }
            }
            FileInfo infile = new FileInfo(CFG_FILE);

            try
            {
                // Serves as a format check: an exception here means the existing text is not valid
                // ini.
                source = new IniConfigSource(CFG_FILE);
                source.AutoSave = true;

            }
            catch (Exception ex)
            {

                Utils.WriteLine("Config File was not in the correct format![1] " + ex.ToString(), ConsoleColor.Red);
                try
                {
                    //Backup the original config.ini
                    File.Copy(CFG_FILE, "config.ini_" + string.Format("{0:dd.MMM_HH.mm.ss}", DateTime.Now) + ".bak");
                    // The broken file is kept as config.ini_ followed by day, month abbreviation
                    // and time with a .bak ending. It is then replaced by an empty file, so the
                    // next stage rebuilds it entirely from defaults.
                    File.Delete(CFG_FILE);
                    using (FileStream fs = File.Create(CFG_FILE)) ;
                    if (OnConfigFileWasBroken != null)
                        OnConfigFileWasBroken();

                }
                catch (Exception ex1)
                {
                    Utils.WriteLine("He's dead, Jim! " + ex1.ToString(), ConsoleColor.Red);
                    Console.WriteLine("Press any key to exit...");
                    Console.ReadKey();
                    Environment.Exit(0);
                    
                }
            }
            #endregion
            try
            {
                source = new IniConfigSource(CFG_FILE);
                // With AutoSave on, Nini writes each Set below back to the file as it happens, so
                // the defaults persist without an explicit Save.
                source.AutoSave = true;
                foreach (var item in configStructure)
                {
                    try
                    {
                        // A missing section comes back as null; it is then created and filled with
                        // every default. Otherwise only keys whose Get returns null are added, so
                        // values already in the file are never overwritten. Example: a file
                        // holding only a GATEWAY section with id=123456 keeps that id and gains
                        // report=60, GPS_trig_refresh=8 and the other gateway defaults, plus
                        // complete MotoTRBO_ports, MySQL and EmailService sections.
                        if (source.Configs[item.Key.ToString()] == null)
                        {
                            // Add Config, seems to be missing

                            source.AddConfig(item.Key.ToString());
                            foreach (ConfigValues configValue in item.Value)
                            {
                                source.Configs[item.Key.ToString()].Set(configValue.ToString(), configValue.GetDefaultValue());
                            }
                        }
                        else
                        {
                            foreach (ConfigValues configValue in item.Value)
                            {
                                if (source.Configs[item.Key.ToString()].Get(configValue.ToString()) == null)
                                    source.Configs[item.Key.ToString()].Set(configValue.ToString(), configValue.GetDefaultValue());
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure on one header ends the process; sections handled earlier in
                        // the loop have already been written through AutoSave.
                        Utils.WriteLine("Could not write Config Header or value [" + item.Key.ToString() + " ] " + ex.ToString(), ConsoleColor.Red);
                        Console.WriteLine("Press any key to exit...");
                        Console.ReadKey();
                        Environment.Exit(0);
                    }
                }

            }
            catch (Exception ex)
            {

                Utils.WriteLine("Config File was not in the correct format[2] " + ex.ToString(), ConsoleColor.Red);
                Console.WriteLine("Press any key to exit...");
                Console.ReadKey();
                Environment.Exit(0);
            }

            try
            {

                // Third parse, now of the repaired file. Section and key names here are literal
                // strings and must match the ConfigHeader and ConfigValues names, or the lookups
                // find nothing.
                source = new IniConfigSource(CFG_FILE);
                gw_id  = source.Configs["GATEWAY"].Get("id");
                // Convert.ToInt32 and Convert.ToBoolean turn a null string into 0 or false.
                // Non-numeric or non-boolean text throws instead and jumps to the catch below,
                // leaving every later field unset.
                GPS_refresh = Convert.ToInt32(source.Configs["GATEWAY"].Get("GPS_trig_refresh"));
                rep_inter_default = Convert.ToInt32(source.Configs["GATEWAY"].Get("report"));
                capPlus = Convert.ToBoolean(source.Configs["GATEWAY"].Get("capPlus"));
                masterRadioIP = source.Configs["GATEWAY"].Get("MasterRadioIP");
                masterRadioID = Convert.ToInt32(source.Configs["GATEWAY"].Get("MasterRadioID"));
                confSMS = Convert.ToBoolean(source.Configs["GATEWAY"].Get("confSMS"));
                gw_restart = Convert.ToBoolean(source.Configs["GATEWAY"].Get("gw_restart"));

                //Added to backwards-compatibility
                if (source.Configs["GATEWAY"].Get("autoupdate") == null)
                    source.Configs["GATEWAY"].Set("autoupdate", false);
                else
                    autoupdate = Convert.ToBoolean(source.Configs["GATEWAY"].Get("autoupdate"));

                pop3Server = source.Configs["EmailService"].Get("Pop3Server");
                smtpServer = source.Configs["EmailService"].Get("SmtpServer");
                pop3Port = source.Configs["EmailService"].Get("Pop3Port");
                smtpPort = source.Configs["EmailService"].Get("SmtpPort");
                sslState = Convert.ToBoolean(source.Configs["EmailService"].Get("EnableSSL"));
                enableEmailService = Convert.ToBoolean(source.Configs["EmailService"].Get("Enable"));
                user = source.Configs["EmailService"].Get("User");
                psw = source.Configs["EmailService"].Get("Pass");

                // Each MySQL value goes through Encryption.Decrypt before use, so the file is
                // expected to hold encrypted text, such as the output of the program's -e
                // command-line switch.
                SERVER = Encryption.Decrypt( source.Configs["MySQL"].Get("SERVER"));
                DATABASE = Encryption.Decrypt(source.Configs["MySQL"].Get("DATABASE")); ;
                UID = Encryption.Decrypt(source.Configs["MySQL"].Get("UID")); ;
                PASSWORD = Encryption.Decrypt(source.Configs["MySQL"].Get("PASSWORD")); ;


                // Built by replacing the first character of the gateway id with 3: id 666666 gives
                // 366666. An empty id makes Substring throw, which skips everything after this
                // line.
                String debug_port_id = "3" + gw_id.Substring(1);



                // Parsed as ushort, so any value outside 0 to 65535 throws into the catch even
                // though the fields are int. With the defaults, locPort, arsPort and smsPort
                // become 4001, 4005 and 4007.
                locPort =  ushort.Parse(source.Configs["MotoTRBO_ports"].Get("LocationPort"));
                arsPort =  ushort.Parse(source.Configs["MotoTRBO_ports"].Get("ARSPort"));
                smsPort =  ushort.Parse(source.Configs["MotoTRBO_ports"].Get("SMSPort"));

               




                // Parsed last, so it stays 0 if any port line above failed. An id with a non-digit
                // after its first character, or one of ten or more characters, also makes this
                // parse throw.
                debug_port = int.Parse(debug_port_id);

              
            }
            catch (Exception ex)
            {
                Utils.ConsWrite(NorviLin.DebugMSG_Type.Application_Life_Cycle, "LoadSetup() Exception: " + ex.ToString());
            }

            // Placed after the try, so this line is logged even when the read stage caught an
            // exception.
            Utils.ConsWrite(NorviLin.DebugMSG_Type.CFG, "LoadSetup file OK !");
        }

        /// <summary>
        /// Writes one key to disk at once by reparsing the file, setting the value and saving. The
        /// category must name an existing section: a missing one yields a null config, and the
        /// resulting exception is only printed, leaving the file unchanged. The public fields see
        /// the new value only after the next LoadConfig.
        /// </summary>
        public void UpdateConfigParameter(string category, string option, string value)
        {
            try
            {
                source = new IniConfigSource(CFG_FILE);
                source.Configs[category].Set(option, value);
                source.Save();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }
    }
    /// <summary>
    /// Fixed set of known ini keys. Each pairs the key text returned by ToString with the default
    /// text written when that key is missing. The constructor is private, so the static instances
    /// are the only values. A new key must be added here and also listed under its header in
    /// Config's configStructure to be created.
    /// </summary>
    public sealed class ConfigValues
    {
        public static readonly ConfigValues LOCATION_PORT = new ConfigValues(11, "LocationPort", "4001"); 
        public static readonly ConfigValues ARS_PORT = new ConfigValues(12, "ARSPort", "4005");
        public static readonly ConfigValues SMS_PORT = new ConfigValues(13, "SMSPort", "4007");

        public static readonly ConfigValues ID = new ConfigValues(21, "id", "666666"); 
        public static readonly ConfigValues REPORT = new ConfigValues(22, "report", "60");
        public static readonly ConfigValues GPS_TRIGGER_REFRESH = new ConfigValues(23, "GPS_trig_refresh", "8");
        public static readonly ConfigValues CAP_PLUS = new ConfigValues(24, "capPlus", "true");
        public static readonly ConfigValues MASTER_RADIO_IP = new ConfigValues(25, "MasterRadioIP", "192.168.10.1");
        public static readonly ConfigValues MASTER_RADIO_ID = new ConfigValues(25, "MasterRadioID", "1");
        public static readonly ConfigValues CONFIRM_SMS = new ConfigValues(26, "confSMS", "true");
        public static readonly ConfigValues GW_RESTART = new ConfigValues(27, "gw_restart", "false");
        public static readonly ConfigValues AUTO_UPDATE = new ConfigValues(28, "autoupdate", "true");

        // MYSQL
        public static readonly ConfigValues SERVER = new ConfigValues(31, "SERVER", "ENCRYPTED_SERVER_PLACEHOLDER");
        public static readonly ConfigValues DATABASE = new ConfigValues(32, "DATABASE", "ENCRYPTED_DATABASE_PLACEHOLDER");
        public static readonly ConfigValues UID = new ConfigValues(33, "UID", "ENCRYPTED_UID_PLACEHOLDER");
        public static readonly ConfigValues PASSWORD = new ConfigValues(34, "PASSWORD", "ENCRYPTED_PASSWORD_PLACEHOLDER");


        //EMAIL_SERVICE
        public static readonly ConfigValues ENABLE = new ConfigValues(41, "Enable", "false");
        public static readonly ConfigValues USER = new ConfigValues(42, "User", "sms.gateway@mail.example");
        public static readonly ConfigValues PASS = new ConfigValues(43, "Pass", "EMAIL_PASSWORD_PLACEHOLDER");
        public static readonly ConfigValues POP3_SERVER = new ConfigValues(44, "Pop3Server", "pop.gmail.com");
        public static readonly ConfigValues SMTP_SERVER = new ConfigValues(45, "SmtpServer", "smtp.gmail.com");
        public static readonly ConfigValues ENABLE_SSL = new ConfigValues(46, "EnableSSL", "true");
        public static readonly ConfigValues POP3_PORT = new ConfigValues(47, "Pop3Port", "995");
        public static readonly ConfigValues SMTP_PORT = new ConfigValues(48, "SmtpPort", "587");

        private readonly string name;
        private readonly string defaultValue;
        private readonly int value;

        ConfigValues(int value, string name, string defaultValue)
        {
            this.name = name;
            this.value = value;
            this.defaultValue = defaultValue;
        }

        /// <summary>
        /// The returned text is the key's lookup name in the file. If it is changed, existing
        /// entries under the old name are no longer found, and the repair pass adds the new name
        /// with its default.
        /// </summary>
        public override string ToString()
        {
           return  name;
        }

        public string GetDefaultValue()
        {
            return defaultValue;
        }
    }

    /// <summary>
    /// A fixed set of ini sections. The name is the section text that LoadConfig reads.
    /// </summary>
    public sealed class ConfigHeader
    {
        public static readonly ConfigHeader MOTOTRBO_PORTS = new ConfigHeader(1, "MotoTRBO_ports");
        public static readonly ConfigHeader GATEWAY = new ConfigHeader(2, "GATEWAY");
        public static readonly ConfigHeader MYSQL = new ConfigHeader(3, "MySQL");
        public static readonly ConfigHeader EMAIL_SERVICE = new ConfigHeader(4, "EmailService");

        private readonly string name;
        private readonly int value;

        /// <summary>
        /// Private, so the four headers above are the only instances. Each name must equal the
        /// literal section string that LoadConfig uses to read that section.
        /// </summary>
        ConfigHeader(int value, string name)
        {
            this.name = name;
            this.value = value;
        }

        public override string ToString()
        {
            return name;
        }
    }


   
   
}
