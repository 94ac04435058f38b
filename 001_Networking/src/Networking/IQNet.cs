namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// HiQnet network constants.
    /// </summary>
    public static class IQNet
    {
        /// <summary>
        /// Largest ushort value, 0xFFFF (65535), kept as the broadcast node address.
        /// </summary>
        public const ushort IQNET_BROADCAST_NODE_ADDRESS = 0xFFFF;
    }
}
