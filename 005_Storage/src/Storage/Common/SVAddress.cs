/*
 * Packs an iQ node id, a 32-bit object id and an SV id into one EightByte value, and unpacks them
 * again. Each property setter writes its BitConverter bytes into fixed byte fields. Each getter
 * reads the same offsets from ToByteArray. Address gets the whole value from lval and replaces it
 * as a whole, so the three parts and the 64-bit form are two views of the same bytes.
 */
using System;
using System.Text;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Provides a class for supporting SVs based on an 
    /// 8 byte / 64 bit address field.
    /// 
    /// This class holds the following data
    /// --------------------------------------
    /// Bytes 0-1: iQ Node Id
    /// Bytes 2-5: Object Id
    /// Bytes 6-7: Unique SV Id
    /// 
    /// This is designed for the Win32 OS
    /// </summary>
    public class SVAddress
    {
        private EightByte _data = new EightByte();

        public SVAddress(IQNetAddress iAddr, ushort svId)
        {
            this.NodeId = iAddr.node;
            this.Obj = iAddr.obj;
            this.SVId = svId;
        }

        public SVAddress(UInt16 node, UInt32 obj, UInt16 svId)
        {
            this.NodeId = node;
            this.Obj = obj;
            this.SVId = svId;
        }

        public SVAddress(ulong input)
        {
            this.Address = input;
        }

        public UInt16 NodeId
        {
            get 
            {
                // Byte order follows BitConverter. On a little-endian machine, NodeId 0x0102 is
                // stored as b0 = 0x02 and b1 = 0x01.
                return BitConverter.ToUInt16(_data.ToByteArray(), 0);
            }
            set
            {
                Byte[] b = BitConverter.GetBytes(value);
                _data.b0 = b[0];
                _data.b1 = b[1];
            }
        }

        public UInt32 Obj
        {
            get
            {
                return BitConverter.ToUInt32(_data.ToByteArray(), 2);
            }
            set
            {
                Byte[] b = BitConverter.GetBytes(value);
                _data.b2 = b[0];
                _data.b3 = b[1];
                _data.b4 = b[2];
                _data.b5 = b[3];
            }
        }

        public UInt16 SVId
        {
            get
            {
                return BitConverter.ToUInt16(_data.ToByteArray(), 6);
            }
            set
            {
                Byte[] b = BitConverter.GetBytes(value);
                _data.b6 = b[0];
                _data.b7 = b[1];
            }
        }

        public UInt64 Address
        {
            get { return _data.lval; }
            // Replaces the whole EightByte rather than patching its bytes, so every part takes its
            // value from the input.
            set { _data = new EightByte(value); }
        }

        /// <summary>
        /// A new IQNetAddress is built on each read. SVId is not part of it.
        /// </summary>
        public IQNetAddress IQAddress
        {
            get
            {
                IQNetAddress addr = new IQNetAddress(this.NodeId, this.Obj);
                return addr;
            }
        }


    }
}
