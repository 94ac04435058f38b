using System;
using System.Globalization;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A HiQnet address: node (16 bits), virtual device (8 bits) and object (24 bits).
    /// Node 0xFFFF is the broadcast address.
    /// </summary>
    public class IQNetAddress
    {
        public ushort node;
        public byte vd;
        public uint obj;

        public IQNetAddress()
        {
        }

        public IQNetAddress(ushort node)
        {
            this.node = node;
        }

        /// <summary>
        /// The object address as the devices number it: the virtual device in the top byte, the object below.
        /// </summary>
        public IQNetAddress(ushort node, uint obj)
        {
            this.node = node;
            this.vd = (byte)(obj >> 24);
            this.obj = obj & 0x00FFFFFF;
        }

        public IQNetAddress(ushort node, byte vd, uint obj)
        {
            this.node = node;
            this.vd = vd;
            this.obj = obj & 0x00FFFFFF;
        }

        public IQNetAddress(IQNetAddress address)
        {
            node = address.node;
            vd = address.vd;
            obj = address.obj;
        }

        /// <summary>
        /// Reads an address written by ToString().
        /// </summary>
        public IQNetAddress(string address)
        {
            string[] parts = address.Split('.');
            node = ushort.Parse(parts[0], NumberStyles.HexNumber);
            vd = byte.Parse(parts[1], NumberStyles.HexNumber);
            obj = uint.Parse(parts[2], NumberStyles.HexNumber);
        }

        public uint Obj
        {
            get { return obj; }
            set { obj = value; }
        }

        /// <summary>
        /// The six address bytes in network order.
        /// </summary>
        public byte[] ToByteArray()
        {
            return new byte[] { (byte)(node >> 8), (byte)node, vd, (byte)(obj >> 16), (byte)(obj >> 8), (byte)obj };
        }

        public override string ToString()
        {
            return string.Format("{0:X4}.{1:X2}.{2:X6}", node, vd, obj);
        }

        public override bool Equals(object o)
        {
            IQNetAddress other = o as IQNetAddress;
            return other != null && other.node == node && other.vd == vd && other.obj == obj;
        }

        public override int GetHashCode()
        {
            return (node << 16) ^ (vd << 24) ^ (int)obj;
        }
    }
}
