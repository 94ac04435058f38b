/*
 * Exception for errors while creating a storage device. It carries the node's name, address,
 * class, library and product for diagnostics. Callers fill the properties, which are plain get/set
 * fields, after constructing it. ToString builds a multi-line report from them followed by the
 * base exception text. The serialization constructor and GetObjectData carry the name, address,
 * class name and library name through serialization.
 */
#region Using Directives (alphabetic)

using System;
using System.Text;

#endregion Using Directives

namespace TELTANEX.VALRIBEX.Storage.Exceptions
{
    /// <summary>
    /// Serializable, together with the protected (info, context) constructor and the GetObjectData
    /// override, follows the standard pattern for exceptions that are serialized.
    /// </summary>
    [Serializable()]
    public class StorageNodeException : System.ApplicationException
    {
        #region Instance Variables

        private string _nodeName;
        private ushort _nodeAddress;
        private string _className;
        private string _dllName;
        private string _productName;

        #endregion Instance Variables

        #region Constructors

        public StorageNodeException() : base() { }
        public StorageNodeException(string message) : base(message) { }
        public StorageNodeException(string message, System.Exception innerException) : base(message, innerException) { }

        #endregion Constructors

        #region Properties

        public string NodeName
        {
            get
            {
                return _nodeName;
            }
            set
            {
                _nodeName = value;
            }
        }
        public ushort NodeAddress
        {
            get
            {
                return _nodeAddress;
            }
            set
            {
                _nodeAddress = value;
            }
        }
        public string ClassName
        {
            get
            {
                return _className;
            }
            set
            {
                _className = value;
            }
        }
        public string DllName
        {
            get
            {
                return _dllName;
            }
            set
            {
                _dllName = value;
            }
        }
        public string ProductName
        {
            get
            {
                return _productName;
            }
            set
            {
                _productName = value;
            }
        }

        #endregion Properties

        #region Public Operations

        /// <summary>
        /// Example with ClassName empty, ProductName "X", NodeAddress 5 and no DllName: the type
        /// name, the error line, "Type:X" and "Address: 5" on separate lines, then base.ToString(),
        /// which adds the message, any inner exception and the stack trace. A non-empty ClassName
        /// adds a "Class name:" line, and a non-empty DllName appends " from dll ..." before the
        /// base text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sBld = new StringBuilder();

            if (String.IsNullOrEmpty(_className))
            {
                sBld.AppendFormat("{0}\r\nThere was an unrecoverable error creating a storage device:\r\nType:{1}\r\nAddress: {2}\r\n", this.GetType(), _productName, _nodeAddress);
            }
            else
            {
                sBld.AppendFormat("{0}\r\nThere was an unrecoverable error creating a storage device:\r\nType:{1}\r\nAddress: {2}\r\nClass name: {3}\r\n", this.GetType(), _productName, _nodeAddress, _className);
            }

            if (!String.IsNullOrEmpty(_dllName))
            {
                sBld.AppendFormat(" from dll {0}.\r\n", _dllName);
            }

            sBld.Append(base.ToString());

            return sBld.ToString();
        }

        #endregion Public Operations

        #region Serialization

        /// <summary>
        /// Reads back the keys that GetObjectData writes. info.GetString throws
        /// SerializationException if a key is absent.
        /// </summary>
        protected StorageNodeException(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
        : base(info, context)
        {
            if (info != null)
            {
                _nodeName = info.GetString("NodeName");
                _className = info.GetString("ClassName");
                _dllName = info.GetString("DllName");

                //Get the Node Address from the string 
                UInt16 tmp = 0;
                // The address is written as a ushort but read here as a string and parsed. If the
                // text does not parse, for example when it is null, the address becomes 0.
                if (UInt16.TryParse(info.GetString("NodeAddress"), out tmp))
                {
                    _nodeAddress = tmp;
                }
                else
                {
                    _nodeAddress = 0;
                }
            }
        }

        /// <summary>
        /// Calls the base first to store the standard exception data, then stores the four fields
        /// under the same keys the serialization constructor reads.
        /// </summary>
        public override void GetObjectData(
        System.Runtime.Serialization.SerializationInfo info,
        System.Runtime.Serialization.StreamingContext context)
        {
            base.GetObjectData(info, context);
            if (info != null)
            {
                info.AddValue("NodeName", _nodeName);
                info.AddValue("NodeAddress", _nodeAddress);
                info.AddValue("ClassName", _className);
                info.AddValue("DllName", _dllName);
            }
        }

        #endregion Serialization
    }
}
