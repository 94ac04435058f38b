using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// StateVariable object's change type
    /// </summary>
    public enum eSvChangeType : byte
    {
        /// <summary>
        /// Change to object's DataType
        /// </summary>
        DataType = 0,
        /// <summary>
        /// Change to object's Name
        /// </summary>
        Name = 1,
        /// <summary>
        /// Change to object's Min
        /// </summary>
        Min = 2,
        /// <summary>
        /// Change to object's Max
        /// </summary>
        Max = 3,
        /// <summary>
        /// Change to object's ControlLaw
        /// </summary>
        ControlLaw = 4,
        /// <summary>
        /// Change to object's write-protect/other flags
        /// </summary>
        Flags = 5,
        /// <summary>
        /// Change to object's DefaultValue
        /// </summary>
        DefaultValue = 6,
        /// <summary>
        /// Change to object's ControlPrimitive
        /// </summary>
        ControlPrimitive = 7,
        /// <summary>
        /// Change to object's ControlCoordinates
        /// </summary>
        ControlCoordinates = 8,
        /// <summary>
        /// Change to object's EncoderMode
        /// </summary>
        EncoderMode = 9,
        /// <summary>
        /// Change to object's Access Rights
        /// </summary>
        AccessRights = 10,
        /// <summary>
        /// Change to object's Value
        /// </summary>
        Value = 11,
        /// <summary>
        /// Object has been disposed
        /// </summary>
        Disposed = 12,
        /// <summary>
        /// Change to object's Permission
        /// </summary>
        Permissions = 13

    } // end enum eSvChangeType

} // end TELTANEX.VALRIBEX.Storage
