namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// For passing which mode synchronization occurred in when generating XML
    /// and synchronizing to/from real hardware
    /// </summary>
    public interface IQueryFromXmlReason
    {
        /// <summary>
        /// Gets the main from xml sync reason
        /// </summary>
        SyncReasonType FromXmlReason { get; }

        /// <summary>
        /// Gets the sub from xml sync reason subtype
        /// </summary>
        FileLoadReasonSubtype FromXmlReasonSubtype { get; }
    }
}
