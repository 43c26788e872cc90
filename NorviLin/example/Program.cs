/*
 * Calls the NorviLin library directly, outside the gateway. It runs database checks and loads
 * through one DBhandle, an alert through AlertHandler, address lookups through Address, decoding
 * of a raw report and of text fields, and the call status and type labels. Results are only
 * printed, and nothing is asserted.
 */
using System;
using System.Net;
using System.Threading;
using NorviLin;

// What NorviLin offers callers other than the gateway program, against the local MariaDB and mail
// servers (scripts/setup-db.sh local, scripts/setup-mail.sh) and the address stand-in
// (stubs/geocoder.py on ports 8089 and 10116). Argument: the gateway code (10001).
class Program
{
    static void Main(string[] args)
    {
        // Without an argument, the gateway code is 10001.
        string code = args.Length > 0 ? args[0] : "10001";
        DBhandle db = new DBhandle("SERVER=localhost; DATABASE=norritor301; UID=gateway; PASSWORD=gateway; Pooling=false;", code);

        Console.WriteLine("Gateway " + code + " enabled: " + db.CheckGatewayIsEnabled(code));
        Console.WriteLine("Status recorded: " + db.Insert_GW_status(code, (int)GatewayStatus.ONLINE, "example run"));
        Console.WriteLine("Gateways of login 'operator': " + string.Join(", ", db.GetGatewayIDForCredentials("operator", "operator")));
        ConnPlussCFG ctrl = db.LoadGWConfig();
        if (ctrl != null)
            Console.WriteLine("Connect Plus controller: " + ctrl.IP + " ARS " + ctrl.ars_port + " LRRP " + ctrl.lrrp_port + " SMS " + ctrl.sms_port);

        // Must run before unit 1234 is looked up in ht_SUInfo. If that unit is absent or has no
        // alerts, the alert block is skipped.
        db.LoadUnitInfo(code);
        Console.WriteLine("Pending texts of unit 1234: " + db.CheckSMSinDB_for_unit("1234").Count);
        SUinfo unit = (SUinfo)SN_Queues.ht_SUInfo["1234"];
        if (unit != null && unit.alertList.Count > 0)
        {
            AlertHandler alerts = new AlertHandler(db, "localhost", "25", "gateway@localhost", "gateway", true);
            SN_Queues.alertQueue.PostItem(unit.alertList[0]);
            // The sleep gives the handler time to take the posted alert before the result is
            // printed.
            Thread.Sleep(3000);
            Console.WriteLine("Alert '" + unit.alertList[0].Alert_name + "' stored and mailed to its contacts");
            alerts.TestSendEmail("sender@localhost", "NorviLin example: alert mail check");
            Console.WriteLine("Test mail sent to sender@localhost");
        }

        // The geocoder.ca and address server sources, through the stand-in on this machine.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:8089");
        Address.serverHost = "127.0.0.1";
        Address address = new Address();
        // The second pair (91, 200) is outside the valid latitude and longitude ranges. It shows
        // how each lookup reports a point that cannot exist, through its text and the ok flag.
        foreach (string[] p in new[] { new[] { "44.4268", "26.1025" }, new[] { "91", "200" } })
        {
            bool ok;
            string text = address.GetADDrFromGeocoder(p[0], p[1], out ok);
            Console.WriteLine("Geocoder " + p[0] + ", " + p[1] + ": '" + text + "' OK " + ok);
            text = address.GetADDrFromServer(p[0], p[1], out ok);
            Console.WriteLine("Address server " + p[0] + ", " + p[1] + ": '" + text + "' OK " + ok);
        }
        address.StopAddressThread();

        // A Connect Plus triggered report of radio 1234 (token 0x26) at 44.4268, 26.1025.
        byte[] packet = { 0x0D, 0x17, 0x22, 0x04, 0, 0, 0, 1, 0x51, 0x3F, 0x2F, 0x4D, 0xE3, 0x12, 0x8F, 0xD0, 0xAB, 0x0A, 0x00,
                          0x6C, 0x0A, 0x00, 0x26, 0, 0, 0x04, 0xD2 };
        // The byte constructor decodes a binary report. The string constructor takes a radio id
        // and text fields.
        LocationDecoder decoded = new LocationDecoder(packet);
        Console.WriteLine("Connect Plus report of " + decoded.RadioID + ": " + decoded.cell.lat + ", " + decoded.cell.lng + " at " + decoded.cell.spd + " km/h");
        LocationDecoder smart = new LocationDecoder("1234", new[] { "1767225600", "40", "44.43", "26.10" });
        Console.WriteLine("Smart sender report: " + smart.cell.lat + ", " + smart.cell.lng + " at " + smart.cell.location_time.ToString("u"));

        for (int status = 1; status <= 3; status++) Console.WriteLine("Call status " + status + ": " + Definitions.GetCallStatus4UI(status));
        for (int type = 101; type <= 104; type++) Console.WriteLine("Call type " + type + ": " + Definitions.GetCallType4UI(type));
    }
}
