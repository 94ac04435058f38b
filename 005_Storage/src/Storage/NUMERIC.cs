namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Named numbers the device code compares and counts with.
    /// </summary>
    public static class NUMERIC
    {
        public const int ZERO = 0;
        public const int ONE = 1;
        /// <summary>
        /// Longest file name SaveXml accepts: 259 characters are written, 260 are refused.
        /// </summary>
        public const int TWO_HUNDRED_FIFTY_NINE = 259;
    }
}
