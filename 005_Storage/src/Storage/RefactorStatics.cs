namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Program-wide switches discovery reads; SecondSAAttachingToHiQnetListener: this program shares the HiQnet
    /// Listener with another one already attached, so it opens no serial or USB connections of its own.
    /// </summary>
    public static class RefactorStatics
    {
        /// <summary>
        /// A plain static field: one process-wide value, false until something sets it.
        /// </summary>
        public static bool SecondSAAttachingToHiQnetListener;
    }
}
