using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// SVFLAGS - Control Object Flags
    ///
    /// DeveloperOnly - This flags indicates that an SV will only show up when the User has Developer access rights to the device
    /// </summary>
    [Flags]
    public enum SVFLAGS : ushort
    {
        None = 0x0000,
        DeveloperOnly = 0x0001,
        Sensor = 0x0002,
        ProtectedTuning = 0x0004,
        Modified = 0x0008,
        EventType = 0x0010,      
        ReadOnly = 0x0020,
    }

    /// <summary>
    /// These enums are HiQnet access memory IDs and are for internal use only. IQMSG_
    /// SET_PROXY is for Sim devices like Audia only.
    /// </summary>
    public enum METHODS : ushort
    {
        IQMSG_DISCO = 0x0000,
        IQMSG_DISCOFAILSAFE = 0x0000,
        IQMSG_DISCOVERRESP = 0x0000,

        IQMSG_GETNETWORKINFO = 0x0002,
        IQMSG_SET_PROXY = 0x0003,
        IQMSG_REQUESTADDRESS = 0x0004,
        IQMSG_ADDRESSUSED = 0x0005,
        IQMSG_SETADDRESS = 0x0006,
        IQMSG_GOODBYE = 0x0007,
        IQMSG_HELLO = 0x0008,
        IQMSG_HIQNET_BRIDGING = 0x000A,

        IQMSG_MULTISVSET = 0x0100,
        IQMSG_MULTIOBJECTSVSET = 0x0101,
        IQMSG_MULTISVSETPERCENT = 0x0102,
        IQMSG_MULTISVGET = 0x0103,
        IQMSG_MULTISVGETPERCENT = 0x0104,
        IQMSG_MULTISVGETVALUESTRING = 0x0105,
        IQMSG_MULTISVBUMP = 0x0106,
        IQMSG_MULTISVBUMPPERCENT = 0x0107,
        IQMSG_MULTISVGETATTRIBUTES = 0x010B,
        IQMSG_MULTISVSETATTRIBUTES = 0x010C,
        IQMSG_GETATTRIBUTES = 0x010D,
        IQMSG_SETATTRIBUTES = 0x010E,
        IQMSG_MULTISVSUBSCRIBE = 0x010F,
        IQMSG_MULTISVSUBSCRIBESTRING = 0x0110,
        IQMSG_MULTISVSUBSCRIBEPERCENT = 0x0111,
        IQMSG_MULTISVUNSUBSCRIBE = 0x0112,
        IQMSG_SVSUBSCRIBEALL = 0x0113,
        IQMSG_SVUNSUBSCRIBEALL = 0x0114,
        IQMSG_SUBSCRIBEEVENTLOG = 0x0115,
        IQMSG_EVENTLOGSUBSCRIPTIONDATA = 0x0116,
        IQMSG_CREATEVD = 0x0117,
        IQMSG_ENDCREATEVD = 0x0118,
        IQMSG_DESCRIBEVD = 0x0119,
        IQMSG_GETVDLIST = 0x011A,

        IQMSG_SETSVLIST = 0x011B,
        IQMSG_GETSVLIST = 0x011C,
        IQMSG_SETOBJECTLIST = 0x011D,
        IQMSG_GETOBJECTLIST = 0x011E,
        IQMSG_GETVDIOLIST = 0x011F,
        IQMSG_SETVDIOLIST = 0x0120,
        IQMSG_GETOBJIOLIST = 0x0121,
        IQMSG_SETOBJIOLIST = 0x0122,
        IQMSG_GETCONTROLTABLE = 0x0123,
        IQMSG_STORE = 0x0124,
        IQMSG_RECALL = 0x0125,
        IQMSG_SETVENUETABLE = 0x0126,
        IQMSG_GETVENUETABLE = 0x0127,
        IQMSG_LOCATE = 0x0129,
        IQMSG_RESET = 0x012A,
        IQMSG_UNSUBSCRIBEEVENTLOG = 0x012B,
        IQMSG_REQUESTEVENTLOG = 0x012C,
        IQMSG_STARTFLASHSESSION = 0x012D,
        IQMSG_ENDFLASHSESSION = 0x012E,
        IQMSG_FLASHERASE = 0x012F,
        IQMSG_FLASHWRITE = 0x0130,
        IQMSG_CABLEDIAG = 0x0131,

        // acknowledgements of the end of a virtual device's creation and description carry the message's own id
        IQMETHOD_END_CREATE_VD_ACK = IQMSG_ENDCREATEVD,
        IQMETHOD_END_DESCRIBE_VD_ACK = IQMSG_DESCRIBEVD,

        // the names the USB link (IQUSB20) uses for the same messages
        IQMETHOD_DISCO = IQMSG_DISCO,
        IQMETHOD_KEEPALIVE = IQMSG_DISCO,
        IQMETHOD_REQUESTADDRESS = IQMSG_REQUESTADDRESS,
        IQMETHOD_SETADDRESS = IQMSG_SETADDRESS,
        IQMETHOD_DISCONNECT = IQMSG_GOODBYE,
        IQMETHOD_LOCATE = IQMSG_LOCATE,
        IQMETHOD_SV_SETV = IQMSG_MULTISVSET,
        // the USB link's own messages: no HiQnet method id of their own, kept apart from the others
        IQMETHOD_LOCATE_INSTANCE = 0x8001,
        IQMETHOD_DELIVERY_CONFIRM_REQUEST = 0x8002,
        NMSG_BROKER_LOGON_SEND_REQUEST = 0x8003,
        NMSG_BROKER_LOGON_SEND_CONFIRM = 0x8004,
        NMSG_NODE_NOTIFY_RESET_CONFIRM = 0x8005,
    }

    /// <summary>
    /// These enums are HiQnet access memory IDs and are for internal use only.
    /// </summary>
    public enum eSvAttributes : byte
    {
        DataType = 0x00,
        Name = 0x01,
        Min = 0x02,
        Max = 0x03,
        ControlLaw = 0x04,
        Flags = 0x05,
        DefaultValue = 0x06,
        ControlPrimitive = 0x07,
        ControlCoordinates = 0x08,
        EncoderMode = 0x09,
        AccessRights = 0x0A
    }

    /// <summary>
    /// These enums are HiQnet access memory IDs and are for internal use only.
    /// </summary>
    public enum eVdAttributes : byte
    {
        ClassName = 0x00,
        Name = 0x01,
        Flags = 0x02
    }

    /// <summary>
    /// These enums are HiQnet access memory IDs and are for internal use only.
    /// </summary>
    public enum eObjAttributes : byte
    {
        ClassName = 0x00,
        Name = 0x01,
        Flags = 0x02
    }

    /// <summary>
    /// These enums are HiQnet access memory IDs and are for internal use only.
    /// </summary>
    public enum eNmAttributes : byte
    {
        ClassName = 0x00,
        Name = 0x01,
        Flags = 0x02,
        SerialNumber = 0x03,
        SoftwareVersion = 0x04,
        DeveloperAccessRights = 0x05,
        HopCount = 0x06,
        VenueTableSize = 0x07,
        UserNameA = 0x08,
        UserNameB = 0x09,
        UserNameC = 0x0A,
        UserNameD = 0x0B,
        UserPasswordA = 0x0C,
        UserPasswordB = 0x0D,
        UserPasswordC = 0x0E,
        UserPasswordD = 0x0F,
        AddressMode = 0x10,
        AdminPassword = 0x11,
        DevFuncPermsA = 0x12,
        DevFuncPermsB = 0x13,
        DevFuncPermsC = 0x14,
        DevFuncPermsD = 0x15,
        ConfigState = 0x16,
        DeviceState = 0x17,
        VenueData = 0x18,
        ContainerId = 0x19,
        ContainerPosition = 0x1A,
        ContainerType = 0x1B,
        ContainerGUID = 0x1C,

        // The names NodeManager (005) writes for the same attributes.
        ID = Name, RemoteConfigState = ConfigState, ChannelContrainers = VenueData, ContainerGuid = ContainerGUID,
        DiscoveryResponse = 0x1D, // received with the attributes and ignored by NodeManager
        // ... DetectedNode writes,
        CLASS_NAME = ClassName, NODE_NAME = Name, SERIAL_NO = SerialNumber, SW_VERSION = SoftwareVersion, ADMIN_PWD = AdminPassword,
        CONFIG_STATE = ConfigState, DEVICE_STATE = DeviceState, VENUE_GROUP = VenueData, CONTAINER_ID = ContainerId,
        CONTAINER_POSITION = ContainerPosition, CONTAINER_TYPE = ContainerType, CONTAINER_GUID = ContainerGUID,
        // ... and DiscoveryManager writes.
        NM_ATTR_CLASSNAME = ClassName, NM_ATTR_NAME = Name, NM_ATTR_SWVERSION = SoftwareVersion, NM_ATTR_ADMINPASSWORD = AdminPassword,
        NM_ATTR_CONFIGSTATE = ConfigState, NM_ATTR_DEVICESTATUS = DeviceState, NM_ATTR_ADDRESS = AddressMode,
        NM_ATTR_APPGUID = SerialNumber, // a node's GUID block
        // The venue data of venue-data-V3 devices, after the attributes above.
        NM_ATTR_VENUEDATA_LOCATION = 0x1E, NM_ATTR_VENUEDATA_VENUE = 0x1F, NM_ATTR_VENUEDATA_DEVICE_CATEGORY = 0x20,
        NM_ATTR_VENUEDATA_DESCRIPTION = 0x21, NM_ATTR_VENUEDATA_RECALLZONE = 0x22, NM_ATTR_VENUEDATA_VERSION = 0x23,
        NM_ATTR_VENUEDATA_PERSISTENTDATASTORAGE = 0x24, NM_ATTR_VENUEDATA_MAXPERSISTENDATASTORAGE = 0x25,
        NM_ATTR_VENUEDATA_SEQUENTIALDATASTORAGE = 0x26
    }

    /// <summary>
    /// These enums are HiQnet access memory IDs and are for internal use only.
    /// </summary>
    public enum eSvValueTypes : byte
    {
        Byte = 0x00,	/* S8 */
        UByte = 0x01,	/* U8 */
        Word = 0x02,	/* S16 */
        UWord = 0x03,	/* U16 */
        Long = 0x04,	/* S32 */
        ULong = 0x05,	/* U32 */
        Float = 0x06,	/* float */
        Dfloat = 0x07,	/* double */
        Block = 0x08,	/* int, ptr - obsolete */
        String = 0x09,	/* Null terminated string */
        Long64 = 0x0A,	/* S64 */
        ULong64 = 0x0B,	/* U64 */
        BigBlock = 0x0C,	/* int, ptr*/
        Custom = 0xFE,
        Undefined = 0xFF,

        // The names 005_Storage writes for the same types (by size and meaning).
        INT8 = Byte, SByte = Byte,
        UINT8 = UByte, Unsigned8 = UByte,
        INT16 = Word,
        UINT16 = UWord, Unsigned16 = UWord, eUInt16 = UWord,
        INT32 = Long, Int = Long,
        UINT32 = ULong, Unsigned32 = ULong, UInt = ULong, Uint = ULong, M_UINT32 = ULong,
        FLOAT32 = Float,
        FLOAT64 = Dfloat,
        STRING = String, eString = String, M_BYTE_STR = String,
        INT64 = Long64,
        UINT64 = ULong64,
        VAR_LENGTH = Block, Binary = Block, M_UINT8_ARRAY = Block, ArrayChar = Block, ArrayInt = Block, ArrayShort = Block,
        VALRIBEX_OCTSTR_TYPE = Block, PVHP_STRING = Block,
        PARAMETERS = BigBlock, VALRIBEX_OCTSTR_TYPE_HUGE = BigBlock, PVHP_LARGE_STRING = BigBlock,
        UNKNOWN_ = Undefined
    }

    /// <summary>
    /// Logging mask to specify the type of messages that you want to view.
    ///
    /// Error - Displays only the errors
    /// Info - Displays the main informational messages
    /// Debug - Displays basic debug information
    /// GTSend - Displays HiQnet TCP/IP messages that have been sent
    /// GTRecv - Displays HiQnet TCP/IP messages that have been received
    /// DGSend - Displays UDP/IP messages that have been sent
    /// DGRecv - Displays UDP/IP messages that have been received
    ///
    /// </summary>
    public enum NetMsgTypes : byte
    {
        Error = 0x00,
        Info = 0x01,
        Debug = 0x02,
        GTSend = 0x04,
        GTRecv = 0x08,
        DGSend = 0x10,
        DGRecv = 0x20
    }

    /// <summary>
    /// These enums are HiQnet access memory IDs and are for internal use only.
    /// </summary>
    [Flags]
    public enum eDeviceStateFlags : ulong
    {
        DEVICE_NEEDS_FLASH = 0x0000000000000001UL,
        DEVICE_FLASHING = 0x0000000000000002UL,
        DEVICE_NEEDS_REBOOT = 0x0000000000000004UL,
        DEVICE_IS_LOCATING = 0x0000000000000008UL
    }

    /// <summary>
    /// This is an interface for defining an object that stores HiQnet Node Address information for a device.
    /// </summary>
    public interface NodeAddressAccessor
    {
        /// <summary>
        /// Gets the nodeAddress for the device in question.
        /// </summary>
        /// <returns>Device Node Address</returns>
        ushort GetNodeAddress();
    }

    /// <summary>
    /// This structure defines a HiQnet cable diagnostics response for a single port.
    /// </summary>
    public struct cableDiag_data
    {
        public BitArray tests;
        public BitArray unsup_tests;
        public byte revision;
        public byte vendor;
        public byte port;
        public byte rj11;
        public byte[] status;
        public BitArray[] crosstalk;
        public cd_length length;
        public cd_length faults;
        public byte[] swap;
        public byte[] polarity;
        public cd_length skew;
    }

    /// <summary>
    /// This structure defines a HiQnet cable diagnostics length for a single port.
    /// </summary>
    public struct cd_length
    {
        public byte multiplier;
        public UInt16[] len;
        public UInt16 accuracy;
    }

    public enum eSubscriptionType : byte
        {
            SUBSCRIBE_ALL = 0,
            SUBSCRIBE_NON_SENSOR,
            SUBSCRIBE_SENSOR
        };
        public enum eMeterSubscriptionRate : int
        { SUBSCRIPTION_RATE_MIN = 50,
            SUBSCRIPTION_RATE_MAX = 500
        };
}
