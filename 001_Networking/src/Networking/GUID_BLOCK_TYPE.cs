using System;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// A 16-byte block that names a device or an application (its serial number or GUID).
    /// </summary>
    public class GUID_BLOCK_TYPE
    {
        public byte[] Guid = new byte[16];

        public GUID_BLOCK_TYPE()
        {
        }

        public GUID_BLOCK_TYPE(byte[] guid)
        {
            Guid = (byte[])guid.Clone();
        }

        public override bool Equals(object o)
        {
            GUID_BLOCK_TYPE other = o as GUID_BLOCK_TYPE;
            if (other == null || other.Guid.Length != Guid.Length)
                return false;
            for (int i = 0; i < Guid.Length; i++)
            {
                if (Guid[i] != other.Guid[i])
                    return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            int hash = 17;
            foreach (byte b in Guid)
                hash = hash * 31 + b;
            return hash;
        }

        public override string ToString()
        {
            return BitConverter.ToString(Guid);
        }
    }
}
