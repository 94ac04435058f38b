using System;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Loaded data object, broken out for memory saving and inteface implementation.
    /// </summary>
    public class SVLoadedData : ISVData, IDisposable
    {
        private eSvValueTypes _dataType = (eSvValueTypes)0xFF;
        private string _Name = String.Empty;
        private ushort _ClassID;
        private ushort _id;
        private object _Min; // System.Object, as ISVData has it
        private object _Max; // System.Object
        private eSvControlLaw _ControlLaw;
        private object _defaultValue;
        private object _Value; // System.Object
        private Byte _AccessRights;
        private bool _isSensor;
        private bool _isModified;
        private bool _isEventType;
        private bool _isProtectedTuning;
        private bool _isReadOnly;

        private bool _IsSerializeable = true;

        private bool _developerIsReadable = true;
        private bool _developerIsWritable = true;


        //Added for testing of the SoundioDrawingEngine. Ordinarily setting the writable flag here would
        //  be a bad idea - storage is factory-managed, and the items will be overwritten when uploading a device.
        //  In the testing situation, though, it is viable to set things like RecallIndex and Tuning to be
        //  developer-writable. 
        public bool DeveloperIsWritable
        {
            get { return _developerIsWritable; }
            set { _developerIsWritable = value; }
        }
        //Added for testing of the SoundioDrawingEngine. 
        public bool DeveloperIsReadable
        {
            get { return _developerIsReadable; }
            set { _developerIsReadable = value; }
        }



        /// <summary>
        /// Represents the accessrights for AdvancedAccessControl lib, where the lowest 4 bits are set.
        /// </summary>
        public byte AccessRights
        {
            get { return _AccessRights; }
            set { _AccessRights = value; }
        }


        /// <summary>
        /// The class id for this state variable
        /// </summary>
        public ushort ClassID
        {
            get { return _ClassID; }
            set { _ClassID = value; }
        }

        /// <summary>
        /// The id for this state variable
        /// </summary>
        public ushort ID
        {
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// The input data type of this state variable.  Caller responsible.
        /// </summary>
        public eSvValueTypes DataType
        {
            get { return _dataType; }
            set { _dataType = value; }
        }		

        /// <summary>
        /// Gets/Sets a state variable name.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }


        /// <summary>
        /// The value as loaded from uploaded datalog
        /// </summary>
        public object Value // System.Object, as ISVData has it
        {
            get { return _Value; }
            set { _Value = value; }
        }
        /// <summary>
        /// The value as loaded from configuration files
        /// </summary>
        public object DefaultValue // System.Object, as ISVData has it
        {
            get { return _defaultValue; }
            set { _defaultValue = value; }
        }

        /// <summary>
        /// The allowed Min value as defined in configuration file
        /// </summary>
        public object Min // System.Object, as ISVData has it
        {
            get { return _Min; }
            set { _Min = value; }
        }
        /// <summary>
        /// The allowed Max value as defined in configuration file
        /// </summary>
        public object Max // System.Object, as ISVData has it
        {
            get { return _Max; }
            set { _Max = value; }
        }

        /// <summary>
        /// Determines if an SV is serializeable
        /// </summary>
        public bool IsSerializeable
        {
            get { return _IsSerializeable; }
            set { _IsSerializeable = value; }
        }

        /// <summary>
        /// The control law is used by Soundweb Lite for set and read operations.
        /// </summary>
        public eSvControlLaw ControlLaw
        {
            get { return _ControlLaw; }
            set { _ControlLaw = value; }
        }

        /// <summary>
        /// Represents SV as a metering value, is readonly.
        /// </summary>
        public bool IsSensor
        {
            get { return _isSensor; }
            set { _isSensor = value; }
        }

        /// <summary>
        /// Represents an SV that is event based Audio Engines.
        /// </summary>
        public bool IsEventType
        {
            get { return _isEventType; }
            set { _isEventType = value; }
        }

        /// <summary>
        /// Indicates whether an SV's value has been modified by the current TeltaNex session.
        /// </summary>
        public bool IsModified
        {
            get { return _isModified; }
            set { _isModified = value; }
        }

        public bool IsProtectedTuning
        {
            get { return _isProtectedTuning; }
            set { _isProtectedTuning = value; }
        }

        public bool IsReadOnly
        {
            get { return _isReadOnly; }
            set { _isReadOnly = value; }
        }

        /// <summary>
        /// Clones a state variable
        /// </summary>
        /// <returns>the cloned state variable</returns>
        private ISVData Clone()
        {
            return new SVLoadedData()
            {
                _AccessRights = this._AccessRights,
                _ClassID = this._ClassID,
                _ControlLaw = this._ControlLaw,
                _dataType = this._dataType,
                _defaultValue = this.MakeCopy(this._defaultValue),
                _developerIsReadable = this._developerIsReadable,
                _developerIsWritable = this._developerIsWritable,
                _id = this._id,
                _isEventType = this._isEventType,
                _isModified = this._isModified,
                _isSensor = this._isSensor,
                _IsSerializeable = this._IsSerializeable,
                _Max = this.MakeCopy(this._Max),
                _Min = this.MakeCopy(this._Min),
                _Name = this._Name,
                _Value = this.MakeCopy(this._Value)
            };
        }

        /// <summary>
        /// Makes a copy of an object
        /// </summary>
        /// <param name="value">the object being copied.</param>
        /// <returns>the copied object</returns>
        private object MakeCopy(object value) // System.Object
        {
            //Makes a copy of any objects like Datasets etc that can change so when Disposing
            //the original the value will still be present on this cloned object
            if (this.DataType == eSvValueTypes.VALRIBEX_OCTSTR_TYPE || this.DataType == eSvValueTypes.VALRIBEX_OCTSTR_TYPE_HUGE)
            {
                return (value as byte[]).Clone();
            }
            return value;
        }

        public void Dispose()
        {
        }
    }
}
