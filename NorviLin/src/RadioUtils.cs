/*
 * Finds the gateway interfaces on this machine and reports their IPv4 interface index and
 * addresses. getAllRadiosIPs lists every such interface, and GetInterfaceID maps a peer IP to one
 * interface index. It does this by adding one to the peer's last octet with GetInterface and
 * comparing the result against the interface's "192." addresses, while GetReverse_Interface
 * subtracts one instead. No state is shared between calls, and each lookup enumerates the
 * interfaces afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorviLin
{
    /// <summary>
    /// Gateway interfaces are those whose description contains MOTOTRBO or BLUETOOTH, compared
    /// case-insensitively, and that support IPv4.
    /// </summary>
    public class RadioUtils
    {

        /// <summary>
        /// Returns one entry per matching interface. ID is the IPv4 interface index. remoteIP is
        /// the last DHCP server listed and localIP is the last unicast address starting with
        /// "192.". A field with no match keeps its default. An exception ends the scan but keeps
        /// the entries already added.
        /// </summary>
        public static List<GatewayID_IP> getAllRadiosIPs()
        {
            List<GatewayID_IP> iplist = new List<GatewayID_IP>();
            // The enumeration sits outside the try, so an exception thrown here reaches the caller
            // instead of being logged.
            System.Net.NetworkInformation.NetworkInterface[] netwInterface = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            try
            {
                foreach (System.Net.NetworkInformation.NetworkInterface n in netwInterface)
                {
                    if ((n.Description.ToUpper().Contains("MOTOTRBO") || n.Description.ToUpper().Contains("BLUETOOTH")) && n.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4))
                    {
                        GatewayID_IP gw = default(GatewayID_IP);
                        System.Net.NetworkInformation.IPInterfaceProperties iPInterfaceProperties = n.GetIPProperties();
                        // The index is stored as a decimal string, the same form GetInterfaceID
                        // returns, so values from the two methods can be compared directly.
                        gw.ID = n.GetIPProperties().GetIPv4Properties().Index.ToString();

                        System.Net.NetworkInformation.IPAddressCollection dhcpserveraddress = iPInterfaceProperties.DhcpServerAddresses;
                        if (dhcpserveraddress.Count > 0)
                        {
                            foreach (System.Net.IPAddress dhcpServer in dhcpserveraddress)
                            {
                                gw.remoteIP = dhcpServer.ToString();
                            }
                        }

                        foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicastAddress in iPInterfaceProperties.UnicastAddresses)
                        {
                            // The prefix test is made on the text form, so IPv6 addresses never
                            // match and every 192.* IPv4 address does.
                            if (unicastAddress.Address.ToString().StartsWith("192."))
                            {
                                gw.localIP = unicastAddress.Address.ToString();
                            }
 
                        }
                        // The entry is added even when no DHCP server or "192." address was found,
                        // leaving those fields unset.
                        iplist.Add(gw);
                    }
                }
            }

            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.Routes, "RadioStuff getAllRadiosIPs Exception: " + e.ToString());
            }

            return iplist;
        }
       

        public static string GetInterface(string IPstr)
        {
            string ret = "";
            try
            {
                string[] splitip = IPstr.Split('.');
                int last_octet = Convert.ToInt32(splitip[3]);
                last_octet = last_octet + 1;
                splitip[3] = last_octet.ToString();
                ret = splitip[0] + "." + splitip[1] + "." + splitip[2] + "." + splitip[3];

            }
            catch (Exception err)
            {
                Console.WriteLine("Error GEtting interface");
                Console.WriteLine(err.ToString());
            }
            return ret;
        }

        public static string GetReverse_Interface(string IPstr)
        {
            string ret = "";
            try
            {
                string[] splitip = IPstr.Split('.');
                int last_octet = Convert.ToInt32(splitip[3]);
                last_octet = last_octet - 1;
                splitip[3] = last_octet.ToString();
                ret = splitip[0] + "." + splitip[1] + "." + splitip[2] + "." + splitip[3];

            }
            catch (Exception err)
            {
                Console.WriteLine("Error GEtting interface");
                Console.WriteLine(err.ToString());
            }
            return ret;
        }

        /// <summary>
        /// Returns the index of the gateway interface whose "192." address equals ip with its last
        /// octet plus one. Returns "" when there is none, and the last match wins. The logged time
        /// covers only the interface enumeration.
        /// </summary>
        public static string GetInterfaceID(string ip)
        {
            string ifId = "";
            DateTime timeBefore = DateTime.Now;
            System.Net.NetworkInformation.NetworkInterface[] fullList = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
            Utils.ConsWrite(DebugMSG_Type.Routes, "GetInterfaceID  time to complete:" + (DateTime.Now - timeBefore));

            foreach (System.Net.NetworkInformation.NetworkInterface n in fullList)
            {
                if ((n.Description.ToUpper().Contains("MOTOTRBO") || n.Description.ToUpper().Contains("BLUETOOTH")) && n.Supports(System.Net.NetworkInformation.NetworkInterfaceComponent.IPv4))
                {
                    System.Net.NetworkInformation.IPInterfaceProperties ipInterfaceProperties = n.GetIPProperties();
                    string tempId = n.GetIPProperties().GetIPv4Properties().Index.ToString();

                    foreach (System.Net.NetworkInformation.UnicastIPAddressInformation unicastAddress in ipInterfaceProperties.UnicastAddresses)
                    {
                        if (unicastAddress.Address.ToString().StartsWith("192."))
                        {
                            string ip2check = GetInterface(ip);
                            if (ip2check == unicastAddress.Address.ToString())
                            {
                                ifId = tempId;
                            }
                        }
                    }
                }
            }
            return ifId;
        }
    }
}
