/*
 * Shows gateway events in a list window and starts the whole gateway from its constructor. The
 * order is config, the shared UDP socket, the location, ARS and text threads, the seven database
 * threads, the address worker, routes, optional mail and the debug console. Each thread's events
 * are turned into (radio, text) calls on the show delegate. ShowEvent marshals those calls onto
 * the UI thread. StopGateway first clears the running flag that the worker loops check, then stops
 * the ARS thread, the address worker and the database handles, and closes the socket.
 */
using System;
using System.Drawing;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using NorviLin;

namespace MotoTRBO_SOC
{
    /// <summary>
    /// Main window: starts the gateway and shows each thing it does as a line. Closing it stops
    /// the gateway and ends the process.
    /// </summary>
    public class FormMain : Form
    {
        public delegate void EventShown(String radioID, String what);

        private const int MAX_LINES = 1000;
        private static Address addressWorker;
        private ListBox lbEvents;

        public FormMain()
        {
            lbEvents = new ListBox();
            lbEvents.Dock = DockStyle.Fill;
            lbEvents.Font = new Font(FontFamily.GenericMonospace, 9);
            Controls.Add(lbEvents);
            Size = new Size(720, 420);
            // Events come from worker threads and are marshalled through the handle.
            CreateHandle();

            // Must come after CreateHandle, because the threads started here can report before the
            // window is shown.
            StartGateway(new EventShown(ShowEvent));
            // Set after StartGateway, because that is where cfg is loaded.
            Text = "Gateway " + MotoTRBO_GW.cfg.gw_id;
            FormClosed += delegate { StopGateway(); };
        }

        private void ShowEvent(String radioID, String what)
        {
            // Formatted on the reporting thread, so the time is when the event happened. For
            // example, "14:05:09  1234       poll request" has the radio id padded to 10
            // characters.
            String line = String.Format("{0:HH:mm:ss}  {1,-10} {2}", DateTime.Now, radioID, what);
            // BeginInvoke posts the update to the UI thread without blocking the worker.
            BeginInvoke(new MethodInvoker(delegate
            {
                lbEvents.Items.Insert(0, line);
                // The newest line goes on top. After an insert the list holds at most 1001 lines,
                // and removing index 1000 brings it back to 1000.
                if (lbEvents.Items.Count > MAX_LINES) lbEvents.Items.RemoveAt(MAX_LINES);
            }));
        }

        private static Thread Start(ThreadStart loop)
        {
            Thread th = new Thread(loop);
            // Background threads do not keep the process alive once the window has closed.
            th.IsBackground = true;
            th.Start();
            return th;
        }

