namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The kinds of network interface a node reports.
    /// </summary>
    public enum NetType : uint
    {
        Tcpip = 1
    }
}
