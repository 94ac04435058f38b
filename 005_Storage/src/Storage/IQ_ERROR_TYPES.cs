namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// HiQnet error-header codes an Object sends back; a message whose handling threw is answered as an invalid value (7).
    /// </summary>
    public enum IQ_ERROR_TYPES : ushort
    {
        IQ_EXCEPTION_RECEIVED = 0x0007
    }
}
