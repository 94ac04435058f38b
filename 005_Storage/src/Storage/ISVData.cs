using System;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// This interface provides a set of members that Storage StateVariables needs to
    /// be considered as "Storage-Supported"
    /// </summary>
    public interface ISVData : IDisposable
    {
        #region Properties

        /// <summary>
        /// Gets or sets the Access Rights, a byte value.
        /// </summary>
        byte AccessRights { get; set; }

        /// <summary>
        /// Gets or sets the hex class ID for this parameter,
        /// maps to mfc values found in names_sys.cpp
        /// </summary>
        ushort ClassID { get; set; }

        /// <summary>
        /// Gets or sets the Control Law for this SV
        /// </summary>
        eSvControlLaw ControlLaw { get; set; }

        /// <summary>
        /// Gets or sets the RTL DataType (UINT8, INT32, etc.) for this SV.
        /// </summary>
        eSvValueTypes DataType { get; set; }

        /// <summary>
        /// Gets or sets A Generic Reference for the default value for this parameter
        /// </summary>
        object DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets whether Developers can read this property from an RTL device.
        /// </summary>
        bool DeveloperIsReadable { get; set; }

        /// <summary>
        /// Gets or sets whether Developers can write this property to an RTL device.
        /// </summary>
        bool DeveloperIsWritable { get; set; }

        /// <summary>
        /// Gets or sets the hex ID for this parameter,
        /// maps to mfc values found in names_sys.cpp
        /// </summary>
        ushort ID { get; set; }

        /// <summary>
        /// Gets or sets whether this property is an Event type, ie, Device Name
        /// </summary>
        bool IsEventType { get; set; }

        /// <summary>
        /// Gets or sets whether the state variable has changed from its initial value since it was attached.
        /// </summary>
        bool IsModified { get; set; }

        /// <summary>
        /// Gets or sets whether this SV is a Sensor Type
        /// </summary>
        bool IsSensor { get; set; }

        /// <summary>
        /// Gets or sets whether the SV's IsProtectedTuning flag is set.
        /// </summary>
        bool IsProtectedTuning { get; set; }

        /// <summary>
        /// Gets or sets whether this state variable has a readonly property
        /// </summary>
        bool IsReadOnly { get; set; }

        /// <summary>
        /// Gets or sets whether this state variable is serializeable
        /// </summary>
        bool IsSerializeable { get; set; }

        /// <summary>
        /// Gets or sets a generic reference to the maximum value of this state variable.
        /// </summary>
        object Max { get; set; }

        /// <summary>
        /// Gets or sets a generic reference to the minimum value of this state variable.
        /// </summary>
        object Min { get; set; }

        /// <summary>
        /// Gets or sets the user-friendly name of this state variable.
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Gets or sets the value (stored as a generic reference) of this state variable.
        /// </summary>
        object Value { get; set; }
        #endregion Properties
    }
}
