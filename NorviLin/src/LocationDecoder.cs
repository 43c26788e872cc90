/*
 * Turns location reports from radios into htCell_t records. Three constructors choose a parser,
 * store its output in cell, and set cell.lat to null when no position was decoded, which is how
 * callers can tell an empty report. The byte parsers read a document identifier in byte 0 and a
 * body length in byte 1, then walk tokens from byte 2, with each case moving the index past its
 * own value bytes. A nonzero result code lands in the result field. After parsing, a reported
 * confidence below 20 replaces the position with zeros. Private helpers unpack the packed time,
 * the coordinates and variable-length numbers.
 */
using System;
using System.Linq;

namespace NorviLin
{
   public class LocationDecoder
    {

        /// <summary>
        /// Set by the constructors; lat becomes null when the parser found no position.
        /// </summary>
        public htCell_t cell;
        /// <summary>
        /// Last nonzero result code seen by a byte parser, or 0; each parse resets it because this
        /// instance field outlives a single call.
        /// </summary>
        public byte result;

        private string radioID;//serial radioID number of MOTOTRBO radio (IPSC only data)
        public string RadioID { get { return radioID; } set { radioID = value; } }

        /// <summary>
        /// Confidence threshold: a report carrying lev_conf below this value has its position
        /// replaced by zeros and the current time, while reports with no lev_conf token skip the
        /// check.
        /// </summary>
        private int ACCEPTED_LEVEL_OF_CONFIDENCE = 20;

        
        /// <summary>
        /// String form: any exception, such as fewer than four entries or a non-numeric timestamp,
        /// is logged with the tokens joined by spaces and leaves lat null.
        /// </summary>
        public LocationDecoder(string radioID, string[] data)
        {
            this.radioID = radioID;
            try
            {
                cell = DecodePacket(data);
                if (cell.lat.Length == 0) cell.lat = null;
            }
            catch (Exception err)
            {
                cell.lat = null;
                Console.WriteLine("Error decoding data: " + string.Join(" ", data));
                Console.WriteLine(err.ToString());
            }
        }


        /// <summary>
        /// Picks the parser by connectPlus. radioID is stored first, so the Connect Plus parser can
        /// replace it if the packet has an SU_IPv4 token. On failure the bytes are logged as hex;
        /// this catch does not reset cell.lat.
        /// </summary>
        public LocationDecoder(string radioID, byte[] data, bool connectPlus)
        {
            this.radioID = radioID;
            try
            {
                if (!connectPlus)
                    cell = DecodePacket(data);
                else
                    cell = DecodePacket_Connect_plus(data);
                if (cell.lat.Length == 0) cell.lat = null;
            }
            catch (Exception err)
            {
                Console.WriteLine("Error decoding data: " + Byte2String(data));
                Console.WriteLine(err.ToString());
            }

        }

        /// <summary>
        /// No radio ID is supplied, so RadioID is filled only from an SU_IPv4 token in the packet.
        /// </summary>
        public LocationDecoder(byte[] data)
        {            
            try
            {
                cell = DecodePacket_Connect_plus(data);
                if (cell.lat.Length == 0) cell.lat = null;
            }
            catch (Exception err)
            {
                cell.lat = null;
                Console.WriteLine("Error decoding data: " + Byte2String(data));
                Console.WriteLine(err.ToString());
            }
        }


        //Decode smart sender packet only.
        public htCell_t DecodePacket(string[] dataString)
        {
            htCell_t cell = new htCell_t();
            cell.lat = "";
            cell.lng = "";
            cell.di = "0";
            cell.seq_ID = "";
            cell.seqID = 0;
            cell.isCSBK = false;
            cell.location_time = DateTime.MinValue;
            cell.activity_time = DateTime.MinValue;

            // Entry 0 is whole seconds after the Unix epoch, so 60 gives one minute past it in
            // UTC. Entries 1 to 3 are copied unparsed as speed, latitude and longitude, and any
            // extra entries are ignored.
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            dt = dt.AddSeconds(long.Parse(dataString[0]));

            cell.location_time = dt;
            cell.spd = dataString[1];
            cell.lat = dataString[2];
            cell.lng = dataString[3];
            

            return cell;
        }

