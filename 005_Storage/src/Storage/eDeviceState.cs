using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The bits of a device's DEVICESTATUS attribute that the node manager keeps; Locate is the bit Node.enDeviceState names.
    /// </summary>
    [Flags]
    public enum eDeviceState : uint
    {
        /// <summary>
        /// Each state is one bit, so a status can hold several at once.
        /// </summary>
        Locked = 1 << 0,
        Online = 1 << 1,
        CheckingSignal = 1 << 2,
        Locate = 1 << 3
    }
}
