using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace NorviLin
{
    public class CapacityPlus
    {
        /// <summary>
        /// Runs the text through cmd.exe /c and blocks until the process exits, so each route
        /// change completes before the caller issues the next one; output is not captured and the
        /// exit code is ignored.
        /// </summary>
        private static void ExecuteCommand(string command)
        {
            ProcessStartInfo ProcessInfo;
            Process Process;
            ProcessInfo = new ProcessStartInfo("cmd.exe", "/c " + command);
            ProcessInfo.UseShellExecute = false;
            Process = Process.Start(ProcessInfo);
            Process.WaitForExit();
            Process.Close();
        }

        /// <summary>
        /// Lists the routing table and deletes each route whose destination column begins with 12.
        /// or 13.; lines are trimmed first because the table is indented, and the first
        /// space-separated token must parse as an IP address, so header and text lines are passed
        /// over.
        /// </summary>
        private static void DeletePreviousTRBORoutes()
        {
            ProcessStartInfo ProcessInfo;
            Process Process;            

            ProcessInfo = new ProcessStartInfo("cmd.exe", "/c route print");
            
            ProcessInfo.UseShellExecute = false;
            ProcessInfo.RedirectStandardOutput = true;            
            Process = Process.Start(ProcessInfo);           
            
            // ReadToEnd returns only once the command closes its output, which also serves as the
            // wait for it to finish.
            String result = Process.StandardOutput.ReadToEnd();
            char[] delim = { '\r', '\n' };            
            String[] lines = result.Split(delim, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < lines.Length; i++)
            {
                String currLine = lines[i].Trim();
                if (currLine.StartsWith("12.") || currLine.StartsWith("13."))
                {
                    String row = currLine.Split(' ')[0];
                    IPAddress parsedRow;
                    if (IPAddress.TryParse(row, out parsedRow))
                        ExecuteCommand("route delete " + parsedRow.ToString());
                }
            }
        }

        /// <summary>
        /// Only remote addresses containing 192.168 are touched. If several adapters report the
        /// requested address, the last one wins. An exception from one adapter's delete is
        /// swallowed, so the loop continues with the rest.
        /// </summary>
        public static void UpdateRoutes(string masterRadioIP)
        {
            List<GatewayID_IP> coll = getAllRadiosIPs();
            GatewayID_IP specifiedIP = new GatewayID_IP();
            foreach (GatewayID_IP gatewayIdIp in coll)
            {
                if (gatewayIdIp.remoteIP != null)
                {
                    if (gatewayIdIp.remoteIP != "" && gatewayIdIp.remoteIP.Contains("192.168"))
                    {
                        try
                        {
                            ExecuteCommand("route delete " + gatewayIdIp.remoteIP);
                            if (gatewayIdIp.remoteIP.Equals(masterRadioIP))
                            {
                                specifiedIP = gatewayIdIp;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Routes are added only when the matched entry carries an interface index;
            // getAllRadiosIPs sets ID on every entry it returns.
            if (specifiedIP.ID != null)
            {
                string strCmdText = "route add " + specifiedIP.remoteIP + " mask 255.255.255.255 " + specifiedIP.localIP + " metric 40 IF " + specifiedIP.ID;
                ExecuteCommand(strCmdText);
                strCmdText = "route delete 12.0.0.0";
                ExecuteCommand(strCmdText);
                System.Threading.Thread.Sleep(200);//wait for i/o to delete before writing new.
                //new method maintains same id and local ip as prior, but changes remote ip (which is shared with 100, but the local ip must remain constant during changes).
                strCmdText = "route add 12.0.0.0 mask 255.0.0.0 " + specifiedIP.remoteIP + " metric 10 IF " + specifiedIP.ID;
                ExecuteCommand(strCmdText);
            }
        }


        /// <summary>
        /// Returns one entry per IPv4-capable adapter whose description contains the fixed marker
        /// text. ID is the adapter's IPv4 interface index as text, which UpdateRoutes passes as
        /// route's IF argument. When an adapter lists several DHCP servers, or several unicast
        /// addresses starting with 192., the last one listed is kept; if none exist, remoteIP or
        /// localIP is never assigned. Because the try wraps the whole loop, an exception is logged
        /// and the adapters gathered before it are returned.
        /// </summary>
        public static List<GatewayID_IP> getAllRadiosIPs()
        {
            List<GatewayID_IP> lstTrboIPsInUse = new List<GatewayID_IP>();

            NetworkInterface[] interfaces =
            NetworkInterface.GetAllNetworkInterfaces();
            try
            {
                foreach (NetworkInterface ni in interfaces)
                {
                    if (ni.Description.Contains("MOTOTRBO") && ni.Supports(NetworkInterfaceComponent.IPv4))
                    {
                        GatewayID_IP tempGwID = new GatewayID_IP();
                        IPInterfaceProperties adapterProperties = ni.GetIPProperties();
                        tempGwID.ID = ni.GetIPProperties().GetIPv4Properties().Index.ToString();                        
                        IPAddressCollection dhcpServers = adapterProperties.DhcpServerAddresses;
                        foreach (IPAddress dhcpServer in dhcpServers)
                        {
                            //this is remote route
                            tempGwID.remoteIP = dhcpServer.ToString();                                
                        }                            

                        foreach (UnicastIPAddressInformation uni in adapterProperties.UnicastAddresses)
                        {                            
                            if (uni.Address.ToString().StartsWith("192."))
                            {
                                tempGwID.localIP = uni.Address.ToString();                                
                            }
                        }

                        lstTrboIPsInUse.Add(tempGwID);
                    }
                }                
            }
            catch (Exception err)
            {
                Utils.ConsWrite(DebugMSG_Type.ALL, "RadioStuff getAllRadiosIPs Exception: " + err.ToString());
            }
            return lstTrboIPsInUse;
        }


        public static String GetInterface(String IPstr)
        {
            String res = "";
            try
            {
                String[] strSplit = IPstr.Split('.');
                int remoteNUM = Convert.ToInt32(strSplit[3]);
                strSplit[3] = (remoteNUM + 1).ToString();

                res = strSplit[0] + "." + strSplit[1] + "." + strSplit[2] + "." + strSplit[3];
            }
            catch (Exception err)
            {
                Utils.ConsWrite(DebugMSG_Type.CFG, "Error GEtting interface" + err.ToString());
            }
            return res;
        }
    }
}