        //Decode capacity plus data packets only.
        // and data packets that originate from the pc, clients are strict in what they send.
        public htCell_t DecodePacket(byte[] data)
        {

            // Cursor into data: each token case leaves i on the last byte it consumed, and the for
            // loop's i++ steps to the next token.
            int i = 0;
            int len;
            htCell_t cell = new htCell_t(); //return value
            // lat starts empty so that later checks can tell whether any position token has been
            // seen; the constructors turn a still-empty lat into null.
            cell.lat = "";
            cell.lng = "";
            cell.di = "0";
            cell.seq_ID = "";
            cell.seqID = 0;
            cell.isCSBK = false;
            cell.location_time = DateTime.MinValue;
            cell.activity_time = DateTime.MinValue;
            cell.triggered = false;
            // -1 marks that no lev_conf token arrived, which makes the confidence filter at the
            // end do nothing.
            cell.level_confidence=-1;
            result = 0;// 0 is success
            //init
            int ptr = 0;
            bool errFound = false;
            DateTime locTime = DateTime.MinValue;

            // Only the two answer types and the two report types are decoded; any other identifier
            // is logged and returns the defaults, which the constructor turns into a null lat.
            switch (data[0])
            {
                case (byte)Document_Identifiers_ENUM.Triggered_Location_Answer_NoCDT:
                case (byte)Document_Identifiers_ENUM.Triggered_Location_Stop_Answer_NoCDT:
                    //Stopping client request ACK / Triggered Location Request ACK
                    if (data[0] == (byte)Document_Identifiers_ENUM.Triggered_Location_Stop_Answer_NoCDT)
                        Utils.ConsWrite(DebugMSG_Type.always, Document_Identifiers_ENUM.Triggered_Location_Stop_Answer_NoCDT.ToString());
                    else
                        Utils.ConsWrite(DebugMSG_Type.always, Document_Identifiers_ENUM.Triggered_Location_Answer_NoCDT.ToString());

                    // The body spans data[2] through data[data[1] + 1], so with data[1] = 6 the
                    // loop visits indexes 2 to 7. Tokens without a case here are passed over one
                    // byte at a time.
                    len = data[1];
                    i = 2;
                    for (; i < data[1] + 2; ptr++, i++)
                    {
                        switch (data[i])
                        {
                            case (byte)Common_Element_Tokens_ENUM.request_id:
                                // request_id: byte i+1 holds the value length and the value
                                // follows it. A three-byte ID sets isCSBK. The ID is kept both as
                                // a hex dump and as a big-endian number. With i = 2 and length 3,
                                // the value sits at 4 to 6, i becomes 6, and the next token is
                                // read at 7.
                                len = data[i + 1];
                                if (len == 3)
                                    cell.isCSBK = true;
                                //Request ID
                                cell.seq_ID = Byte2String(data, i + 2, len) ?? "";
                                cell.seqID = Byte2Int64(data, i + 2, len);
                                i = i + 1 + len;

                                break;
                            case (byte)Report_Messages_Tokens_ENUM.result:
                            case (byte)Report_Messages_Tokens_ENUM.result2:
                                //Triggered Location Response Result
                                Console.WriteLine("Result: " + Byte2String(data, i + 1, 1));
                                // A zero result leaves the field at 0; a nonzero code is stored
                                // and logged by name.
                                if (data[i + 1] != 0)
                                {
                                    result = data[i + 1]; // found result and it is not success
                                    Utils.ConsWrite(DebugMSG_Type.ARS, "Location Error = " + ProcessError(data[i + 1]));
                                }
                                // Setting i to data[1] + 1 makes the loop's increment reach the
                                // end bound, so anything after a result token is ignored.
                                i = data[1] + 1;//done with packet
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.result1:
                                // success
                                break;
                        }//end switch
                    }
                    break;

                case (byte)Document_Identifiers_ENUM.Immediate_Location_Report_NoCDT:
                case (byte)Document_Identifiers_ENUM.Triggered_Location_Report_NoCDT:
                    //location packet only from smart sender, decode appropriately.
                    if (data[0] == (byte)Document_Identifiers_ENUM.Triggered_Location_Report_NoCDT)
                    {
                        // triggered marks reports of the triggered type; both report types are
                        // otherwise parsed identically.
                        cell.triggered = true;
                        //packet is from triggered location probably.  have to include flag for this.
                    }
                    len = data[1];
                    locTime = DateTime.MinValue;
                    i = 2;
                    for (; i < data[1] + 2; ptr++, i++)
                    {
                        switch (data[i])
                        {
                            case (byte)Common_Element_Tokens_ENUM.request_id:
                                len = data[i + 1];
                                if (len == 3)
                                    cell.isCSBK = true;

                                //Request ID
                                cell.seq_ID = Byte2String(data, i + 2, len) ?? "";
                                cell.seqID = Byte2Int64(data, i + 2, len);
                                i = i + 1 + len;
                                break;
                            // info_time: five packed bytes follow (see ProcessTime). The time is
                            // held in locTime and applied only after the loop, and only if no
                            // error result was seen.
                            case (byte)Report_Messages_Tokens_ENUM.info_time:
                            case (byte)Report_Messages_Tokens_ENUM.info_time1:
                                locTime = ProcessTime(data, i + 1, 5);
                                Console.WriteLine(Report_Messages_Tokens_ENUM.info_time + ": " + Byte2String(data, i + 1, 5) + " =" + locTime.ToString());
                                i += 5;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.circle_2d:
                                // circle_2d: a 4-byte latitude and a 4-byte longitude, then the
                                // radius as a variable-length number. The advance of 10 puts the
                                // next token at i + 11, which assumes a two-byte radius.
                                cell.lat = ProcessLat(data, i + 1, 4).ToString();
                                cell.lng = ProcessLng(data, i + 1 + 4, 4).ToString();
                                // Without an info_time token so far, the current UTC time stands
                                // in; an info_time found later still replaces it after the loop.
                                if (locTime == DateTime.MinValue)
                                    cell.location_time = DateTime.Now.ToUniversalTime();

                                cell.radius = ProcessUFloat2B(data, i + 1 + 8);
                                i += 10;
                                break;
                            // circle_3d: same start as circle_2d, with altitude read at offset 11
                            // and altitude accuracy at offset 14 past the token; the next token is
                            // read at i + 16.
                            case (byte)Report_Messages_Tokens_ENUM.circle_3d:
                            case (byte)Report_Messages_Tokens_ENUM.circle_3d1:
                                cell.lat = ProcessLat(data, i + 1, 4).ToString();
                                cell.lng = ProcessLng(data, i + 1 + 4, 4).ToString();
                                if (locTime == DateTime.MinValue)
                                    cell.location_time = DateTime.Now.ToUniversalTime();
                                cell.radius = ProcessUFloat2B(data, i + 1 + 8);
                                cell.altitude = (int)ProcessUFloat2B(data, i + 1 + 10);
                                cell.altitude_accuracy = (int)ProcessUFloat2B(data, i + 1 + 13);//7 bits + 8 = 15
                                i += 15;
                                break;
                            // point_2d carries only the two 4-byte coordinates, so the next token
                            // starts at i + 9.
                            case (byte)Report_Messages_Tokens_ENUM.point_2d:
                                cell.lat = ProcessLat(data, i + 1, 4).ToString();
                                cell.lng = ProcessLng(data, i + 1 + 4, 4).ToString();
                                if (locTime == DateTime.MinValue)
                                    cell.location_time = DateTime.Now.ToUniversalTime();
                                i += 8;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.speed_vrt:
                                // Speed is the integer part of a variable-length number times 3.6,
                                // rounded, so a raw value of 10 stores "36".
                                cell.spd_v = Math.Round(ProcessUFloat2B(data, i + 1) * 3.6).ToString();
                                i += 2;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.speed_hor:
                                cell.spd = Math.Round(ProcessUFloat2B(data, i + 1) * 3.6).ToString();
                                i += 2;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.lev_conf:
                                // One confidence byte follows; i++ plus the loop increment lands
                                // the cursor on the following token.
                                cell.level_confidence = data[i + 1];
                                i++;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.result:
                            case (byte)Report_Messages_Tokens_ENUM.result2:
                                //Found Position info - or error info
                                if (cell.lat.Length > 0)
                                    break;// already found location.

                                if (data[i + 1] != 0)
                                {
                                    result = data[i + 1]; // found result and it is not success
                                    // Both not-attainable codes produce a zero position stamped
                                    // with the current time, an empty but valid report rather than
                                    // an error. Any other nonzero code sets errFound, which keeps
                                    // a received info_time from being applied.
                                    if ((data[i + 1] == (byte)Result_Codes_ENUM.QUERY_INFO_NOT_ATTAINABLE) || (data[i + 1] == (byte)Result_Codes_ENUM.QUERY_INFO_NOT_CURRENTLY_ATTAINABLE))
                                    {
                                        cell.lat = "0"; //new location info but not error that needs resend
                                        cell.lng = "0";
                                        cell.spd = "0";
                                        locTime = DateTime.UtcNow;
                                    }
                                    else
                                    {
                                        errFound = true;
                                    }
                                }
                                i = data[1] + 1;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.result1:
                                // result1 has no value byte and resets result to 0.
                                result = 0; // success, a token without a value
                                break;
                            // direction_hor: its single value byte is skipped and not stored.
                            case (byte)Report_Messages_Tokens_ENUM.direction_hor:
                                i++;
                                break;
                        }
                    }//end of for loop for message processing.
                    if (!errFound && locTime != DateTime.MinValue)
                    {
                        cell.location_time = locTime;// attached to message                        
                    }


                    break;
                default:
                    Console.WriteLine("UNDEFINED 0x" + data[0].ToString("X"));
                    break;
            }//end of mesage type switch

            // Example: lev_conf 15 is under the threshold of 20, so lat, lng and spd become "0"
            // and the time becomes now. A value of 20 or more, or no lev_conf token at all, leaves
            // the report as decoded.
            if (cell.level_confidence == -1)
            {
            }
            else
            {
                if (cell.level_confidence < ACCEPTED_LEVEL_OF_CONFIDENCE)
                {
                    //regect value.
                    cell.lat = "0";
                    cell.lng = "0";
                    cell.spd = "0";
                    cell.location_time = DateTime.UtcNow;
                }
            }

            return cell;
        }//end of decode packet function

