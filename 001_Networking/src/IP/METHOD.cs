namespace TELTANEX.VALRIBEX
{
    /// <summary>
    /// The message ids IQTCP sends and recognises under their older IQ names, as HiQnet numbers them.
    /// </summary>
    public enum METHOD : ushort
    {
        M_INFO = 0x0000,
        M_SENDDATA = 0x0001,
        M_REQUESTZONE = 0x0004,
        M_GOODBYE = 0x0007,
        M_GETATTR_MULTI = 0x0103,
        M_GET = 0x010D,
        M_SUBSCRIBEEVENTLOG = 0x0115,
        M_EVENTLOGSUBSCRIPTIONDATA = 0x0116
    }
}