        /// <summary>
        /// Loads config.ini and starts every part of the gateway; show receives what the threads
        /// report.
        /// </summary>
        public static void StartGateway(EventShown show)
        {
            Config cfg = new Config();
            cfg.LoadConfig();
            MotoTRBO_GW.cfg = cfg;
            MotoTRBO_GW.hLOG = new LOGS();
            // With Pooling=false, connections are not taken from a pool.
            String connStr = "SERVER=" + cfg.SERVER + "; DATABASE=" + cfg.DATABASE + "; UID=" + cfg.UID + "; PASSWORD=" + cfg.PASSWORD + "; Pooling=false;";

            // Texts to and from the radios share this socket.
            MotoTRBO_GW.smsUDPclient = new UdpClient();
            // ReuseAddress must be set before Bind to take effect.
            MotoTRBO_GW.smsUDPclient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            MotoTRBO_GW.smsUDPclient.Client.Bind(new IPEndPoint(IPAddress.Any, cfg.smsPort));

            LocationThread location = new LocationThread(cfg.locPort);
            // triggered separates a periodic position from a poll answer. Coordinates are shown
            // with four decimals, for example 44.4268, 26.1025.
            location.OnLocationReceived += delegate(htCell_t p) { show(p.suid, String.Format("{0} {1:0.0000}, {2:0.0000}", p.triggered ? "position" : "poll answer", p.d_lat, p.d_lng)); };
            location.OnTriggeredLocationRequest += delegate(String r, int i) { show(r, "triggered location request, every " + i + " s"); };
            location.OnImmediateLocationRequest += delegate(String r) { show(r, "poll request"); };
            MotoTRBO_GW.LocationConnection = location;
            MotoTRBO_GW.LocationThreadobj = Start(location.handleConnection);

            ARSThread ars = new ARSThread((ushort)cfg.arsPort);
            ars.OnArsReceived += delegate(String r, bool isOn) { show(r, "registration " + (isOn ? "ON" : "OFF")); };
            ars.OnTriggeredLocationRequest += delegate(String r, Int32 i) { show(r, "triggered location request, every " + i + " s"); };
            MotoTRBO_GW.ARSConnection = ars;
            MotoTRBO_GW.ARSThreadobj = Start(ars.HandleConnection);

            ReceiveSMSThread receiveSMS = new ReceiveSMSThread((ushort)cfg.smsPort, connStr, cfg.gw_id);
            receiveSMS.OnSMSReceived += delegate(String sms, String r) { show(r, "text in: " + sms); };
            MotoTRBO_GW.ReceiveSMSthr = receiveSMS;
            MotoTRBO_GW.ReceiveSMSThreadobj = Start(receiveSMS.HandleConnection);

            SendSMSThread sendSMS = new SendSMSThread(cfg.smsPort);
            sendSMS.OnSMSSent += delegate(String sms, String r) { show(r, "text out: " + sms); };
            MotoTRBO_GW.SendSMSthr = sendSMS;
            MotoTRBO_GW.SendSMSThreadobj = Start(sendSMS.HandleConnection);

            // A single DBconnThread, with its three handles created here, serves all seven
            // database threads.
            DBconnThread db = new DBconnThread(connStr, cfg.gw_id);
            MotoTRBO_GW.DBConnection = db;
            MotoTRBO_GW.DBThreadobjARS = Start(db.HandleARS);
            MotoTRBO_GW.DBThreadobjGPS = Start(db.HandleGPS);
            MotoTRBO_GW.DBThreadobjAux = Start(db.HandleAux);
            MotoTRBO_GW.DBThreadobjAddr = Start(db.HandleAddr);
            MotoTRBO_GW.DBThreadobjSMS = Start(db.HandleSMS);
            MotoTRBO_GW.DBThreadobjSMS_conf = Start(db.HandleSMSconf);
            MotoTRBO_GW.DBThreadobjPOLL = Start(db.HandlePOLL);

            addressWorker = new Address();
            MotoTRBO_GW.CompAddrThread = Start(addressWorker.Compute);

            MotoTRBO_GW.routeManager = new RouteManager();
            // EmailHandler subscribes to the text receiver's event, so it must come after
            // ReceiveSMSthr is set.
            if (cfg.enableEmailService) MotoTRBO_GW.emailH = new EmailHandler();
            try
            {
                new Debug(cfg.debug_port);
            }
            catch (Exception e)
            {
                // A debug port that cannot be opened is logged and does not stop the gateway.
                Utils.ConsWrite(DebugMSG_Type.Debug, "Debug console not started on port " + cfg.debug_port + ": " + e.Message);
            }

            // Radios registered before the gateway started are asked for locations again.
            Start(delegate
            {
                while (MotoTRBO_GW.running && !MotoTRBO_GW.unitsLoaded) Thread.Sleep(500);
                // Waits until HandleAux has loaded the units once, so onPowerUPGateway finds them.
                // It gives up if the gateway stops first.
                if (MotoTRBO_GW.running) ars.onPowerUPGateway();
            });
        }

        public static void StopGateway()
        {
            // The flag is cleared first, so the loops stop at their next check while their
            // resources are being closed.
            MotoTRBO_GW.running = false;
            MotoTRBO_GW.ARSConnection.StopARSThread();
            addressWorker.StopAddressThread();
            MotoTRBO_GW.DBConnection.StopDB();
            MotoTRBO_GW.smsUDPclient.Close();
        }
    }
}