        /// <summary>
        /// this mehod is used jsut for connect +
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        public htCell_t DecodePacket_Connect_plus(byte[] data)
        {

            // Same packet walk as DecodePacket(byte[]), with these differences: SU_IPv4 tokens
            // overwrite radioID, the lev_conf and vertical speed tokens are read differently, only
            // QUERY_INFO_NOT_ATTAINABLE counts as an empty report, and unknown report tokens are
            // logged.
            int i = 0;
            int len;
            htCell_t cell = new htCell_t(); //return value
            cell.lat = "";
            cell.lng = "";
            cell.di = "0";
            cell.seq_ID = "";
            cell.seqID = 0;
            cell.isCSBK = false;
            cell.location_time = DateTime.MinValue;
            cell.activity_time = DateTime.MinValue;
            cell.level_confidence = -1;
            result = 0;// 0 is success
            //init
            int ptr = 0;
            bool errFound = false;
            DateTime locTime = DateTime.MinValue;

            switch (data[0])
            {
                case (byte)Document_Identifiers_ENUM.Triggered_Location_Answer_NoCDT:
                case (byte)Document_Identifiers_ENUM.Triggered_Location_Stop_Answer_NoCDT:
                    //Stopping client request ACK / Triggered Location Request ACK
                    if (data[0] == (byte)Document_Identifiers_ENUM.Triggered_Location_Stop_Answer_NoCDT)
                        Console.WriteLine(Document_Identifiers_ENUM.Triggered_Location_Stop_Answer_NoCDT);
                    else
                        Console.WriteLine(Document_Identifiers_ENUM.Triggered_Location_Answer_NoCDT);
                    len = data[1];
                    i = 2;
                    // This answer loop also accepts SU_IPv4, so an acknowledgement alone can set
                    // radioID.
                    for (; i < data[1] + 2; ptr++, i++)
                    {
                        switch (data[i])
                        {
                            case (byte)Common_Element_Tokens_ENUM.request_id:
                                len = data[i + 1];
                                if (len == 3)
                                    cell.isCSBK = true;
                                //Request ID
                                cell.seq_ID = Byte2String(data, i + 2, len) ?? "";
                                cell.seqID = Byte2Int64(data, i + 2, len);
                                i = i + 1 + len;

                                break;
                            case (byte)Report_Messages_Tokens_ENUM.result:
                            case (byte)Report_Messages_Tokens_ENUM.result2:
                                //Triggered Location Response Result
                                Console.WriteLine("Result: " + Byte2String(data, i + 1, 1));
                                // Here result takes the code even when it is 0.
                                result = data[i + 1]; // found result and it is not success
                                if (data[i + 1] != 0)
                                {
                                    Console.WriteLine("Error = " + ProcessError(data[i + 1]));
                                }
                                i = data[1] + 1;//done with packet
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.result1:
                                // success
                                Console.WriteLine("Result: OK");
                                break;
                            // SU_IPv4: four address bytes follow. radioID becomes the number
                            // formed by the last three of them (see ProcessSU_ID), and the next
                            // token is read at i + 5.
                            case (byte)Report_Messages_Tokens_ENUM.SU_IPv4:
                                radioID = ProcessSU_ID(data, i + 1).ToString();
                                i += 4;
                                break;
                        }//end switch
                    }
                    break;

                case (byte)Document_Identifiers_ENUM.Immediate_Location_Report_NoCDT:
                case (byte)Document_Identifiers_ENUM.Triggered_Location_Report_NoCDT:
                    //location packet only from smart sender, decode appropriately.
                    if (data[0] == (byte)Document_Identifiers_ENUM.Triggered_Location_Report_NoCDT)
                    {
                        cell.triggered = true;
                        //packet is from triggered location probably.  have to include flag for this.
                    }
                    len = data[1];
                    locTime = DateTime.MinValue;
                    i = 2;
                    for (; i < data[1] + 2; ptr++, i++)
                    {
                        switch (data[i])
                        {
                            case (byte)Common_Element_Tokens_ENUM.request_id:
                                len = data[i + 1];
                                if (len == 3)
                                    cell.isCSBK = true;

                                //Request ID
                                cell.seq_ID = Byte2String(data, i + 2, len) ?? "";
                                cell.seqID = Byte2Int64(data, i + 2, len);
                                i = i + 1 + len;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.info_time:
                            case (byte)Report_Messages_Tokens_ENUM.info_time1:
                                locTime = ProcessTime(data, i + 1, 5);
                                Console.WriteLine(Report_Messages_Tokens_ENUM.info_time + ": " + Byte2String(data, i + 1, 5) + " =" + locTime.ToString());
                                i += 5;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.circle_2d:
                                cell.lat = ProcessLat(data, i + 1, 4).ToString();
                                cell.lng = ProcessLng(data, i + 1 + 4, 4).ToString();
                                if (locTime == DateTime.MinValue)
                                    cell.location_time = DateTime.Now.ToUniversalTime();
                                cell.radius = ProcessUFloat2B(data, i + 1 + 8);
                                cell.altitude = (int)ProcessUFloat2B(data, i + 1 + 10);
                                cell.altitude_accuracy = (int)ProcessUFloat2B(data, i + 1 + 12);
                                i += 10;
                                break;
                            // circle_3d: radius at offset 9, altitude at 11 and altitude accuracy
                            // at 13 past the token; the cursor moves 15, which puts the next token
                            // at i + 16.
                            case (byte)Report_Messages_Tokens_ENUM.circle_3d:
                            case (byte)Report_Messages_Tokens_ENUM.circle_3d1:
                                cell.lat = ProcessLat(data, i + 1, 4).ToString();
                                cell.lng = ProcessLng(data, i + 1 + 4, 4).ToString();
                                if (locTime == DateTime.MinValue)
                                    cell.location_time = DateTime.Now.ToUniversalTime();
                                cell.radius = ProcessUFloat2B(data, i + 1 + 8);
                                cell.altitude = (int)ProcessUFloat2B(data, i + 1 + 10);
                                cell.altitude_accuracy = (int)ProcessUFloat2B(data, i + 1 + 12);
                                i += 15;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.point_2d:
                                cell.lat = ProcessLat(data, i + 1, 4).ToString();
                                cell.lng = ProcessLng(data, i + 1 + 4, 4).ToString();
                                if (locTime == DateTime.MinValue)
                                    cell.location_time = DateTime.Now.ToUniversalTime();
                                i += 8;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.speed_vrt:
                                // Vertical speed uses only the first value byte, unrounded, so 5
                                // gives "18"; both bytes are still skipped.
                                cell.spd_v = (data[i + 1] * 3.6).ToString();
                                Console.WriteLine(Report_Messages_Tokens_ENUM.speed_vrt + ": " + Byte2String(data, i + 1, 2) + " =" + cell.spd_v);
                                i += 2;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.speed_hor:
                                cell.spd = Math.Round(ProcessUFloat2B(data, i + 1) * 3.6).ToString();
                                Console.WriteLine(Report_Messages_Tokens_ENUM.speed_hor + ": " + Byte2String(data, i + 1, 2) + " =" + cell.spd);
                                i += 2;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.lev_conf:
                                // Confidence here is a two-byte variable-length number, rounded to
                                // an int before the same threshold test at the end.
                                cell.level_confidence = (int)Math.Round(ProcessUFloat2B(data, i + 1));
                                Console.WriteLine(Report_Messages_Tokens_ENUM.lev_conf + ": " + Byte2String(data, i + 1, 2) + " =" + cell.level_confidence);
                                i += 2;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.result:
                            case (byte)Report_Messages_Tokens_ENUM.result2:
                                //Found Position info - or error info
                                if (cell.lat.Length > 0)
                                    break;// already found location.

                                if (data[i + 1] != 0)
                                {
                                    result = data[i + 1]; // found result and it is not success
                                    // Only QUERY_INFO_NOT_ATTAINABLE yields a zero position here;
                                    // QUERY_INFO_NOT_CURRENTLY_ATTAINABLE sets errFound like any
                                    // other nonzero code.
                                    if (data[i + 1] == (byte)Result_Codes_ENUM.QUERY_INFO_NOT_ATTAINABLE)
                                    {
                                        cell.lat = "0"; //new location info but not error that needs resend
                                        cell.lng = "0";
                                        cell.spd = "0";
                                        locTime = DateTime.UtcNow;
                                    }
                                    else
                                    {
                                        errFound = true;
                                        //if error you must break or your location looks old and it ruins the reading.
                                        Utils.ConsWrite(DebugMSG_Type.DB, "___________________________");
                                        Utils.ConsWrite(DebugMSG_Type.DB, "Error processing position " + ProcessError(data[i + 1]));
                                        Utils.ConsWrite(DebugMSG_Type.DB, "___________________________");
                                    }
                                }
                                i = data[1] + 1;
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.result1:
                                //success
                                Console.WriteLine("Result: OK");
                                break;
                            case (byte)Report_Messages_Tokens_ENUM.SU_IPv4:
                                radioID = ProcessSU_ID(data, i + 1).ToString();
                                i += 4;
                                break;
                            default:
                                // Unknown tokens are logged and then passed over as single bytes.
                                Console.WriteLine("Unknown: 0x" + data[i].ToString("X")); //result not handled
                                break;
                        }
                    }//end of for loop for message processing.
                    if (!errFound && locTime != DateTime.MinValue)
                    {
                        cell.location_time = locTime;// attached to message                        
                    }


                    break;
                default:
                    Console.WriteLine("UNDEFINED 0x" + data[0].ToString("X"));
                    break;
            }//end of mesage type switch

            // Same confidence filter as in DecodePacket(byte[]), using the two-byte confidence
            // value decoded above.
            if (cell.level_confidence == -1)
            {
            }
            else
            {
                if (cell.level_confidence < ACCEPTED_LEVEL_OF_CONFIDENCE)
                {
                    //regect value.
                    cell.lat = "0";
                    cell.lng = "0";
                    cell.spd = "0";
                    cell.location_time = DateTime.UtcNow;
                }
            }

            return cell;
        }//en dof decode Connect Plus packet

