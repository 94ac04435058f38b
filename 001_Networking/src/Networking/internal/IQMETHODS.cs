namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Messages of the USB link that its Devices broadcast to every other Device on the link.
    /// </summary>
    public enum IQMETHODS : ushort
    {
        NMSG_NODE_NOTIFY_BROADCAST_REQUEST = 0x8006,
    }
}
