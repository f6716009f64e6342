/*
 * Wraps a native Bluetooth library in static C# methods that take managed strings, structs and
 * delegates. Most public wrappers encode names as UTF-8 into zero-filled fixed-size byte buffers
 * and call a private extern of the same name. Where a result comes back, they decode it at
 * hard-coded byte offsets that mirror the native record layouts, chiefly the 544-byte service
 * record, the 296-byte device record and the 2872-byte remote status record. For asynchronous
 * requests, the caller's delegate goes into a static field, and native code receives a pointer to
 * a private bridge method; the bridge copies the raw block, decodes it and calls the stored
 * delegate. Every wrapper hands the native LRDBTERR code back to its caller unchanged.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;


namespace Taldavia.Bluetooth
{
    /// <summary>
    /// All members are static, so the callback fields below are process-wide. There is exactly one
    /// current callback target for each kind of asynchronous request, however many callers or
    /// threads start requests.
    /// </summary>
    public class SDKBT
    {
        /// <summary>
        /// Every DllImport in the class loads this library by name. None sets CallingConvention, so
        /// the entry points and the callback function pointers all use the platform default
        /// convention. A native side built with a different convention would need attributes added
        /// on both the externs and the private delegate types.
        /// </summary>
        private const string WrapperDll = "GarsavelBTLib.dll";

        #region [Macros]

        /// <summary>
        /// An address always occupies 8 bytes inside a native record: these 6 address bytes
        /// followed by the 2 reserved bytes. Several decoders copy only the 6 address bytes and
        /// leave a fresh zeroed reserved array. AddDevice, StrToBdAddr and the inquiry bridge
        /// handle both parts.
        /// </summary>
        public const int BT_ADDRESS_LENGTH = 6;
        public const int BT_ADDRESS_RESERVED = 2;

        
        /// <summary>
        /// Sizes the result buffer in GARSAVEL_BT_GetVirtualCOMPorts: 10 ports of 4 bytes each, 40
        /// bytes in all. A returned count above 10 cannot be decoded from that buffer.
        /// </summary>
        public const int BT_MAX_VIRTUAL_PORTS = 10;
        
        public const int BT_MAX_SERIAL_PORTS = 255;
        
        /// <summary>
        /// Length of the reserved tail of the 296-byte device record. It starts at offset 276,
        /// right after the 4 class bytes, and the decoders read it as a 20-character string.
        /// </summary>
        public const int BT_DEVICE_RESERVED = 20;
        /// <summary>
        /// Counted in uints, not bytes. The reserved tail of a service record is 4 × 4 = 16 bytes
        /// at offset 528, and the wrappers move it with Buffer.BlockCopy using BT_SERVICE_RESERVED
        /// * sizeof(uint).
        /// </summary>
        public const int BT_SERVICE_RESERVED = 4;
        /// <summary>
        /// Size of each of the two zero-filled buffers that GARSAVEL_BT_GetStackVersions passes out
        /// and then decodes in full.
        /// </summary>
        public const int BT_VERSION_LENGTH = 32;
        /// <summary>
        /// Length of the path field in a service record, which runs from offset 8 to 262. One pad
        /// byte at 263 brings portID to the 4-byte boundary at 264. The OBEX and FTP wrappers also
        /// size their path buffers with it.
        /// </summary>
        public const int BT_FILEPATH_LENGTH = 255;

        /// <summary>
        /// Group bases for the native error codes. Each base equals the literal that the LRDBTERR
        /// enum uses for a group: 256 + 44 = 300, 256 + 244 = 500 and 256 + 444 = 700 are where the
        /// message, API and SDP API groups begin.
        /// </summary>
        public const int GARSAVEL_BT_ERRORS_BASE = (256 + 0);
        public const int GARSAVEL_MESSAGE_ERRORS_BASE = (256 + 44);
        public const int GARSAVEL_SOR_ERRORS_BASE = (256 + 94);
        public const int GARSAVEL_RESULT_ERRORS_BASE = (256 + 119);
        public const int GARSAVEL_CONF_ERRORS_BASE = (256 + 144);
        public const int GARSAVEL_GAP_ERRORS_BASE = (256 + 244);
        public const int GARSAVEL_SDP_ERRORS_BASE = (256 + 444);
        public const int GARSAVEL_STATUS_ERRORS_BASE = (256 + 644);

        /// <summary>
        /// These are 16-bit protocol UUIDs as used in SDP protocol descriptor lists; L2CAP sits
        /// apart from the others at 0x0100.
        /// </summary>
        public const int SDP_PROT_SDP = 0x0001;
        public const int SDP_PROT_RFCOMM = 0x0003;
        public const int SDP_PROT_TCS_BIN = 0x0005;
        public const int SDP_PROT_ATT = 0x0007;
        public const int SDP_PROT_OBEX = 0x0008;
        public const int SDP_PROT_BNEP = 0x000F;
        public const int SDP_PROT_UPNP = 0x0010;
        public const int SDP_PROT_HIDP = 0x0011;
        public const int SDP_PROT_HardcopyControlChannel = 0x0012;
        public const int SDP_PROT_HardcopyDataChannel = 0x0014;
        public const int SDP_PROT_HardcopyNotification = 0x0016;
        public const int SDP_PROT_AVCTP = 0x0017;
        public const int SDP_PROT_AVDTP = 0x0019;
        public const int SDP_PROT_CMTP = 0x001B;
        public const int SDP_PROT_MCAPControlChannel = 0x001E;
        public const int SDP_PROT_MCAPDataChannel = 0x001F;
        public const int SDP_PROT_L2CAP = 0x0100;

        #endregion

        #region [Internal Macros]
        public const int MAX_ERROR_MSG_LEN = 255;

        /// <summary>
        /// Name fields in the native records are fixed at 255 bytes, which leaves a record one byte
        /// short of a 4-byte boundary. A pad byte therefore precedes the next uint, which is why
        /// many offsets below are written as a length plus 1, for example 255 + 1 = 256 in the
        /// connection status block.
        /// </summary>
        public const int BT_SDK_DEVICE_NAME_LEN = 255;
        public const int BT_SDK_SERVICE_NAME_LEN = 255;
        /// <summary>
        /// Capacity used for three different arrays. It sizes the inquiry slots (30 × 1036 bytes
        /// copied in the bridge), GARSAVEL_BT_GetAllDevices (30 × 296 = 8880 bytes) and
        /// GARSAVEL_BT_GetAllLocalServices (30 × 544 = 16320 bytes).
        /// </summary>
        public const int BT_SDK_NUM_DEVICES = 30;
        /// <summary>
        /// Capacity for GARSAVEL_BT_GetAllRemoteServices (20 × 544 = 10880 bytes) and for the SDP
        /// search result buffer (20 × 4 = 80 bytes).
        /// </summary>
        public const int BT_SDK_NUM_SERVICES = 20;
        /// <summary>
        /// Size of the text buffer used by StrToBdAddr and BdAddrToStr. A string longer than 18
        /// characters makes their Array.Copy throw before the native call.
        /// </summary>
        public const int BT_SDK_ADDRESS_LEN = 18;
        /// <summary>
        /// Number of connection slots in a remote status record: 10 service names of 255 bytes
        /// (2550 bytes) followed by 10 uint flags (40 bytes).
        /// </summary>
        public const int BT_SDK_NUM_CONNECTIONS = 10;
        /// <summary>
        /// GARSAVEL_BT_GetSerialPorts allocates room for this many 12-byte records, 3060 bytes in
        /// all.
        /// </summary>
        public const int BT_SDK_MAX_COM_PORTS = 255;

        public const int BT_SDK_FILE_PATH_LEN = 255;
        public const int BT_SDK_FILE_NAME_LEN = 255;
        /// <summary>
        /// Number of FTP directory slots decoded by ConvertDirectoryCallback. All 32 slots are
        /// always read, whatever numberDirectoryEntries says.
        /// </summary>
        public const int BT_SDK_MAX_FILES = 32;
        
        /// <summary>
        /// GARSAVEL_BT_InquiryStart does not compare its timeout with these limits; the value
        /// reaches the native call as given.
        /// </summary>
        public const int BT_SDK_MIN_INQUIRY_TIME = 2;       // Add 0.96secs for true time in seconds
        public const int BT_SDK_MAX_INQUIRY_TIME = 60;      // Add 0.96secs for true time in seconds


        public const int BT_SDK_MIN_DISCOVERABLE_LIMITED_TIME = 31;      // Add 0.96secs for true time in seconds
        public const int BT_SDK_MAX_DISCOVERABLE_LIMITED_TIME = 60;      // Add 0.96secs for true time in seconds

        public const int BT_SDK_MIN_DISCOVERABLE_GENERAL_TIME = 31;      // Add 0.96secs for true time in seconds
        public const int BT_SDK_MAX_DISCOVERABLE_GENERAL_TIME = 86400;     // Add 0.96secs for true time in seconds

        public const int BT_SDK_INFINITE_DISCOVERABLE_GENERAL_TIME = 0;

        /// <summary>
        /// Every inquiry slot ends with this many raw extended inquiry response bytes, copied
        /// unparsed from slot offset 796.
        /// </summary>
        public const int EXTEDED_INQUIRY_RESPONSE_DATA_MAXIMUM_SIZE = 240;

        /// <summary>
        /// Fixed number of SDP entries reserved in each inquiry slot. At 8 bytes per entry they
        /// take 520 bytes, from slot offset 272 to 791, whatever the actual count is.
        /// </summary>
        public const int SERVICE_CLASS_NUMBER = 65;

        /// <summary>
        /// Per-device stride in the inquiry block: 255 name + 8 address + 4 class + 1 pad + 4 count
        /// + 520 SDP entries + 4 RSSI + 240 response bytes = 1036.
        /// </summary>
        public const int BT_INQUIRY_RESULT_SIZE = 1036;

        /// <summary>
        /// Native size of a remote status record: 4 RSSI + 255 name + 8 address + 1 pad + 12 for
        /// three uints + 2550 service names + 2 pad + 40 flags = 2872. The connection status bridge
        /// reads the same record after a 260-byte prefix, 3132 bytes in all.
        /// </summary>
        public const int BT_REMOTE_DEVICE_STATUS_SIZE = 2872;

        /// <summary>
        /// Native device record: 255 name + 8 address + 1 pad + 4 autoConnect + 4 numServices + 4
        /// class + 20 reserved = 296. The bonding bridge reads one of these plus a 4-byte result,
        /// 300 bytes.
        /// </summary>
        private const int BT_DEVICE_SIZE = 296;
        #endregion

        #region [Enumerations]
        /// <summary>
        /// Enum values cross to native code as plain ints. The numbers in this and the following
        /// enums must match the native definitions exactly, or the native side will read a
        /// different mode.
        /// </summary>
        public enum BT_CONNECTABLE_MODE : int
        {
            CONNECTABLE_OFF             = 0,
            CONNECTABLE_ON              = 1
        }

        /// <summary>
        /// Passed together with a 64-bit timeout to GARSAVEL_BT_SetDiscoverability. The limited and
        /// general modes each have their own BT_SDK_*_DISCOVERABLE_* range constants above.
        /// </summary>
        public enum BT_DISCOVERABLE_MODE : int
        {
            DISCOVERABLE_OFF            = 0,
            DISCOVERABLE_LIMITED        = 1,
            DISCOVERABLE_GENERAL        = 2
        }

        /// <summary>
        /// Chooses between pairing off and one of four input/output capability settings, passed as
        /// an int to GARSAVEL_BT_SetPairableIOControl.
        /// </summary>
        public enum BT_PAIRABLE_IOCONTROL: int
        {
            PAIRABLE_OFF                = 0,
            PAIRABLE_IO_JUST_WORKS      = 1,
            PAIRABLE_IO_DISPLAY_ONLY    = 2,
            PAIRABLE_IO_DISPLAY_INPUT   = 3,
            PAIRABLE_IO_KEYBOARD_ONLY   = 4
        }

        /// <summary>
        /// Decoded from the uint at offset 256 of a connection status block, right after the
        /// 255-byte service name and its pad byte.
        /// </summary>
        public enum BT_STATUS_CHANGE: int
        {
            CONNECTED_REMOTE_SERVICE    = 0,
            DISCONNECTED_REMOTE_SERVICE = 1,
            CONNECTED_LOCAL_SERVICE     = 2,
            DISCONNECTED_LOCAL_SERVICE  = 3
        }

        /// <summary>
        /// Read from offset 20 of the 28-byte local status buffer. A number not listed here
        /// survives the enum cast as a bare value rather than being rejected.
        /// </summary>
        public enum BT_RADIOCHIPSET : int
        {
            BT_RADIOCHIPSET_SDC40NBT    = 0,
            BT_RADIOCHIPSET_LRDBT830    = 100
        }

        /// <summary>
        /// These are ordinal codes read from offset 12 of the local status buffer, not version
        /// numbers: HCI_VER_4_0 is 6. Any other code survives the cast unchanged, so code that
        /// switches on this value needs a default branch.
        /// </summary>
        public enum HCI_VERSION : int
        {
            HCI_VER_1_0                 = 0,
            HCI_VER_1_1                 = 1,
            HCI_VER_1_2                 = 2,
            HCI_VER_2_0                 = 3,
            HCI_VER_2_1                 = 4,
            HCI_VER_3_0                 = 5,
            HCI_VER_4_0                 = 6
        }

        /// <summary>
        /// Same coding scheme as HCI_VERSION, read from offset 16 of the local status buffer; 4 is
        /// the highest code named here.
        /// </summary>
        public enum LMP_VERSION : int
        {
            LMP_VER_1_0                 = 0,
            LMP_VER_1_1                 = 1,
            LMP_VER_1_2                 = 2,
            LMP_VER_2_0                 = 3,
            LMP_VER_2_1                 = 4
        }

        /// <summary>
        /// Return type of every extern and every wrapper. Codes are grouped by hundreds. Most
        /// groups start one above their base, for example 500 + 0 + 1 = 501, while the SDK groups
        /// at 600, 800 and 1000 start at the base itself. LRDBTERR_SUCCESS is 0.
        /// </summary>
        public enum LRDBTERR: int
        {
            LRDBTERR_SUCCESS = 0, 

            /* Bluetooth Errors (BT_) */
            LRDBTERR_FAIL = (256 + 0 + 1), 
            LRDBTERR_BT_SBT_SERVICE_DISABLED = (256 + 1 + 1), 
            LRDBTERR_BT_SBT_SERVICE_DISABLE_FAIL = (256 + 2 + 1), 
            LRDBTERR_BT_SBT_SERVICE_DISABLED_ALREADY = (256 + 3 + 1), 
            LRDBTERR_BT_SBT_SERVICE_ENABLED = (256 + 4 + 1), 
            LRDBTERR_BT_SBT_SERVICE_ENABLE_FAIL = (256 + 5 + 1), 
            LRDBTERR_BT_SBT_SERVICE_ENABLED_ALREADY = (256 + 6 + 1), 
            LRDBTERR_BT_SBT_SERVICE_STATUS_FAIL = (256 + 7 + 1),

            /* Message Errors (API_) */
            LRDBTERR_API_BLUETOOTH_ID_INVALID = (300 + 0 + 1), 
            LRDBTERR_SDK_DEVICE_IO_CONTROL_FAILED = (300 + 1 + 1), 
            LRDBTERR_SDK_CREATE_MUTEX_FAILED = (300 + 2 + 1), 
            LRDBTERR_SDK_CREATE_EVENT_FAILED = (300 + 3 + 1), 
            LRDBTERR_SDK_CREATE_THREAD_FAILED = (300 + 4 + 1), 
            LRDBTERR_SDK_INSUFFICIENT_MEMORY = (300 + 5 + 1), 

            /* SOR - Service Object Request Errors (SOR_) */
            LRDBTERR_SDK_SOR_NOT_REGISTERED_WITH_SERVICE = (350 + 0 + 1), 
            LRDBTERR_SDK_SOR_REQUEST_BUSY = (350 + 1 + 1), 
            LRDBTERR_SDK_SOR_INVALID_OID = (350 + 2 + 1), 
            LRDBTERR_SDK_SOR_REQUEST_TIMEOUT = (350 + 3 + 1), 

            /* Result Errors (BT_) */
            LRDBTERR_BT_RESULT_TIMEOUT = (375 + 0 + 1), 
            LRDBTERR_BT_RESULT_PARAMETER_NULL = (375 + 1 + 1), 
            LRDBTERR_BT_RESULT_SIZE_INVALID = (375 + 2 + 1),

            /* Configuration Errors (BT_CONF_) */
            LRDBTERR_BT_CONF_INVALID_PARAMETER = (400 + 0 + 1), 
            LRDBTERR_BT_CONF_GET_VALUE_FAIL = (400 + 1 + 1), 
            LRDBTERR_BT_CONF_SET_VALUE_FAIL = (400 + 2 + 1), 
            LRDBTERR_BT_CONF_GET_STRING_VALUE_FAIL = (400 + 3 + 1), 
            LRDBTERR_BT_CONF_SET_STRING_VALUE_FAIL = (400 + 4 + 1), 
            LRDBTERR_BT_CONF_DEVICE_CREATE_KEY_FAIL = (400 + 5 + 1), 
            LRDBTERR_BT_CONF_DEVICE_DELETE_KEY_FAIL = (400 + 6 + 1), 
            LRDBTERR_BT_CONF_DEVICE_CONFIG_NULL = (400 + 7 + 1), 
            LRDBTERR_BT_CONF_DEVICE_NAME_NULL = (400 + 8 + 1), 
            LRDBTERR_BT_CONF_DEVICE_NAME_INVALID = (400 + 9 + 1), 
            LRDBTERR_BT_CONF_DEVICE_NAME_ALREADY_EXISTS = (400 + 10 + 1), 
            LRDBTERR_BT_CONF_DEVICE_ADDRESS_ALREADY_EXISTS = (400 + 11 + 1), 
            LRDBTERR_BT_CONF_DEVICE_ADDRESS_DOESNT_EXIST = (400 + 12 + 1), 
            LRDBTERR_BT_CONF_DEVICES_MAX_NUM_STORED = (400 + 13 + 1), 
            LRDBTERR_BT_CONF_SERVICE_CREATE_KEY_FAIL = (400 + 14 + 1), 
            LRDBTERR_BT_CONF_SERVICE_NAME_INVALID = (400 + 15 + 1), 
            LRDBTERR_BT_CONF_SERVICE_NAME_NULL = (400 + 16 + 1), 
            LRDBTERR_BT_CONF_SERVICE_NAME_ALREADY_EXISTS = (400 + 17 + 1), 
            LRDBTERR_BT_CONF_SERVICE_NOT_SUPPORTED = (400 + 18 + 1), 
            LRDBTERR_BT_CONF_SERVICE_CONFIG_NULL = (400 + 19 + 1), 
            LRDBTERR_BT_CONF_SERVICE_DELETE_KEY_FAIL = (400 + 20 + 1), 
            LRDBTERR_BT_CONF_SERVICE_TYPE_NULL = (400 + 21 + 1), 
            LRDBTERR_BT_CONF_SERVICE_TYPE_INVALID = (400 + 22 + 1), 
            LRDBTERR_BT_CONF_SERVICE_TYPE_EXISTS = (400 + 23 + 1), 
            LRDBTERR_BT_CONF_BASE_CREATE_KEY_FAIL = (400 + 24 + 1), 
            LRDBTERR_BT_CONF_GLOBAL_CREATE_KEY_FAIL = (400 + 25 + 1), 
            LRDBTERR_BT_CONF_HSP_CREATE_KEY_FAIL = (400 + 26 + 1), 
            LRDBTERR_BT_CONF_PAN_CREATE_KEY_FAIL = (400 + 27 + 1), 
            LRDBTERR_BT_CONF_SPP_CREATE_KEY_FAIL = (400 + 28 + 1), 

            /* API Errors (API_) */
            LRDBTERR_API_BTGAP_INVALID_PARAMETER = (500 + 0 + 1), 
            LRDBTERR_API_STACK_ALREADY_OPEN = (500 + 1 + 1), 
            LRDBTERR_API_STACK_INITIALIZATION_FAILED = (500 + 2 + 1), 
            LRDBTERR_API_BDADDR_INVALID = (500 + 3 + 1), 
            LRDBTERR_API_GET_BDADDR_FAILED = (500 + 4 + 1), 
            LRDBTERR_API_SET_DEVICE_NAME_FAILED = (500 + 5 + 1), 
            LRDBTERR_API_GET_DEVICE_NAME_FAILED = (500 + 6 + 1), 
            LRDBTERR_API_GET_DEVICE_CLASS_FAILED = (500 + 7 + 1), 
            LRDBTERR_API_SET_DEVICE_CLASS_FAILED = (500 + 8 + 1), 
            LRDBTERR_API_LOCAL_DEVICE_CLASS_NULL = (500 + 9 + 1), 
            LRDBTERR_API_GET_REMOTE_DEVICE_NAME_FAILED = (500 + 10 + 1), 
            LRDBTERR_API_SET_INQUIRY_MODE_FAILED = (500 + 11 + 1), 
            LRDBTERR_API_SET_PARABLE_MODE_FAILED = (500 + 12 + 1), 
            LRDBTERR_API_SET_CONNECTABLE_MODE_FAILED = (500 + 13 + 1), 
            LRDBTERR_API_SET_DISCOVERABLE_MODE_FAILED = (500 + 14 + 1), 
            LRDBTERR_API_INQUIRY_START_FAILED = (500 + 15 + 1), 
            LRDBTERR_API_INQUIRY_CANCEL_FAILED = (500 + 16 + 1), 
            LRDBTERR_API_BONDING_START_FAILED = (500 + 17 + 1), 
            LRDBTERR_API_BONDING_CANCEL_FAILED = (500 + 18 + 1), 
            LRDBTERR_API_BONDING_END_FAILED = (500 + 19 + 1), 
            LRDBTERR_API_DEVICE_ALREADY_BONDED = (500 + 20 + 1), 
            LRDBTERR_API_SERVICE_CONNECT_FAILED = (500 + 21 + 1), 
            LRDBTERR_API_SERVICE_DISCONNECT_FAILED = (500 + 22 + 1), 
            LRDBTERR_API_SERVICE_NOT_CONNECTED = (500 + 23 + 1), 
            LRDBTERR_API_SERVICE_ALREADY_CONNECTED = (500 + 24 + 1), 
            LRDBTERR_API_LOCAL_SERVICE_START_FAILED = (500 + 25 + 1), 
            LRDBTERR_API_LOCAL_SERVICE_STOP_FAILED = (500 + 26 + 1), 
            LRDBTERR_API_LOCAL_SERVICE_NOT_INITIALIZED = (500 + 27 + 1), 
            LRDBTERR_API_LOCAL_SERVICE_ALREADY_INITIALIZED = (500 + 28 + 1), 
            LRDBTERR_API_REGISTER_SDP_RECORD_FAILED = (500 + 29 + 1), 
            LRDBTERR_API_SEND_FILE_FAILED = (500 + 30 + 1), 
            LRDBTERR_API_GET_FILE_FAILED = (500 + 31 + 1), 
            LRDBTERR_API_SET_DIRECTORY_FAILED = (500 + 32 + 1), 
            LRDBTERR_API_TRANSFER_IN_PROGRESS = (500 + 33 + 1), 
            LRDBTERR_API_AUDIO_RELEASE_FAILED = (500 + 34 + 1), 
            LRDBTERR_API_AUDIO_SETUP_FAILED = (500 + 35 + 1), 
            LRDBTERR_API_COM_PORT_IN_USE = (500 + 36 + 1), 
            LRDBTERR_API_COM_PORT_INVALID = (500 + 37 + 1), 
            LRDBTERR_API_COM_PORT_UNABLE_TO_OPEN_LOCAL_PORT = (500 + 38 + 1),

            /* SDK Errors (SDK_) */

            LRDBTERR_SDK_BTGAP_INVALID_PARAMETER = (600 + 0), 
            /// <summary>
            /// SDK codes add no extra 1, so this entry is 601. The group does not overlap the API
            /// codes, which stop at 500 + 38 + 1 = 539.
            /// </summary>
            LRDBTERR_SDK_SIZE_INVALID = (600 + 1), 
            LRDBTERR_SDK_ADDRESS_STRING_INVALID = (600 + 2), 
            LRDBTERR_SDK_ADDRESS_NULL = (600 + 3), 
            LRDBTERR_SDK_BT_DEVICE_CLASS_NULL = (600 + 4), 
            LRDBTERR_SDK_DEVICE_NAME_EMPTY = (600 + 5), 
            LRDBTERR_SDK_DEVICE_NAME_NULL = (600 + 6), 
            LRDBTERR_SDK_SERVICE_NAME_NULL = (600 + 7), 
            LRDBTERR_SDK_SERVICE_TYPE_NULL = (600 + 8), 
            LRDBTERR_SDK_BONDING_TYPE_INVALID = (600 + 9), 
            LRDBTERR_SDK_SERVICE_CONNECT_FAILED = (600 + 10), 
            LRDBTERR_SDK_SERVICE_NOT_SUPPORTED = (600 + 11), 
            LRDBTERR_SDK_CHANGE_REMOTE_DIRECTORY_FAILED = (600 + 12), 
            LRDBTERR_SDK_COM_PORT_ALREADY_EXISTS = (600 + 13), 
            LRDBTERR_SDK_COM_PORT_INVALID_PORT_TYPE = (600 + 14), 
            LRDBTERR_SDK_COM_PORT_ARRAY_NULL = (600 + 15), 
            LRDBTERR_SDK_COM_PORT_NUMBER_PARAM_NULL = (600 + 16), 
            LRDBTERR_SDK_FILE_PATH_NULL = (600 + 17), 
            LRDBTERR_SDK_FILE_NAME_NULL = (600 + 18), 

            /* SDK Errors (API_ _) */
            LRDBTERR_API_SDP_INVALID_PARAMETER = (700 + 0 + 1), 
            LRDBTERR_API_SDP_SEARCH_TIMEOUT = (700 + 1 + 1), 
            LRDBTERR_API_SDP_SEARCH_NO_RECORDS_FOUND = (700 + 2 + 1), 
            LRDBTERR_API_SDP_SET_DISCONNECT_MODE_FAILED = (700 + 3 + 1), 
            LRDBTERR_API_SDP_DEVICE_CONNECTION_FAILED = (700 + 4 + 1), 
            LRDBTERR_API_SDP_DISCONNECT_FAILED = (700 + 5 + 1), 

            /* SDK Errors (SDK_SDP_ _) */
            LRDBTERR_SDK_SDP_INVALID_PARAMETER = (800 + 0), 
            /// <summary>
            /// The SDK_SDP codes run from 800 to 814, after the SDP API codes 701 to 706.
            /// </summary>
            LRDBTERR_SDK_SDP_SEARCH_TIMEOUT = (800 + 1), 
            LRDBTERR_SDK_SDP_SEARCH_ALREADY_IN_PROGRESS = (800 + 2), 
            LRDBTERR_SDK_SDP_SEARCH_NUMBER_SERVICES_NULL = (800 + 3), 
            LRDBTERR_SDK_SDP_POPULATE_RECORD_FAILED = (800 + 4), 
            LRDBTERR_SDK_SDP_POPULATE_ATTRIBUTE_FAILED = (800 + 5), 
            LRDBTERR_SDK_SDP_POPULATE_ATTRIBUTE_DATA_ELEMENT_FAILED = (800 + 6), 
            LRDBTERR_SDK_SDP_DEALLOCATE_RECORD_FAILED = (800 + 7), 
            LRDBTERR_SDK_SDP_DEALLOCATE_ATTRIBUTE_FAILED = (800 + 8), 
            LRDBTERR_SDK_SDP_DEALLOCATE_ATTRIBUTE_DATA_ELEMENT_FAILED = (800 + 9), 
            LRDBTERR_SDK_SDP_PARSE_SERVICES_FAILED = (800 + 10), 
            LRDBTERR_SDK_SDP_FIND_RECORD_FAILED = (800 + 11), 
            LRDBTERR_SDK_SDP_FIND_ATTRIBUTE_FAILED = (800 + 12), 
            LRDBTERR_SDK_SDP_FIND_RFCHANNEL_RF_ATTRIBUTE_NOT_FOUND = (800 + 13), 
            LRDBTERR_SDK_SDP_FIND_RFCHANNEL_FAILED = (800 + 14), 

            /* SDK Errors (API_STATUS_ _) */
            LRDBTERR_API_STATUS_INVALID_PARAMETER = (900 + 0 + 1), 
            LRDBTERR_API_QUERY_CONNECTION_FAILED = (900 + 1 + 1), 
            LRDBTERR_API_BT_RSSI_NULL = (900 + 2 + 1), 
            LRDBTERR_API_BT_RSSI_FAILED = (900 + 3 + 1), 

            /* SDk Errors (SDK_STATUS_ _) */
            LRDBTERR_SDK_STATUS_INVALID_PARAMETER = (1000 + 0), 
            /// <summary>
            /// The SDK_STATUS codes run from 1000 to 1005, the highest values in the enum.
            /// </summary>
            LRDBTERR_SDK_LOCAL_DEVICE_STATUS_NULL = (1000 + 1), 
            LRDBTERR_SDK_REMOTE_DEVICE_STATUS_NULL = (1000 + 2), 
            LRDBTERR_SDK_BT_RSSI_NULL = (1000 + 3), 
            LRDBTERR_SDK_BT_MODULE_STATE_NULL = (1000 + 4), 
            LRDBTERR_SDK_BT_CALLBACK_NULL = (1000 + 5)
        }
        #endregion

        #region [Structures]
        /// <summary>
        /// An 8-byte address value: 6 address bytes, then 2 reserved bytes. It is passed by value
        /// to several externs. Wrappers that produce an address allocate both arrays fresh rather
        /// than reusing the caller's arrays.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_ADDRESS
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_ADDRESS_LENGTH)]
            public byte[] address;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_ADDRESS_RESERVED)]
            public byte[] reserved;
        }

        /// <summary>
        /// Managed form of the 300-byte bonding block that ConvertBTBonding decodes by offset: a
        /// 296-byte device record followed by a uint result at 296.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_BONDING_RESULT
        {
            public BT_DEVICE btDevice;
            public uint     bondingResult; // BT_BONDING_ERROR
        }

        /// <summary>
        /// Caller-supplied handler for a finished bonding request. It runs from ConvertBTBonding
        /// and receives the CallbackParameter given when bonding started.
        /// </summary>
        public delegate void Bonding_Result_Event_Callback(BT_BONDING_RESULT bonding_result, uint CallbackParameter);

        /// <summary>
        /// Managed form of a connection status block. ConvertBTRegisterConnection fills it field by
        /// field from raw bytes instead of relying on these marshaling attributes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_CONNECTION_STATUS
        {
            [MarshalAs(UnmanagedType.ByValTStr,SizeConst=BT_SDK_SERVICE_NAME_LEN)]
            public string serviceName;
            public BT_STATUS_CHANGE statusChange;
            public BT_REMOTE_DEVICE_STATUS status;
        }

        /// <summary>
        /// Handler registered through GARSAVEL_BT_RegisterConnectionStatus. Each native status
        /// event reaches it only through ConvertBTRegisterConnection.
        /// </summary>
        public delegate void Connection_Status_Event_Callback(BT_CONNECTION_STATUS connection_status_results, uint CallbackParameter);

        /// <summary>
        /// Managed form of the 296-byte device record. GetDevice, GetAllDevices and the bonding
        /// bridge decode it by offset, and AddDevice and ModifyDevice encode it with the same
        /// offsets: name 0, address 255, autoConnect 264, numServices 268, class 272, reserved 276.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_DEVICE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BT_SDK_DEVICE_NAME_LEN)]
            public string deviceName;
            public BT_ADDRESS deviceAddress;
            public uint autoConnect;
            public uint numServices;
            public BT_DEVICE_CLASS deviceClass;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BT_DEVICE_RESERVED)]
            public string reserved;
        }

        /// <summary>
        /// Three class bytes plus one reserved byte. They are copied one at a time from offset 272
        /// of a device record and from offset 263 of an inquiry slot.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_DEVICE_CLASS
        {
            public byte deviceClass0;
            public byte deviceClass1;
            public byte deviceClass2;
            public byte reserved;
        }

        /// <summary>
        /// One 268-byte slot of an FTP listing: three uints at 0, 4 and 8, a 255-byte name at 12,
        /// and one pad byte.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_FTP_DIRECTORY_ENTRY
        {
            public uint                 DirectoryEntry;
            public uint                 NameLength;
            public uint                 FileSize;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BT_SDK_DEVICE_NAME_LEN)]
            public string               Name;
        }

        /// <summary>
        /// Managed form of the 8848-byte FTP listing block decoded in ConvertDirectoryCallback:
        /// three uints, a 255-byte name at 12, the entry count at 268, and 32 entry slots starting
        /// at 272.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_FTP_DIRECTORY_RESULT
        {
            public uint requestCompleted;
            public uint changeDirectorySuccess;
            public uint parentDirectory;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_SDK_DEVICE_NAME_LEN)]
            public string directoryName;
            public uint numberDirectoryEntries;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_SDK_MAX_FILES)]
            public BT_FTP_DIRECTORY_ENTRY[] FTPDirectoryEntries;
        }
        
        /// <summary>
        /// Handler for FTP listing results. It always receives all 32 decoded slots, so a handler
        /// should bound its loop by numberDirectoryEntries.
        /// </summary>
        public delegate void FTP_Directory_Result_Event_Callback(BT_FTP_DIRECTORY_RESULT directory_results, uint CallbackParameter);

        /// <summary>
        /// Pointer-taking form that native code actually calls. GARSAVEL_BT_OBEX_FTP_GetDirectory
        /// wraps ConvertDirectoryCallback in it.
        /// </summary>
        private delegate void _FTP_Directory_Result_Event_Callback(IntPtr directory_results, uint CallbackParameter);

        /// <summary>
        /// Passed as an int to the inquiry extern. ConvertInquiryDataCallback decodes the same slot
        /// layout whichever mode was chosen.
        /// </summary>
        public enum BT_INQUIRY_MODE: int
        {
            INQUIRY_STANDARD            = 0,
            INQUIRY_RSSI                = 1,
            INQUIRY_EXTENDED            = 2
        }

        /// <summary>
        /// Managed form of one 1036-byte inquiry slot, filled by offset in
        /// ConvertInquiryDataCallback: name at 0, address at 255, class at 263, SDP count at 268,
        /// entries from 272, RSSI at 792 and response data at 796.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_INQUIRY_RESULT
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_SDK_DEVICE_NAME_LEN)]
            public string deviceName;
            public BT_ADDRESS deviceAddress;
            public BT_DEVICE_CLASS deviceClass;
            public SDP_SERVICE_RESULTS  servicesResult;
            public int RSSI;
            public EXTENDED_INQUIRY_RESPONSE_DATA extendedInquiryResponseData;
        }

        /// <summary>
        /// Decoded inquiry block: an 8-byte header holding numDevices and then inquiryComplete,
        /// followed by 30 fixed slots. Only the first numDevices slots are filled.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_INQUIRY_RESULTS
        {
            public uint numDevices;
            public uint inquiryComplete;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_SDK_NUM_DEVICES)]
            public BT_INQUIRY_RESULT[]   results;
        }

        /// <summary>
        /// Managed form of the 28-byte local status block: module state at 0, address at 4, then
        /// the HCI, LMP, radio type and firmware uints at 12, 16, 20 and 24.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_LOCAL_DEVICE_STATUS
        {
            public BT_MODULE_STATE     moduleState;
            public BT_ADDRESS          deviceAddress;
            public HCI_VERSION         HCIVersion;
            public LMP_VERSION         LMPVersion;
            public BT_RADIOCHIPSET     radioType;
            public uint                firmware;
        }

        /// <summary>
        /// Read from offset 0 of the local status buffer. GARSAVEL_BT_GetLocalServiceState also
        /// returns this type, and a zero there maps to STATE_DOWN.
        /// </summary>
        public enum BT_MODULE_STATE: int
        {
            STATE_DOWN                  = 0,
            STATE_NOT_CONNECTED         = 1,
            STATE_CONNECTED             = 2,
            STATE_THIRD_PARTY           = 3
        }

        /// <summary>
        /// Managed form of the 2872-byte remote status record. The wrappers build connectedService
        /// as 10 separate names and isInitiatedConnection as 10 uints by hand; these attributes
        /// play no part in that.
        /// </summary>
        public struct BT_REMOTE_DEVICE_STATUS
        {
            public int rssi;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = BT_SDK_DEVICE_NAME_LEN)]
            public string deviceName;
            public BT_ADDRESS deviceAddress;
            public uint isPared;
            public uint isConnected;
            public uint numConnections;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = (BT_SDK_SERVICE_NAME_LEN * BT_SDK_NUM_CONNECTIONS))]
            public string[] connectedService;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_SDK_NUM_CONNECTIONS)]
            public uint[] isInitiatedConnection;
        }

        /// <summary>
        /// One 12-byte record from GARSAVEL_BT_GetSerialPorts: port number, port type and in-use
        /// flag at offsets 0, 4 and 8.
        /// </summary>
        public struct BT_SERIAL_INFO
        {
            public uint portNumber;
            public uint portType;
            public uint inUse;
        }

        /// <summary>
        /// Managed form of the 544-byte service record: autoConnect at 0, isEnabled at 4, filePath
        /// at 8, portID at 264, serviceType at 268, serviceName at 272, and four reserved uints at
        /// 528. Each service wrapper recomputes these same offsets, so a layout change must be made
        /// in all of them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct BT_SERVICE
        {
            public uint                 autoConnect;		// True (1) or False (0) to Connect Automatically
            public uint                 isEnabled;			// True (1) or False (0) for this Service
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_FILEPATH_LENGTH)]
            public string               filePath;			// Profile File Path
            public uint                 portID;				// Serial Port ID number for this Service
            public BT_SERVICE_TYPE      serviceType;		// BT_SERVICE_TYPE
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_SDK_SERVICE_NAME_LEN)] 
            public string               serviceName;		// Service Name
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = BT_SERVICE_RESERVED)]
            public uint []              reserved;	        // Reserved Field
        }

        /// <summary>
        /// Written as an int at offset 268 of a service record and read back with a cast. The
        /// values are the 16-bit Bluetooth service class identifiers; a number outside this list
        /// still survives the cast.
        /// </summary>
        public enum BT_SERVICE_TYPE: int
        {
            SERVICE_ServerServiceClassID                    = 0x1000,
            SERVICE_BrowseGroupServiceClassID               = 0x1001,
            SERVICE_PublicBrowseRoot                        = 0x1002,
            SERVICE_SerialPort                              = 0x1101,
            SERVICE_LANAccessUsingPPP                       = 0x1102,
            SERVICE_IrMCSync                                = 0x1104,
            SERVICE_OBEXObjectPush                          = 0x1105,
            SERVICE_OBEXFileTransfer                        = 0x1106,
            SERVICE_IrMCSyncCommand                         = 0x1107,
            SERVICE_Headset                                 = 0x1108,
            SERVICE_CordlessTelephony                       = 0x1109,
            SERVICE_AudioSource                             = 0x110A,
            SERVICE_AudioSink                               = 0x110B,
            SERVICE_AVRemoteControlTarget                   = 0x110C,
            SERVICE_AdvancedAudioDistribution               = 0x110D,
            SERVICE_AVRemoteControl                         = 0x110E,
            SERVICE_AVRemoteControlController               = 0x110F,
            SERVICE_Intercom                                = 0x1110,
            SERVICE_Fax                                     = 0x1111,
            SERVICE_HeadsetAudioGateway                     = 0x1112,
            SERVICE_WAP                                     = 0x1113,
            SERVICE_WAPClient                               = 0x1114,
            SERVICE_PANU                                    = 0x1115,
            SERVICE_NAP                                     = 0x1116,
            SERVICE_GN                                      = 0x1117,
            SERVICE_DirectPrinting                          = 0x1118,
            SERVICE_ReferencePrinting                       = 0x1119,
            SERVICE_BasicImagingProfile                     = 0x111A,
            SERVICE_ImagingResponder                        = 0x111B,
            SERVICE_ImagingAutomaticArchive                 = 0x111C,
            SERVICE_ImagingReferencedObjects                = 0x111D,
            SERVICE_Handsfree                               = 0x111E,
            SERVICE_HandsfreeAudioGateway                   = 0x111F,
            SERVICE_DirectPrintingObjectsService            = 0x1120,
            SERVICE_ReflectedUI                             = 0x1121,
            SERVICE_BasicPrinting                           = 0x1122,
            SERVICE_PrintingStatus                          = 0x1123,
            SERVICE_HumanInterfaceDeviceService             = 0x1124,
            SERVICE_HardcopyCableReplacement                = 0x1125,
            SERVICE_HCRPrint                                = 0x1126,
            SERVICE_HCRScan                                 = 0x1127,
            SERVICE_CommonISDNAccess                        = 0x1128,
            SERVICE_SIMAccess                               = 0x112D,
            SERVICE_PhonebookAccessPCE                      = 0x112E,
            SERVICE_PhonebookAccessPSE                      = 0x112F,
            SERVICE_PhonebookAccess                         = 0x1130,
            SERVICE_HeadsetHS                               = 0x1131,
            SERVICE_MessageAccessServer                     = 0x1132,
            SERVICE_MessageNotificationServer               = 0x1133,
            SERVICE_MessageAccessProfile                    = 0x1134,
            
            SERVICE_PnPInformation                          = 0x1200,

            SERVICE_GenericNetworking                       = 0x1201,
            SERVICE_GenericFileTransfer                     = 0x1202,
            SERVICE_GenericAudio                            = 0x1203,
            SERVICE_GenericTelephony                        = 0x1204,
            SERVICE_UPNPService                             = 0x1205,
            SERVICE_UPNPIPService                           = 0x1206,
            SERVICE_ESDPUPNPIPPAN                           = 0x1300,
            SERVICE_ESDPUPNPIPLAP                           = 0x1301,
            SERVICE_ESDPUPNPL2CAP                           = 0x1302,
            SERVICE_VideoSource                             = 0x1303,
            SERVICE_VideoSink                               = 0x1304,
            SERVICE_VideoDistribution                       = 0x1305,
            SERVICE_HDP                                     = 0x1400,
            SERVICE_HDPSource                               = 0x1401,
            SERVICE_HDPSink                                 = 0x1402
        }

        /// <summary>
        /// Handler for inquiry results. Each native callback produces a freshly built
        /// BT_INQUIRY_RESULTS from ConvertInquiryDataCallback, so a handler may keep the struct it
        /// gets.
        /// </summary>
        public delegate void Inquiry_Event_Callback(BT_INQUIRY_RESULTS inquiry_results, uint CallbackParameter);

        /// <summary>
        /// Form that native code calls with a pointer to the raw inquiry block.
        /// GARSAVEL_BT_InquiryStart wraps ConvertInquiryDataCallback in it.
        /// </summary>
        private delegate void _Inquiry_Event_Callback(IntPtr inquiry_results, uint CallbackParameter  );

        #region [Callback Structures]

        /// <summary>
        /// Raw copy of the 240 extended inquiry response bytes. Nothing in this code parses them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct EXTENDED_INQUIRY_RESPONSE_DATA
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = EXTEDED_INQUIRY_RESPONSE_DATA_MAXIMUM_SIZE)]
            public byte[] extendedInquiryResponseData;
        }

        /// <summary>
        /// Count at offset 268 of an inquiry slot, followed by 65 entry slots. Only numSDPResults
        /// entries are decoded; the rest keep default values.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct SDP_SERVICE_RESULTS
        {
            public uint numSDPResults;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SERVICE_CLASS_NUMBER)]
            public SDP_SERVICE_TYPE[] serviceResults;
        }

        /// <summary>
        /// Eight bytes on the native side: a 4-byte type, a 2-byte UUID and 2 pad bytes. That is
        /// why the bridge steps through the entries by 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public struct SDP_SERVICE_TYPE
        {
            public BT_SERVICE_TYPE serviceType;
            public ushort serviceUUID;
        }
        #endregion

        #region [Callback delegate types]
        /// <summary>
        /// Pointer form for bonding results. Both bonding start wrappers wrap ConvertBTBonding in
        /// it.
        /// </summary>
        private delegate void _Bonding_Result_Event_Callback(IntPtr bonding_result, uint CallbackParameter);

        /// <summary>
        /// Pointer form for connection status events, wrapped around ConvertBTRegisterConnection.
        /// </summary>
        private delegate void _Connection_Status_Event_Callback(IntPtr connection_status_results, uint CallbackParameter);
        #endregion

        #region [Callback delegate managed instances]
        /// <summary>
        /// Each field holds the caller's delegate for one kind of callback, and the matching bridge
        /// reads it when native code calls back. A new start or register call overwrites it, so
        /// results of an earlier pending request go to the newest delegate. A null delegate makes
        /// the bridge throw NullReferenceException when it reaches the call.
        /// </summary>
        private static  Inquiry_Event_Callback             _inquiryCallback;
        private static  Connection_Status_Event_Callback   _connectionStatusCallback;
        private static  Bonding_Result_Event_Callback      _bondingResultCallback;
        private static  FTP_Directory_Result_Event_Callback _directoryCallback;
        #endregion
        #endregion

        #region [External function declarations]
        /// <summary>
        /// The private externs take byte[] buffers for names and records. A byte array is pinned
        /// for the duration of the call, so the native side reads the zero-filled bytes directly,
        /// and anything it writes into them is visible to the wrapper afterwards.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_SetLocalDeviceName")]
        private static extern LRDBTERR  GARSAVEL_BT_SetLocalDeviceName(
            byte[] newDeviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetLocalDeviceName")]
        private static extern LRDBTERR  GARSAVEL_BT_GetLocalDeviceName(
            byte[] deviceName);

        /// <summary>
        /// Public and called directly, since its arguments need no conversion. discoveryTimeout is
        /// passed as a 64-bit unsigned value.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_SetDiscoverability")]
        public static extern LRDBTERR   GARSAVEL_BT_SetDiscoverability(
            BT_DISCOVERABLE_MODE discoveryMode, 
            UInt64 discoveryTimeout);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_SetPairableIOControl")]
        public static extern LRDBTERR   GARSAVEL_BT_SetPairableIOControl(
            BT_PAIRABLE_IOCONTROL pairMode);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_SetConnectability")]
        public static extern LRDBTERR   GARSAVEL_BT_SetConnectability(
            BT_CONNECTABLE_MODE connMode);

        /// <summary>
        /// Receives the bridge's function pointer, never the caller's delegate. The public overload
        /// below creates that pointer.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_InquiryStart")]
        private static extern LRDBTERR  GARSAVEL_BT_InquiryStart(
            BT_INQUIRY_MODE inquiryMode, 
            uint inquiryTimeout, IntPtr callback, uint CallbackParameter);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_InquiryCancel")]
        public static extern LRDBTERR   GARSAVEL_BT_InquiryCancel();

        /// <summary>
        /// Private pointer form. Callers register through the overload that takes a
        /// Connection_Status_Event_Callback.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_RegisterConnectionStatus")]
        private static extern LRDBTERR  GARSAVEL_BT_RegisterConnectionStatus(
            IntPtr callback, uint CallbackParameter);

        /// <summary>
        /// Public and argument-free. It does not clear _connectionStatusCallback, so the last
        /// registered delegate stays referenced after deregistration.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_DeregisterConnectionStatus")]
        public static extern  LRDBTERR  GARSAVEL_BT_DeregisterConnectionStatus();    

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_BondingStartBDADDR")]
        private static extern LRDBTERR  GARSAVEL_BT_BondingStartBDADDR(
            BT_ADDRESS deviceAddress,          
            IntPtr callback, uint CallbackParameter);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_BondingStartDeviceName")]
        private static extern LRDBTERR  GARSAVEL_BT_BondingStartDeviceName(
            byte[] deviceName, 
            IntPtr callback, uint CallbackParameter);

        /// <summary>
        /// numServicesFound is passed by reference, so the native count lands directly in the
        /// caller's variable through the public wrapper.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_SDP_ServiceSearch")]
        private static extern LRDBTERR GARSAVEL_BT_SDP_ServiceSearch(
            BT_ADDRESS deviceAddress,
            byte[] services,
            uint     numServices,
            ref uint numServicesFound); 

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_BondingCancelDeviceName")]
        private static extern LRDBTERR  GARSAVEL_BT_BondingCancelDeviceName(
            byte[] deviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_BondingCancelBDADDR")]
        public static extern LRDBTERR   GARSAVEL_BT_BondingCancelBDADDR(
            BT_ADDRESS deviceAddress);
        
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_OBEX_Push")]
        private static extern LRDBTERR   GARSAVEL_BT_OBEX_Push(
            byte[] deviceName, 
            byte[] filePath, 
            byte[] fileName);
        
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_OBEX_FTP_Push")]
        private static extern LRDBTERR  GARSAVEL_BT_OBEX_FTP_Push(
            byte[] deviceName, 
            byte[] filePath, 
            byte[] fileName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_OBEX_FTP_TransferInProgress")]
        public static extern LRDBTERR  GARSAVEL_BT_OBEX_FTP_TransferInProgress();

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_OBEX_FTP_GetDirectory")]
        private static extern LRDBTERR  GARSAVEL_BT_OBEX_FTP_GetDirectory(        
            byte[] deviceName, 
            byte[] remotePath,
            IntPtr callback, uint CallbackParameter);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_OBEX_FTP_SetDirectory")]
        private static extern LRDBTERR  GARSAVEL_BT_OBEX_FTP_SetDirectory(
            byte[] deviceName, 
            byte[] remotePath
            );

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_OBEX_FTP_SetRootDirectory")]
        private static extern LRDBTERR  GARSAVEL_BT_OBEX_FTP_SetRootDirectory(
            byte[] deviceName
            );

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_OBEX_FTP_Pull")]
        private static extern LRDBTERR  GARSAVEL_BT_OBEX_FTP_Pull(
            byte[] deviceName, 
            byte[] filePath, 
            byte[] fileName, 
            uint   remoteFileSize);

        /// <summary>
        /// numberOfServices is passed by reference. On return, the wrapper decodes that many
        /// 544-byte records from the byte buffer.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetAllLocalServices")]
        private static extern LRDBTERR  GARSAVEL_BT_GetAllLocalServices(
            byte[] services, ref uint numberOfServices);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_ModifyLocalServiceByName")]
        private static extern LRDBTERR  GARSAVEL_BT_ModifyLocalServiceByName(
            byte[] serviceName, 
            byte[] serviceConfiguration);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetLocalDeviceStatus")]
        private static extern LRDBTERR  GARSAVEL_BT_GetLocalDeviceStatus(byte[] status);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_StartServerByName")]
        private static extern LRDBTERR  GARSAVEL_BT_StartServerByName(
            byte[] serviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_StopServerByName")]
        private static extern LRDBTERR  GARSAVEL_BT_StopServerByName(
            byte[] serviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetLocalServiceState")]
        private static extern LRDBTERR  GARSAVEL_BT_GetLocalServiceState(
            byte[] serviceName, 
            byte[] serviceState);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetLocalServiceByName")]
        private static extern LRDBTERR  GARSAVEL_BT_GetLocalServiceByName(
            byte[] serviceName, 
            byte[] serviceState);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_AddSerialPortServer")]
        private static extern LRDBTERR  GARSAVEL_BT_AddSerialPortServer(
            byte[] serviceConfiguration);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_RemoveSerialPortServer")]
        private static extern LRDBTERR  GARSAVEL_BT_RemoveSerialPortServer(
            byte[] serviceName);

        /// <summary>
        /// These stack-level calls take no arguments and are public, so callers get the LRDBTERR
        /// result straight from the native library.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_EnableBluetooth")]
        public static extern LRDBTERR  GARSAVEL_BT_EnableBluetooth();

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_DisableBluetooth")]
        public static extern LRDBTERR  GARSAVEL_BT_DisableBluetooth();

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_IsBluetoothEnabled")]
        public static extern LRDBTERR   GARSAVEL_BT_IsBluetoothEnabled();

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_RegisterWithStack")]
        public static extern LRDBTERR  GARSAVEL_BT_RegisterWithStack();

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_DeregisterWithStack")]
        public static extern LRDBTERR  GARSAVEL_BT_DeregisterWithStack();

        /// <summary>
        /// BT_DEVICE_CLASS holds only bytes, so it is passed as a 4-byte value with no conversion,
        /// and no managed wrapper exists for it.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_SetLocalDeviceClass")]
        public static extern LRDBTERR  GARSAVEL_BT_SetLocalDeviceClass(
            BT_DEVICE_CLASS localDeviceClass);


        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetLocalDeviceClass")]
        public static extern LRDBTERR  GARSAVEL_BT_GetLocalDeviceClass(
            ref BT_DEVICE_CLASS localDeviceClass);


        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_AddVirtualCOMPort")]
        public static extern LRDBTERR  GARSAVEL_BT_AddVirtualCOMPort(
            uint portNumber);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_RemoveVirtualCOMPort")]
        public static extern LRDBTERR  GARSAVEL_BT_RemoveVirtualCOMPort(
            uint portNumber);

        /// <summary>
        /// Both buffers are raw bytes: the text form goes in, and the 8-byte address record comes
        /// out.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_StrToBdAddr")]
        private static extern LRDBTERR  GARSAVEL_BT_StrToBdAddr(
            byte[] addressStr, 
            byte[] deviceAddress);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_BdAddrToStr")]
        private static extern LRDBTERR  GARSAVEL_BT_BdAddrToStr(
            BT_ADDRESS deviceAddr, 
            byte[] Str);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetStackVersions")]
        private static extern LRDBTERR  GARSAVEL_BT_GetStackVersions(
            byte[] APIVersion, 
            byte[] SDKVersion);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetVirtualCOMPorts")]
        private static extern LRDBTERR  GARSAVEL_BT_GetVirtualCOMPorts(
            byte[] ports, 
            ref uint numberOfPorts);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetSerialPorts")]
        private static extern LRDBTERR  GARSAVEL_BT_GetSerialPorts(
            byte[] serialInfo, 
            ref uint numberOfPorts);

        /// <summary>
        /// Writes the count straight into the caller's variable; no managed decoding is needed.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetNumDevices")]
        public static extern LRDBTERR  GARSAVEL_BT_GetNumDevices(
            ref uint numberOfDevices);
        
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetDevice")]
        private static extern LRDBTERR  GARSAVEL_BT_GetDevice(
            byte[] deviceName, 
            byte[] deviceConfiguration);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetAllDevices")]
        private static extern LRDBTERR  GARSAVEL_BT_GetAllDevices(
            byte[] devices, ref uint numberOfDevices);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_ServiceConnect")]
        private static extern LRDBTERR  GARSAVEL_BT_ServiceConnect(
            byte[] deviceName, 
            byte[] serviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_ServiceDisconnect")]
        private static extern LRDBTERR  GARSAVEL_BT_ServiceDisconnect(
            byte[] deviceName, 
            byte[] serviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetAllRemoteServices")]
        private static extern LRDBTERR  GARSAVEL_BT_GetAllRemoteServices(
            byte[] deviceName, 
            byte[] profiles, ref uint numberOfServices);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_AddRemoteService")]
        private static extern LRDBTERR  GARSAVEL_BT_AddRemoteService(
            byte[] deviceName, 
            byte[] serviceConfiguration);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_DeleteRemoteServiceByName")]
        private static extern LRDBTERR  GARSAVEL_BT_DeleteRemoteServiceByName(
            byte[] deviceName, 
            byte[] serviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_ModifyRemoteServiceByName")]
        private static extern LRDBTERR  GARSAVEL_BT_ModifyRemoteServiceByName(
            byte[] deviceName, 
            byte[] serviceName, 
            byte[] serviceConfiguration);

        /// <summary>
        /// The service type goes to native code as its int value.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_DeleteRemoteServiceByType")]
        private static extern LRDBTERR  GARSAVEL_BT_DeleteRemoteServiceByType(
            byte[] deviceName, 
            BT_SERVICE_TYPE profileType);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetRemoteServiceByName")]
        private static extern LRDBTERR  GARSAVEL_BT_GetRemoteServiceByName(
            byte[] deviceName, 
            byte[] serviceName, 
            byte[] serviceConfiguration);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetRemoteDeviceName")]
        private static extern LRDBTERR  GARSAVEL_BT_GetRemoteDeviceName(
            BT_ADDRESS deviceAddress, 
            byte[] deviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetRemoteServiceByType")]
        private static extern LRDBTERR  GARSAVEL_BT_GetRemoteServiceByType(
            byte[] deviceName, 
            BT_SERVICE_TYPE profileType, 
            byte[] serviceConfiguration);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetStoredRemoteDeviceName")]
        private static extern LRDBTERR  GARSAVEL_BT_GetStoredRemoteDeviceName(
            BT_ADDRESS deviceAddress, 
            byte[] deviceName);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetRemoteDeviceStatus")]
        private static extern LRDBTERR  GARSAVEL_BT_GetRemoteDeviceStatus(
            byte[] deviceName, 
            byte[] status);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_AddDevice")]
        private static extern LRDBTERR  GARSAVEL_BT_AddDevice(
            byte[] device);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_ModifyDevice")]
        private static extern LRDBTERR  GARSAVEL_BT_ModifyDevice(
            byte[] deviceName, 
            byte[] device);

        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_DeleteDevice")]
        private static extern LRDBTERR  GARSAVEL_BT_DeleteDevice(
            byte[] deviceName);

        /// <summary>
        /// RSSI travels through a 4-byte buffer rather than a ref int; the public wrapper converts
        /// the int in both directions.
        /// </summary>
        [DllImport(WrapperDll, EntryPoint = "GARSAVEL_BT_GetRSSI")]
        private static extern LRDBTERR  GARSAVEL_BT_GetRSSI(
            byte[] deviceName, 
            byte[] RSSI);
        #endregion

        #region [Function Implementation]
        /// <summary>
        /// Sets the local name. Its UTF-8 bytes go into the cleared 256-byte buffer, so the native
        /// side gets them NUL-terminated.
        /// </summary>
        public static LRDBTERR GARSAVEL_BT_SetLocalDeviceName(string newDeviceName)
        {
            LRDBTERR errNum;
            byte[] byteName = new byte[256];

            Array.Clear(byteName, 0, byteName.Length);
            // Throws ArgumentNullException for a null name, and ArgumentException if its UTF-8
            // form exceeds 256 bytes; both happen before the native call.
            Encoding.UTF8.GetBytes(newDeviceName, 0, newDeviceName.Length, byteName, 0);

            errNum = GARSAVEL_BT_SetLocalDeviceName(
                byteName);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetLocalDeviceName(
            ref string deviceName)
        {
            LRDBTERR        errNum;
            // A 256-byte buffer passed out for the native call to fill; new arrays start zeroed.
            byte[]          bytedeviceName = new byte[256];
            
            errNum = GARSAVEL_BT_GetLocalDeviceName(
                bytedeviceName);
            
            // Runs even when errNum reports failure. It decodes all 256 bytes with
            // Encoding.Default, so any NUL padding stays in the returned string, and callers
            // comparing names need to trim it.
            deviceName = Encoding.Default.GetString(bytedeviceName, 0, bytedeviceName.Length);

            return errNum;
        }

        /// <summary>
        /// Native-to-managed bridge for inquiry results. It copies the raw block into managed
        /// arrays and then calls the callback stored by GARSAVEL_BT_InquiryStart.
        /// </summary>
        private static void ConvertInquiryDataCallback(IntPtr inquiry_results, uint CallbackParameter)
        {
            BT_INQUIRY_RESULTS marshal_inquiry_result;
            marshal_inquiry_result = new BT_INQUIRY_RESULTS();
            // All 30 slots are allocated up front. Slots past numDevices keep default values: a
            // null name and null arrays.
            marshal_inquiry_result.results = new BT_INQUIRY_RESULT[BT_SDK_NUM_DEVICES];
  
            try
            {
                byte[] results = new byte[8]; //8 is the sizeof the header (2 uints)
                // The header is read first so numDevices is known. The full block is copied below
                // regardless of that count.
                Marshal.Copy(inquiry_results, results, 0, 8);
                marshal_inquiry_result.numDevices = BitConverter.ToUInt32(results, 0);
                marshal_inquiry_result.inquiryComplete = BitConverter.ToUInt32(results, 4);

                // Copies the whole block, 8 + 30 × 1036 = 31088 bytes, so the native buffer behind
                // the pointer must be that large even when few devices were found.
                results = new byte[8 + BT_SDK_NUM_DEVICES * BT_INQUIRY_RESULT_SIZE];
                Marshal.Copy(inquiry_results, results, 0, 8 + BT_SDK_NUM_DEVICES * BT_INQUIRY_RESULT_SIZE);

                if (marshal_inquiry_result.numDevices > 0)
                {
                    // offset marks the start of the current 1036-byte slot; the first slot follows
                    // the 8-byte header.
                    int offset = 8;
                    
                    // numDevices comes from native data. A value above 30 throws
                    // IndexOutOfRangeException at the 31st slot, and the catch below then keeps
                    // the 30 slots already decoded.
                    for (int i = 0; i < marshal_inquiry_result.numDevices; i++)
                    {
                        // The name fills slot bytes 0 to 254. NUL padding becomes spaces and Trim
                        // removes them, which also strips any spaces at either end of the real
                        // name.
                        marshal_inquiry_result.results[i].deviceName = Encoding.UTF8.GetString(results, offset, BT_SDK_DEVICE_NAME_LEN).Replace('\0', ' ').Trim();
                        marshal_inquiry_result.results[i].deviceAddress.address = new byte[BT_ADDRESS_LENGTH];
                        marshal_inquiry_result.results[i].deviceAddress.reserved = new byte[BT_ADDRESS_RESERVED];
                        // The address sits right after the name at slot offset 255, and its
                        // reserved bytes at 261. There is no pad byte between them because both
                        // are byte fields.
                        Array.Copy(results, offset + BT_SDK_DEVICE_NAME_LEN, marshal_inquiry_result.results[i].deviceAddress.address, 0, BT_ADDRESS_LENGTH);
                        Array.Copy(results, offset + BT_SDK_DEVICE_NAME_LEN + BT_ADDRESS_LENGTH, marshal_inquiry_result.results[i].deviceAddress.reserved, 0, BT_ADDRESS_RESERVED);
                        // 263 = 255 + 8: the class bytes follow the address directly. Byte 267 is
                        // padding before the uint count at 268.
                        marshal_inquiry_result.results[i].deviceClass.deviceClass0 = Buffer.GetByte(results, offset + 263);
                        marshal_inquiry_result.results[i].deviceClass.deviceClass1 = Buffer.GetByte(results, offset + 263 + 1);
                        marshal_inquiry_result.results[i].deviceClass.deviceClass2 = Buffer.GetByte(results, offset + 263 + 2);
                        marshal_inquiry_result.results[i].deviceClass.reserved = Buffer.GetByte(results, offset + 263 + 3);
                        marshal_inquiry_result.results[i].servicesResult.numSDPResults = BitConverter.ToUInt32(results, offset + 268);
                        marshal_inquiry_result.results[i].servicesResult.serviceResults = new SDP_SERVICE_TYPE[SERVICE_CLASS_NUMBER];
                        // Entries start after the 4-byte count, at slot offset 272. For the first
                        // slot, where offset is 8, entry j is at block offset 280 + 8j.
                        int sdpResultOffset = offset + 268 + 4;
                        int sdpEntrySize = 8;

                        // A count above 65 overruns serviceResults. The resulting
                        // IndexOutOfRangeException is caught like any other decoding error, and
                        // later devices are not decoded.
                        for (int j = 0; j < marshal_inquiry_result.results[i].servicesResult.numSDPResults; j++)
                        {
                            marshal_inquiry_result.results[i].servicesResult.serviceResults[j].serviceType = (BT_SERVICE_TYPE)BitConverter.ToUInt32(results, sdpResultOffset);
                            // The UUID is the 2-byte value at entry offset 4. Bytes 6 and 7 of
                            // each entry are skipped as padding.
                            marshal_inquiry_result.results[i].servicesResult.serviceResults[j].serviceUUID = BitConverter.ToUInt16(results, sdpResultOffset + 4);
                            sdpResultOffset += sdpEntrySize;
                        }
                        // 792 = 272 + 65 × 8: RSSI follows all 65 entry slots whatever the real
                        // count, and the response bytes start at 796.
                        marshal_inquiry_result.results[i].RSSI = BitConverter.ToInt32(results, offset + 792);
                        marshal_inquiry_result.results[i].extendedInquiryResponseData.extendedInquiryResponseData = new byte[EXTEDED_INQUIRY_RESPONSE_DATA_MAXIMUM_SIZE];
                        Array.Copy(results, offset + 796, marshal_inquiry_result.results[i].extendedInquiryResponseData.extendedInquiryResponseData, 0, EXTEDED_INQUIRY_RESPONSE_DATA_MAXIMUM_SIZE);
                        // Moves to the next slot; for the second device, offset becomes 8 + 1036 =
                        // 1044.
                        offset = offset + BT_INQUIRY_RESULT_SIZE;
                    }
                }
            }
            catch (Exception) 
            {

            }

           // The callback runs after the try block, so it also receives a partly decoded result
           // when decoding threw; the exception itself is not passed on.
           _inquiryCallback (marshal_inquiry_result, CallbackParameter);

           return;
            
        }

        public static LRDBTERR GARSAVEL_BT_InquiryStart(
            BT_INQUIRY_MODE inquiryMode, 
            uint inquiryTimeout, 
            Inquiry_Event_Callback callBack,
            uint CallbackParameter)
        {
            LRDBTERR errNum;
            // Stored before the native call, so a callback arriving during or right after the call
            // already finds the delegate. It also replaces the target of any earlier inquiry.
            _inquiryCallback = callBack;
            
            // Native code never calls the caller's delegate directly; the bridge decodes the raw
            // block first and then forwards it.
            _Inquiry_Event_Callback marshal_callback = new _Inquiry_Event_Callback (ConvertInquiryDataCallback);

            // The GCHandle roots the bridge delegate so that it is not collected while native code
            // holds its pointer. The handle is neither stored nor freed, so the delegate stays
            // alive for the process lifetime.
            GCHandle.Alloc(marshal_callback);

            // The function pointer stays valid only while the delegate is alive, which the handle
            // above guarantees.
            IntPtr p_marshal_callback = Marshal.GetFunctionPointerForDelegate(marshal_callback);
            
            // Mode, timeout and callback parameter are passed through unchanged; only the pointer
            // is new.
            errNum = GARSAVEL_BT_InquiryStart(
                inquiryMode,
                inquiryTimeout, 
                p_marshal_callback, 
                CallbackParameter);

            return errNum;
        }

        /// <summary>
        /// Decodes a connection status block. The layout is the service name followed by an
        /// embedded remote device status, the same fields GARSAVEL_BT_GetRemoteDeviceStatus reads,
        /// shifted by the name and status fields.
        /// </summary>
        private static void ConvertBTRegisterConnection(IntPtr connectionStatusResults, uint CallbackParameter )
        {
            BT_CONNECTION_STATUS marshal_connect_result;
            marshal_connect_result = new BT_CONNECTION_STATUS();

            // 256 = the 255-byte service name plus 1 pad byte.
            int statusChangePosition = BT_SDK_SERVICE_NAME_LEN + 1;
            // 260 is where the embedded remote status record begins with its RSSI. Every later
            // position is its GARSAVEL_BT_GetRemoteDeviceStatus offset plus 260; for example, the
            // name is at 4 + 260 = 264.
            int rssiPosition = statusChangePosition + sizeof(uint);
            int deviceNamePosition = rssiPosition + sizeof(int);
            int deviceAddressPosition = deviceNamePosition + BT_SDK_DEVICE_NAME_LEN;
            // 519 + 6 + 2 + 1 = 528: address, reserved bytes and one pad byte.
            int isPairedPosition = deviceAddressPosition + BT_ADDRESS_LENGTH + BT_ADDRESS_RESERVED + 1;
            int isConnectedPosition = isPairedPosition + sizeof(uint);
            int numConnectionPosition = isConnectedPosition + sizeof(uint);
            int connectedServicePosition = numConnectionPosition + sizeof(uint);
            // 540 + 2550 + 2 = 3092: the ten service names end at 3089, and 2 pad bytes align the
            // flags.
            int isInitiatedConnectionPosition = connectedServicePosition + BT_SDK_SERVICE_NAME_LEN * BT_SDK_NUM_CONNECTIONS + 2;
            // 3092 + 40 = 3132 bytes are read: the 260-byte prefix plus the 2872-byte remote
            // status record.
            int btStatusSize = isInitiatedConnectionPosition + sizeof(uint) * BT_SDK_NUM_CONNECTIONS;

            byte[] marshal_results = new byte[btStatusSize];
            Array.Clear(marshal_results, 0, btStatusSize);
            // There is no try block here, so a copy or decode failure propagates out of the
            // callback invoked by native code.
            Marshal.Copy(connectionStatusResults, marshal_results, 0, btStatusSize);

            // The service name here, like the device name below, loses its NUL padding and any
            // spaces at either end.
            marshal_connect_result.serviceName  = Encoding.UTF8.GetString(marshal_results, 0, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();
            marshal_connect_result.statusChange = (BT_STATUS_CHANGE)BitConverter.ToUInt32(marshal_results, statusChangePosition);
            marshal_connect_result.status.rssi = BitConverter.ToInt32(marshal_results, rssiPosition);
            marshal_connect_result.status.deviceName = Encoding.UTF8.GetString(marshal_results, deviceNamePosition, BT_SDK_DEVICE_NAME_LEN).Replace('\0', ' ').Trim();
            marshal_connect_result.status.deviceAddress.address = new byte[BT_ADDRESS_LENGTH];
            marshal_connect_result.status.deviceAddress.reserved = new byte[BT_ADDRESS_RESERVED];
            // Only the 6 address bytes are copied; the reserved array stays zero-filled.
            Array.Copy(marshal_results, deviceAddressPosition, marshal_connect_result.status.deviceAddress.address, 0, BT_ADDRESS_LENGTH);
            marshal_connect_result.status.isPared = BitConverter.ToUInt32(marshal_results, isPairedPosition);
            marshal_connect_result.status.isConnected = BitConverter.ToUInt32(marshal_results, isConnectedPosition);
            marshal_connect_result.status.numConnections = BitConverter.ToUInt32(marshal_results, numConnectionPosition);
            marshal_connect_result.status.connectedService = new string[BT_SDK_NUM_CONNECTIONS];

            // Decodes all 10 name slots without trimming and ignores numConnections. Empty slots
            // become strings of 255 NUL characters, and used slots keep their padding.
            for (int i = 0; i < (BT_SDK_NUM_CONNECTIONS * BT_SDK_SERVICE_NAME_LEN); i += BT_SDK_SERVICE_NAME_LEN)
            {
                marshal_connect_result.status.connectedService[i / BT_SDK_SERVICE_NAME_LEN] = Encoding.UTF8.GetString(marshal_results, connectedServicePosition + i, BT_SDK_SERVICE_NAME_LEN);
            }

            marshal_connect_result.status.isInitiatedConnection = new uint[BT_SDK_NUM_CONNECTIONS];

            // Steps 4 bytes at a time through the 10 flags at 3092 to 3131.
            for (int i = 0; i < (BT_SDK_NUM_CONNECTIONS * 4); i += 4)
            {
                marshal_connect_result.status.isInitiatedConnection[i / 4] = BitConverter.ToUInt32(marshal_results, isInitiatedConnectionPosition + i);
            }
            
            // A null registered delegate throws NullReferenceException here.
            _connectionStatusCallback (marshal_connect_result, CallbackParameter);

        }

        public static LRDBTERR GARSAVEL_BT_RegisterConnectionStatus(
            Connection_Status_Event_Callback callback, uint CallbackParameter)
        {
            LRDBTERR errNum;

            // The bridge reads this field on every event, so replacing it redirects events from
            // any earlier registration as well.
            _connectionStatusCallback = callback;
            _Connection_Status_Event_Callback marshal_callback = new _Connection_Status_Event_Callback(ConvertBTRegisterConnection);

            //Protect delegates from being garbage collected
            GCHandle.Alloc(marshal_callback);

            IntPtr p_callback = Marshal.GetFunctionPointerForDelegate(marshal_callback);

            errNum = GARSAVEL_BT_RegisterConnectionStatus(
                p_callback, CallbackParameter);

            return errNum;
        }

        private static void ConvertBTBonding(IntPtr bonding_result, uint CallbackParameter)
        {
            // 296 + 4 = 300 bytes: a device record followed by the uint bonding result.
            int bonding_result_size = BT_DEVICE_SIZE + sizeof(uint);
            BT_BONDING_RESULT non_marshal_bonding_result;
            non_marshal_bonding_result = new BT_BONDING_RESULT();
            
            // 264 = 255-byte name + 8-byte address + 1 pad byte, the same offset GetDevice writes
            // as 255 + 9.
            int autoConnPosition = 264;
            int numServicesPosition = autoConnPosition + 4;
            int devClassPosition = numServicesPosition + 4;
            int reservedPosition = devClassPosition + 4;
            // 276 + 20 = 296, the first byte after the device record, where the bonding result
            // uint begins.
            int bondingResultPosition = reservedPosition + BT_DEVICE_RESERVED;
            byte[] marshal_results = new byte[bonding_result_size];
            Array.Clear(marshal_results, 0, bonding_result_size);
            // Reads exactly 300 bytes from the native pointer. There is no try block, so a failure
            // propagates into the native caller.
            Marshal.Copy(bonding_result, marshal_results, 0, bonding_result_size);

            // Decoded over all 255 bytes without trimming, so the name keeps its trailing NUL
            // characters, unlike the names GetDevice returns.
            non_marshal_bonding_result.btDevice.deviceName = Encoding.UTF8.GetString(marshal_results, 0, BT_SDK_DEVICE_NAME_LEN);

            non_marshal_bonding_result.btDevice.deviceAddress.address = new byte[BT_ADDRESS_LENGTH];
            non_marshal_bonding_result.btDevice.deviceAddress.reserved = new byte[BT_ADDRESS_RESERVED];
            // Only the 6 address bytes at 255 are copied; the 2 reserved bytes at 261 stay zero.
            Array.Copy(marshal_results, BT_SDK_DEVICE_NAME_LEN, non_marshal_bonding_result.btDevice.deviceAddress.address, 0, BT_ADDRESS_LENGTH);
            non_marshal_bonding_result.btDevice.autoConnect = BitConverter.ToUInt32(marshal_results, autoConnPosition);
            non_marshal_bonding_result.btDevice.numServices = BitConverter.ToUInt32(marshal_results, numServicesPosition);
            non_marshal_bonding_result.btDevice.deviceClass.deviceClass0 = marshal_results[devClassPosition];
            non_marshal_bonding_result.btDevice.deviceClass.deviceClass1 = marshal_results[devClassPosition + 1];
            non_marshal_bonding_result.btDevice.deviceClass.deviceClass2 = marshal_results[devClassPosition + 2];
            non_marshal_bonding_result.btDevice.deviceClass.reserved = marshal_results[devClassPosition + 3];
            // The reserved tail at 276 is decoded as a 20-character string with its NULs included.
            non_marshal_bonding_result.btDevice.reserved = Encoding.UTF8.GetString(marshal_results, reservedPosition, BT_DEVICE_RESERVED);
            non_marshal_bonding_result.bondingResult = BitConverter.ToUInt32(marshal_results, bondingResultPosition);
            // Calls whichever delegate either bonding start wrapper stored last.
            _bondingResultCallback(non_marshal_bonding_result, CallbackParameter);
        }

        public static LRDBTERR GARSAVEL_BT_BondingStartBDADDR(
            BT_ADDRESS          deviceAddress, 
            Bonding_Result_Event_Callback callback, uint CallbackParameter)
        {
            LRDBTERR errNum;

            // The address and name variants share this field, so starting a second bonding
            // replaces the handler for the first.
            _bondingResultCallback = callback;
            _Bonding_Result_Event_Callback marshal_callback = new _Bonding_Result_Event_Callback(ConvertBTBonding);
            GCHandle.Alloc(marshal_callback);
            IntPtr p_callback = Marshal.GetFunctionPointerForDelegate(marshal_callback);

            // The address struct goes by value, so its two arrays are marshaled as 8 inline bytes.
            errNum = GARSAVEL_BT_BondingStartBDADDR(
                deviceAddress, 
                p_callback, CallbackParameter);

            return errNum;
        }

        /// <summary>
        /// Starts bonding by name. Like the address variant, the bridge delegate is rooted for the
        /// process lifetime because the result arrives asynchronously.
        /// </summary>
        public static LRDBTERR GARSAVEL_BT_BondingStartDeviceName(
            string              deviceName, 
            Bonding_Result_Event_Callback   callback, uint CallbackParameter)
        {
            LRDBTERR            errNum;

            _bondingResultCallback = callback;
            _Bonding_Result_Event_Callback marshal_callback = new _Bonding_Result_Event_Callback(ConvertBTBonding);
            GCHandle.Alloc(marshal_callback);
            IntPtr p_callback = Marshal.GetFunctionPointerForDelegate(marshal_callback);

            // A 255-byte name buffer. A name whose UTF-8 form is longer throws ArgumentException
            // here, after the handle above has already been allocated and the delegate field
            // replaced.
            byte []   byteName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(byteName, 0, byteName.Length);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteName, 0);

            errNum = GARSAVEL_BT_BondingStartDeviceName(
                byteName, 
                p_callback, CallbackParameter);
            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_SDP_ServiceSearch(
            BT_ADDRESS deviceAddress,
            BT_SERVICE_TYPE[] services,
            uint     numServices,
            ref uint numServicesFound)
        {
            LRDBTERR errorResult;
            // An 80-byte output buffer with room for 20 four-byte service types. Nothing from
            // services is copied into it, so services serves only as output.
            byte[] servicesFound = new byte[BT_SDK_NUM_SERVICES * 4];

            // numServicesFound goes by reference straight into the native call and comes back
            // holding the native count.
            errorResult = GARSAVEL_BT_SDP_ServiceSearch(deviceAddress, servicesFound, numServices, ref numServicesFound);

            // Decodes numServices entries, the count the caller passed in, not numServicesFound.
            // numServices must not exceed 20 or the length of services, otherwise BitConverter or
            // the array index throws after the native call has already run.
            for (int i = 0; i < (numServices * 4); i = i + 4)
            {
                services[i / 4] = (BT_SERVICE_TYPE)BitConverter.ToInt32(servicesFound, i);
            }

            return errorResult;
        }

        public static LRDBTERR GARSAVEL_BT_BondingCancelDeviceName(
            string deviceName)
        {
            LRDBTERR errNum;
            // Same 255-byte name encoding as the bonding start. This call leaves the stored
            // bonding delegate in place.
            byte[]    byteName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(byteName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteName, 0);

            errNum = GARSAVEL_BT_BondingCancelDeviceName(
                byteName);


            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_OBEX_Push(
            string deviceName, 
            string filePath, 
            string fileName)
        {
            LRDBTERR errNum;
        
            // The three buffers are 255 bytes each: device name, source path and file name.
            byte[] byteDevice = new byte[BT_SDK_DEVICE_NAME_LEN];
            byte[] byteSrcPath = new byte[BT_FILEPATH_LENGTH];
            byte[] byteFileName = new byte[BT_SDK_FILE_NAME_LEN];
            
            Array.Clear(byteDevice, 0, BT_SDK_DEVICE_NAME_LEN);
            Array.Clear(byteSrcPath, 0, BT_FILEPATH_LENGTH);
            Array.Clear(byteFileName, 0, BT_SDK_FILE_NAME_LEN);
            
            // Each string is UTF-8. One longer than its buffer throws, and a null string throws
            // before the native call.
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDevice, 0);
            Encoding.UTF8.GetBytes(filePath, 0, filePath.Length, byteSrcPath, 0);
            Encoding.UTF8.GetBytes(fileName, 0, fileName.Length, byteFileName, 0);

            // Each buffer is zero-filled past its string, so the native side finds a zero byte
            // after any value shorter than 255 bytes.
            errNum = GARSAVEL_BT_OBEX_Push(
                byteDevice, 
                byteSrcPath, 
                byteFileName);

            return errNum;
        }

        /// <summary>
        /// FTP push. It is laid out the same way as the OBEX push.
        /// </summary>
        public static LRDBTERR GARSAVEL_BT_OBEX_FTP_Push(
            string deviceName, 
            string filePath, 
            string fileName)
        {
            byte[] byteDeviceName   = new byte[BT_SDK_DEVICE_NAME_LEN];
            byte[] byteSrcPath      = new byte[BT_FILEPATH_LENGTH];
            byte[] byteFileName     = new byte[BT_SDK_FILE_NAME_LEN];

            Array.Clear(byteDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Array.Clear(byteSrcPath, 0, BT_FILEPATH_LENGTH);
            Array.Clear(byteFileName, 0, BT_SDK_FILE_NAME_LEN);

            // Unlike GARSAVEL_BT_OBEX_FTP_GetDirectory, a null argument here throws instead of
            // sending an all-zero buffer.
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDeviceName, 0);
            Encoding.UTF8.GetBytes(filePath, 0, filePath.Length, byteSrcPath, 0);
            Encoding.UTF8.GetBytes(fileName, 0, fileName.Length, byteFileName, 0);

            LRDBTERR errNum = GARSAVEL_BT_OBEX_FTP_Push(
                byteDeviceName,
                byteSrcPath, 
                byteFileName);

            return errNum;
        }
        
        private static void ConvertDirectoryCallback(IntPtr directory_results, uint CallbackParameter)
        {
            BT_FTP_DIRECTORY_RESULT marshal_ftp_directory_result;

            marshal_ftp_directory_result = new BT_FTP_DIRECTORY_RESULT();

            int requestCompletedPos       = 0;
            int changeDirectorySuccessPos = sizeof(uint);
            int parentDirectoryPos        = sizeof(uint) * 2;
            // The directory name starts at 12, after three uints, and fills bytes 12 to 266.
            int directoryNamePos          = sizeof(uint) * 3;
            // 255 + 12 + 1 = 268: one pad byte after the name aligns the entry count.
            int numberDirectoryEntriesPos = BT_SDK_DEVICE_NAME_LEN + sizeof(uint) * 3 + 1;
            // 272: the entry slots start directly after the 4-byte count.
            int directoryEntriesPos       = BT_SDK_DEVICE_NAME_LEN + sizeof(uint) * 4 + 1;

            // 4 + 4 + 4 + 255 + 1 = 268 bytes per entry, including one pad byte.
            int directoryEntrySize        = sizeof(uint) + sizeof(uint) + sizeof(uint) + BT_SDK_DEVICE_NAME_LEN + 1;
            // 272 + 32 × 268 = 8848 bytes are read from the native pointer on every call.
            int totalEntrySize            = directoryEntriesPos + BT_SDK_MAX_FILES * directoryEntrySize;

            byte[] marshal_results = new byte[totalEntrySize];
            Array.Clear(marshal_results, 0, totalEntrySize);
            Marshal.Copy(directory_results, marshal_results, 0, totalEntrySize);

            marshal_ftp_directory_result.requestCompleted       = BitConverter.ToUInt32(marshal_results, requestCompletedPos);
            marshal_ftp_directory_result.changeDirectorySuccess = BitConverter.ToUInt32(marshal_results, changeDirectorySuccessPos);
            marshal_ftp_directory_result.parentDirectory        = BitConverter.ToUInt32(marshal_results, parentDirectoryPos);

            // Decoded over all 255 bytes without trimming, so the name keeps trailing NUL
            // characters; the same holds for every entry name below.
            marshal_ftp_directory_result.directoryName = Encoding.UTF8.GetString(marshal_results, directoryNamePos, BT_SDK_DEVICE_NAME_LEN);

            marshal_ftp_directory_result.numberDirectoryEntries = BitConverter.ToUInt32(marshal_results, numberDirectoryEntriesPos);
            marshal_ftp_directory_result.FTPDirectoryEntries    = new BT_FTP_DIRECTORY_ENTRY[BT_SDK_MAX_FILES];

            // Walks all 32 slots in steps of 268 bytes. Slot 1's FileSize, for example, is at 268
            // + 8 + 272 = 548.
            for (int i = 0; i < (BT_SDK_MAX_FILES * directoryEntrySize); i = i + directoryEntrySize)
            {
                marshal_ftp_directory_result.FTPDirectoryEntries[i / directoryEntrySize].DirectoryEntry = BitConverter.ToUInt32(marshal_results, directoryEntriesPos + i);
                marshal_ftp_directory_result.FTPDirectoryEntries[i / directoryEntrySize].NameLength = BitConverter.ToUInt32(marshal_results, i + (sizeof(uint) + directoryEntriesPos));
                marshal_ftp_directory_result.FTPDirectoryEntries[i / directoryEntrySize].FileSize = BitConverter.ToUInt32(marshal_results, i + (sizeof(uint) * 2 + directoryEntriesPos));
                marshal_ftp_directory_result.FTPDirectoryEntries[i / directoryEntrySize].Name = Encoding.UTF8.GetString(marshal_results, i + (sizeof(uint) * 3 + directoryEntriesPos), BT_SDK_DEVICE_NAME_LEN);
            }


            // Throws NullReferenceException when _directoryCallback is null; that field is set
            // only by GARSAVEL_BT_OBEX_FTP_GetDirectory.
            _directoryCallback(marshal_ftp_directory_result, CallbackParameter);
        }

        public static LRDBTERR GARSAVEL_BT_OBEX_FTP_GetDirectory(
            string deviceName, 
            string remotePath, 
            FTP_Directory_Result_Event_Callback   callback,
            uint CallbackParameter)
        {
            LRDBTERR errNum;
            byte[] byteDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            byte[] byteRemotePath = new byte[BT_FILEPATH_LENGTH];

            Array.Clear(byteDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Array.Clear(byteRemotePath, 0, BT_FILEPATH_LENGTH);

            // Null arguments are allowed here: the matching buffer stays all zeros and is sent
            // that way.
            if (deviceName != null)
                Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDeviceName, 0);
            if (remotePath != null)
                Encoding.UTF8.GetBytes(remotePath, 0, remotePath.Length, byteRemotePath, 0);

            // Set only after encoding succeeds, so an encoding exception leaves the previous
            // directory delegate in place.
            _directoryCallback = callback;
            _FTP_Directory_Result_Event_Callback marshal_callback = new _FTP_Directory_Result_Event_Callback(ConvertDirectoryCallback);
            GCHandle.Alloc(marshal_callback);
            IntPtr p_callback = Marshal.GetFunctionPointerForDelegate(marshal_callback);
            errNum = GARSAVEL_BT_OBEX_FTP_GetDirectory(
                byteDeviceName, 
                byteRemotePath,
                p_callback, CallbackParameter);

            return errNum;
        }
        
        public static LRDBTERR GARSAVEL_BT_OBEX_FTP_SetDirectory(
            string deviceName, 
            string remotePath
            )
        {
            byte[] byteDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            byte[] byteRemotePath = new byte[BT_FILEPATH_LENGTH];

            Array.Clear(byteDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Array.Clear(byteRemotePath, 0, BT_FILEPATH_LENGTH);

            // Both arguments must be non-null here, unlike in GARSAVEL_BT_OBEX_FTP_GetDirectory.
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDeviceName, 0);
            Encoding.UTF8.GetBytes(remotePath, 0, remotePath.Length, byteRemotePath, 0);
            
            LRDBTERR errNum = GARSAVEL_BT_OBEX_FTP_SetDirectory(
                byteDeviceName, 
                byteRemotePath
                );

            return errNum;
        }
        
        public static LRDBTERR GARSAVEL_BT_OBEX_FTP_SetRootDirectory(
            string deviceName
            )
        {
            byte[] byteDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];

            Array.Clear(byteDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);

            // Only the device is named; no path buffer is sent.
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDeviceName, 0);

            LRDBTERR errNum = GARSAVEL_BT_OBEX_FTP_SetRootDirectory(
                byteDeviceName
                );

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_OBEX_FTP_Pull (
            string deviceName, 
            string filePath, 
            string fileName, 
            uint   remoteFileSize)
        {
            byte[] byteDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            byte[] byteLocDirPath = new byte[BT_FILEPATH_LENGTH];
            byte[] byteLocFileName = new byte[BT_SDK_FILE_NAME_LEN];

            Array.Clear(byteDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Array.Clear(byteLocDirPath, 0, BT_FILEPATH_LENGTH);
            Array.Clear(byteLocFileName, 0, BT_SDK_FILE_NAME_LEN);

            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDeviceName, 0);
            Encoding.UTF8.GetBytes(filePath, 0, filePath.Length, byteLocDirPath, 0);
            Encoding.UTF8.GetBytes(fileName, 0, fileName.Length, byteLocFileName, 0);
            // remoteFileSize is passed as given; nothing here checks it.
            LRDBTERR errNum = GARSAVEL_BT_OBEX_FTP_Pull(
                byteDeviceName, 
                byteLocDirPath, 
                byteLocFileName, 
                remoteFileSize);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetAllLocalServices(
            ref BT_SERVICE[] services, ref uint numberOfServices)
        {
            LRDBTERR errNum;
            // 255 + 255 + 34 = 544 bytes per record. The 34 covers four field uints (16), four
            // reserved uints (16) and two pad bytes.
            int serviceSize = BT_SDK_DEVICE_NAME_LEN + BT_FILEPATH_LENGTH + 34;
            int autoConnectPosition         = 0;
            int isEnabledPosition           = sizeof(uint);
            int filePathPosition            = sizeof(uint) + sizeof(uint);
            // 255 + 1 + 8 = 264: the path runs from 8 to 262, and byte 263 is padding.
            int portIdPosition              = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition         = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition         = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            // 255 + 1 + 16 + 255 + 1 = 528: serviceName fills 272 to 526, and byte 527 is padding.
            int reservedPosition            = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;
            // 30 × 544 = 16320 bytes, sized by BT_SDK_NUM_DEVICES.
            byte[] marshal_results = new byte[BT_SDK_NUM_DEVICES * serviceSize];

            // numberOfServices is passed by reference. Its value on return decides how many
            // records are decoded, even when errNum reports failure.
            errNum = GARSAVEL_BT_GetAllLocalServices(marshal_results, ref numberOfServices);

            
            // Record k starts at k × 544. services must already hold numberOfServices elements,
            // and a count above 30 runs past the buffer and throws.
            for (int i = 0; i < (serviceSize * numberOfServices); i = i + serviceSize)
            {
                services[i / serviceSize].autoConnect           = BitConverter.ToUInt32(marshal_results, i + autoConnectPosition);
                services[i / serviceSize].isEnabled             = BitConverter.ToUInt32(marshal_results, i + isEnabledPosition);
                services[i / serviceSize].filePath              = Encoding.UTF8.GetString(marshal_results, i + filePathPosition, BT_FILEPATH_LENGTH).Replace('\0', ' ').Trim();
                services[i / serviceSize].portID                = BitConverter.ToUInt32(marshal_results, i + portIdPosition);
                services[i / serviceSize].serviceType           = (BT_SERVICE_TYPE)BitConverter.ToInt32(marshal_results, i + serviceTypePosition);
                services[i / serviceSize].serviceName           = Encoding.UTF8.GetString(marshal_results, i + serviceNamePosition, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();

                uint[] localReservedBuffer = new uint[BT_SERVICE_RESERVED];
                // Copies 16 bytes from record offset 528 into four uints in machine byte order.
                Buffer.BlockCopy(marshal_results, i + reservedPosition, localReservedBuffer, 0, BT_SERVICE_RESERVED  * sizeof(uint)); //changes byte[] to uint[]
                services[i / serviceSize].reserved              = localReservedBuffer;
            }

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_ModifyLocalServiceByName(
            string serviceName, ref BT_SERVICE serviceConfiguration)
        {
            // The service name key uses a 255-byte buffer sized by BT_SDK_DEVICE_NAME_LEN, which
            // has the same value as BT_SDK_SERVICE_NAME_LEN.
            byte[] byteServiceName = new byte[BT_SDK_DEVICE_NAME_LEN];

            Array.Clear(byteServiceName, 0, byteServiceName.Length);
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, byteServiceName, 0);

            int autoConnectPosition = 0;
            int isEnabledPosition = sizeof(uint);
            int filePathPosition = sizeof(uint) + sizeof(uint);
            int portIdPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            int reservedPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;
            // 255 + 255 + 16 + 16 + 2 = 544 bytes, the service record used elsewhere.
            int totalSize = BT_FILEPATH_LENGTH + BT_SDK_DEVICE_NAME_LEN + (sizeof(uint) * 4) + BT_SERVICE_RESERVED * sizeof(uint) + 2;

            byte[] configBuffer = new byte[totalSize];
            Array.Clear(configBuffer, 0, configBuffer.Length);

            // BitConverter writes each uint in machine byte order, the same order the decoders
            // read.
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.autoConnect), 0, configBuffer, autoConnectPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.isEnabled), 0, configBuffer, isEnabledPosition, sizeof(uint));
            // A null path leaves its 255-byte field at offset 8 all zeros, and likewise for a null
            // name at 272.
            if (serviceConfiguration.filePath != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.filePath, 0, serviceConfiguration.filePath.Length, configBuffer, filePathPosition);
            }
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.portID), 0, configBuffer, portIdPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes((uint)serviceConfiguration.serviceType), 0, configBuffer, serviceTypePosition, sizeof(uint));
            if (serviceConfiguration.serviceName != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.serviceName, 0, serviceConfiguration.serviceName.Length, configBuffer, serviceNamePosition);
            }

            // reserved is copied as given. Four uints fill 528 to 543 exactly, and a longer array
            // throws ArgumentException.
            if (serviceConfiguration.reserved != null)
            {
                Buffer.BlockCopy(serviceConfiguration.reserved, 0, configBuffer, reservedPosition, serviceConfiguration.reserved.Length * sizeof(uint));
            }
            
            // serviceConfiguration is passed by ref but never written back; only the native result
            // code returns.
            LRDBTERR errNum = GARSAVEL_BT_ModifyLocalServiceByName(byteServiceName, configBuffer);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetLocalDeviceStatus(ref BT_LOCAL_DEVICE_STATUS status)
        {
            // Marshal.SizeOf gives 28 bytes for this struct: five 4-byte fields plus the 8-byte
            // address.
            byte[] marshal_results = new byte[Marshal.SizeOf(typeof(BT_LOCAL_DEVICE_STATUS))];
            LRDBTERR errNum = GARSAVEL_BT_GetLocalDeviceStatus(marshal_results);

            // On failure, status is returned untouched, so fields from any earlier use remain.
            if (errNum != LRDBTERR.LRDBTERR_SUCCESS)
            {
                return errNum;
            }

            //***** BT_MODULE_STATE *****

            int deviceAddressPosition = sizeof(uint);
            // 4 + 6 + 2 = 12: the address needs no padding because it ends on a 4-byte boundary.
            int HCIVersionPosition = deviceAddressPosition + BT_ADDRESS_LENGTH + BT_ADDRESS_RESERVED;
            int LMPVersionPosition = HCIVersionPosition + sizeof(uint);
            int radioTypePosition = LMPVersionPosition + sizeof(uint);
            int firmwarePosition = radioTypePosition + sizeof(uint);

            // Fresh arrays are made on each call. Only the 6 address bytes are copied, so reserved
            // stays zeros.
            status.deviceAddress.address = new byte[BT_ADDRESS_LENGTH];
            status.deviceAddress.reserved = new byte[BT_ADDRESS_RESERVED];

            status.moduleState = (BT_MODULE_STATE)BitConverter.ToUInt32(marshal_results, 0);

            Array.Copy(marshal_results, deviceAddressPosition, status.deviceAddress.address, 0, BT_ADDRESS_LENGTH);

            status.HCIVersion = (HCI_VERSION)BitConverter.ToUInt32(marshal_results, HCIVersionPosition);
            status.LMPVersion = (LMP_VERSION)BitConverter.ToUInt32(marshal_results, LMPVersionPosition);
            status.radioType = (BT_RADIOCHIPSET)BitConverter.ToUInt32(marshal_results, radioTypePosition);
            status.firmware = BitConverter.ToUInt32(marshal_results, firmwarePosition);

            return errNum;
        }

        /// <summary>
        /// The UTF-8 bytes are passed with no fixed-size buffer, followed by a NUL.
        /// </summary>
        public static LRDBTERR GARSAVEL_BT_StartServerByName(
            string serviceName)
        {
            // A null name concatenates as empty, so the native side gets a single zero byte.
            // Otherwise the buffer is exactly the UTF-8 length plus one, with no 255-byte limit.
            byte[] byteServiceName = Encoding.UTF8.GetBytes(serviceName + "\0");
            LRDBTERR errNum = GARSAVEL_BT_StartServerByName(byteServiceName);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_StopServerByName(
            string serviceName)
        {
            // Same encoding as StartServerByName, so a name of any length is sent in full.
            byte[] byteServiceName = Encoding.UTF8.GetBytes(serviceName + "\0");
            LRDBTERR    errNum = GARSAVEL_BT_StopServerByName(byteServiceName);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetLocalServiceState(
            string serviceName,
            ref BT_MODULE_STATE serviceState)
        {
            byte[] byteServiceName = new byte[BT_SDK_DEVICE_NAME_LEN];

            Array.Clear(byteServiceName, 0, byteServiceName.Length);
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, byteServiceName, 0);

            // Four zeroed bytes for the state. If the native side writes nothing, the result
            // decodes as 0, STATE_DOWN.
            byte[] marshal_results = new byte[4];
            Array.Clear(marshal_results, 0, marshal_results.Length);

            LRDBTERR errNum = GARSAVEL_BT_GetLocalServiceState(byteServiceName, marshal_results);

            // Decoded whatever errNum is, so callers must check the return code before trusting
            // serviceState.
            serviceState = (BT_MODULE_STATE)BitConverter.ToInt32(marshal_results, 0);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetLocalServiceByName(
            string serviceName, ref BT_SERVICE serviceConfiguration)
        {
            byte[] byteServiceName = new byte[BT_SDK_DEVICE_NAME_LEN];

            Array.Clear(byteServiceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, byteServiceName, 0);
            // The same 544-byte record as the other service wrappers, computed from the field
            // sizes rather than from serviceSize.
            int totalSize = BT_FILEPATH_LENGTH + BT_SDK_DEVICE_NAME_LEN + (sizeof(uint) * 4) + BT_SERVICE_RESERVED * sizeof(uint) + 2;
            int autoConnectPosition = 0;
            int isEnabledPosition = sizeof(uint);
            int filePathPosition = sizeof(uint) + sizeof(uint);
            int portIdPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            int reservedPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;


            byte[] marshal_results = new byte[totalSize];
            Array.Clear(marshal_results, 0, totalSize);
            LRDBTERR errNum = GARSAVEL_BT_GetLocalServiceByName(byteServiceName, marshal_results);
            
            // Fields are decoded only on success, so a failed lookup leaves serviceConfiguration
            // unchanged.
            if (errNum == LRDBTERR.LRDBTERR_SUCCESS)
            {
                serviceConfiguration.autoConnect = BitConverter.ToUInt32(marshal_results, autoConnectPosition);
                serviceConfiguration.isEnabled = BitConverter.ToUInt32(marshal_results, isEnabledPosition);
                // Path and name lose their NUL padding and any spaces at either end.
                serviceConfiguration.filePath = Encoding.UTF8.GetString(marshal_results, filePathPosition, BT_FILEPATH_LENGTH).Replace('\0', ' ').Trim();
                serviceConfiguration.portID = BitConverter.ToUInt32(marshal_results, portIdPosition);
                serviceConfiguration.serviceType = (BT_SERVICE_TYPE)BitConverter.ToInt32(marshal_results, serviceTypePosition);
                serviceConfiguration.serviceName = Encoding.UTF8.GetString(marshal_results, serviceNamePosition, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();
                uint[] localBuffer = new uint[BT_SERVICE_RESERVED];
                Buffer.BlockCopy(marshal_results, reservedPosition, localBuffer, 0, BT_SERVICE_RESERVED * sizeof(uint)); //changes byte[] to uint[]
                serviceConfiguration.reserved = localBuffer;
            }

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_AddSerialPortServer(
            ref BT_SERVICE serviceConfiguration)
        {

            int serviceSize = BT_SDK_DEVICE_NAME_LEN + BT_FILEPATH_LENGTH + 34;
            int autoConnectPosition = 0;
            int isEnabledPosition = sizeof(uint);
            int filePathPosition = sizeof(uint) + sizeof(uint);
            int portIdPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            int reservedPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;

            //Size is as follows: autoConnect, isEnabled, filePath, portId, serviceType, serviceName, reserved
            byte[] configBuffer = new byte[serviceSize];
            Array.Clear(configBuffer, 0, serviceSize);
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.autoConnect), 0, configBuffer, autoConnectPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.isEnabled), 0, configBuffer, isEnabledPosition, sizeof(uint));
            if (serviceConfiguration.filePath != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.filePath, 0, serviceConfiguration.filePath.Length, configBuffer, filePathPosition);
            }
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.portID), 0, configBuffer, portIdPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes((uint)serviceConfiguration.serviceType), 0, configBuffer, serviceTypePosition, sizeof(uint));
            if (serviceConfiguration.serviceName != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.serviceName, 0, serviceConfiguration.serviceName.Length, configBuffer, serviceNamePosition);
            }

            if (serviceConfiguration.reserved != null)
            {
                Buffer.BlockCopy(serviceConfiguration.reserved, 0, configBuffer, reservedPosition, serviceConfiguration.reserved.Length * sizeof(uint)); //changes uint[] to byte[]
            }


            // The buffer is pinned during the call, so the native side can update the record in
            // place.
            LRDBTERR errNum = GARSAVEL_BT_AddSerialPortServer(configBuffer);
        
            // On failure, the caller's struct is left exactly as passed.
            if(errNum != LRDBTERR.LRDBTERR_SUCCESS)
                return errNum;

            // On success, six fields are read back from the same buffer, so values written by the
            // native call reach the caller. reserved is not read back.
            serviceConfiguration.autoConnect        = BitConverter.ToUInt32(configBuffer, autoConnectPosition);
            serviceConfiguration.isEnabled          = BitConverter.ToUInt32(configBuffer, isEnabledPosition);
            serviceConfiguration.filePath           = Encoding.UTF8.GetString(configBuffer, filePathPosition, BT_FILEPATH_LENGTH).Replace('\0', ' ').Trim();
            serviceConfiguration.portID             = BitConverter.ToUInt32(configBuffer, portIdPosition);
            serviceConfiguration.serviceType        = (BT_SERVICE_TYPE)BitConverter.ToInt32(configBuffer, serviceTypePosition);
            serviceConfiguration.serviceName        = Encoding.UTF8.GetString(configBuffer, serviceNamePosition, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_RemoveSerialPortServer(
            string serviceName)
        {
            byte[] byteServiceName = new byte[BT_SDK_DEVICE_NAME_LEN];

            Array.Clear(byteServiceName, 0, BT_SDK_DEVICE_NAME_LEN);

            // Same 255-byte name encoding as the other name keys; a null name throws.
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, byteServiceName, 0);

            LRDBTERR errNum = GARSAVEL_BT_RemoveSerialPortServer(byteServiceName);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_StrToBdAddr(
            string addressStr, 
            ref BT_ADDRESS deviceAddress)
        {
            LRDBTERR errNum;

            // An 18-byte text buffer. New arrays are zero-filled, so the bytes after the string
            // are zeros.
            byte[] byteAddress = new byte[BT_SDK_ADDRESS_LEN];
            // ASCII gives one byte per character, so addressStr.Length bytes are copied. More than
            // 18 characters throws ArgumentException, and a null string throws before the copy.
            Array.Copy(Encoding.ASCII.GetBytes(addressStr), byteAddress, addressStr.Length);

            deviceAddress.address = new byte[BT_ADDRESS_LENGTH];
            deviceAddress.reserved = new byte[BT_ADDRESS_RESERVED];
            // An 8-byte output matching BT_ADDRESS: 6 address bytes, then 2 reserved bytes.
            byte[] marshal_results = new byte[BT_ADDRESS_LENGTH + BT_ADDRESS_RESERVED];
            Array.Clear(marshal_results, 0, BT_ADDRESS_LENGTH + BT_ADDRESS_RESERVED);

            errNum = GARSAVEL_BT_StrToBdAddr(
                byteAddress, 
                marshal_results);
            // The split runs even on failure, so deviceAddress then holds whatever the buffer
            // contains, which is zeros if the native side left it untouched.
            Array.Copy(marshal_results, 0, deviceAddress.address, 0, BT_ADDRESS_LENGTH);
            Array.Copy(marshal_results, BT_ADDRESS_LENGTH, deviceAddress.reserved, 0, BT_ADDRESS_RESERVED);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_BdAddrToStr(
            BT_ADDRESS deviceAddr,
            ref string Str)
        {
            LRDBTERR errNum;

            byte[] marshal_str = new byte[BT_SDK_ADDRESS_LEN];
            Array.Clear(marshal_str, 0, BT_SDK_ADDRESS_LEN);
            // Str is read before the call. It must be non-null, and its bytes are preloaded into
            // the 18-byte buffer; an empty string gives a fully zeroed buffer.
            Array.Copy(Encoding.UTF8.GetBytes(Str), marshal_str, Str.Length);

            errNum = GARSAVEL_BT_BdAddrToStr(
                deviceAddr, 
                marshal_str);
            // All 18 bytes are decoded whatever errNum is, so Str keeps any trailing NUL
            // characters; a 17-character result, for instance, ends with one NUL.
            Str = Encoding.UTF8.GetString(marshal_str, 0, marshal_str.Length);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetStackVersions(
            ref string APIVersion, 
            ref string SDKVersion)
        {
            LRDBTERR errNum;
            byte[] byteApiVersion = new byte[BT_VERSION_LENGTH];
            byte[] byteSDKVersion = new byte[BT_VERSION_LENGTH];

            Array.Clear(byteApiVersion, 0, BT_VERSION_LENGTH);
            Array.Clear(byteSDKVersion, 0, BT_VERSION_LENGTH);

            errNum = GARSAVEL_BT_GetStackVersions(
                byteApiVersion, 
                byteSDKVersion);

            // Both strings are decoded over all 32 bytes with Encoding.Default whatever errNum is,
            // so trailing NULs stay in them.
            APIVersion = Encoding.Default.GetString(byteApiVersion, 0, byteApiVersion.Length);
            SDKVersion = Encoding.Default.GetString(byteSDKVersion, 0, byteSDKVersion.Length);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetVirtualCOMPorts(
            ref uint[] ports, ref uint numberOfPorts)
        {
            LRDBTERR errNum;

            // 10 × 4 = 40 bytes.
            byte[] marshal_results = new byte[BT_MAX_VIRTUAL_PORTS * sizeof(uint)];

            errNum = GARSAVEL_BT_GetVirtualCOMPorts(marshal_results, ref numberOfPorts);

            // Decodes numberOfPorts entries even on failure. ports must have room for them, and a
            // count above 10 runs past the 40-byte buffer and throws.
            for (int i = 0; i < (numberOfPorts * sizeof(uint)); i = i + sizeof(uint))
            {
                ports[i / sizeof(uint)] = BitConverter.ToUInt32(marshal_results, i);
            }

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetSerialPorts(
            ref BT_SERIAL_INFO[] serialInfo, 
            ref uint numberOfPorts)
        {
            LRDBTERR    errNum;
            // Each record is three uints, 12 bytes.
            int serialSize = 3 * sizeof(uint);

            byte[] marshal_results = new byte[BT_SDK_MAX_COM_PORTS * serialSize];

            errNum = GARSAVEL_BT_GetSerialPorts(marshal_results, ref numberOfPorts);

            // Record k starts at 12k. serialInfo must hold numberOfPorts elements, and decoding
            // runs whatever errNum is.
            for (int i = 0; i < (numberOfPorts * serialSize); i = i + serialSize)
            {
                serialInfo[i / serialSize].portNumber = BitConverter.ToUInt32(marshal_results, i);
                serialInfo[i / serialSize].portType = BitConverter.ToUInt32(marshal_results, i + 4);
                serialInfo[i / serialSize].inUse = BitConverter.ToUInt32(marshal_results, i + 8);
            }
            
            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetDevice(
            string deviceName, ref BT_DEVICE deviceConfiguration)
        {
            LRDBTERR errNum;

            byte[] byteDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(byteDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDeviceName, 0);

            // Sized by the managed marshaling size of BT_DEVICE rather than by BT_DEVICE_SIZE. The
            // decoding below reads only offsets below 296.
            byte[] marshal_results = new byte[Marshal.SizeOf(typeof(BT_DEVICE))];

            errNum = GARSAVEL_BT_GetDevice(byteDeviceName, marshal_results);

            // Returns before decoding on failure, leaving deviceConfiguration unchanged.
            if (errNum != LRDBTERR.LRDBTERR_SUCCESS)
                return errNum;

            // 255 + 9 = 264: 8 address bytes and 1 pad byte follow the name.
            int autoConnectPosition     = BT_SDK_DEVICE_NAME_LEN + 9;
            int numServicePosition      = autoConnectPosition + 4;
            int devClassPosition        = numServicePosition + 4;
            int reservedPosition        = devClassPosition + 4;

            deviceConfiguration.deviceAddress.address   = new byte[BT_ADDRESS_LENGTH];
            deviceConfiguration.deviceAddress.reserved  = new byte[BT_ADDRESS_RESERVED];

            deviceConfiguration.deviceName              = Encoding.UTF8.GetString(marshal_results, 0, BT_SDK_DEVICE_NAME_LEN).Replace('\0', ' ').Trim();
            // Only the 6 address bytes at 255 are copied; reserved stays a fresh zero array.
            Array.Copy(marshal_results, BT_SDK_DEVICE_NAME_LEN, deviceConfiguration.deviceAddress.address, 0, BT_ADDRESS_LENGTH);
            deviceConfiguration.autoConnect             = BitConverter.ToUInt32(marshal_results, autoConnectPosition);
            deviceConfiguration.numServices             = BitConverter.ToUInt32(marshal_results, numServicePosition);
            deviceConfiguration.deviceClass.deviceClass0= marshal_results[devClassPosition];
            deviceConfiguration.deviceClass.deviceClass1= marshal_results[devClassPosition + 1];
            deviceConfiguration.deviceClass.deviceClass2= marshal_results[devClassPosition + 2];
            deviceConfiguration.deviceClass.reserved    = marshal_results[devClassPosition + 3];
            // The reserved tail at 276 is decoded untrimmed as 20 characters.
            deviceConfiguration.reserved                = Encoding.UTF8.GetString(marshal_results, reservedPosition, BT_DEVICE_RESERVED);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetAllDevices(
            ref BT_DEVICE[] devices, ref uint numberOfDevices)
        {
            LRDBTERR errNum;
            int nextLocation = 0;
            // 30 × 296 = 8880 bytes.
            byte[] marshal_results = new byte[BT_DEVICE_SIZE * BT_SDK_NUM_DEVICES];
            errNum = GARSAVEL_BT_GetAllDevices(marshal_results, ref numberOfDevices);
            // On failure nothing is decoded, and devices keeps its contents.
            if (errNum != LRDBTERR.LRDBTERR_SUCCESS)
                return errNum;
            int autoConnectPosition     = BT_SDK_DEVICE_NAME_LEN + 9;
            int numServicePosition      = autoConnectPosition + 4;
            int devClassPosition        = numServicePosition + 4;
            int reservedPosition        = devClassPosition + 4;

            // Record i starts at 296i; the third device's class bytes, for example, are at 592 +
            // 272 = 864. devices must hold numberOfDevices elements, and a count above 30 runs
            // past the buffer.
            for (int i = 0; i < numberOfDevices; i++)
            {
                devices[i].deviceName                       = Encoding.UTF8.GetString(marshal_results, nextLocation, BT_SDK_DEVICE_NAME_LEN).Replace('\0', ' ').Trim();
                devices[i].deviceAddress.address            = new byte[BT_ADDRESS_LENGTH];
                devices[i].deviceAddress.reserved           = new byte[BT_ADDRESS_RESERVED];
                Array.Copy(marshal_results, nextLocation + BT_SDK_DEVICE_NAME_LEN, devices[i].deviceAddress.address, 0, BT_ADDRESS_LENGTH);
                devices[i].autoConnect                      = BitConverter.ToUInt32(marshal_results, nextLocation + autoConnectPosition);
                devices[i].numServices                      = BitConverter.ToUInt32(marshal_results, nextLocation + numServicePosition);
                devices[i].deviceClass.deviceClass0         = marshal_results[nextLocation + devClassPosition];
                devices[i].deviceClass.deviceClass1         = marshal_results[nextLocation + devClassPosition + 1];
                devices[i].deviceClass.deviceClass2         = marshal_results[nextLocation + devClassPosition + 2];
                devices[i].deviceClass.reserved             = marshal_results[nextLocation + devClassPosition + 3];
                devices[i].reserved                         = Encoding.UTF8.GetString(marshal_results, nextLocation + reservedPosition, BT_DEVICE_RESERVED);
                nextLocation                                += BT_DEVICE_SIZE; //next available
            }

            return errNum;
        }

        /// <summary>
        /// Connects a service. Both names are UTF-8-encoded into zero-filled 255-byte buffers.
        /// </summary>
        public static LRDBTERR GARSAVEL_BT_ServiceConnect(
            string deviceName, 
            string serviceName)
        {
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            byte[] tempServiceName = new byte[BT_SDK_SERVICE_NAME_LEN];
            Array.Clear(tempServiceName, 0, BT_SDK_SERVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, tempServiceName, 0);
            
            LRDBTERR errNum = GARSAVEL_BT_ServiceConnect(tempDeviceName, tempServiceName);

            return errNum;

        }

        public static LRDBTERR GARSAVEL_BT_ServiceDisconnect(
            string deviceName, 
            string serviceName)
        {
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            byte[] tempServiceName = new byte[BT_SDK_SERVICE_NAME_LEN];
            Array.Clear(tempServiceName, 0, BT_SDK_SERVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, tempServiceName, 0);

            LRDBTERR errNum = GARSAVEL_BT_ServiceDisconnect(
                tempDeviceName, 
                tempServiceName);
            return errNum;
        }

        /// <summary>
        /// Reads all services stored for a remote device and returns the native status. On failure
        /// the native side sets numberOfServices to 0, so no entry is decoded.
        /// </summary>
        public static LRDBTERR GARSAVEL_BT_GetAllRemoteServices(
            string deviceName, 
            ref BT_SERVICE[] profiles, ref uint numberOfServices)
        {
            int autoConnectPosition = 0;
            int isEnablePosition = sizeof(uint);
            int filePathPosition = sizeof(uint) * 2;
            int portIdPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            int reservedPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;

            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            // 20 records of 544 bytes, 10880 bytes in all.
            int serviceSize = BT_SDK_DEVICE_NAME_LEN + BT_FILEPATH_LENGTH + 34; //size of all bytes for BT_SERVICE
            byte[] marshal_results = new byte[BT_SDK_NUM_SERVICES * serviceSize];
            Array.Clear(marshal_results, 0, marshal_results.Length);

            LRDBTERR errNum = GARSAVEL_BT_GetAllRemoteServices(tempDeviceName, marshal_results, ref numberOfServices);

            // Decodes numberOfServices records whatever errNum is. profiles must hold that many,
            // and a count above 20 runs past the buffer.
            for (int i = 0; i < (serviceSize * numberOfServices); i = i + serviceSize)
            {
                profiles[i / serviceSize].autoConnect = BitConverter.ToUInt32(marshal_results, i + autoConnectPosition);
                profiles[i / serviceSize].isEnabled = BitConverter.ToUInt32(marshal_results, i + isEnablePosition);
                profiles[i / serviceSize].filePath = Encoding.UTF8.GetString(marshal_results, i + filePathPosition, BT_FILEPATH_LENGTH).Replace('\0', ' ').Trim();
                profiles[i / serviceSize].portID = BitConverter.ToUInt32(marshal_results, i + portIdPosition);
                profiles[i / serviceSize].serviceType = (BT_SERVICE_TYPE)BitConverter.ToInt32(marshal_results, i + serviceTypePosition);
                profiles[i / serviceSize].serviceName = Encoding.UTF8.GetString(marshal_results, i + serviceNamePosition, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();

                uint[] localBuffer = new uint[BT_SERVICE_RESERVED];
                Buffer.BlockCopy(marshal_results, i + reservedPosition, localBuffer, 0, BT_SERVICE_RESERVED * sizeof(uint));
                profiles[i / serviceSize].reserved = localBuffer;
            }
            
            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_AddRemoteService(
            string deviceName, ref BT_SERVICE serviceConfiguration)
        {
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            int serviceSize = BT_SDK_DEVICE_NAME_LEN + BT_FILEPATH_LENGTH + 34;
            int autoConnectPosition = 0;
            int isEnabledPosition = sizeof(uint);
            int filePathPosition = sizeof(uint) + sizeof(uint);
            int portIdPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            int reservedPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;

            //Size is as follows autoConnect, isEnabled, filePath, portId, serviceType, serviceName, reserved
            byte[] marshal_results = new byte[serviceSize];
            Array.Clear(marshal_results, 0, serviceSize);
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.autoConnect), 0, marshal_results, autoConnectPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.isEnabled), 0, marshal_results, isEnabledPosition, sizeof(uint));
            if (serviceConfiguration.filePath != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.filePath, 0, serviceConfiguration.filePath.Length, marshal_results, filePathPosition);
            }
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.portID), 0, marshal_results, portIdPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes((uint)serviceConfiguration.serviceType), 0, marshal_results, serviceTypePosition, sizeof(uint));
            if (serviceConfiguration.serviceName != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.serviceName, 0, serviceConfiguration.serviceName.Length, marshal_results, serviceNamePosition);
            }
            if (serviceConfiguration.reserved != null)
            {
                Buffer.BlockCopy(serviceConfiguration.reserved, 0, marshal_results, reservedPosition, serviceConfiguration.reserved.Length * sizeof(uint)); //changes uint[] to byte[]
            }

            LRDBTERR errNum = GARSAVEL_BT_AddRemoteService(tempDeviceName, marshal_results);
            // After the call, only serviceName is read back from the buffer, trimmed; the other
            // fields keep the caller's values. This runs whatever errNum is.
            serviceConfiguration.serviceName = Encoding.UTF8.GetString(marshal_results, serviceNamePosition, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_DeleteRemoteServiceByName(
            string deviceName, 
            string serviceName)
        {
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            byte[] tempServiceName = new byte[BT_SDK_SERVICE_NAME_LEN];
            Array.Clear(tempServiceName, 0, BT_SDK_SERVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, tempServiceName, 0);

            LRDBTERR errNum = GARSAVEL_BT_DeleteRemoteServiceByName(
                tempDeviceName, 
                tempServiceName);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_ModifyRemoteServiceByName(
            string deviceName, 
            string serviceName, BT_SERVICE serviceConfiguration)
        {
            // The device and service names select the stored entry. serviceConfiguration is passed
            // by value and encoded below in the same 544-byte layout, so nothing flows back to the
            // caller.
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            byte[] tempServiceName = new byte[BT_SDK_SERVICE_NAME_LEN];
            Array.Clear(tempServiceName, 0, BT_SDK_SERVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, tempServiceName, 0);

            int serviceSize = BT_SDK_DEVICE_NAME_LEN + BT_FILEPATH_LENGTH + 34;
            int autoConnectPosition = 0;
            int isEnabledPosition = sizeof(uint);
            int filePathPosition = sizeof(uint) + sizeof(uint);
            int portIdPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            int reservedPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;

            byte[] marshal_results = new byte[serviceSize];
            Array.Clear(marshal_results, 0, serviceSize);
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.autoConnect), 0, marshal_results, autoConnectPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.isEnabled), 0, marshal_results, isEnabledPosition, sizeof(uint));
            if (serviceConfiguration.filePath != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.filePath, 0, serviceConfiguration.filePath.Length, marshal_results, filePathPosition);
            }
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.portID), 0, marshal_results, portIdPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes((uint)serviceConfiguration.serviceType), 0, marshal_results, serviceTypePosition, sizeof(uint));
            if (serviceConfiguration.serviceName != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.serviceName, 0, serviceConfiguration.serviceName.Length, marshal_results, serviceNamePosition);
            }
            if (serviceConfiguration.reserved != null)
            {
                Buffer.BlockCopy(serviceConfiguration.reserved, 0, marshal_results, reservedPosition, serviceConfiguration.reserved.Length * sizeof(uint)); //changes uint[] to byte[]
            }

            LRDBTERR errNum = GARSAVEL_BT_ModifyRemoteServiceByName(
                tempDeviceName, 
                tempServiceName, marshal_results);

            return errNum;
        }

        /// <summary>
        /// The service type is passed directly as an enum value.
        /// </summary>
        public static LRDBTERR GARSAVEL_BT_DeleteRemoteServiceByType(
            string deviceName, 
            BT_SERVICE_TYPE profileType)
        {
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            LRDBTERR errNum = GARSAVEL_BT_DeleteRemoteServiceByType(tempDeviceName, profileType);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetRemoteServiceByName(
            string deviceName, 
            string serviceName, ref BT_SERVICE serviceConfiguration)
        {
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            byte[] tempServiceName = new byte[BT_SDK_SERVICE_NAME_LEN];
            Array.Clear(tempServiceName, 0, BT_SDK_SERVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(serviceName, 0, serviceName.Length, tempServiceName, 0);

            int serviceSize = BT_SDK_DEVICE_NAME_LEN + BT_FILEPATH_LENGTH + 34;
            int autoConnectPosition = 0;
            int isEnabledPosition = sizeof(uint);
            int filePathPosition = sizeof(uint) + sizeof(uint);
            int portIdPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            int reservedPosition = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;

            byte[] marshal_results = new byte[serviceSize];
            Array.Clear(marshal_results, 0, serviceSize);
            // The caller's current configuration is encoded into the buffer before the call, so
            // any bytes the native side does not overwrite still hold those values.
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.autoConnect), 0, marshal_results, autoConnectPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.isEnabled), 0, marshal_results, isEnabledPosition, sizeof(uint));
            if (serviceConfiguration.filePath != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.filePath, 0, serviceConfiguration.filePath.Length, marshal_results, filePathPosition);
            }
            Array.Copy(BitConverter.GetBytes(serviceConfiguration.portID), 0, marshal_results, portIdPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes((uint)serviceConfiguration.serviceType), 0, marshal_results, serviceTypePosition, sizeof(uint));
            if (serviceConfiguration.serviceName != null)
            {
                Encoding.UTF8.GetBytes(serviceConfiguration.serviceName, 0, serviceConfiguration.serviceName.Length, marshal_results, serviceNamePosition);
            }
            if (serviceConfiguration.reserved != null)
            {
                Buffer.BlockCopy(serviceConfiguration.reserved, 0, marshal_results, reservedPosition, serviceConfiguration.reserved.Length * sizeof(uint)); //changes uint[] to byte[]
            }

            LRDBTERR errNum = GARSAVEL_BT_GetRemoteServiceByName(
                tempDeviceName, 
                tempServiceName, marshal_results);

            // Everything is decoded back whatever errNum is. After a failure, the caller therefore
            // gets its own values or zeros, depending on what the native side left in the buffer.
            serviceConfiguration.autoConnect = BitConverter.ToUInt32(marshal_results, autoConnectPosition);
            serviceConfiguration.isEnabled = BitConverter.ToUInt32(marshal_results, isEnabledPosition);
            serviceConfiguration.filePath = Encoding.UTF8.GetString(marshal_results, filePathPosition, BT_FILEPATH_LENGTH).Replace('\0', ' ').Trim();
            serviceConfiguration.portID = BitConverter.ToUInt32(marshal_results, portIdPosition);
            serviceConfiguration.serviceType = (BT_SERVICE_TYPE)BitConverter.ToInt32(marshal_results, serviceTypePosition);
            serviceConfiguration.serviceName = Encoding.UTF8.GetString(marshal_results, serviceNamePosition, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();

            uint[] localBuffer = new uint[BT_SERVICE_RESERVED];
            Buffer.BlockCopy(marshal_results, reservedPosition, localBuffer, 0, BT_SERVICE_RESERVED * sizeof(uint)); //changes byte[] to uint[]
            serviceConfiguration.reserved = localBuffer;

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetRemoteDeviceName(
            BT_ADDRESS deviceAddress, 
            ref string deviceName)
        {
            LRDBTERR errNum;
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            // deviceName must be non-null, because its current bytes are preloaded into the
            // buffer.
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            errNum = GARSAVEL_BT_GetRemoteDeviceName(
                deviceAddress, 
                tempDeviceName);
            // Decoded and trimmed whatever errNum is; if the native side wrote nothing, the
            // caller's own name comes back.
            deviceName = Encoding.UTF8.GetString(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN).Replace('\0', ' ').Trim();

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetRemoteServiceByType(
            string deviceName, 
            BT_SERVICE_TYPE profileType, 
            ref BT_SERVICE serviceConfiguration)
        {
            LRDBTERR errNum;

            byte[] byteDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(byteDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDeviceName, 0);

            int serviceSize = BT_SDK_DEVICE_NAME_LEN + BT_FILEPATH_LENGTH + 34;
            int autoConnectPosition         = 0;
            int isEnabledPosition           = sizeof(uint);
            int filePathPosition            = sizeof(uint) * 2;
            int portIdPosition              = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 2);
            int serviceTypePosition         = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 3);
            int serviceNamePosition         = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4);
            int reservedPosition            = BT_FILEPATH_LENGTH + 1 + (sizeof(uint) * 4) + BT_SDK_DEVICE_NAME_LEN + 1;

            byte[] marshal_results = new byte[serviceSize];
            Array.Clear(marshal_results, 0, serviceSize);

            errNum = GARSAVEL_BT_GetRemoteServiceByType(
                byteDeviceName, 
                profileType, 
                marshal_results);

            // Decoded whatever errNum is. If a failure leaves the buffer untouched, every field
            // comes back zero or empty and reserved is four zeros.
            serviceConfiguration.autoConnect                = BitConverter.ToUInt32(marshal_results, autoConnectPosition);
            serviceConfiguration.isEnabled                  = BitConverter.ToUInt32(marshal_results, isEnabledPosition);
            serviceConfiguration.filePath                   = Encoding.UTF8.GetString(marshal_results, filePathPosition, BT_FILEPATH_LENGTH).Replace('\0', ' ').Trim();
            serviceConfiguration.portID                     = BitConverter.ToUInt32(marshal_results, portIdPosition);
            serviceConfiguration.serviceType                = (BT_SERVICE_TYPE)BitConverter.ToInt32(marshal_results, serviceTypePosition);
            serviceConfiguration.serviceName                = Encoding.UTF8.GetString(marshal_results, serviceNamePosition, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();

            uint[] localBuffer                              = new uint[BT_SERVICE_RESERVED];
            Buffer.BlockCopy(marshal_results, reservedPosition, localBuffer, 0, BT_SERVICE_RESERVED * sizeof(uint)); //changes byte[] to uint[]
            serviceConfiguration.reserved                   = localBuffer;

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetStoredRemoteDeviceName(
            BT_ADDRESS deviceAddress, 
            ref string deviceName)
        {
            LRDBTERR errNum;

            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            // Same preload-then-decode pattern as GARSAVEL_BT_GetRemoteDeviceName, with a
            // different native entry point; deviceName must be non-null.
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            errNum = GARSAVEL_BT_GetStoredRemoteDeviceName(
                deviceAddress, 
                tempDeviceName);
            deviceName = Encoding.UTF8.GetString(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN).Replace('\0', ' ').Trim();

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetRemoteDeviceStatus(
            string deviceName, 
            ref BT_REMOTE_DEVICE_STATUS status)
        {
            byte[] byteDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(byteDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, byteDeviceName, 0);

            // 2872 bytes: the native remote status record.
            byte[] marshal_results = new byte[BT_REMOTE_DEVICE_STATUS_SIZE];
            Array.Clear(marshal_results, 0, BT_REMOTE_DEVICE_STATUS_SIZE);
            LRDBTERR errNum = GARSAVEL_BT_GetRemoteDeviceStatus(
                byteDeviceName, 
                marshal_results);

            // On failure, status is returned untouched.
            if (errNum != LRDBTERR.LRDBTERR_SUCCESS)
            {
                return errNum;
            }

            // RSSI is the first field, so the name starts at 4.
            int deviceNamePosition         = sizeof(uint);
            int deviceAddressPosition      = deviceNamePosition + BT_SDK_DEVICE_NAME_LEN;
            // 259 + 6 + 2 + 1 = 268: address, reserved bytes and a pad byte.
            int isPairedPosition           = deviceAddressPosition + BT_ADDRESS_LENGTH + BT_ADDRESS_RESERVED + 1;
            int isConnectedPosition        = isPairedPosition + sizeof(uint);
            int numConnectionPosition      = isConnectedPosition + sizeof(uint);
            int connectedServicePosition   = numConnectionPosition + sizeof(uint);
            // 280 + 2550 + 2 = 2832, where the 10 flags begin.
            int isInitiatedConnectionPosition = connectedServicePosition + BT_SDK_SERVICE_NAME_LEN * BT_SDK_NUM_CONNECTIONS + 2;

            status.rssi                     = BitConverter.ToInt32(marshal_results, 0);
            status.deviceName               = Encoding.UTF8.GetString(marshal_results, deviceNamePosition, BT_SDK_DEVICE_NAME_LEN).Replace('\0', ' ').Trim();
            status.deviceAddress.address    = new byte[BT_ADDRESS_LENGTH];
            status.deviceAddress.reserved   = new byte[BT_ADDRESS_RESERVED];

            Array.Copy(marshal_results, deviceAddressPosition, status.deviceAddress.address, 0, BT_ADDRESS_LENGTH);
            status.isPared                  = BitConverter.ToUInt32(marshal_results, isPairedPosition);
            status.isConnected              = BitConverter.ToUInt32(marshal_results, isConnectedPosition);
            status.numConnections           = BitConverter.ToUInt32(marshal_results, numConnectionPosition);

            // Both arrays always get 10 slots. Entries past numConnections stay null and 0.
            status.isInitiatedConnection    = new uint[BT_SDK_NUM_CONNECTIONS];
            status.connectedService         = new string[BT_SDK_NUM_CONNECTIONS];

            int tempConnectedServicePosition = connectedServicePosition;
            int tempIsInitiatedConnectionPosition = isInitiatedConnectionPosition;
            // Decodes numConnections entries, stepping 255 bytes through the names and 4 through
            // the flags. A count above 10 throws IndexOutOfRangeException at the eleventh slot.
            for (int i = 0; i < status.numConnections; i++)
            {
                status.connectedService[i] = Encoding.UTF8.GetString(marshal_results, tempConnectedServicePosition, BT_SDK_SERVICE_NAME_LEN).Replace('\0', ' ').Trim();

                status.isInitiatedConnection[i] = BitConverter.ToUInt32(marshal_results, tempIsInitiatedConnectionPosition);
                tempConnectedServicePosition += BT_SDK_SERVICE_NAME_LEN;
                tempIsInitiatedConnectionPosition += sizeof(uint);
            }

            return errNum;
        }

        /// <summary>
        /// Stores the specified configuration of the device in the Bluetooth configuration database including BD Address of the Device, Device Name, Device Class and Auto-Connect configuration.
        /// </summary>
        public static LRDBTERR GARSAVEL_BT_AddDevice(
            ref BT_DEVICE device)
        {
            //Size is as follows: deviceName, deviceAddress, reserved[2], autoConnect, numServices, deviceClass, reserved
            byte[] configBuffer = new byte[BT_DEVICE_SIZE];
            Array.Clear(configBuffer, 0, BT_DEVICE_SIZE);
            // 264, as in GetDevice: the 255-byte name field, the 8-byte address and one pad byte.
            int autoConnectPosition = 264;
            int numServicePosition = autoConnectPosition + sizeof(uint);
            int devClassPosition = numServicePosition + sizeof(uint);
            int reservedPosition = devClassPosition + sizeof(uint);

            // device.deviceName must be non-null. Its UTF-8 bytes are copied in full, and more
            // than 296 bytes throws.
            byte[] temp = Encoding.UTF8.GetBytes(device.deviceName);

            Array.Copy(temp, 0, configBuffer, 0, temp.Length);
            // device.deviceAddress.address and reserved must be non-null with at least 6 and 2
            // bytes respectively, or Array.Copy throws.
            Array.Copy(device.deviceAddress.address, 0, configBuffer, BT_SDK_DEVICE_NAME_LEN, BT_ADDRESS_LENGTH);
            Array.Copy(device.deviceAddress.reserved, 0, configBuffer, BT_SDK_DEVICE_NAME_LEN + BT_ADDRESS_LENGTH, BT_ADDRESS_RESERVED);
            Array.Copy(BitConverter.GetBytes(device.autoConnect), 0, configBuffer, autoConnectPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(device.numServices), 0, configBuffer, numServicePosition, sizeof(uint));
            configBuffer[devClassPosition] = device.deviceClass.deviceClass0;
            configBuffer[devClassPosition + 1] = device.deviceClass.deviceClass1;
            configBuffer[devClassPosition + 2] = device.deviceClass.deviceClass2;
            configBuffer[devClassPosition + 3] = device.deviceClass.reserved;
            // device.reserved must be non-null and at most 20 characters for the copy to fit
            // within the 296-byte buffer.
            Buffer.BlockCopy(device.reserved.ToCharArray(), 0, configBuffer, reservedPosition, device.reserved.Length);

            // device is passed by ref but not written back.
            LRDBTERR errNum = GARSAVEL_BT_AddDevice(configBuffer);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_ModifyDevice(
            string deviceName, 
            ref BT_DEVICE device)
        {
            // deviceName selects the stored record. The new record is built from device exactly as
            // in AddDevice, with the same non-null requirements.
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            //Size is as follows deviceName, deviceAddress, reserved[2], autoConnect, numServices, deviceClass, reserved
            byte[] configBuffer = new byte[BT_DEVICE_SIZE];
            Array.Clear(configBuffer, 0, BT_DEVICE_SIZE);
            int autoConnectPosition = 264;
            int numServicePosition = autoConnectPosition + sizeof(uint);
            int devClassPosition = numServicePosition + sizeof(uint);
            int reservedPosition = devClassPosition + sizeof(uint);

            byte[] temp = Encoding.UTF8.GetBytes(device.deviceName);

            Array.Copy(temp, 0, configBuffer, 0, temp.Length);
            Array.Copy(device.deviceAddress.address, 0, configBuffer, BT_SDK_DEVICE_NAME_LEN, BT_ADDRESS_LENGTH);
            Array.Copy(device.deviceAddress.reserved, 0, configBuffer, BT_SDK_DEVICE_NAME_LEN + BT_ADDRESS_LENGTH, BT_ADDRESS_RESERVED);
            Array.Copy(BitConverter.GetBytes(device.autoConnect), 0, configBuffer, autoConnectPosition, sizeof(uint));
            Array.Copy(BitConverter.GetBytes(device.numServices), 0, configBuffer, numServicePosition, sizeof(uint));
            configBuffer[devClassPosition] = device.deviceClass.deviceClass0;
            configBuffer[devClassPosition + 1] = device.deviceClass.deviceClass1;
            configBuffer[devClassPosition + 2] = device.deviceClass.deviceClass2;
            configBuffer[devClassPosition + 3] = device.deviceClass.reserved;
            Buffer.BlockCopy(device.reserved.ToCharArray(), 0, configBuffer, reservedPosition, device.reserved.Length);

            LRDBTERR errNum = GARSAVEL_BT_ModifyDevice(
                tempDeviceName, 
                configBuffer);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_DeleteDevice(
            string deviceName)
        {
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);
            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            LRDBTERR errNum = GARSAVEL_BT_DeleteDevice(
                tempDeviceName);

            return errNum;
        }

        public static LRDBTERR GARSAVEL_BT_GetRSSI(
            string deviceName, 
            ref int RSSI)
        {
            byte[] tempDeviceName = new byte[BT_SDK_DEVICE_NAME_LEN];
            Array.Clear(tempDeviceName, 0, BT_SDK_DEVICE_NAME_LEN);

            // The 4-byte buffer starts out holding the caller's RSSI, so if the native side writes
            // nothing, that value comes back unchanged.
            byte[] tempRSSI = BitConverter.GetBytes(RSSI);

            Encoding.UTF8.GetBytes(deviceName, 0, deviceName.Length, tempDeviceName, 0);

            LRDBTERR errNum = GARSAVEL_BT_GetRSSI(
                tempDeviceName, 
                tempRSSI);

            // Decoded whatever errNum is, so callers must check the return code before using RSSI.
            RSSI = BitConverter.ToInt32(tempRSSI, 0);

            return errNum;
        }
        #endregion
    }
}