        /// <summary>
        /// Whole seconds from the Unix epoch to param, truncated, so 90.7 seconds after it gives
        /// 90. DateTime subtraction ignores Kind, so param is read as if it were UTC.
        /// </summary>
        private uint DateTo70Format(DateTime param)
        {
            long date;
            DateTime startTime = new DateTime(1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            date = (long)(param - startTime).TotalSeconds;
            return (uint)date;
        }

        /// <summary>
        /// Hex dump with no zero padding, each byte followed by a space: {0x0A, 0xFF} gives "0xA
        /// 0xFF ". A null array is caught and gives an empty string.
        /// </summary>
        public string Byte2String(byte[] data)
        {
            string nr = "";
            try
            {
                for (int i = 0; i < data.Length; i++)
                {
                    nr += "0x" + data[i].ToString("X") + " ";
                }
            }
            catch (Exception err)
            {
                Console.WriteLine("Error converting to string!\n" + err.ToString());
            }
            return nr;
        }

        /// <summary>
        /// Dumps up to len bytes from startIndex and stops at the array end; a start beyond the end
        /// gives an empty string.
        /// </summary>
        public string Byte2String(byte[] data, int startIndex, int len)
        {
            string nr = "";
            if (startIndex > data.Length) return "";
            for (int i = startIndex; i < startIndex + len && i < data.Length; i++)
            {
                nr += "0x" + data[i].ToString("X") + " ";//conver to hex string format
            }
            return nr;
        }

        /// <summary>
        /// Reads len bytes as a big-endian unsigned number: 01 02 03 gives 1*65536 + 2*256 + 3 =
        /// 66051. If the array ends early, the bytes that were read keep their high-order weights.
        /// </summary>
        public Int64 Byte2Int64(byte[] data, int startIndex, int len)
        {
            Int64 nr = 0;
            int exp = 0;
            int start = len - 1;
            try
            {
                for (int i = startIndex; i < startIndex + len && i < data.Length; i++)
                {
                    nr += (data[i] * (long)Math.Pow(256, start--));
                }
            }
            catch (Exception err)
            {
                Console.WriteLine("\n" + err.ToString());
            }
            return nr;
        }

        /// <summary>
        /// Maps eight known result codes to their enum names; any other value gives "Unknown err".
        /// </summary>
        private string ProcessError(byte err)
        {
            switch (err)
            {
                case (byte)Result_Codes_ENUM.SUCCESS:
                    return Result_Codes_ENUM.SUCCESS.ToString();
                case (byte)Result_Codes_ENUM.UNSUPPORTED_VERSION:
                    return Result_Codes_ENUM.UNSUPPORTED_VERSION.ToString();
                case (byte)Result_Codes_ENUM.SYNTAX_ERROR:
                    return Result_Codes_ENUM.SYNTAX_ERROR.ToString();
                case (byte)Result_Codes_ENUM.PROTOCOL_ELEMENT_NOT_SUPPORTED:
                    return Result_Codes_ENUM.PROTOCOL_ELEMENT_NOT_SUPPORTED.ToString();
                case (byte)Result_Codes_ENUM.PROTOCOL_ELEMENT_VALUE_OUT_OF_RANGE:
                    return Result_Codes_ENUM.PROTOCOL_ELEMENT_VALUE_OUT_OF_RANGE.ToString();
                case (byte)Result_Codes_ENUM.QUERY_INFO_NOT_ATTAINABLE:
                    return Result_Codes_ENUM.QUERY_INFO_NOT_ATTAINABLE.ToString();
                case (byte)Result_Codes_ENUM.NO_SUCH_REQUEST:
                    return Result_Codes_ENUM.NO_SUCH_REQUEST.ToString();
                case (byte)Result_Codes_ENUM.DUPLICATE_REQUEST_ID:
                    return Result_Codes_ENUM.DUPLICATE_REQUEST_ID.ToString();
            }
            return "Unknown err";

        }


        /// <summary>
        /// Decodes a number stored as 7-bit groups, most significant first, where a set top bit
        /// means another group follows. Example: 0x81 0x05 gives 1 shifted left 7, which is 128,
        /// plus 5, so 133; a single byte 0x0A gives 10. Bytes after the final group that have their
        /// top bit set are then stepped over and not added. count stays local, so callers advance
        /// their cursor by fixed amounts. Reading past the array end throws.
        /// </summary>
        private double ProcessUFloat2B(byte[] data, int startIndex)
        {
            int tmp = data[startIndex];
            tmp &= 0xFF;
            int val = 0;
            int count = 0;
            while ((tmp & 0x80) != 0)
            {
                val |= (tmp ^ 0x80);
                val <<= 7;
                count++;
                tmp = data[startIndex + count];
                tmp &= 0xFF;
            }
            val |= tmp;
            count++;
            while ((data[startIndex + count] & 0x80) != 0)
            {
                count++;//for the unused currently altitude type home/absolute
            }
            return val;
        }
        /// <summary>
        /// Unpacks five bytes into a UTC time: a 14-bit year (all of b1, then the top six bits of
        /// b2), then a 4-bit month, 5-bit day, 5-bit hour, 6-bit minute and 6-bit second, packed in
        /// that order with no gaps. For example, a last byte of 0x7B gives second 59 and supplies
        /// 01 as the low two minute bits. An out-of-range field, such as month 0, makes the
        /// DateTime constructor throw, which the constructors catch.
        /// </summary>
        private DateTime ProcessTime(byte[] data, int startIndex, int len)
        {
            Byte b1 = (data[startIndex]);
            Byte b2 = (data[startIndex + 1]);
            Byte b3 = (data[startIndex + 2]);
            Byte b4 = (data[startIndex + 3]);
            Byte b5 = (data[startIndex + 4]);

            int second;
            int minute;
            int hour;
            int day;
            int month;
            int year;
            int tmp;

            second = b5 & 0x3F;

            tmp = b4 & 0x0F;
            minute = tmp << 2;
            minute |= ((b5 >> 6) & 0x03);

            tmp = (b3) & 0x01;
            hour = tmp << 4;
            hour |= (((b4) & 0xF0) >> 4);

            tmp = (b3) & 0x3E;
            day = tmp >> 1;

            tmp = (b2) & 0x03;
            month = tmp << 2;
            month |= ((b3 >> 6) & 0x03);

            year = b1 << 6;
            year |= ((b2 >> 2) & 0x3F);

            return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
        }


        //processing of first lat.
        private double ProcessLat(byte[] data, int startIndex, int len)
        {
            // Latitude is sign and magnitude: the top bit is the sign, and the remaining 31 bits
            // scale to degrees as magnitude * 90 / 2^31. So 0x40000000 gives 45 and 0xC0000000
            // gives -45.
            bool isNeg = false;

            if ((data[startIndex] & 0x80) != 0)
            {
                isNeg = true;
            }
            ulong ans = data[startIndex];
            if (isNeg) ans ^= 0x80;//turn off bit highest first bit is indicator of negative.

            ans <<= 8;
            ans |= data[startIndex + 1];
            ans <<= 8;
            ans |= data[startIndex + 2];
            ans <<= 8;
            ans |= data[startIndex + 3];

            double dAns = ans;
            //move from 23bits to 32bits on scale + include sign for negatives.
            dAns *= 90;
            dAns /= 1024;
            dAns /= 1024;
            dAns /= 1024;
            dAns /= 2;

            if (isNeg)
                dAns *= -1;

            return dAns;
        }


        //processing of first lng.
        private double ProcessLng(byte[] data, int startIndex, int len)
        {
            // Longitude scales the low 31 bits by 360 / 2^32. With the top bit set the result is
            // -(180 - value), which equals reading all 32 bits as two's complement. So 0x40000000
            // gives 90, and 0xC0000000 gives -(180 - 90) = -90.
            bool isNeg = false;

            if ((data[startIndex] & 0x80) != 0)
            {
                isNeg = true;
            }
            ulong ans = data[startIndex];
            if (isNeg) ans ^= 0x80;//turn off highest bit for unsigned.
            ans <<= 8;
            ans |= data[startIndex + 1];
            ans <<= 8;
            ans |= data[startIndex + 2];
            ans <<= 8;
            ans |= data[startIndex + 3];

            double dAns = ans;
            //move from 24bits to 32bits on scale + include sign for negatives.
            dAns *= 360;
            dAns /= 1024;
            dAns /= 1024;
            dAns /= 1024;
            dAns /= 4;

            if (isNeg)
            {
                dAns = 180 - dAns;
                dAns *= -1;
            }

            return dAns;
        }


        /// <summary>
        /// Forms a big-endian number from the last three of the four bytes and ignores the first:
        /// 0A 00 01 02 gives 1*256 + 2 = 258.
        /// </summary>
        private int ProcessSU_ID(byte[] data, int startIndex)
        {
            Byte b1 = (data[startIndex]);
            Byte b2 = (data[startIndex + 1]);
            Byte b3 = (data[startIndex + 2]);
            Byte b4 = (data[startIndex + 3]);

            return b4 + (b3 * 256) + (b2 * 256 * 256); ;
        }

    }
}
