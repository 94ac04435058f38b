namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// HiQnet address constants.
    /// </summary>
    public static class IQConstants
    {
        public const ushort ADDR_BROADCAST = 0xFFFF;
    }
}
