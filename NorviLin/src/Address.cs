/*
 * Resolves latitude/longitude pairs into readable address strings and writes them back through
 * DBhandle. Compute is a worker loop: it takes Address items from SN_Queues.computeAddressQueue,
 * resolves each with GetADDrFromGoogle, updates the matching entry in SN_Queues.ht_addressList,
 * and stores the result. Two other lookups are also available: one parses an XML geocoder reply,
 * and GetADDrFromServer uses a persistent TCP connection opened by StartTCP. The loop keeps
 * running until StopAddressThread clears the shared running flag, which also closes the socket.
 */
using System;
using System.Linq;
using System.Text;
using System.Xml;
using MySql.Data.MySqlClient;
using System.Threading;
using System.Net.Sockets;

namespace NorviLin
{
    public class Address
    {
        /// <summary>
        /// Backing field for Value; it stays null until a lookup assigns the address text or "N/A".
        /// </summary>
        private string value;
        public string lat;
        public string lng;
        /// <summary>
        /// Key under which this address is held in SN_Queues.ht_addressList, produced by
        /// Utils.Compute4digitALG from the coordinates.
        /// </summary>
        public string addr_hash;
        public htCell_t cell;


        /// <summary>
        /// The connection and its stream are shared across calls to GetADDrFromServer and are
        /// recreated only when the client is null or reports it is disconnected.
        /// </summary>
        private TcpClient tcpClient;
        private NetworkStream stream;
        private static ASCIIEncoding encoder = new ASCIIEncoding();

        public string Value
        {
            get { return value; }
            set { this.value = value; }
        }


        public Address() { }

        /// <summary>
        /// Copies the cell's string coordinates as they are, but computes the hash from its numeric
        /// d_lat and d_lng.
        /// </summary>
        public Address(htCell_t cell)
        {
            this.lat = cell.lat;
            this.lng = cell.lng;
            this.addr_hash = Utils.Compute4digitALG(cell.d_lat, cell.d_lng);
            this.cell = cell;
        }

        /// <summary>
        /// Coordinates are formatted with the invariant culture, so 45.5 becomes "45.5" and never
        /// "45,5" under a comma-decimal locale; cell is left null.
        /// </summary>
        public Address(double lat, double lng)
        {
            this.addr_hash = Utils.Compute4digitALG(lat, lng);
            this.lat = lat.ToString(System.Globalization.CultureInfo.InvariantCulture);
            this.lng = lng.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Compute()
        {


            // running is cleared by StopAddressThread, so the loop ends after the iteration in
            // progress, including its 10 ms sleep.
            while (running)
            {
                try
                {
                    if (SN_Queues.computeAddressQueue.Count > 0)
                    {
                        bool OK;
                        // A null item is skipped, so nothing is written to the database on that
                        // pass.
                        Address addr = SN_Queues.computeAddressQueue.GetItem(100);
                        if (addr != null)
                        {
                            string resultAddr = GetADDrFromGoogle(addr.lat, addr.lng, out OK);
                            Utils.ConsWrite(DebugMSG_Type.Address, "lat:" + addr.lat + " lng:" + addr.lng + " Addr:" + resultAddr);

                            if (OK)
                            {
                                lock (SN_Queues.ht_addressList.SyncRoot)
                                {
                                    // The shared table is changed only under its SyncRoot lock,
                                    // and only if the hash is already present; a missing key is
                                    // never added here.
                                    if (SN_Queues.ht_addressList.ContainsKey(addr.addr_hash))
                                    {
                                        ((Address)SN_Queues.ht_addressList[addr.addr_hash]).Value = resultAddr;
                                    }
                                }
                                addr.Value = resultAddr;
                            }
                            else
                            {
                                // A failed lookup still reaches UpdateAddressValue with "N/A", so
                                // the item is stored as resolved instead of staying pending.
                                addr.Value = "N/A";
                            }
                            DBhandle.UpdateAddressValue(addr);
                        }
                    }
                    else
                    {
                        // The empty-queue branch calls DBhandle.GetUnComputeAddr instead of doing
                        // a lookup.
                        DBhandle.GetUnComputeAddr();
                    }

                }
                catch (Exception e)
                {
                    // Any exception is logged and the loop continues with the next iteration.
                    Utils.ConsWrite(DebugMSG_Type.always, e.ToString());
                }
                Thread.Sleep(10);
            }

        }

        public string GetADDrFromGoogle(string lat, string lng, out bool OK)
        {
            string resultAddress = "";
            // OK stays false on every path except a successful parse, so a thrown exception
            // returns "" with OK false.
            OK = false;
            try 
            {
                XmlDocument myDoc = new XmlDocument();
                myDoc.XmlResolver = null;
                myDoc.Load("http://maps.googleapis.com/maps/api/geocode/xml?latlng=" + lat + "," + lng + "&sensor=false");
                
                XmlNode statusNode = myDoc.SelectSingleNode("//GeocodeResponse/status");
                // Only the status text "OK" counts as success; any other status is logged with the
                // raw status and returns "".
                if (statusNode.InnerText == "OK")
                {
                    // SelectSingleNode returns the first match, so only the first result's
                    // formatted_address is used.
                    XmlNode addrNode = myDoc.SelectSingleNode("//GeocodeResponse/result/formatted_address");
                    // Single quotes become backticks, so no apostrophe reaches the stored value.
                    resultAddress = addrNode.InnerText.Replace("'", "`");
                    OK = true;
                }
                else
                {
                    OK = false;
                    Utils.ConsWrite(DebugMSG_Type.Address, "Failed to retrevi address for lat:" + lat + " lng:" + lng + " response:" + statusNode.InnerText);
                }
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.always, e.ToString());
            }
            return resultAddress;
        }

