namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The flag bits of the HiQnet header.
    /// </summary>
    public static class FLAGS
    {
        public static readonly ushort IQMSGFLAG_REQACK = 0x0001;
        public static readonly ushort IQMSGFLAG_ACK = 0x0002;
        public static readonly ushort IQMSGFLAG_INFORMATION = 0x0004;
        public static readonly ushort IQMSGFLAG_ERROR = 0x0008;
        public static readonly ushort IQMSGFLAG_EVENT = 0x0010;
        public static readonly ushort IQMSGFLAG_GUARANTEED = 0x0020;
        public static readonly ushort IQMSGFLAG_MULTIPART = 0x0040;
        public static readonly ushort IQMSGFLAG_SESSION_NO = 0x0100;
    }
}
