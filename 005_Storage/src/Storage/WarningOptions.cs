/*
 * A flag set whose powers of two combine warning priority, type and category.
 */
using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Priority, type and category options for warnings
    /// </summary>
    [Flags]
    public enum WarningOptions
    {
        NoOptions = 0,
        PriorityNone = 1,
        PriorityLow = 2,
        PriorityMedium = 4,
        PriorityHigh = 8,
        TypeInfo = 16,
        TypeWarning = 32,
        TypeError = 64,
        CategoryProtocol = 128,
        CategoryDevice = 256,
        CategoryApplication = 512,
        /// <summary>
        /// Sums to 8+16+32+64+128+256+512 = 1016: high priority with every type and category,
        /// leaving out the None, Low and Medium priorities.
        /// </summary>
        DefaultOptions = PriorityHigh | TypeInfo | TypeWarning | TypeError | CategoryProtocol | CategoryDevice | CategoryApplication
    }
}
