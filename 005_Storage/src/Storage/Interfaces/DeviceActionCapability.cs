using System;

namespace TELTANEX.VALRIBEX.Storage.Interfaces
{
    /// <summary>
    /// What a scheduled-event device can do (IScheduledDeviceInterface); a product narrows what it is handed.
    /// </summary>
    [Flags]
    public enum DeviceActionCapability
    {
        /// <summary>
        /// Only None is defined, so every capability set is currently empty.
        /// </summary>
        None = 0
    }
}
