/*
 * Numeric codes used when building and parsing protocol messages and when tracking gateway and
 * call state. The values are explicit and often repeated across enums, so a raw number only has
 * meaning together with the enum it is cast to.
 */
namespace NorviLin
{
    /// <summary>
    /// Values are not in declaration order. Each member ending in 1 is one above its base, for
    /// example request_altitude_acc 85 and request_altitude_acc1 86.
    /// </summary>
    public enum Query_Request_Messages_Tokens_ENUM  :int
    {
            interval = 49,
            oneshot_trigger = 51,
            periodic_trigger = 52,
            request_altitude = 84,
            request_altitude_acc = 85,
            request_altitude_acc1 = 86,
            request_direction_hor = 87,
            request_hor_acc = 95,
            request_hor_acc1 = 96,
            request_lev_conf = 97,
            request_protocol_version = 63,
            request_speed_hor = 98,
            request_speed_vrt = 100,
            require_max_info_age = 66,
            require_altitude = 102,
            require_altitude_acc = 103,
            require_altitude_acc1 = 104,
            require_direction_hor = 105,
            require_hor_acc = 113,
            require_hor_acc1 = 114,
            require_lev_conf = 115,
            require_speed_hor = 116,
            require_speed_vrt = 118,
            ret_info = 80,
            ret_info1 = 81,
            ret_info2 = 82,
            ret_info3 = 83,
            trg_condition = 74,
            SU_IPv4 = 38,
    }

    /// <summary>
    /// The values 34 to 36 overlap Attribute_Tokens_ENUM, where 34 is result_code, so casting a
    /// token to the wrong enum yields a different name.
    /// </summary>
    public enum Common_Element_Tokens_ENUM : int
    {
        request_id = 34,
        request_id1 = 35,
        request_id2 = 36,
    }

    public enum OPCODE_ENUM  :int
    {
            XNL_MASTER_STATUS_BRDCST = 2,
            DEVICE_AUTH_KEY_REQUEST = 4,
            DEVICE_AUTH_KEY_REPLY = 5,
            DEVICE_CONN_REQUEST = 6,
            DEVICE_CONN_REPLY = 7,
            DATA_MSG = 11,
            DATA_MSG_ACK = 12,
            SPKRSTAT = 46087
    }


    /// <summary>
    /// OFFLINE is 0, so an unassigned GatewayStatus field reads as OFFLINE.
    /// </summary>
    public enum GatewayStatus 
    {
         ONLINE  =1,
         OFFLINE  =0,
         LOADING = 2
    }

    /// <summary>
    /// This is a value type, so assignment copies all three string references, and each string is
    /// null until set.
    /// </summary>
    public struct GatewayID_IP
    {
         public string remoteIP;
         public string localIP;
         public string ID;
    }

    public enum Attribute_Tokens_ENUM  :int
    {
        result_code = 34,
        result_code1 = 35,
        ret_info_accuracy = 80,
        ret_info_accuracy1 = 81,
        ret_info_no_req_id = 82,
        ret_info_no_req_id1 = 83,
        ret_info_time = 84,
        ret_info_time1 = 85
    }

    /// <summary>
    /// Each identifier pairs with a NoCDT variant one higher, for example 6 and 7. Only 20 and 21
    /// exist as NoCDT without a base.
    /// </summary>
    public enum Document_Identifiers_ENUM  :int
    {
        Immediate_Location_Request = 4,
        Immediate_Location_Request_NoCDT = 5,
        Immediate_Location_Report = 6,
        Immediate_Location_Report_NoCDT = 7,
        Triggered_Location_Request = 8,
        Triggered_Location_Request_NoCDT = 9,
        Triggered_Location_Answer = 10,
        Triggered_Location_Answer_NoCDT = 11,
        Triggered_Location_Report = 12,
        Triggered_Location_Report_NoCDT = 13,
        Triggered_Location_Stop_Request = 14,
        Triggered_Location_Stop_Request_NoCDT = 15,
        Triggered_Location_Stop_Answer = 16,
        Triggered_Location_Stop_Answer_NoCDT = 17,
        Unsolicited_Location_Report = 18,
        Unsolicited_Location_Report_NoCDT = 19,
        Location_Protocol_Request_NoCDT = 20,
        Location_Protocol_Report_NoCDT = 21
    }

    /// <summary>
    /// SU_IPv4 is 38 both here and in Query_Request_Messages_Tokens_ENUM. Other values overlap
    /// unrelated names there: 84 is circle_3d here but request_altitude there.
    /// </summary>
    public enum Report_Messages_Tokens_ENUM : int
    {
        circle_2d = 81,
        circle_3d = 84,
        circle_3d1 = 85,
        direction_hor = 86,
        info_time = 52,
        info_time1 = 53,
        lev_conf = 101,
        point_2d = 102,
        point_3d = 105,
        point_3d1 = 106,
        protocol_version = 54,
        result = 55,
        result1 = 56,
        result2 = 57,
        speed_hor = 108,
        speed_vrt = 112,
        SU_IPv4 = 38
    }

    /// <summary>
    /// SUCCESS is 0, the default value of the type.
    /// </summary>
    public enum Result_Codes_ENUM  :int
    {
            SUCCESS = 0,
            UNSUPPORTED_VERSION = 8,
            SYNTAX_ERROR = 10,
            PROTOCOL_ELEMENT_NOT_SUPPORTED = 11,
            PROTOCOL_ELEMENT_VALUE_OUT_OF_RANGE = 13,
            QUERY_INFO_NOT_ATTAINABLE = 15,
            QUERY_INFO_NOT_CURRENTLY_ATTAINABLE = 16,
            NO_SUCH_REQUEST = 21,
            DUPLICATE_REQUEST_ID = 22
    }

    

    /// <summary>
    /// Hyt_cmd and MotoTRBOcmd have the same names and values, so an int cast between them keeps
    /// the command.
    /// </summary>
    public enum Hyt_cmd : int
    {
        SET_REPORT_INTERVAL = 1,
        SEND_SMS=2,
        SEND_POLL = 3,
    }

    public enum MotoTRBOcmd : int
    {
        SET_REPORT_INTERVAL = 1,
        SEND_SMS = 2,
        SEND_POLL = 3,
    }

    /// <summary>
    /// default(CallStatus) is 0, which names no member.
    /// </summary>
    public enum CallStatus : int
    {
        INPROGRESS = 1,
        HANGTIME = 2,
        ENDED = 3

    }

    /// <summary>
    /// Values start at 101, so default(CallType) is 0, which names no member.
    /// </summary>
    public enum CallType : int
    {
        ALLCALL  = 101,
        PRIVATECALL = 102,
        GROUPCALL = 103,
        EMERGENCYCALL = 104

    }

}
