namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Defines interface members that support working with access control
    /// </summary>
    public interface ISVParent : IQueryFromXmlReason
    {
        bool IsOnline { get; }
        bool IsBusy { get; }
        bool AcceptsFlagsNotification { get; }

        /// <summary>
        /// Takes the rights as a raw byte, the same type as ISVData.AccessRights.
        /// </summary>
        bool AccessControlIsWritable(byte AccessRights);

        bool AccessControlIsReadable(byte AccessRights);
    }

}
