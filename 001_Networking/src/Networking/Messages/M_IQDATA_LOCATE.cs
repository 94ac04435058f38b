namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Locate payload: time (2, 0 = off, 0xFFFF = on until told) and the serial number block of the node meant,
    /// laid out as the bridging payload is.
    /// </summary>
    public class M_IQDATA_LOCATE : M_IQDATA_HIQNET_BRIDGING
    {
    }
}
