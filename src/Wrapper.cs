/*
 * Exposes the native telephony library vocallib.dll to managed code through P/Invoke. Public
 * methods marshal their arguments into native calls and turn the integer results into bool success
 * flags. SetCallbacks registers native callbacks, which come back as .NET events. Each status
 * report is a 16-bit status id plus a 16-bit value; it enters through ReportStatusCallback, and
 * ParseReceivedStatus masks or shifts the value and passes it to the registration, device, channel
 * or outgoing-call parser, each of which raises at most one event. Unmanaged buffers are allocated
 * inside each method and freed before it returns. Every native call targets channel 0, and no
 * callback looks at the channel it receives.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using FenroRo.Library.Logging;

namespace FenroRo.Library
{
    /// <summary>
    /// Wrapper class for accessing VoIPVocal library.
    /// </summary>
    public class Wrapper : IWrapper
    {
        /// <summary>
        /// Shared by all instances. ParseReceivedStatus and the sub-parsers write Trace entries
        /// here, while text produced by the native print routine goes to OnLogMessage instead.
        /// </summary>
        private static readonly ILog _logger = LogProvider.GetCurrentClassLogger();

        #region delegates
        /// <summary>
        /// Signature for native message-arrival notifications. The second argument points to a
        /// native message_info block, which MessageReceiveCallback copies into managed memory.
        /// Cdecl must match how the native library invokes its callbacks.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MessageReceiveDelegate(ushort channel, [In] IntPtr ptrToMessageInfo);
        /// <summary>
        /// Kept in an instance field so the delegate stays reachable while this Wrapper lives. The
        /// native side holds only a raw function pointer to the marshaler's thunk, and that thunk
        /// goes away once the delegate is collected. The other callback fields below are kept for
        /// the same reason.
        /// </summary>
        private MessageReceiveDelegate _messageReceiveCallback;

        /// <summary>
        /// Message status callback delegate informs application of message send success and failures that takes
        /// an in dialog message send request and combines the request with a SIP transaction.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void MessageResponseDelegate(ushort channel, [In, MarshalAs(UnmanagedType.LPStr)] string call_id, uint cseq, int status);
        /// <summary>
        /// Assigned and registered by SetCallbacks. It feeds OnReceivedMessageStatus with the call
        /// id, CSeq and status that the native side reports for a sent message.
        /// </summary>
        private MessageResponseDelegate _messageResponseCallback;

        /// <summary>
        /// Delegate called by the VoIPVocal library to inform clients about configuration updates.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ConfigOverrideDelegate();
        /// <summary>
        /// Assigned and registered by SetCallbacks, so the native library can trigger
        /// OnConfigOverride with no arguments.
        /// </summary>
        private ConfigOverrideDelegate _configOverrideCallback;

        /// <summary>
        /// Status reports carry a channel, a 16-bit status id and a 16-bit value. The id and value
        /// are widened to int when passed to ParseReceivedStatus.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void ReportStatusDelegate(ushort channel,
            ushort status, ushort value);
        /// <summary>
        /// Kept alive here for the same reason as _messageReceiveCallback. This is the path every
        /// call and registration event takes.
        /// </summary>
        private ReportStatusDelegate _reportStatusCallback;

        /// <summary>
        /// printf-style logging hook. The native side passes a format string and a va_list pointer,
        /// and PrintRoutineCallback formats them through the C runtime.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PrintRoutineDelegate(IntPtr userData, [In, MarshalAs(UnmanagedType.LPStr)]string format, IntPtr args);
        /// <summary>
        /// Assigned and registered only when SetCallbacks receives enableLogging true; otherwise it
        /// stays null and this class installs no print routine.
        /// </summary>
        private PrintRoutineDelegate _printRoutineCallback;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void TimerTickDelegate(IntPtr userData, int tickCount);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void PrintCharacterDelegate(IntPtr userData, byte character);
        #endregion

        #region structures
        /// <summary>
        /// Managed mirror of the native message block. A struct without a StructLayout attribute is
        /// laid out sequentially with ANSI characters. Each ByValTStr field is therefore an inline
        /// fixed-size char array, and the whole block is 256+32+40+32+32+64 = 456 bytes. SizeConst
        /// includes the terminating null, so message_body holds at most 255 characters. Field order
        /// and sizes must match the native layout exactly, because every field after a mismatch
        /// would be read from the wrong offset.
        /// </summary>
        public struct message_info
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string message_body;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string contact_name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 40)]
            public string user_name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string display_name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string endpoint_name;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string remote_address;
        }

        /// <summary>
        /// Indices for vocal_set_parameter and vocal_get_parameter, cast to UInt16 for the native
        /// call. The enum does not say whether a parameter is numeric or text; the overload the
        /// caller picks decides which type code and buffer are sent.
        /// </summary>
        public enum ParameterId
        {
            parm__api_cid_number = 0x0000,
            parm__api_cid_name = 0x0001,
            parm__api_local_incoming_number = 0x0002,//Read Only
            parm__api_remote_address = 0x0003,//Read Only
            parm__api_dial_string = 0x0004,
            parm__voip_default_display_name = 0x0005,
            parm__voip_default_user_name = 0x0006,

            parm__api_remote_disconnect = 0x0007,//Read Only
            parm__voip_dtmf_generate_digit = 0x0008,
            parm__voip_dtmf_generate_duration = 0x0009,
            parm__voip_dtmf_generate_playback_enable = 0x000A,
            stat__ipbx_device_state = 0x000B,//Read Only
            parm__voip_preferred_audio_codecs = 0x000C,

            parm__voip_aec_enable = 0x000D,
            parm__voip_agc_enable = 0x000E,
            parm__voip_provider_display_name = 0x000F,
            parm__voip_provider_provider_name = 0x0010,
            parm__voip_provider_user_name = 0x0011,
            parm__voip_provider_domain_name = 0x0012,
            parm__voip_provider_auth_user_name = 0x0013,
            parm__voip_provider_auth_domain_name = 0x0014,
            parm__voip_provider_auth_user_password = 0x0015,
            parm__voip_provider_proxy_domain_name = 0x0016,
            parm__voip_provider_register_domain_name = 0x0017,
            parm__voip_provider_provider_type = 0x0018,
            parm__voip_provider_reregister_interval = 0x0019,
            parm__voip_provider_provider_enable = 0x001A,
            parm__voip_provider_transport = 0x001B,
            parm__ringer_tx_gain = 0x001C,
            parm__speakerphone_tx_gain = 0x001D,
            parm__speakerphone_rx_gain = 0x001E,
        }

        /// <summary>
        /// Event codes posted to the native library by vocal_set_event as UInt16 on channel 0.
        /// EVENT__DEV_CMD_SPEAKER_OFF is also reused as a status id in
        /// StatusId.STATUS__HANGUP_BASED_ON_SPEAKER_OFF.
        /// </summary>
        public enum EventId
        {
            EVENT__DEV_CMD_SPEAKER_ON = 0x2924,  //10532  Turn Speaker Phone On
            EVENT__DEV_CMD_SPEAKER_OFF = 0x2925,  //10533  Turn Speaker Phone Off
            EVENT__VOIP_API_HOOKFLASH = 0x6378,
            EVENT__IPBX_RSP_VOIP_CALL_START = 0x6333,
            EVENT__IPBX_CMD_INCOMING_CANCEL = 0x6311,
            EVENT__VOIP_API_SEND_DTMF_DIGIT = 0x6379,
            EVENT__VOIP_API_REJECT = 0x637D,
            EVENT__VOIP_API_GAIN_CHANGE = 0x637E,
            EVENT__VOIP_API_IP_ADDRESS_CHANGED = 0x637F,
        }

        /// <summary>
        /// These define the PMP State Machine states that device_state can report.
        /// </summary>
        private enum DeviceState
        {
            /// <summary>
            /// Every device state sits in the high byte. ParseDeviceState clears the low byte with
            /// IPBX_DEV_STATE__MASK before casting, so a report of 0x1305 is read as
            /// IPBX_DEV_STATE__SPEAKERPHONE (0x1300).
            /// </summary>
            IPBX_DEV_STATE__RESET = 0x0000,
            IPBX_DEV_STATE__STANDBY = 0x0100,
            IPBX_DEV_STATE__ORIGINATE = 0x0200,
            IPBX_DEV_STATE__RINGING = 0x0300,
            IPBX_DEV_STATE__RING_SILENCE = 0x0400,
            IPBX_DEV_STATE__ANSWER = 0x0500,
            IPBX_DEV_STATE__DISCONNECT = 0x0600,
            IPBX_DEV_STATE__IN_USE = 0x0700,
            IPBX_DEV_STATE__OPEN_LOOP = 0x0800,
            IPBX_DEV_STATE__TESTING = 0x0F00,
            IPBX_DEV_STATE__WR_RD_TEST = 0x1000,
            IPBX_DEV_STATE__HANDSET_ACTIVE = 0x1200,
            IPBX_DEV_STATE__SPEAKERPHONE = 0x1300,
            IPBX_DEV_STATE__SPEAKER_MONITOR = 0x1400,
            IPBX_DEV_STATE__SPEAKER_RINGING = 0x1500,
            IPBX_DEV_STATE__HEADSET_STANDBY = 0x1600,
            IPBX_DEV_STATE__HEADSET_ACTIVE = 0x1700,
            IPBX_DEV_STATE__HEADSET_RINGING = 0x1800,
        }

        /// <summary>
        /// These define the Channel State Machine states that state can report.
        /// </summary>
        private enum ChannelState
        {
            /// <summary>
            /// These are also high-byte values. ParseChannelState gets them by masking a raw report
            /// with IPBX_SUB_STATE__MASK, and ParseOutgoingCallStatus builds the same layout by
            /// shifting a five-bit field, so both paths compare against these constants.
            /// </summary>
            IPBX_SUB_STATE__IDLE = 0x0000,
            IPBX_SUB_STATE__RINGING = 0x0100,
            IPBX_SUB_STATE__ORIGINATE = 0x0200,
            IPBX_SUB_STATE__PRE_CONNECT = 0x0300,
            IPBX_SUB_STATE__CONNECTED = 0x0400,
            IPBX_SUB_STATE__REMIND = 0x0500,
            IPBX_SUB_STATE__CONFERENCE = 0x0600,
            IPBX_SUB_STATE__SECURITY = 0x0700,
            IPBX_SUB_STATE__INCOMING = 0x0800,
            IPBX_SUB_STATE__ANSWERED = 0x0900,
            IPBX_SUB_STATE__OUTGOING = 0x0A00,
            IPBX_SUB_STATE__BRIDGE = 0x0B00,
            IPBX_SUB_STATE__PASSTHROUGH = 0x0C00,
            IPBX_SUB_STATE__MONITOR = 0x0D00,
            IPBX_SUB_STATE__TIMEOUT = 0x1000,
            IPBX_SUB_STATE__IGNORE = 0x1100,
            IPBX_SUB_STATE__UNAVAILABLE = 0x1200,
            IPBX_SUB_STATE__UNAVAILABLE_CONFERENCE = 0x1300,
            IPBX_SUB_STATE__BUSY = 0x1400,
            IPBX_SUB_STATE__UNKNOWN = 0x1500,
        }

        /// <summary>
        /// These define the VoIP Registration states that can be reported
        /// </summary>
        private enum RegistrationStatus
        {
            /// <summary>
            /// Compared against the low ten bits of a registration report (value &amp; 0x3FF). The
            /// largest listed code, 0x0391, is below 0x0400, so the mask cuts no listed code.
            /// </summary>
            SIP_REGISTER_STATUS__TRYING = 0x0001,
            SIP_REGISTER_STATUS__SUCCESS = 0x00C8,
            SIP_REGISTER_ERROR__NO_PROVIDER = 0x0384,
            SIP_REGISTER_ERROR__REG_IN_PROGRESS = 0x0385,
            SIP_REGISTER_ERROR__NO_CALL_RESOURCES = 0x0386,
            SIP_REGISTER_ERROR__HOST_NOT_SET = 0x0387,
            SIP_REGISTER_ERROR__PROVIDER_TYPE_DISABLED = 0x0388,
            SIP_REGISTER_ERROR__PROVIDER_DISABLED = 0x0389,
            SIP_REGISTER_ERROR__REGISTRATION_DISABLED = 0x038A,
            SIP_REGISTER_ERROR__MISSING_FIELDS = 0x038B,
            SIP_REGISTER_ERROR__NO_TRANS_RESOURCES = 0x038C,
            SIP_REGISTER_ERROR__SOCKET_FAILURE = 0x038D,
            SIP_REGISTER_ERROR__ENCODE_FAILURE = 0x038E,
            SIP_REGISTER_ERROR__NO_RESPONSE = 0x038F,
            SIP_REGISTER_ERROR__TRANSPORT_CHANGED = 0x0390,
            SIP_REGISTER_ERROR__REGISTRATION_CHANGED = 0x0391,
        }

        /// <summary>
        /// Status ids the native library reports. ReportStatusCallback's id is cast to this type
        /// without any range check, so an unlisted id still passes through ParseReceivedStatus,
        /// appears in the trace log as a plain number and matches no case. Only the VOIP_API ids,
        /// the IPBX sub/device state ids and the speaker-off id lead to any action.
        /// </summary>
        private enum StatusId : int
        {
            STATUS__FAX_MODULATION_CODE = 0x503F,
            STATUS__SPEED_SELECT = 0x5040,
            STATUS__TONE_DETECT = 0x4041,
            STATUS__TRAINING_REPORT_1 = 0x4042,
            STATUS__TRAINING_REPORT_2 = 0x4043,
            STATUS__CONNECTION_REPORT_1 = 0x4044,
            STATUS__CONNECTION_REPORT_2 = 0x4045,
            STATUS__CONNECTION_END_REPORT_1 = 0x4046,
            STATUS__CONNECTION_END_REPORT_2 = 0x4047,
            STATUS__MSE_REPORT = 0xC048,
            STATUS__LOAD_OVERLAY = 0x5049,
            STATUS__DTMF_LOCAL_DETECTED = 0x504A,
            STATUS__DTMF_LOCAL_DETECT_END = 0x404B,
            STATUS__MF_DETECTED = 0x504C,
            STATUS__MF_DETECT_END = 0x504D,
            STATUS__V8_CALL_FUNCTION = 0x504E,
            STATUS__TX_SPEED = 0x504F,
            STATUS__VPCM_TX_ATTENUATION = 0x5050,
            STATUS__VPCM_TX_RBS = 0x5051,
            STATUS__VPCM_V90_MODE = 0x4052,
            STATUS__VPCM_K56_MODE = 0x4053,
            STATUS__V24_LOOP2_ON = 0x5054,
            STATUS__VPCM_RX_ATTENUATION = 0x5055,
            STATUS__VPCM_RX_RBS = 0x5056,
            STATUS__VPCM_TX_STATE = 0x4057,
            STATUS__VPCM_RX_STATE = 0x4058,
            STATUS__VPCM_TX_CONSTELLATION = 0x4059,
            STATUS__VPCM_RX_CONSTELLATION = 0x405A,
            STATUS__AGC1_GAIN = 0x405B,
            STATUS__AGC1_EXPONENT = 0x405C,
            STATUS__AGC2_GAIN = 0x405D,
            STATUS__AGC2_EXPONENT = 0x405E,
            STATUS__V34_PH2_ROUND_TRIP_DELAY = 0x505F,
            STATUS__V34_TX_ATTENUATION = 0x5060,
            STATUS__V34_TX_REQUIRED_ATTENUATION = 0x5061,
            STATUS__V34_TX_OPTIONAL_ATTENUATION = 0x5062,
            STATUS__V34_RX_ATTENUATION = 0x5063,
            STATUS__V34_RX_REQUIRED_ATTENUATION = 0x5064,
            STATUS__V34_RX_OPTIONAL_ATTENUATION = 0x5065,
            STATUS__V32_TX_RATE_MASK = 0x5066,
            STATUS__V32_RX_RATE_MASK = 0x5067,
            STATUS__V32_RESTRICT_MASK = 0x5068,
            STATUS__V32_FINAL_RATE_MASK = 0x5069,
            STATUS__MSE_REPORT_TRAINING = 0xC06A,
            STATUS__MSE_REPORT_MAXRATE = 0xC06B,
            STATUS__MP_FRAME_WORD = 0x406C,
            STATUS__V34_TRN1_MSE = 0x506D,
            STATUS__V34_CONV_MSE = 0x506E,
            STATUS__V34_TRN2_MSE = 0x506F,
            STATUS__LPF_REPORT_TRN1A = 0xC070,
            STATUS__LPF_REPORT_TRN1B = 0xC071,
            STATUS__LPF_REPORT_TRN1C = 0xC072,
            STATUS__LPF_REPORT_TRN2A = 0xC073,
            STATUS__LPF_REPORT_TRN2B = 0xC074,
            STATUS__LPF_REPORT_ECHO = 0xC075,
            STATUS__LPF_REPORT_DATA = 0xC076,
            STATUS__PARAMETER_REPORT = 0x4077,
            STATUS__MP_TX_FRAME_WORD = 0x4078,
            STATUS__V92_NEGOTIATIONS = 0x4079,
            STATUS__V34_PH2_ANAL_DATA = 0x407A,
            STATUS__V34_RX_SYMBOL_RATE = 0x407B,
            STATUS__V34_RX_CARRIER = 0x407C,
            STATUS__V34_RX_PREEMPH = 0x407D,
            STATUS__V34_TABLE_INDEX = 0x407E,
            STATUS__POWER_TX_1 = 0xC080,
            STATUS__POWER_TX_2 = 0xC081,
            STATUS__POWER_RX_1 = 0xC082,
            STATUS__POWER_RX_2 = 0xC083,
            STATUS__PMP_DATUM_A_REPORT = 0x4084,
            STATUS__PMP_DATUM_B_REPORT = 0x4085,
            STATUS__PMP_DATUM_C_REPORT = 0x4086,
            STATUS__PMP_DATUM_D_REPORT = 0x4087,
            STATUS__V34_SETTINGS = 0x4088,
            STATUS__V34_PH3_SHOWCR = 0x4089,
            STATUS__V34_PH3_SHOW = 0x408A,
            STATUS__V34_PH3_SHOWI = 0x408B,
            STATUS__MH_INFORMATION = 0x408C,
            STATUS__MH_UNEXPECTED_TX = 0x408D,
            STATUS__MH_UNEXPECTED_RX = 0x408E,
            STATUS__FIRMWARE_RELEASE = 0x5090,
            STATUS__MINIMUM_CONFIG = 0x4091,
            STATUS__RECONFIG_IN_PROGRESS = 0x4092,
            STATUS__RECONFIG_COMPLETE = 0x4093,
            STATUS__SYMLIST_CHECKSUM = 0x4094,
            STATUS__MEMORY_READ = 0x4099,
            STATUS__MF_GENERATE = 0x50A0,
            STATUS__WATCHDOG_OK = 0x50A9,
            STATUS__FB_ENERGY_REPORT_TRN2 = 0x40AA,
            STATUS__FB_ENERGY_REPORT_DATA = 0x40AB,
            STATUS__DC_OFFSET_CORRECTION = 0x40AC,
            STATUS__EC_ERROR_SUM = 0x40AD,
            STATUS__EC_COEF_DUMP = 0x40AE,
            STATUS__PUMP_ANOMALY_REPORT = 0x40AF,
            STATUS__OMC_STATE_REPORT = 0x40B0,
            STATUS__OMC_ANOMALY_REPORT = 0x40B1,
            STATUS__CSC_STATE_REPORT = 0x40B2,
            STATUS__CSC_ANOMALY_REPORT = 0x40B3,
            STATUS__DP_STATE_REPORT = 0x40B4,
            STATUS__STATE_REPORT_DATA = 0x40B7,
            STATUS__OMC_DATUM_A_REPORT = 0x40B8,
            STATUS__OMC_DATUM_B_REPORT = 0x40B9,
            STATUS__OMC_DATUM_C_REPORT = 0x40BA,
            STATUS__OMC_DATUM_D_REPORT = 0x40BB,
            STATUS__CSC_DATUM_A_REPORT = 0x40BC,
            STATUS__CSC_DATUM_B_REPORT = 0x40BD,
            STATUS__CSC_DATUM_C_REPORT = 0x40BE,
            STATUS__CSC_DATUM_D_REPORT = 0x40BF,
            STATUS__V8BIS_DATUM_TX_REPORT = 0x40C0,
            STATUS__V8BIS_DATUM_RX_REPORT = 0x40C1,
            STATUS__V8_DATUM_TX_REPORT = 0x40C2,
            STATUS__V8_DATUM_RX_REPORT = 0x40C3,
            STATUS__V8_STATE_REPORT = 0x40C4,
            STATUS__V8BIS_STATE_REPORT = 0x40C5,
            STATUS__V54_STATE_REPORT = 0x40C6,
            STATUS__RDL_STATE_REPORT = 0x40C7,
            STATUS__CID_GEN_STATE_REPORT = 0x40C8,
            STATUS__PH2_STATE_REPORT = 0x40C9,
            STATUS__V34_STATE_REPORT = 0x40CA,
            STATUS__OMC_DISCONNECT_REASON = 0x40D0,
            STATUS__DP_DISCONNECT_REASON = 0x40D1,
            STATUS__DP_DISCONNECT_SUBREASON = 0x40D2,
            STATUS__T30_DISCONNECT_REASON = 0x40D3,
            STATUS__AD_DETECT = 0x40D4,
            STATUS__FAXDET_LOCAL_DETECT = 0x40D5,
            STATUS__KB_CHARACTER_REPORT = 0x40D6,
            STATUS__T30_FRAME_REPORT = 0x40D7,
            STATUS__DP_TX_DF_RETX = 0x40D8,
            STATUS__DP_RX_DF_RETX = 0x40D9,
            STATUS__DP_RX_HDLC_ERROR = 0x40DA,
            STATUS__FRAME_REPORT = 0x40DB,
            STATUS__T38_FRAME_REPORT = 0x40DC,
            STATUS__T38_DATA_FIELD_REPORT = 0x40DD,
            STATUS__RTMSC_AUDIO_REPORT = 0x40DE,
            STATUS__FRAME_DETAIL_REPORT = 0x40DF,
            STATUS__TSSC_DISCONNECT_REASON = 0x50E0,
            STATUS__OMC_IRSP_PROTOCOL = 0x50E1,
            STATUS__OMC_IRSP_COMPRESSION = 0x50E2,
            STATUS__SCC_DETECT = 0x40E3,
            STATUS__T38_REPORT = 0x40F0,
            STATUS__T30_STATE_REPORT = 0x40F1,
            STATUS__PHONE_BUTTON = 0x50F2,
            STATUS__PHONE_BUTTON_END = 0x50F3,
            STATUS__FAXDET_REMOTE_DETECT = 0x40F4,
            STATUS__DTMF_REMOTE_DETECTED = 0x50F5,
            STATUS__DTMF_REMOTE_DETECT_END = 0x40F6,
            STATUS__FXAPP_SENT_PAGE = 0x40F7,
            STATUS__FXAPP_RECV_PAGE = 0x40F8,
            STATUS__FXAPP_RX_OP_START = 0x40F9,
            STATUS__FXAPP_TX_OP_START = 0x40FA,
            STATUS__IPBX_STATE = 0x4100,
            STATUS__IPBX_SUB_STATE = 0x4101,
            STATUS__IPBX_DEV_STATE = 0x4102,
            STATUS__IPBX_UICP_STATE = 0x4103,
            STATUS__IPBX_PICP_STATE = 0x4104,
            STATUS__IPBX_OICP_STATE = 0x4105,
            STATUS__IPBX_DEV_TYPE = 0x4107,
            STATUS__IPBX_DEV_ERROR = 0x4108,
            STATUS__SLAC_REVISION_CODE = 0x4109,
            STATUS__IPBX_DEV_KEY_ENCODED = 0x410A,
            STATUS__IPBX_DEV_KEY_MASK = 0x410B,
            STATUS__IPBX_CID_RX_DATA_REPORT = 0x410C,
            STATUS__IPBX_PROVIDER_REG_STATE = 0x410D,
            STATUS__VPPN_DEV_STATE = 0x4110,
            STATUS__VPPN_ROM_ID = 0x4111,
            STATUS__VPPN_EEPROM_ID = 0x4112,
            STATUS__VPPN_FIRMWARE_ID = 0x4113,
            STATUS__VPPN_MANUFACTURER_ID = 0x4114,
            STATUS__VPPN_TEMPORARY_ID = 0x4115,
            STATUS__VPPN_REGISTRATION_ID = 0x4116,
            STATUS__VPPN_MASTER_FIRMWARE_ID = 0x4117,
            STATUS__VDECT_DEVICE_COMMAND = 0x4118,
            STATUS__PHONE_KEY_SERVICE = 0x411F,
            STATUS__VOIP_API_SELECTED_LINE = 0x4200,
            STATUS__VOIP_API_SELECTED_PROVIDER = 0x4201,
            STATUS__VOIP_API_CALL_ALLOCATE = 0x4202,
            STATUS__VOIP_API_INCOMING_CALL = 0x4203,
            STATUS__VOIP_API_PROVIDER_REG_STATUS = 0x4204,
            STATUS__VOIP_API_REMOTE_HOLD = 0x4205,
            STATUS__VOIP_API_OUTGOING_CALL_STATE = 0x4206,
            STATUS__VOIP_API_RING_ANSWERED = 0x4207,
            STATUS__VOIP_API_CUR_CALL_DISCONNECT = 0x4208,
            STATUS__VOIP_API_HOLD_DISCONNECT = 0x4209,
            STATUS__VOIP_API_LOCAL_HOLD = 0x420A,
            STATUS__VOIP_API_ORIGINATE_STATE = 0x420B,
            STATUS__VOIP_API_REINVITE_STATUS = 0x420C,
            STATUS__CTCSS_DETECT = 0x4180,
            STATUS__CTCSS_DETECT_END = 0x4181,
            STATUS__SELCALL_DETECT = 0x4182,
            STATUS__SELCALL_GENERATE_END = 0x4183,
            STATUS__PSTN_MWI_DETECT = 0x4184,
            STATUS__FG_EVENT_PROCESSED = 0x4700,
            STATUS__FG_STATE_CHANGE = 0x4701,
            STATUS__FG_STATE_EVENT_SERVICE = 0x4702,
            STATUS__FG_STATE_START = 0x4703,
            STATUS__FG_STATE_RESTART = 0x4704,
            STATUS__FG_STATE_REPLACE = 0x4705,
            STATUS__FG_STATE_STOP = 0x4706,
            STATUS__FG_STATE_STOP_BY_OWNER = 0x4707,
            STATUS__FG_STATE_CLEAR_ALL = 0x4708,
            STATUS__FG_THREAD_INSERT = 0x4710,
            STATUS__FG_THREAD_REMOVE = 0x4711,
            STATUS__FG_THREAD_IDENT = 0x4712,
            STATUS__FG_THREAD_CLEAR_ALL = 0x4713,
            STATUS__FG_THREAD_CLEAR_MODULATION = 0x4714,
            STATUS__FG_THREAD_CLEAR_BY_OWNER = 0x4715,
            STATUS__FG_THREAD_CLEAR = 0x4716,
            STATUS__FG_THREAD_CLEAR_RX_MODULATION = 0x4717,
            STATUS__FG_THREAD_CLEAR_TX_MODULATION = 0x4718,
            STATUS__FG_THREAD_CLEAR_AUTOMODE = 0x4719,
            STATUS__FG_THREAD_CLEAR_FACSIMILE = 0x471A,
            STATUS__FG_THREAD_CLEAR_RX_DATA = 0x471B,
            STATUS__FG_THREAD_CLEAR_TX_DATA = 0x471C,
            STATUS__FG_THREAD_CLEAR_RDLB = 0x470E,
            STATUS__FG_THREAD_CLEAR_TELEPHONY = 0x471D,
            STATUS__FG_THREAD_REPORT = 0x471E,
            STATUS__FG_THREAD_ADDRESS = 0x471F,
            STATUS__FG_THREAD_EXTENDED_ADDRESS = 0x470F,
            STATUS__FG_TIMER_MS_START_1 = 0x4720,
            STATUS__FG_TIMER_MS_START_2 = 0x4721,
            STATUS__FG_TIMER_BIT_START_1 = 0x4722,
            STATUS__FG_TIMER_BIT_START_2 = 0x4723,
            STATUS__FG_TIMER_BAUD_START_1 = 0x4724,
            STATUS__FG_TIMER_BAUD_START_2 = 0x4725,
            STATUS__FG_TIMER_CLEAR_1 = 0x4726,
            STATUS__FG_TIMER_CLEAR_2 = 0x4727,
            STATUS__FG_TIMER_STOP = 0x4728,
            STATUS__FG_TIMER_CLEAR_ALL = 0x4729,
            STATUS__BG_EVENT_PROCESSED = 0x4730,
            STATUS__BG_STATE_CHANGE = 0x4731,
            STATUS__BG_STATE_EVENT_SERVICE = 0x4732,
            STATUS__BG_STATE_START = 0x4733,
            STATUS__BG_STATE_RESTART = 0x4734,
            STATUS__BG_STATE_REPLACE = 0x4735,
            STATUS__BG_STATE_STOP = 0x4736,
            STATUS__BG_STATE_STOP_BY_OWNER = 0x4737,
            STATUS__BG_STATE_CLEAR_ALL = 0x4738,
            STATUS__LOG_0 = 0x4760,
            STATUS__LOG_1 = 0x4761,
            STATUS__LOG_2 = 0x4762,
            STATUS__LOG_3 = 0x4763,
            STATUS__LOG_4 = 0x4764,
            STATUS__LOG_5 = 0x4765,
            STATUS__LOG_6 = 0x4766,
            STATUS__LOG_7 = 0x4767,
            STATUS__LOG_8 = 0x4768,
            STATUS__LOG_9 = 0x4769,
            STATUS__LOG_A = 0x476A,
            STATUS__LOG_B = 0x476B,
            STATUS__LOG_C = 0x476C,
            STATUS__LOG_D = 0x476D,
            STATUS__LOG_E = 0x476E,
            STATUS__LOG_F = 0x476F,
            STATUS__EVENT_BUFFER_OVERFLOW = 0x4770,
            STATUS__STATUS_BUFFER_OVERFLOW = 0x4771,
            STATUS__OVERLAY_CONFLICT = 0x4772,
            STATUS__NOT_ALIGNED = 0x4773,
            STATUS__FGTHREAD_ERROR = 0x4774,
            STATUS__DSP_PANIC_REPORT = 0x4775,
            STATUS__V59_PHASE_RESTART = 0x4E00,
            STATUS__V59_RX_FRAME_END = 0x4E01,
            STATUS__V59_TX_FRAME_END = 0x4E02,
            STATUS__V59_V34_TX_NOMINAL = 0x4E03,
            STATUS__V59_V34_TX_ATTENUATION = 0x4E04,
            STATUS__V59_V34_TX_POWER = 0x4E05,
            STATUS__V59_OTHER_TX_NOMINAL = 0x4E06,
            STATUS__V59_OTHER_TX_ATTENUATION = 0x4E07,
            STATUS__V59_OTHER_TX_POWER = 0x4E08,
            STATUS__V59_RX_SYMBOL_RATE = 0x4E09,
            STATUS__V59_TX_SYMBOL_RATE = 0x4E0A,
            STATUS__V59_RX_CARRIER_FREQUENCY = 0x4E0B,
            STATUS__V59_TX_CARRIER_FREQUENCY = 0x4E0C,
            STATUS__V59_ROUND_TRIP_DELAY = 0x4E0E,
            STATUS__V59_DIGITAL_PAD_LOSS = 0x4E0F,
            STATUS__V59_RBS_PATTERN = 0x4E10,
            STATUS__V59_CODEC_LAW = 0x4E11,
            STATUS__V59_V32_RX_RATE_SEQUENCE = 0x4E12,
            STATUS__V59_V32_TX_RATE_SEQUENCE = 0x4E13,
            STATUS__V59_V8_CI = 0x4E14,
            STATUS__V59_V8_CM = 0x4E15,
            STATUS__V59_V8_JM = 0x4E16,
            STATUS__V59_V8_RESULT_CODE = 0x4E17,
            STATUS__V59_V92_QC1a = 0x4E18,
            STATUS__V59_V92_QC1d = 0x4E19,
            STATUS__V59_V92_QC2a = 0x4E1A,
            STATUS__V59_V92_QC2d = 0x4E1B,
            STATUS__V59_V92_QCA1a = 0x4E1C,
            STATUS__V59_V92_QCA1d = 0x4E1D,
            STATUS__V59_V92_QCA2a = 0x4E1E,
            STATUS__V59_V92_QCA2d = 0x4E1F,
            /// <summary>
            /// Has the same value, 0x4E1F, as STATUS__V59_V92_QCA2d, so the two names are one value
            /// and enum formatting in the trace log may print either name.
            /// </summary>
            STATUS__V59_V92_QCxx = 0x4E1F,
            STATUS__V59_V34_RX_INFO0a = 0x4E20,
            STATUS__V59_V34_RX_INFO0c = 0x4E21,
            STATUS__V59_V34_RX_INFO0h = 0x4E22,
            STATUS__V59_V34_RX_INFO0r = 0x4E23,
            STATUS__V59_V34_RX_INFO0s = 0x4E24,
            STATUS__V59_V34_RX_INFO1a = 0x4E25,
            STATUS__V59_V34_RX_INFO1c = 0x4E26,
            STATUS__V59_V34_RX_MP0 = 0x4E27,
            STATUS__V59_V34_RX_MP1 = 0x4E28,
            STATUS__V59_V34_RX_PRECODER = 0x4E29,
            STATUS__V59_V34_TX_INFO0a = 0x4E30,
            STATUS__V59_V34_TX_INFO0c = 0x4E31,
            STATUS__V59_V34_TX_INFO0h = 0x4E32,
            STATUS__V59_V34_TX_INFO0r = 0x4E33,
            STATUS__V59_V34_TX_INFO0s = 0x4E34,
            STATUS__V59_V34_TX_INFO1a = 0x4E35,
            STATUS__V59_V34_TX_INFO1c = 0x4E36,
            STATUS__V59_V34_TX_MP0 = 0x4E37,
            STATUS__V59_V34_TX_MP1 = 0x4E38,
            STATUS__V59_V34_TX_PRECODER = 0x4E39,
            STATUS__V59_V90_RX_CP = 0x4E40,
            STATUS__V59_V90_RX_CPt = 0x4E41,
            STATUS__V59_V90_RX_INFO0d = 0x4E42,
            STATUS__V59_V90_RX_INFO1a = 0x4E43,
            STATUS__V59_V90_RX_INFO1d = 0x4E44,
            STATUS__V59_V90_RX_Ja = 0x4E45,
            STATUS__V59_V90_RX_Jd = 0x4E46,
            STATUS__V59_V90_RX_MP0 = 0x4E47,
            STATUS__V59_V90_RX_MP1 = 0x4E48,
            STATUS__V59_V90_RX_PRECODER = 0x4E49,
            STATUS__V59_V90_TX_CP = 0x4E50,
            STATUS__V59_V90_TX_CPt = 0x4E51,
            STATUS__V59_V90_TX_INFO0d = 0x4E52,
            STATUS__V59_V90_TX_INFO1a = 0x4E53,
            STATUS__V59_V90_TX_INFO1d = 0x4E54,
            STATUS__V59_V90_TX_Ja = 0x4E55,
            STATUS__V59_V90_TX_Jd = 0x4E56,
            STATUS__V59_V90_TX_MP0 = 0x4E57,
            STATUS__V59_V90_TX_MP1 = 0x4E58,
            STATUS__V59_V90_TX_PRECODER = 0x4E59,
            STATUS__V59_V92_RX_CPd = 0x4E60,
            STATUS__V59_V92_RX_CPt = 0x4E61,
            STATUS__V59_V92_RX_CPu = 0x4E62,
            STATUS__V59_V92_RX_CPus = 0x4E63,
            STATUS__V59_V92_RX_INFO1a = 0x4E64,
            STATUS__V59_V92_RX_Ja = 0x4E65,
            STATUS__V59_V92_RX_Jd = 0x4E66,
            STATUS__V59_V92_RX_Jp = 0x4E67,
            STATUS__V59_V92_RX_MH = 0x4E68,
            STATUS__V59_V92_RX_SUVd = 0x4E69,
            STATUS__V59_V92_RX_SUVu = 0x4E6A,
            STATUS__V59_V92_TX_CPd = 0x4E70,
            STATUS__V59_V92_TX_CPt = 0x4E71,
            STATUS__V59_V92_TX_CPu = 0x4E72,
            STATUS__V59_V92_TX_CPus = 0x4E73,
            STATUS__V59_V92_TX_INFO1a = 0x4E74,
            STATUS__V59_V92_TX_Ja = 0x4E75,
            STATUS__V59_V92_TX_Jd = 0x4E76,
            STATUS__V59_V92_TX_Jp = 0x4E77,
            STATUS__V59_V92_TX_MH = 0x4E78,
            STATUS__V59_V92_TX_SUVd = 0x4E79,
            STATUS__V59_V92_TX_SUVu = 0x4E7A,
            STATUS__V59_K56_RX_Ja = 0x4E80,
            STATUS__V59_K56_RX_MP0 = 0x4E81,
            STATUS__V59_K56_RX_MP1 = 0x4E82,
            STATUS__V59_K56_RX_PRECODER = 0x4E83,
            STATUS__V59_K56_TX_Ja = 0x4E88,
            STATUS__V59_K56_TX_MP0 = 0x4E89,
            STATUS__V59_K56_TX_MP1 = 0x4E8A,
            STATUS__V59_K56_TX_PRECODER = 0x4E8B,
            STATUS__V59_RX_DIGITAL_PAD_LOSS = 0x4E8C,
            STATUS__V59_RX_RBS_PATTERN = 0x4E8D,
            /// <summary>
            /// Has the same value, 0x4E0F, as STATUS__V59_DIGITAL_PAD_LOSS, so logging can show
            /// either name for this id.
            /// </summary>
            STATUS__V59_TX_DIGITAL_PAD_LOSS = 0x4E0F,
            /// <summary>
            /// Has the same value, 0x4E10, as STATUS__V59_RBS_PATTERN. Because the values are
            /// equal, a switch could not list both as separate cases.
            /// </summary>
            STATUS__V59_TX_RBS_PATTERN = 0x4E10,
            STATUS__V59_RETRAIN_REQUEST = 0x4E90,
            STATUS__V59_RENEGOTIATE_REQUEST = 0x4E91,
            STATUS__V59_RETRAIN_SUCCESS = 0x4E92,
            STATUS__V59_RENEGOTIATE_SUCCESS = 0x4E93,
            STATUS__V59_CALL_PROG_RESULT = 0x4E94,
            STATUS__V59_DISCONNECT_REASON = 0x4E95,
            STATUS__V59_ERROR_CONTROL_PROTOCOL = 0x4E98,
            STATUS__V59_V42_RX_FRAME_SIZE = 0x4E99,
            STATUS__V59_V42_TX_FRAME_SIZE = 0x4E9A,
            STATUS__V59_V42_RX_WINDOW_SIZE = 0x4E9B,
            STATUS__V59_V42_TX_WINDOW_SIZE = 0x4E9C,
            STATUS__V59_COMP_NEG_RESULT = 0x4EA0,
            STATUS__V59_V42BIS_P0 = 0x4EA1,
            STATUS__V59_V42BIS_P1 = 0x4EA2,
            STATUS__V59_V42BIS_P2 = 0x4EA3,
            STATUS__V59_V44_P0 = 0x4EA8,
            STATUS__V59_V44_P1T = 0x4EA9,
            STATUS__V59_V44_P2T = 0x4EAA,
            STATUS__V59_V44_P3T = 0x4EAB,
            STATUS__V59_V44_P1R = 0x4EAC,
            STATUS__V59_V44_P2R = 0x4EAD,
            STATUS__V59_V44_P3R = 0x4EAE,
            STATUS__V59_V8bis_TRANS = 0x4EB0,
            STATUS__V59_V8bis_MR_TYPE = 0x4EB1,
            STATUS__V59_V8bis_MR_SEQ = 0x4EB2,
            STATUS__V59_V8bis_CR_TYPE = 0x4EB3,
            STATUS__V59_V8bis_CR_SEQ = 0x4EB4,
            STATUS__V59_V8bis_CL_SEQ = 0x4EB5,
            STATUS__V59_V8bis_CLR_SEQ = 0x4EB6,
            STATUS__V59_V8bis_ES_TYPE = 0x4EB7,
            STATUS__V59_V8bis_ES_SEQ = 0x4EB8,
            STATUS__V59_V8bis_ACK = 0x4EB9,
            STATUS__V59_V8bis_NAK = 0x4EBA,
            STATUS__V59_V8bis_MS_SEQ = 0x4EBB,
            STATUS__V59_V8bis_QC_SEQ = 0x4EBC,
            STATUS__RTP_REPORT = 0x46C0,
            STATUS__RTP_EXPIRED_REPORT = 0x46C1,
            STATUS__RTP_AUDIO_CODEC = 0x46C2,
            STATUS__VIDEO_UPDATE = 0x46D0,
            STATUS__H223_MUX_LEVEL_DET = 0x46E1,
            STATUS__H223_MPLX_ENTRY = 0x46E2,
            STATUS__H223_BIT_ALIGNEMENT = 0x46E4,
            STATUS__H223_FRAME_LOST_CODE = 0x46E7,
            STATUS__H223_AL_RX_ERROR = 0x46E8,
            STATUS__H223_AL_RX_GET_SN = 0x46E9,
            STATUS__H223_LCN_REPORT = 0x46EA,
            STATUS__H223_LO_MUX_LEVEL_DET = 0x46EB,
            STATUS__H223_HI_MUX_LEVEL_DET = 0x46EC,
            STATUS__H223_DMX_INFO_TOO_LONG = 0x46ED,
            STATUS__H223_AL3_RX_SREJ = 0x46EE,
            STATUS__H223_RX_AL_BUFFER_ROOM = 0x46EF,
            STATUS__H223_RX_MUX_BUFFER_ROOM = 0x46F0,
            STATUS__H223_RX_AL_TABLE_FRAMES = 0x46F1,
            STATUS__H223_RX_MUX_TABLE_FRAMES = 0x46F2,
            STATUS__H223_RX_AL_FRAME_SIZE = 0x46F3,
            STATUS__H223_BG_TASK_BLOCK = 0x46F4,
            STATUS__H223_BG_TASK_UNBLOCK = 0x46F5,
            STATUS__H223_DMX_RECOVERY = 0x46F6,
            STATUS__H223_DMX_REPORT = 0x46F7,
            STATUS__H223_CHAN_STAT_RATE = 0x46F8,
            STATUS__H223_BIT_REV_REPORT = 0x46FA,
            STATUS__RTP_VID_ENC_MBX_USE_CNT = 0x46FB,
            STATUS__H223_STREAM_GO_INFO = 0x46FC,
            /// <summary>
            /// Reuses the speaker-off event id, 0x2925, as a status id, so a status report carrying
            /// that number raises OnLineIsOnHookBasedOnSpeakerOffStatus. The explicit int cast is
            /// needed because a member of another enum cannot initialise this one directly.
            /// </summary>
            STATUS__HANGUP_BASED_ON_SPEAKER_OFF = (int)EventId.EVENT__DEV_CMD_SPEAKER_OFF,
        }

        /// <summary>
        /// Passed as the last argument of the native get/set parameter calls to mark the buffer as
        /// a number (0) or a string (1). These are the implicit member values, so reordering the
        /// members would change what the native side receives.
        /// </summary>
        enum ValueType
        {
            Number,
            String
        }

        #endregion

        #region constants
        private const int EG__DEV = 0x800;
        private const int EG__IPBX = 0x6300;
        private const int EG__PMP = 0x0000;
        private const int EG__MDM = 0x6000;
        private const int EG__H323 = 0x6600;
        private const int EG__MOIP = 0x6700;
        private const int EG__APP = 0x6800;

        private const int ET__INHIBIT = 0x0800;
        private const int ET__API = 0x1000;
        private const int ET__REPORT = 0x2000;

        private const int ST__V59_REPORT = 0x0800;
        private const int ST__API = 0x1000;
        private const int ST__STATUS = 0x4000;
        /// <summary>
        /// Bit 15 of a status value. The hold and registration parsers treat it as a flag: clear
        /// means on hold or still registering, and set means the opposite.
        /// </summary>
        private const int ST__PERIODIC = 0x8000;

        /// <summary>
        /// Keeps the high byte of a device state report and drops any detail in the low byte, e.g.
        /// 0x0301 becomes 0x0300.
        /// </summary>
        private const int IPBX_DEV_STATE__MASK = 0xFF00;
        /// <summary>
        /// Same high-byte mask for channel state reports. Any value from 0x0000 to 0x00FF therefore
        /// maps to IPBX_SUB_STATE__IDLE.
        /// </summary>
        private const int IPBX_SUB_STATE__MASK = 0xFF00;

        #endregion

        #region imports
        /// <summary>
        /// Sends a text message to a SIP URI. The native side writes the call id into the caller's
        /// StringBuilder buffer and a 32-bit CSeq through the raw cseq pointer. Unlike the other
        /// imports, the result is declared unsigned.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_voipapi_message_send", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern uint _vocal_voipapi_message_send([MarshalAs(UnmanagedType.LPStr)] string uri, [MarshalAs(UnmanagedType.LPStr)] string message, Int32 in_dialog, UInt16 channel, [Out] StringBuilder call_id, IntPtr cseq);

        /// <summary>
        /// Returns a plain int that vocal_get_channel_count passes through unchanged.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_get_channel_count", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_get_channel_count();

        /// <summary>
        /// Startup in argc/argv form. argv points to an unmanaged array of ANSI string pointers
        /// that vocal_system_startup builds and frees around the call.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_system_startup", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_system_startup(int args, IntPtr argv);

        [DllImport("vocallib.dll", EntryPoint = "vocal_system_shutdown", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_system_shutdown();

        /// <summary>
        /// Configuration entries are addressed by name, and both name and value cross as ANSI
        /// strings; the int and bool overloads convert to text before reaching this import.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_set_cfg_parameter", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_set_cfg_parameter([MarshalAs(UnmanagedType.LPStr)] string pname, [MarshalAs(UnmanagedType.LPStr)]string pvalue);

        /// <summary>
        /// Writes the entry into pvalue. length tells the native side the size of the buffer it may
        /// fill.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_get_cfg_parameter", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_get_cfg_parameter([MarshalAs(UnmanagedType.LPStr)] string pname, [Out] StringBuilder pvalue, Int32 length);

        [DllImport("vocallib.dll", EntryPoint = "vocal_save_config_file", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_save_config_file();

        [DllImport("vocallib.dll", EntryPoint = "vocal_reload_config_file", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_reload_config_file();

        /// <summary>
        /// Generic parameter setter. value points to unmanaged memory holding either a 16-bit
        /// number or an ANSI string, and length and type8 describe that memory to the native side.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_set_parameter", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_set_parameter(UInt16 index, IntPtr value, Int32 length, UInt16 channel, UInt16 type8);

        /// <summary>
        /// Mirror of the setter: the native side writes into the memory at value, and type8 tells
        /// it whether to write a number or a string.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_get_parameter", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_get_parameter(UInt16 index, IntPtr value, Int32 length, UInt16 channel, UInt16 type8);

        [DllImport("vocallib.dll", EntryPoint = "vocal_set_event", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_set_event(UInt16 eventId, UInt16 channel);

        [DllImport("vocallib.dll", EntryPoint = "vocal_snd_enumerate", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_snd_enumerate();

        /// <summary>
        /// Fills device_name and writes a 32-bit capability mask through io_cap. vocal_snd_identify
        /// reads bit 0 of the mask as microphone and bit 1 as speaker.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_snd_identify", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_snd_identify(UInt16 device_index, [Out] StringBuilder device_name, Int32 device_name_length, IntPtr io_cap);

        [DllImport("vocallib.dll", EntryPoint = "vocal_snd_input_open", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_snd_input_open(UInt16 device_index);

        [DllImport("vocallib.dll", EntryPoint = "vocal_snd_output_open", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_snd_output_open(UInt16 device_index);

        [DllImport("vocallib.dll", EntryPoint = "vocal_snd_open", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_snd_open(UInt16 input_device_index, ushort output_device_index);

        [DllImport("vocallib.dll", EntryPoint = "vocal_snd_close", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_snd_close();

        [DllImport("vocallib.dll", EntryPoint = "vocal_snd_set_volume", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_snd_set_volume(UInt32 volume);

        /// <summary>
        /// Writes the current volume as a 32-bit integer into memory supplied by the caller.
        /// </summary>
        [DllImport("vocallib.dll", EntryPoint = "vocal_snd_get_volume", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int _vocal_snd_get_volume(IntPtr volume);

        [DllImport("vocallib.dll", EntryPoint = "vocal_voipapi_IP_address_changed", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern uint _vocal_voipapi_IP_address_changed([MarshalAs(UnmanagedType.LPStr)]string new_ip_address);

        /// <summary>
        /// Each registration import takes a delegate marshaled as a function pointer. The marshaler
        /// creates a native thunk tied to the delegate object, which is why SetCallbacks stores
        /// every delegate in a field before passing it.
        /// </summary>
        [DllImport("vocallib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int vocal_set_vprint_routine_callback([MarshalAs(UnmanagedType.FunctionPtr)] PrintRoutineDelegate callback);

        [DllImport("vocallib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int vocal_set_timer_tick_callback([MarshalAs(UnmanagedType.FunctionPtr)] TimerTickDelegate callback);

        [DllImport("vocallib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int vocal_set_sys_putc_callback([MarshalAs(UnmanagedType.FunctionPtr)] PrintCharacterDelegate callback);

        /// <summary>
        /// Registers the handler for status reports, which drive nearly every event this class
        /// raises.
        /// </summary>
        [DllImport("vocallib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int vocal_set_report_status_callback([MarshalAs(UnmanagedType.FunctionPtr)] ReportStatusDelegate callback);

        [DllImport("vocallib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int vocal_set_message_receive_callback([MarshalAs(UnmanagedType.FunctionPtr)] MessageReceiveDelegate callback);

        [DllImport("vocallib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int vocal_set_message_response_callback([MarshalAs(UnmanagedType.FunctionPtr)] MessageResponseDelegate callback);

        [DllImport("vocallib.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int vocal_set_config_override_callback([MarshalAs(UnmanagedType.FunctionPtr)] ConfigOverrideDelegate callback);

        /// <summary>
        /// C runtime vsprintf: formats a va_list into buffer. The buffer must already have room for
        /// the whole result plus the terminating null, because vsprintf does no bounds check.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        public static extern int vsprintf(StringBuilder buffer, string format, IntPtr args);

        /// <summary>
        /// C runtime _vscprintf: returns how many characters the formatted text needs, not counting
        /// the terminating null.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int _vscprintf(string format, IntPtr ptr);

        #endregion

        #region public events

        /// <summary>
        /// Every event below is raised synchronously inside a native callback, so a handler holds
        /// up the native library until it returns.
        /// </summary>
        public event Action OnConfigOverride;
        /// <summary>
        /// Raised for STATUS__VOIP_API_ORIGINATE_STATE whatever its value.
        /// </summary>
        public event Action OnLineIsOffHook;
        /// <summary>
        /// The five OnOutgoingCall events come from ParseOutgoingCallStatus for the RINGING,
        /// CONNECTED, UNAVAILABLE, TIMEOUT and BUSY states, in that order.
        /// </summary>
        public event Action OnOutgoingCallRinging;
        public event Action OnOutgoingCallConnected;
        public event Action OnOutgoingCallRejected;
        public event Action OnOutgoingCallTimedOut;
        public event Action OnOutgoingCallBusy;
        /// <summary>
        /// Raised for STATUS__VOIP_API_INCOMING_CALL; the value is ignored.
        /// </summary>
        public event Action OnIncomingCall;
        public event Action OnIncomingCallAnswered;
        public event Action OnCallDisconnected;  // onCurCallDisconnect
        /// <summary>
        /// Raised when a channel state report masks to IPBX_SUB_STATE__IDLE, which includes a raw
        /// value of 0.
        /// </summary>
        public event Action OnLineIsOnHookBasedOnIdleStatus;
        /// <summary>
        /// Raised when a status id equals the speaker-off event id, 0x2925.
        /// </summary>
        public event Action OnLineIsOnHookBasedOnSpeakerOffStatus;
        /// <summary>
        /// The first argument is true when bit 15 of the status value is clear. The second is true
        /// for a local hold report and false for a remote one.
        /// </summary>
        public event Action<bool /*on hold*/, bool /*local hold*/> OnHold;  // local or remote

        /// <summary>
        /// Carries a managed copy of the native message_info, so handlers never touch native
        /// memory.
        /// </summary>
        public event Action<MessageInfo> OnReceivedMessage;
        /// <summary>
        /// Receives the native response for a sent message. Callers can tie it to a send through
        /// the call id and CSeq that vocal_voipapi_message_send returned.
        /// </summary>
        public event Action<string /*call id*/, uint /*cseq*/, int /*status*/> OnReceivedMessageStatus;

        /// <summary>
        /// Raised only for TRYING reports whose bit 15 is clear.
        /// </summary>
        public event Action OnRegistering;
        public event Action OnRegistered;
        /// <summary>
        /// The argument is the masked registration code (value &amp; 0x3FF). The event is raised
        /// for every listed error code and also for any code RegistrationStatus does not name.
        /// </summary>
        public event Action<int> OnErrorRegistering;
        /// <summary>
        /// Receives each line the native print routine formats. It is wired only when SetCallbacks
        /// ran with enableLogging set.
        /// </summary>
        public event Action<string> OnLogMessage;

        #endregion

        #region public methods
        // returns false if any of these calls fail - though all will be tried
        public bool SetCallbacks(bool enableLogging)
        {
            // Starts true and is ANDed with each registration result. A single negative result
            // makes the return false, and because &= does not short-circuit, the remaining
            // registrations still run.
            var fReturn = true;
            // Stored before registering so the delegate handed to native code stays reachable.
            // Passing a method group directly would create a temporary delegate that the collector
            // could reclaim while native code still calls it.
            _configOverrideCallback = ConfigOverrideCallback;
            fReturn &= vocal_set_config_override_callback(_configOverrideCallback) >= 0;

            _messageReceiveCallback = MessageReceiveCallback;
            fReturn &= vocal_set_message_receive_callback(_messageReceiveCallback) >= 0;

            _messageResponseCallback = MessageResponseCallback;
            fReturn &= vocal_set_message_response_callback(_messageResponseCallback) >= 0;

            _reportStatusCallback = ReportStatusCallback;
            fReturn &= vocal_set_report_status_callback(_reportStatusCallback) >= 0;

            // Without logging, no print routine is registered and this class never raises
            // OnLogMessage.
            if (enableLogging)
            {
                _printRoutineCallback = PrintRoutineCallback;
                fReturn &= vocal_set_vprint_routine_callback(_printRoutineCallback) >= 0;
            }
            return fReturn;
        }

        /// <summary>
        /// Bridges the native config-override hook to OnConfigOverride. With no handler attached
        /// the call does nothing.
        /// </summary>
        private void ConfigOverrideCallback()
        {
            if (OnConfigOverride != null)
            {
                OnConfigOverride();
            }
        }

        /// <summary>
        /// Formats in two passes over the same format string and va_list: _vscprintf measures the
        /// text, then vsprintf writes it into a StringBuilder with that capacity. For example,
        /// "rc=%d" with 42 measures 5 characters, so size is 6 to leave room for the null.
        /// </summary>
        private void PrintRoutineCallback(IntPtr userData, string format, IntPtr args)
        {
            var size = (_vscprintf(format, args)) + 1;
            var buffer = new StringBuilder(size);
            vsprintf(buffer, format, args);

            // The null-conditional invoke skips formatting output when nobody listens, though the
            // formatting work above has already been done.
            OnLogMessage?.Invoke(buffer.ToString());
        }

        private void TimerTickCallback(IntPtr userData, int tickCount)
        {
            // no-op
        }
        private void PrintCharacterCallback(IntPtr userData, byte character)
        {
            // no-op
        }
        /// <summary>
        /// Drops the channel and passes the id and value to ParseReceivedStatus. Because ushort
        /// widens to int, both stay within 0 to 65535.
        /// </summary>
        private void ReportStatusCallback(UInt16 channel,
            UInt16 status, UInt16 value)
        {
            ParseReceivedStatus(status, value);
        }

        /// <summary>
        /// Returns the native result unchanged, with none of the sign check that the bool-returning
        /// wrappers apply.
        /// </summary>
        public int vocal_get_channel_count()
        {
            return _vocal_get_channel_count();
        }

        /// <summary>
        /// Null or empty arguments become argc 0 with a null argv. Otherwise each string is copied
        /// into unmanaged ANSI memory and its pointer written into an unmanaged array of
        /// arguments.Length pointers; three arguments in a 64-bit process give a 24-byte array. The
        /// copies and the array are freed right after the call, so the native side must not keep
        /// argv pointers past startup.
        /// </summary>
        public bool vocal_system_startup(params string[] arguments)
        {
            Int32 stat;
            if (arguments == null || arguments.Length == 0)
            {
                stat = _vocal_system_startup(0, IntPtr.Zero);
            }
            else
            {
                // Records each string pointer so it can be freed after the call, since freeing the
                // array alone would leave the strings allocated.
                List<IntPtr> argvList = new List<IntPtr>();
                int ptrSize = Marshal.SizeOf(typeof(IntPtr));
                var argv = Marshal.AllocHGlobal(ptrSize * arguments.Length);
                for (int i = 0; i < arguments.Length; i++)
                {
                    var ptr = Marshal.StringToHGlobalAnsi(arguments[i]);
                    argvList.Add(ptr);
                    // Slot i is at byte offset i * ptrSize, e.g. offset 16 for the third argument
                    // on 64-bit.
                    Marshal.WriteIntPtr(argv, (i * ptrSize), ptr);
                }
                stat = _vocal_system_startup(arguments.Length, argv);

                Marshal.FreeHGlobal(argv);
                foreach (var ptr in argvList)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }

            // Any non-negative native result counts as success.
            return stat >= 0;
        }

        /// <summary>
        /// Success means a non-negative native result.
        /// </summary>
        public bool vocal_system_shutdown(params string[] arguments)
        {
            return _vocal_system_shutdown() >= 0;
        }

        public bool vocal_set_cfg_parameter(string name, string value)
        {
            return _vocal_set_cfg_parameter(name, value) >= 0;
        }

        /// <summary>
        /// Formats the number with int.ToString and stores it as text, e.g. 25 becomes "25".
        /// </summary>
        public bool vocal_set_cfg_parameter(string name, int value)
        {
            return vocal_set_cfg_parameter(name, value.ToString());
        }

        /// <summary>
        /// Stores true as "1" and false as "0" through the int overload.
        /// </summary>
        public bool vocal_set_cfg_parameter(string name, bool value)
        {
            return vocal_set_cfg_parameter(name, value ? 1 : 0);
        }

        /// <summary>
        /// Gives the native call a 512-character buffer and tells it that size. On a negative
        /// result the out value is the empty string and the method returns false, so callers get a
        /// non-null string either way.
        /// </summary>
        public bool vocal_get_cfg_parameter(string name, out string value)
        {
            const int stringSize = 512;
            var pvalue = new StringBuilder(stringSize);
            if (_vocal_get_cfg_parameter(name, pvalue, stringSize) >= 0)
            {
                value = pvalue.ToString();
                return true;
            }
            value = "";
            return false;
        }

        public bool vocal_save_config_file()
        {
            return _vocal_save_config_file() >= 0;
        }

        public bool vocal_reload_config_file()
        {
            return _vocal_reload_config_file() >= 0;
        }

        /// <summary>
        /// Writes the low 16 bits of value into a two-byte unmanaged buffer. The cast is unchecked
        /// by default, so 70000 (0x11170) is sent as 0x1170, i.e. 4464, and 40000 is sent as
        /// -25536. The native call receives length 1, channel 0 and the Number type code.
        /// </summary>
        public bool vocal_set_parameter(ParameterId parameterId, int value)
        {
            var pValue = Marshal.AllocHGlobal(2);
            Marshal.WriteInt16(pValue, (Int16)value);
            var result = _vocal_set_parameter((UInt16)parameterId, pValue, 1, 0, (UInt16)ValueType.Number);
            Marshal.FreeHGlobal(pValue);
            return result >= 0;
        }

        /// <summary>
        /// Copies the string into ANSI memory with a null terminator and reports value.Length + 1
        /// as its length, so "abc" is sent with length 4. A null value throws when value.Length is
        /// evaluated, before the native call, and leaves no buffer to free.
        /// </summary>
        public bool vocal_set_parameter(ParameterId parameterId, string value)
        {
            var pValue = Marshal.StringToCoTaskMemAnsi(value);
            var fReturn = _vocal_set_parameter((UInt16)parameterId, pValue, value.Length + 1, 0, (UInt16)ValueType.String) >= 0;
            Marshal.FreeCoTaskMem(pValue);
            return fReturn;
        }

        /// <summary>
        /// Reads the result as a signed 16-bit number, so a stored 0xFFFF comes back as -1. value
        /// stays 0 when the native call fails.
        /// </summary>
        public bool vocal_get_parameter(ParameterId parameterId, out int value)
        {
            value = 0;
            var pValue = Marshal.AllocHGlobal(2);
            var result = _vocal_get_parameter((UInt16)parameterId, pValue, 1, 0, (UInt16)ValueType.Number);
            if(result >= 0)
            {
                value = Marshal.ReadInt16(pValue);
            }
            Marshal.FreeHGlobal(pValue);
            return result >= 0;


        }
        /// <summary>
        /// Reserves 128 bytes and passes that size to the native side. The string is read up to the
        /// first null byte, and value is left empty on failure.
        /// </summary>
        public bool vocal_get_parameter(ParameterId parameterId, out string value)
        {
            value = "";
            var length = 128;
            var pValue = Marshal.AllocHGlobal(length);
            var result = _vocal_get_parameter((UInt16)parameterId, pValue, length, 0, (UInt16)ValueType.String);
            if(result >= 0)
            {
                value = Marshal.PtrToStringAnsi(pValue);
            }
            Marshal.FreeHGlobal(pValue);
            return result >= 0;
        }

        /// <summary>
        /// Posts the event on channel 0. Success means a non-negative native result.
        /// </summary>
        public bool vocal_set_event(EventId eventId)
        {
            return _vocal_set_event((ushort) eventId, 0) >= 0;
        }

        /// <summary>
        /// Central dispatcher for status reports. It traces the id and value, then either raises
        /// the matching event or hands the value to a sub-parser; ids with no case are only traced.
        /// For example, id 0x4204 with value 0x00C8 goes to ParseRegistrationStatus and ends in
        /// OnRegistered.
        /// </summary>
        private void ParseReceivedStatus(int status, int value)
        {
            var statusId = (StatusId)status;
            // don't log high volume polled events, only ones that we are actively watching
            if (statusId != StatusId.STATUS__IPBX_DEV_STATE &&
                statusId != StatusId.STATUS__IPBX_SUB_STATE &&
                statusId != StatusId.STATUS__VOIP_API_PROVIDER_REG_STATUS &&
                statusId != StatusId.STATUS__VOIP_API_OUTGOING_CALL_STATE)
            {
                // X4 prints the value as four hex digits, e.g. 0x00C8.
                _logger.Trace($"Received status id: {statusId}; value: 0x{value:X4}");
            }
            switch (statusId)
            {
                case StatusId.STATUS__VOIP_API_INCOMING_CALL:
                    {
                        if (OnIncomingCall != null)
                        {
                            OnIncomingCall();
                        }
                    }
                    break;

                case StatusId.STATUS__VOIP_API_PROVIDER_REG_STATUS:
                    {
                        ParseRegistrationStatus(value);
                    }
                    break;

                case StatusId.STATUS__VOIP_API_LOCAL_HOLD:
                    {
                        if (OnHold != null)
                        {
                            // Bit 15 clear means on hold: value 0x0000 raises OnHold(true, true),
                            // and value 0x8000 raises OnHold(false, true).
                            OnHold(((value & ST__PERIODIC) == 0), true);
                        }
                    }
                    break;

                case StatusId.STATUS__VOIP_API_REMOTE_HOLD:
                    {
                        if (OnHold != null)
                        {
                            // Uses the same bit test as the local case; the false second argument
                            // marks the hold as remote.
                            OnHold(((value & ST__PERIODIC) == 0), false);
                        }
                    }
                    break;

                case StatusId.STATUS__VOIP_API_OUTGOING_CALL_STATE:
                    {
                        ParseOutgoingCallStatus(value);
                    }
                    break;

                case StatusId.STATUS__VOIP_API_RING_ANSWERED:
                    {
                        if (OnIncomingCallAnswered != null)
                        {
                            OnIncomingCallAnswered();
                        }
                    }
                    break;

                case StatusId.STATUS__VOIP_API_CUR_CALL_DISCONNECT:
                    {
                        if (OnCallDisconnected != null)
                        {
                            OnCallDisconnected();
                        }
                    }
                    break;

                case StatusId.STATUS__VOIP_API_ORIGINATE_STATE:
                    {
                        if (OnLineIsOffHook != null)
                        {
                            OnLineIsOffHook();
                        }
                    }
                    break;

                // These recognised ids raise no event; like unlisted ids, they leave the switch
                // without any action.
                case StatusId.STATUS__VOIP_API_SELECTED_LINE:
                    break;
                case StatusId.STATUS__VOIP_API_SELECTED_PROVIDER:
                    break;
                case StatusId.STATUS__VOIP_API_CALL_ALLOCATE:
                    break;
                case StatusId.STATUS__VOIP_API_HOLD_DISCONNECT:
                    break;
                case StatusId.STATUS__VOIP_API_REINVITE_STATUS:
                    break;

                // The raw value is passed on, and ParseChannelState applies the high-byte mask
                // itself.
                case StatusId.STATUS__IPBX_SUB_STATE:
                    {
                        ParseChannelState(value);
                    }
                    break;

                case StatusId.STATUS__IPBX_DEV_STATE:
                    {
                        ParseDeviceState(value);
                    }
                    break;

                // Matches status 0x2925, the speaker-off event id reused as a status id.
                case StatusId.STATUS__HANGUP_BASED_ON_SPEAKER_OFF:
                    {
                        if (OnLineIsOnHookBasedOnSpeakerOffStatus != null)
                        {
                            OnLineIsOnHookBasedOnSpeakerOffStatus();
                        }
                    }
                    break;
            }

        }

        /// <summary>
        /// Splits a registration report into bit 15 and a code in the low ten bits. 0x0001 yields
        /// TRYING with fRegistering true and raises OnRegistering. 0x8001 yields the same code but
        /// raises nothing. 0x80C8 still raises OnRegistered because the SUCCESS case ignores the
        /// flag.
        /// </summary>
        private void ParseRegistrationStatus(int value)
        {
            var fRegistering = ((value & ST__PERIODIC) == 0);
            var regStatus = (RegistrationStatus)(value & 0x3FF);
            _logger.Trace($"Received registration status id: {regStatus}, registering: {fRegistering}");

            switch (regStatus)
            {
                case RegistrationStatus.SIP_REGISTER_STATUS__TRYING:
                    {
                        // Copies the event into a local so the null check and the invocation use
                        // the same delegate even if handlers change in between.
                        var handler = OnRegistering;
                        if (handler != null && fRegistering)
                        {
                            handler();
                        }
                    }
                    break;

                case RegistrationStatus.SIP_REGISTER_STATUS__SUCCESS:
                    {
                        var handler = OnRegistered;
                        if (handler != null)
                        {
                            handler();
                        }
                    }
                    break;

                case RegistrationStatus.SIP_REGISTER_ERROR__NO_PROVIDER:
                case RegistrationStatus.SIP_REGISTER_ERROR__REG_IN_PROGRESS:
                case RegistrationStatus.SIP_REGISTER_ERROR__NO_CALL_RESOURCES:
                case RegistrationStatus.SIP_REGISTER_ERROR__HOST_NOT_SET:
                case RegistrationStatus.SIP_REGISTER_ERROR__PROVIDER_TYPE_DISABLED:
                case RegistrationStatus.SIP_REGISTER_ERROR__PROVIDER_DISABLED:
                case RegistrationStatus.SIP_REGISTER_ERROR__REGISTRATION_DISABLED:
                case RegistrationStatus.SIP_REGISTER_ERROR__MISSING_FIELDS:
                case RegistrationStatus.SIP_REGISTER_ERROR__NO_TRANS_RESOURCES:
                case RegistrationStatus.SIP_REGISTER_ERROR__SOCKET_FAILURE:
                case RegistrationStatus.SIP_REGISTER_ERROR__ENCODE_FAILURE:
                case RegistrationStatus.SIP_REGISTER_ERROR__NO_RESPONSE:
                case RegistrationStatus.SIP_REGISTER_ERROR__TRANSPORT_CHANGED:
                case RegistrationStatus.SIP_REGISTER_ERROR__REGISTRATION_CHANGED:
                    {
                        // Every listed error passes its numeric code, e.g. 0x038F for
                        // SIP_REGISTER_ERROR__NO_RESPONSE.
                        var handler = OnErrorRegistering;
                        if (handler != null)
                        {
                            handler((int)(regStatus));
                        }
                    }
                    break;
                // Codes outside the enum reach OnErrorRegistering as their raw number, so handlers
                // must accept values RegistrationStatus does not name, including 0 from a report
                // of 0x8000.
                default:
                {
                    _logger.Trace($"Received undefined registration status id: {regStatus}");
                    var handler = OnErrorRegistering;
                    if (handler != null)
                    {
                        handler((int)regStatus);
                    }
                }
                    break;
            }
        }

        /// <summary>
        /// Masks off the low byte and traces the state. Every listed state falls into an empty
        /// block, so device reports raise no event here, and only unlisted states get the extra
        /// undefined trace line.
        /// </summary>
        private void ParseDeviceState(int value)
        {
            var deviceState = (DeviceState)(value & IPBX_DEV_STATE__MASK);
            _logger.Trace($"Received DEVICE state: {deviceState}");


            switch (deviceState)
            {
                case DeviceState.IPBX_DEV_STATE__RESET:
                case DeviceState.IPBX_DEV_STATE__STANDBY:
                case DeviceState.IPBX_DEV_STATE__ORIGINATE:
                case DeviceState.IPBX_DEV_STATE__RINGING:
                case DeviceState.IPBX_DEV_STATE__RING_SILENCE:
                case DeviceState.IPBX_DEV_STATE__ANSWER:
                case DeviceState.IPBX_DEV_STATE__DISCONNECT:
                case DeviceState.IPBX_DEV_STATE__IN_USE:
                case DeviceState.IPBX_DEV_STATE__OPEN_LOOP:

                case DeviceState.IPBX_DEV_STATE__TESTING:
                case DeviceState.IPBX_DEV_STATE__WR_RD_TEST:
                case DeviceState.IPBX_DEV_STATE__HANDSET_ACTIVE:
                case DeviceState.IPBX_DEV_STATE__SPEAKERPHONE:
                case DeviceState.IPBX_DEV_STATE__SPEAKER_MONITOR:
                case DeviceState.IPBX_DEV_STATE__SPEAKER_RINGING:

                case DeviceState.IPBX_DEV_STATE__HEADSET_STANDBY:
                case DeviceState.IPBX_DEV_STATE__HEADSET_ACTIVE:
                case DeviceState.IPBX_DEV_STATE__HEADSET_RINGING:
                    {
                    }
                    break;

                // For example, 0x1100 survives the mask unchanged but is not a DeviceState member,
                // so it is traced as undefined.
                default:
                    _logger.Trace($"Received undefined device state: {deviceState}");
                    break;
            }
        }

        /// <summary>
        /// Only IDLE raises an event. Other listed states are ignored, and unlisted ones are traced
        /// as undefined.
        /// </summary>
        private void ParseChannelState(int value)
        {
            var channelState = (ChannelState)(value & IPBX_SUB_STATE__MASK);
            _logger.Trace($"Received CHANNEL state: {channelState}");

            switch (channelState)
            {
                // Raw values from 0x0000 to 0x00FF all mask to IDLE, so any report with a zero
                // high byte raises OnLineIsOnHookBasedOnIdleStatus.
                case ChannelState.IPBX_SUB_STATE__IDLE:
                    {
                        if (OnLineIsOnHookBasedOnIdleStatus != null)
                        {
                            OnLineIsOnHookBasedOnIdleStatus();
                        }
                    }
                    break;

                case ChannelState.IPBX_SUB_STATE__RINGING:
                case ChannelState.IPBX_SUB_STATE__ORIGINATE:
                case ChannelState.IPBX_SUB_STATE__PRE_CONNECT:
                case ChannelState.IPBX_SUB_STATE__CONNECTED:
                case ChannelState.IPBX_SUB_STATE__REMIND:
                case ChannelState.IPBX_SUB_STATE__CONFERENCE:
                case ChannelState.IPBX_SUB_STATE__SECURITY:
                case ChannelState.IPBX_SUB_STATE__INCOMING:
                case ChannelState.IPBX_SUB_STATE__ANSWERED:
                case ChannelState.IPBX_SUB_STATE__OUTGOING:
                case ChannelState.IPBX_SUB_STATE__BRIDGE:
                case ChannelState.IPBX_SUB_STATE__PASSTHROUGH:
                case ChannelState.IPBX_SUB_STATE__MONITOR:
                case ChannelState.IPBX_SUB_STATE__TIMEOUT:
                case ChannelState.IPBX_SUB_STATE__IGNORE:
                case ChannelState.IPBX_SUB_STATE__UNAVAILABLE:
                case ChannelState.IPBX_SUB_STATE__UNAVAILABLE_CONFERENCE:
                case ChannelState.IPBX_SUB_STATE__BUSY:
                case ChannelState.IPBX_SUB_STATE__UNKNOWN:
                    break;

                default:
                    _logger.Trace($"Received undefined channel state: {channelState}");
                    break;
            }
        }

        /// <summary>
        /// The outgoing call state sits in bits 11 to 15 of the report. Masking with 0xF800 and
        /// shifting right by 3 moves those bits to 8 to 12, matching the ChannelState layout. The
        /// final 0x1F00 mask leaves that result unchanged. Examples: 0x2000 becomes 0x0400
        /// (CONNECTED), 0xA000 becomes 0x1400 (BUSY), and 0x0800 becomes 0x0100 (RINGING).
        /// </summary>
        private void ParseOutgoingCallStatus(int value)
        {
            value &= 0xf800;
            value >>= 3;
            value &= 0x1F00;
            var channelState = (ChannelState)value;
            _logger.Trace($"Received outgoing call channel state: {channelState}");

            switch (channelState)
            {
                case ChannelState.IPBX_SUB_STATE__RINGING:
                    {
                        if (OnOutgoingCallRinging != null)
                        {
                            OnOutgoingCallRinging();
                        }
                    }
                    break;

                case ChannelState.IPBX_SUB_STATE__CONNECTED:
                    {
                        if (OnOutgoingCallConnected != null)
                        {
                            OnOutgoingCallConnected();
                        }
                    }
                    break;

                // UNAVAILABLE is reported as OnOutgoingCallRejected; a raw value of 0x9000 shifts
                // to 0x1200 and lands here.
                case ChannelState.IPBX_SUB_STATE__UNAVAILABLE:
                    {
                        if (OnOutgoingCallRejected != null)
                        {
                            OnOutgoingCallRejected();
                        }
                    }
                    break;

                // A raw value of 0x8000 shifts to 0x1000, IPBX_SUB_STATE__TIMEOUT.
                case ChannelState.IPBX_SUB_STATE__TIMEOUT:
                    {
                        if (OnOutgoingCallTimedOut != null)
                        {
                            OnOutgoingCallTimedOut();
                        }
                    }
                    break;

                // A raw value of 0xA000 shifts to 0x1400, IPBX_SUB_STATE__BUSY.
                case ChannelState.IPBX_SUB_STATE__BUSY:
                    {
                        if (OnOutgoingCallBusy != null)
                        {
                            OnOutgoingCallBusy();
                        }
                    }
                    break;

                case ChannelState.IPBX_SUB_STATE__IDLE:
                case ChannelState.IPBX_SUB_STATE__ORIGINATE:
                case ChannelState.IPBX_SUB_STATE__PRE_CONNECT:
                case ChannelState.IPBX_SUB_STATE__REMIND:
                case ChannelState.IPBX_SUB_STATE__CONFERENCE:
                case ChannelState.IPBX_SUB_STATE__SECURITY:
                case ChannelState.IPBX_SUB_STATE__INCOMING:
                case ChannelState.IPBX_SUB_STATE__ANSWERED:
                case ChannelState.IPBX_SUB_STATE__OUTGOING:
                case ChannelState.IPBX_SUB_STATE__BRIDGE:
                case ChannelState.IPBX_SUB_STATE__PASSTHROUGH:
                case ChannelState.IPBX_SUB_STATE__MONITOR:
                case ChannelState.IPBX_SUB_STATE__IGNORE:
                case ChannelState.IPBX_SUB_STATE__UNAVAILABLE_CONFERENCE:
                case ChannelState.IPBX_SUB_STATE__UNKNOWN:
                    break;

                // The five-bit field gives 32 possible values. For example, 0x7800 shifts to
                // 0x0F00, which no ChannelState member has, so it lands here.
                default:
                    _logger.Trace($"Received undefined outgoing call status id: {channelState}");
                    break;
            }
        }

        /// <summary>
        /// Returns the native result unchanged, with none of the sign check that the bool-returning
        /// wrappers apply.
        /// </summary>
        public int vocal_snd_enumerate()
        {
            return _vocal_snd_enumerate();
        }

        /// <summary>
        /// Casts the index to ushort, so -1 is passed as 65535. In the capability mask, 1 means
        /// microphone and 2 means speaker, so a mask of 3 marks a device as both.
        /// </summary>
        public AudioDevice vocal_snd_identify(int deviceIdx)
        {
            // Four bytes hold the 32-bit capability mask the native side writes through io_cap.
            var ptrCap = Marshal.AllocHGlobal(4);
            int deviceNameSize = 128;
            var deviceName = new StringBuilder(deviceNameSize);
            var retVal = _vocal_snd_identify((ushort)deviceIdx, deviceName, deviceNameSize, ptrCap);

            // The name is read whatever the native call returned; a failed call gives no capabilities.
            var capabilities = retVal >= 0 ? Marshal.ReadInt32(ptrCap) : 0;
            Marshal.FreeHGlobal(ptrCap);

            var ret = new AudioDevice
            {
                Index = deviceIdx,
                Name = deviceName.ToString(),
                IsMic = (capabilities & 1) != 0,
                IsSpeaker = (capabilities & 2) != 0,
            };
            return ret;
        }

        /// <summary>
        /// Like each sound wrapper, this narrows the index to ushort and reports success for a
        /// non-negative native result.
        /// </summary>
        public bool vocal_snd_input_open(int deviceIdx)
        {
            return _vocal_snd_input_open((ushort)deviceIdx) >= 0;
        }

        public bool vocal_snd_output_open(int deviceIdx)
        {
            return _vocal_snd_output_open((ushort)deviceIdx) >= 0;
        }

        /// <summary>
        /// Opens input and output together, with each index narrowed to ushort before the call.
        /// </summary>
        public bool vocal_snd_open(int micDeviceIdx, int audioDeviceIdx)
        {
            return _vocal_snd_open((ushort)micDeviceIdx, (ushort)audioDeviceIdx) >= 0;
        }

        public bool vocal_snd_close()
        {
            return _vocal_snd_close() >= 0;
        }

        /// <summary>
        /// A negative volume wraps when cast to UInt32, e.g. -1 becomes 4294967295.
        /// </summary>
        public bool vocal_snd_set_volume(int volume)
        {
            return _vocal_snd_set_volume((UInt32)volume) >= 0;
        }

        /// <summary>
        /// Reads four bytes after a successful native call. volume is 0 whenever the call fails.
        /// </summary>
        public bool vocal_snd_get_volume(out int volume)
        {
            var pVolume = Marshal.AllocHGlobal(4);
            var retval = _vocal_snd_get_volume(pVolume) >= 0;
            if (retval)
            {
                volume = Marshal.ReadInt32(pVolume);
            }
            else
            {
                volume = 0;
            }
            Marshal.FreeHGlobal(pVolume);
            return retval;
        }

        /// <summary>
        /// Sends on channel 0, with in_dialog passed as 1 or 0. The call id comes back in a
        /// 96-character buffer and cseq through a four-byte unmanaged cell, and both are read
        /// whatever the native result.
        /// </summary>
        public bool vocal_voipapi_message_send(string toSipAddress, string message, bool inDialog, out string call_id, out int cseq)
        {
            var iPtr = Marshal.AllocHGlobal(4);
            var buffer = new StringBuilder(96);
            var retid = _vocal_voipapi_message_send(toSipAddress, message, inDialog ? 1 : 0, 0, buffer,
                iPtr);
            call_id = buffer.ToString();
            cseq = Marshal.ReadInt32(iPtr);
            Marshal.FreeHGlobal(iPtr);
            // Success here means a result greater than zero after reinterpreting the uint as int.
            // A result of 0 counts as failure, and values of 0x80000000 or more become negative
            // and also fail.
            return (int)retid > 0;
        }

        #endregion

        #region private event callbacks

        /// <summary>
        /// Copies the native message_info into a managed struct with PtrToStructure, so no pointer
        /// into native memory outlives the callback, then repackages its strings as MessageInfo.
        /// The channel argument is ignored.
        /// </summary>
        private void MessageReceiveCallback(UInt16 channel, IntPtr ptrToMessageInfo)
        {
            // Each ByValTStr field is read from its fixed slot in the 456-byte block and cut at
            // its first null byte.
            var message = (message_info) Marshal.PtrToStructure(ptrToMessageInfo, typeof (message_info));
            var msg = new MessageInfo
            {
                Body = message.message_body,
                RemoteAddress = message.remote_address,
                Username = message.user_name,
                DisplayName = message.display_name,
                ContactName = message.contact_name,
                EndpointName = message.endpoint_name,
            };
            if (OnReceivedMessage != null)
            {
                OnReceivedMessage(msg);
            }
        }

        /// <summary>
        /// The marshaler hands call_id over as a managed copy of the ANSI string, so it stays valid
        /// after the native call returns. The channel is not forwarded to handlers.
        /// </summary>
        private void MessageResponseCallback(UInt16 channel, string callId, uint cseq, int status)
        {
            if (OnReceivedMessageStatus != null)
            {
                OnReceivedMessageStatus(callId, cseq, status);
            }
        }
        #endregion
    }

}
