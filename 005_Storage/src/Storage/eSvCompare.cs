using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// State variable comparison results
    /// </summary>
    public enum eSvCompare : byte 
    {
        /// <summary>
        /// Comparison results indicated less than
        /// </summary>
        LessThan = 0,
        /// <summary>
        /// Comparison results indicated greater than
        /// </summary>
        GreaterThan,
        /// <summary>
        /// Comparison results indicated equal
        /// </summary>
        EqualTo,
        /// <summary>
        /// Comparison results indicated not compatible
        /// </summary>
        NotComparable
    }
}
