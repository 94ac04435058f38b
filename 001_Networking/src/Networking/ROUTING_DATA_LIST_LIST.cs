namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The input/output routing of one virtual device, carried as the device sends it.
    /// </summary>
    public struct ROUTING_DATA_LIST_LIST
    {
        public byte[] Data;
    }
}
