namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
    /// <summary>
    /// The log types of the event log's fixed sources.
    /// </summary>
    public static class TELTANEX_EVENT_LOG_CONSTANTS
    {
        /// <summary>
        /// Same value as the logType member, so it can be used wherever a logType is expected.
        /// </summary>
        public const logType TELTANEX_VIA_ETHERNET = logType.TELTANEX_VIA_ETHERNET;
    }
}
