namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The value types DiscoveryManager gives the attributes it answers with, numbered as eSvValueTypes numbers them.
    /// </summary>
    public enum SV_VALUE_TYPE : byte
    {
        /// <summary>
        /// Explicit numbers; renumbering one breaks its match with eSvValueTypes.
        /// </summary>
        BINARY32 = 0x05,
        BYTE_ARRAY = 0x08,
        STRING = 0x09
    }
}
