namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// HiQnet address constants: the broadcast node address, and the mask of an object address's 24 bits
    /// (the top byte is the virtual device).
    /// </summary>
    public static class IQADDRESS
    {
        public const ushort BROADCAST_ADDR = 0xFFFF;
        /// <summary>
        /// Example: 0x01ABCDEF &amp; mask gives 0x00ABCDEF, dropping the top byte.
        /// </summary>
        public const uint LOW_24_BIT_MASK = 0x00FFFFFF;
    }
}
