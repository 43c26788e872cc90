using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace NorviLin
{
    /// <summary>
    /// Static class with tools for route assignment
    /// </summary>
    public class RoutingUtils
    {
        /// <summary>
        /// Execute commands for route adding and removing
        /// </summary>
        /// <param name="command"></param>
        private static void ExecuteCommand(string command)
        {
            // Runs route.exe directly, without a shell, and blocks until it exits. Output is not
            // captured, so failures are not reported back.
            Process process = new Process();
            process.StartInfo.FileName = "route.exe";
            string args = command.StartsWith("route ") ? command.Substring("route ".Length) : command;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.Start();
            process.WaitForExit();
            process.Close();
        }

        /// <summary>
        /// Delete all previous routes to TRBO units, not only for the new gateway previosly added to NMS allows to avoid 
        /// problems with Capacity Plus when the units roam between different IPSC sites
        /// </summary>
        private static void DeletePreviousTRBORoutes()
        {
            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.Arguments = "/c route print";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            string routePrint = process.StandardOutput.ReadToEnd();
            process.Close();

            char[] delimiters = new char[] { '\r', '\n' };
            string[] splitted ;
            splitted = routePrint.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < splitted.Length; i++)
            {
                string aux = splitted[i].Trim();
                // Matches destinations in the 12.x and 13.x ranges; radioID2IP maps radio IDs into
                // 12.x.
                if (aux.StartsWith("12.") || aux.StartsWith("13."))
                {
                    string toDelete = aux;
                    string[] deleteTerms;
                    char[] space = new char[] { ' ' };
                    deleteTerms = toDelete.Split(space);
                    // The first space-separated token of a route print line is the destination.
                    string ip = deleteTerms[0];
                    ExecuteCommand("route delete " + ip);
                }
            }
        }

        /// <summary>
        /// Update all the routes that might be affected
        /// </summary>
        /// <param name="masterRadioIP">Master Radio for the NMS</param>
        /// <param name="capacityPlus">If NMS is on Capacity Plus mode</param>
        public static void UpdateRoutes(string masterRadioIP, bool capacityPlus)
        {

            List<GatewayID_IP> radios = RadioUtils.getAllRadiosIPs();

            //Masterradio, always present
            if (capacityPlus)
            {
                GatewayID_IP masterRadio = new GatewayID_IP();
                try
                {
                    foreach (GatewayID_IP radio_ in radios)
                    {
                        // Each radio's host route is removed first so the master can be re-added
                        // with a fresh gateway. Empty or single-space IPs are skipped.
                        if (radio_.remoteIP != "" && radio_.remoteIP != " ")
                            ExecuteCommand("route delete " + radio_.remoteIP);

                        // Any exception in this loop ends it early; radios after that point keep
                        // their routes and cannot become master.
                        if (radio_.remoteIP.Equals(masterRadioIP))
                        {
                            masterRadio = radio_;
                        }
                    }
                }
                catch (Exception) { } //Happens if radio.remoteip is equal to "". This should never happen since the database is properly updated. Treat just in case.

                if (masterRadio.ID != null)
                {

                    string command = "route add " + masterRadio.remoteIP + " mask 255.255.255.255 " + masterRadio.localIP + " metric 40" + " IF " + masterRadio.ID;
                    ExecuteCommand(command);
                    command = "route delete 12.0.0.0";
                    ExecuteCommand(command);
                    System.Threading.Thread.Sleep(200);
                    command = "route add 12.0.0.0 mask 255.0.0.0 " + masterRadio.remoteIP + " metric 10 " + "IF " + masterRadio.ID;
                    ExecuteCommand(command);
                }
                else
                {
                }
                
            }
            else // If the repeater is not on Capacity Plus, all routing is done to the same IP. 
            {
                // Without Capacity Plus each radio gets its own host route via its local IP at
                // metric 50; existing routes are not deleted first.
                foreach (GatewayID_IP radio_ in radios)
                {
                    string command = "route add " + radio_.remoteIP + " mask 255.255.255.255 " + radio_.localIP + " metric 50" + " IF " + radio_.ID;
                    ExecuteCommand(command);
                }
            }
        }

        /// <summary>
        /// Same per-radio route as the non-Capacity-Plus branch of UpdateRoutes, for a single
        /// radio.
        /// </summary>
        public static void UpdateRoutes_NonCapPlus(string ip, string intIP,string network_id)
        {
            string command = "route add " + ip + " mask 255.255.255.255 " + intIP + " metric 50" + " IF " + network_id;
            ExecuteCommand(command);
        }

        /// <summary>
        /// Check if there is a route to a specific IP in the gateway
        /// </summary>
        /// <param name="radioIP"> IP to check</param>
        /// <returns></returns>
        public static bool checkRouteTable(string radioIP)
        {
            bool routeExist_b = false;
            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.Arguments = "/c route print";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            string routePrint = process.StandardOutput.ReadToEnd();
            process.Close();
            if (routePrint.Contains(radioIP + " "))
            {
                routeExist_b = true;
            }
            return routeExist_b;
        }


        /// <summary>
        /// Last route print output with its capture time; refreshed by checkIfAlreadyPresent and
        /// reused by the buffered variant.
        /// </summary>
        private static RouteTableInfo routeTable;
        /// <summary>
        /// Check if a specific route is already in the Route Table. 
        /// </summary>
        /// <param name="radioIP"></param>
        /// <param name="gwip"></param>
        /// <returns></returns>
        public static bool checkIfAlreadyPresent(string radioIP, string gwip)
        {
            //Check if the ip and interface is already in the table, if it is, we don't need to add it.
            bool routeExist_b = false;
            Process process = new Process();
            process.StartInfo.FileName = "cmd.exe";
            process.StartInfo.Arguments = "/c route print";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();

            string routePrint = process.StandardOutput.ReadToEnd();
            process.Close();
            // Refreshes the shared cache, so buffered checks in the next 5 minutes reuse this
            // output.
            routeTable = new RouteTableInfo();
            routeTable.time = DateTime.Now;
            routeTable.routeString = routePrint;

            //Get the substring that has the IP. Then get the first ocurrence of "gatewayIP". 
            //If the substring between them consists of "255.255.255.255" and spaces, it is properly set. If not, delete both routes and set again. Repeater has been changed.
            if ((routePrint.Contains(radioIP + "  255.255.255.255    " + gwip)))
            {
                string radioRoute = (routePrint.Substring(routePrint.IndexOf(radioIP + " ")));
                if (radioRoute.Contains(gwip))
                {
                    int index_gwip_first_occ_after_ip = radioRoute.IndexOf(gwip);
                    string substring = radioRoute.Remove(index_gwip_first_occ_after_ip + gwip.Length);
                    substring = substring.Replace(radioIP, "");
                    substring = substring.Replace(gwip, "");
                    substring = substring.Replace("255.255.255.255", "");
                    substring = substring.Replace(" ", "");
                    if (substring.Length == 0)
                        routeExist_b = true;
                }
            }
            return routeExist_b;
        }

        /// <summary>
        /// Chekc if a specific unit is in the route table but have a buffer of 5 minutes (don't resend the same command over and over again)
        /// </summary>
        /// <param name="radioIP"></param>
        /// <param name="gwip"></param>
        /// <returns></returns>
        public static bool checkIfAlreadyPresent_withBuffer(string radioIP, string gwip)
        {
            string routePrint = "";
            bool routeExist_b = false;

            if (routeTable != null)
            {
                // Cached output younger than 5 minutes is reused, so routes added or removed in
                // that window are not seen.
                if (routeTable.time.AddMinutes(5) > DateTime.Now)
                {
                    //We are still inside the buffer, use the cached route table
                    routePrint = routeTable.routeString;
                }
                else
                {
                    //The buffer has expired, get new table.
                    Process process1 = new Process();
                    process1.StartInfo.FileName = "cmd.exe";
                    process1.StartInfo.Arguments = "/c route print";
                    process1.StartInfo.UseShellExecute = false;
                    process1.StartInfo.RedirectStandardOutput = true;
                    process1.Start();
                    routePrint = process1.StandardOutput.ReadToEnd();
                    process1.Close();
                    routeTable = new RouteTableInfo();
                    routeTable.time = DateTime.Now;
                    routeTable.routeString = routePrint;
                }
            }
            else
            {

                Process process1 = new Process();
                process1.StartInfo.FileName = "cmd.exe";
                process1.StartInfo.Arguments = "/c route print";
                process1.StartInfo.UseShellExecute = false;
                process1.StartInfo.RedirectStandardOutput = true;
                process1.Start();
                routePrint = process1.StandardOutput.ReadToEnd();
                process1.Close();
                routeTable = new RouteTableInfo();
                routeTable.time = DateTime.Now;
                routeTable.routeString = routePrint;
            }
            //Get the substring that has the IP. Then get the first ocurrence of "gatewayIP". 
            //If the substring between them consists of "255.255.255.255" and spaces, it is properly set. If not, delete both routes and set again. Repeater has been changed.
            if ((routePrint.Contains(radioIP + "  255.255.255.255    " + gwip)))
            {
                string radioRoute = (routePrint.Substring(routePrint.IndexOf(radioIP + " ")));
                if (radioRoute.Contains(gwip))
                {
                    int index_gwip_first_occ_after_ip = radioRoute.IndexOf(gwip);
                    string substring = radioRoute.Remove(index_gwip_first_occ_after_ip + gwip.Length);
                    substring = substring.Replace(radioIP, "");
                    substring = substring.Replace(gwip, "");
                    substring = substring.Replace("255.255.255.255", "");
                    substring = substring.Replace(" ", "");
                    if (substring.Length == 0)
                        routeExist_b = true;
                }
            }
            return routeExist_b;
        }
        /// <summary>
        /// Delete a route with a specific IP
        /// </summary>
        /// <param name="ip"></param>
        public static void deleteRoute(string ip)
        {
            Process process = new Process();
            process.StartInfo.FileName = "route.exe";
            process.StartInfo.Arguments = "delete " + ip;
            process.StartInfo.UseShellExecute = false;
            // Output is read to the end before Close so the child cannot block on a full pipe; the
            // text itself is discarded.
            process.StartInfo.RedirectStandardOutput = true;
            process.Start();
            process.StandardOutput.ReadToEnd();
            process.Close();
        }


        public static string radioID2IP(string p_radioID)
        {
            // Throws FormatException for non-numeric IDs. The limit 16777215 (0xFFFFFF) is the
            // most three octets can hold.
            Int64 radioID = System.Convert.ToInt64(p_radioID);
            if (radioID > 16777215) //16 777 215
            {throw (new Exception("Radio ID out of range"));}
            byte IP_low = (byte)(radioID & 0xFF);
            byte IP_mid = (byte)((radioID & 0xFF00) >> 8);
            byte IP_high = (byte)((radioID & 0xFF0000) >> 16);

            string ip = "12." + IP_high + "." + IP_mid + "." + IP_low;

            return ip;
        }

        public static void addRoute(string radioID, string gatewayIP, string gatewayInterfaceID)
        {
            /*As the deletion of the route is done after the creation of the route, the information of the route might be removed after we check it and create it. 
             * If the information is available (checkIfAlreadyPresent == true) we don't add a route, since we can't check if the route needs to be deleted 
             * (we're not sure that the IP is there but the deletion of the previous or further route might be affected by our route addition) */
            string serial_IP = radioID2IP(radioID);
            // Nothing is done when the route already points at this gateway.
            if (checkIfAlreadyPresent(serial_IP, gatewayIP) == false)
            {
                // A host route through another gateway is removed so the radio is not left
                // reachable via its previous gateway.
                if (checkRouteTable(serial_IP) == true)
                {
                    deleteRoute(serial_IP);
                }
                Process process = new Process();
                process.StartInfo.FileName = "route.exe";
                // Metric 40 matches the master host route in UpdateRoutes.
                process.StartInfo.Arguments = "add " + serial_IP + " mask 255.255.255.255 " + gatewayIP + " metric 40" + " IF " + gatewayInterfaceID;
                Utils.WriteLine(process.StartInfo.Arguments, ConsoleColor.Yellow);
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                process.StandardOutput.ReadToEnd();
                process.Close();
                if (checkRouteTable(serial_IP) == false)
                {
                    return;
                }
            }

        }

        public static void addRoute_withBuffer(string radioID, string gatewayIP, string gatewayInterfaceID)
        {
            /*As the deletion of the route is done after the creation of the route, the information of the route might be removed after we check it and create it. 
             * If the information is available (checkIfAlreadyPresent == true) we don't add a route, since we can't check if the route needs to be deleted 
             * (we're not sure that the IP is there but the deletion of the previous or further route might be affected by our route addition) */
            string serial_IP = radioID2IP(radioID);
            // Uses a possibly stale cached table, so a route added within the last 5 minutes is
            // not seen and may be added again. Unlike addRoute, no existing route is deleted
            // first.
            if (checkIfAlreadyPresent_withBuffer(serial_IP, gatewayIP) == false)
            {
                Process process = new Process();
                process.StartInfo.FileName = "route.exe";
                process.StartInfo.Arguments = "add " + serial_IP + " mask 255.255.255.255 " + gatewayIP + " metric 40" + " IF " + gatewayInterfaceID;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.Start();
                process.StandardOutput.ReadToEnd();
                process.Close();
                if (checkRouteTable(serial_IP) == false)
                {
                    return;
                }
            }
        }
    }
    /// <summary>
    /// A route print snapshot and the time it was taken.
    /// </summary>
    public class RouteTableInfo
    {
        public DateTime time;
        public string routeString;
    }
}
