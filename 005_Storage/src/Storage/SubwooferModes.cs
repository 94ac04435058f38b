using System.ComponentModel;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// This enumeration type enumerates the different discrete and parallel modes of subwoofer operation.
    /// </summary>
    /// <remarks>
    /// NOTE: the Normal state applies only to non-LC systems.
    /// </remarks>
    public enum SubwooferModes
    {
        /// <summary>
        /// The discrete mode specifies that subwoofers are play discrete content.
        /// </summary>
        Discrete = 0, 
        /// <summary>
        /// The parallel mode specifies that the subwoofers play parallel monaural content
        /// </summary>
        Parallel = 1, 
        /// <summary>
        /// The normal mode applies only to non-LC systems.
        /// </summary>
        [Browsable(false)]Normal = 2
    }

} // end namespace
