namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The port HiQnet nodes listen on for TCP (and UDP).
    /// </summary>
    public static class HiQnetPorts
    {
        /// <summary>
        /// HiQnet nodes are contacted on this fixed port, so both ends must use the same value.
        /// </summary>
        public const ushort HIQNET_LISTEN_TCP = 3804;
    }
}
