namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Indicates the status a request that progresses state.
    /// </summary>
    public enum Status
    {
        /// <summary>
        /// The originator of the request is busy.
        /// </summary>
        Busy,

        /// <summary>
        /// The originator of the request is ready.
        /// </summary>
        Ready
    }

    /// <summary>
    /// Occurs when the a request's state has progressed with respect
    /// to it's status indication.
    /// </summary>
    public delegate void StatusChangedDelegate();
}