        public string GetADDrFromGeocoder(string lat, string lng, out bool OK)
        {
            string resultAddress = "";
            OK = false;
            try
            {
                 
                XmlDocument myDoc = new XmlDocument();
                myDoc.XmlResolver = null;
                myDoc.Load("http://geocoder.ca/?auth=YOUR_GEOCODER_AUTH_KEY&latt=" + lat + "&longt=" + lng + "&reverse=1&geoit=xml");
                
                XmlNode node = myDoc.SelectSingleNode("//geodata/error");
                // The absence of an error element is taken as success.
                if (node == null)
                {
                    // If any of these elements is missing, node is null, and the
                    // NullReferenceException is caught below with OK still false.
                    node = myDoc.SelectSingleNode("//geodata/stnumber");
                    string stnumber = node.InnerText.Replace("'", "`");
                    node = myDoc.SelectSingleNode("//geodata/staddress");
                    string staddr = node.InnerText.Replace("'", "`");
                    node = myDoc.SelectSingleNode("//geodata/city");
                    string city = node.InnerText.Replace("'", "`");
                    node = myDoc.SelectSingleNode("//geodata/prov");
                    string prov = node.InnerText.Replace("'", "`");
                    node = myDoc.SelectSingleNode("//geodata/postal");
                    string postal = node.InnerText.Replace("'", "`");
                    // Fields are joined with single spaces, so an empty field leaves a double
                    // space.
                    resultAddress = stnumber + " " + staddr + " " + city + " " + prov + " " + postal;
                    OK = true;
                }
                else
                {
                    OK = false; 
                    Utils.ConsWrite(DebugMSG_Type.Address, "Failed to retrevi address for lat:" + lat + " lng:" + lng );
                }
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.always, e.ToString());
            }
            return resultAddress;
        }

        public string GetADDrFromServer(string lat, string lng, out bool OK)
        {
            string resultAddress = "";
            OK = false;
            try
            {
                if (tcpClient != null)
                {
                    if (!tcpClient.Connected)
                    {
                        tcpClient.Close();
                        tcpClient = null;
                        StartTCP();
                    }

                }
                else
                {
                    StartTCP();
                }
                // After a failed reconnect StartTCP throws, and the catch below returns "" with OK
                // false.
                if (tcpClient.Connected && stream.CanWrite)
                {
                    // Request format is "#lat#lng#", for example "#45.5#-73.6#".
                    string sendBuff = "#" + lat + "#" + lng + "#";
                    Byte[] sendBytes = Encoding.ASCII.GetBytes(sendBuff);
                    stream.Write(sendBytes, 0, sendBytes.Length);

                    sendBytes = new Byte[1024];

                    // A single Read of up to 1024 bytes is taken as the whole reply.
                    int bytes = stream.Read(sendBytes, 0, sendBytes.Length);
                    string respStr = Encoding.ASCII.GetString(sendBytes, 0, bytes);
                    respStr = respStr.Replace("\n", "");
                    Console.WriteLine("############## Str: " + respStr + " ##################");

                    // An empty reply or "<Lookup Failed>" returns "N/A" with OK false.
                    if (respStr != "<Lookup Failed>" && respStr != "")
                    {
                        OK = true;
                        resultAddress = respStr;
                    }
                    else
                    {
                        resultAddress = "N/A";
                        OK = false;
                    }
                }
            }
            catch (Exception e)
            {
                Utils.ConsWrite(DebugMSG_Type.always, e.ToString());
            }
            return resultAddress;
        }
        /// <summary>
        /// The address server that StartTCP connects to; a caller can point it elsewhere.
        /// </summary>
        public static string serverHost = "203.0.113.10";
        public static int serverPort = 10116;

        /// <summary>
        /// The TcpClient constructor connects synchronously, so connection errors are thrown to the
        /// caller.
        /// </summary>
        public void StartTCP()
        {
            tcpClient = new TcpClient(serverHost, serverPort);
            stream = tcpClient.GetStream();
        }
        private bool running = true;
        public void StopAddressThread()
        {
            try
            {
                // The flag is cleared before the close, so the loop still stops even if the client
                // is null and Close throws into the empty catch.
                running = false;
                tcpClient.Close();
            }
            catch (Exception e1)
            {

            }
        }
    }
}
