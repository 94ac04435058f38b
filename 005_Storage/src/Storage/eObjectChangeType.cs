using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// StateVariable object's change type
    /// </summary>
    public enum eObjectChangeType : ulong
    {
        /// <summary>
        /// Change to name of VenueDevice
        /// </summary>
        Name = 1,
        /// <summary>
        /// Change to VenueDevice's flags
        /// </summary>
        Flags = 2,
        /// <summary>
        /// Sent from Node Manager right before disposing
        /// </summary>
        Disposing = 3,
        /// <summary>
        /// May only be sent from StateVariableList's ReceiveChangeNotification/protocol upon disposal 
        /// (where s/he has already been removed from list)
        /// </summary>
        Disposed = 4,

        /// <summary>
        /// Sent over from P2PDevices for Scheduling Purposes.
        /// </summary>
        CurrentDeviceState = 5,

        /// <summary>
        /// Listeners are told before an object lets go of its children (Object.Dispose) ...
        /// </summary>
        ClientDisconnect = 6,

        /// <summary>
        /// ... and after; both pass even while the node is busy.
        /// </summary>
        ClientConnect = 7

    } // end enum eObjectChangeType

} // end TELTANEX.VALRIBEX.Storage
