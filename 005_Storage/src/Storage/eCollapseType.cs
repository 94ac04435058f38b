namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// This enumeration type enumerates the different collapse options that are
    /// used for collapsing the parameter window size from within a getInterfaceSize
    /// method.
    /// </summary>
    public enum eCollapseType : int
    {
        /// <summary>
        /// None
        /// </summary>
        None = 0,

        /// <summary>
        /// Do not collapse
        /// </summary>
        Both = 1,

        /// <summary>
        /// Collapse upward
        /// </summary>
        UpOnly = 2,

        /// <summary>
        /// Collapse downward
        /// </summary>
        DnOnly = 3
    } // end enum eCollapseType

} // end namespace TELTANEX.VALRIBEX.Storage
