using System;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Base of the payloads that hold lists, strings or blocks, which the marshaller cannot lay out:
    /// each writes and reads its fields in order with M_IQMESSAGE's helpers. The fields always hold host
    /// values; Twiddle marks the payload as turned to network order, and ToByteArray writes it so.
    /// FromByteArray reads network order and leaves the payload marked as such, so the caller's Twiddle
    /// turns it back, as for the laid-out payloads.
    /// </summary>
    public abstract class M_IQPAYLOAD : M_IQMESSAGE
    {
        private bool _twiddled;

        public override void Twiddle()
        {
            _twiddled = !_twiddled;
        }

        protected abstract void Write(byte[] array, ref int c, bool twiddle);

        protected abstract void Read(byte[] array, ref int c);

        public override int SizeOf()
        {
            return ToByteArray().Length;
        }

        public override byte[] ToByteArray()
        {
            for (int size = 1024; ; size *= 4)
            {
                byte[] array = new byte[size];
                int c = 0;
                try
                {
                    Write(array, ref c, _twiddled);
                }
                catch (Exception e) when ((e is ArrayOverrunException || e is ArgumentException) && size < (1 << 26))
                {
                    continue;
                }
                byte[] bytes = new byte[c];
                Buffer.BlockCopy(array, 0, bytes, 0, c);
                return bytes;
            }
        }

        public override void FromByteArray(byte[] array)
        {
            int c = 0;
            Read(array ?? new byte[0], ref c);
            _twiddled = true;
        }

        /// <summary>
        /// Writes a 16-bit count or value in the order asked.
        /// </summary>
        protected void WriteWord(byte[] array, ushort val, ref int c, bool twiddle)
        {
            ToByteArray(array, val, ref c, twiddle);
        }

        protected ushort ReadWord(byte[] array, ref int c)
        {
            ushort val = 0;
            FromByteArray(array, ref val, ref c, true);
            return val;
        }

        protected uint ReadLong(byte[] array, ref int c)
        {
            uint val = 0;
            FromByteArray(array, ref val, ref c, true);
            return val;
        }

        protected byte ReadByte(byte[] array, ref int c)
        {
            byte val = 0;
            FromByteArray(array, ref val, ref c);
            return val;
        }

        protected string ReadString(byte[] array, ref int c)
        {
            string val = string.Empty;
            FromByteArray(array, ref val, ref c);
            return val;
        }

        protected byte[] ReadBlock(byte[] array, ref int c)
        {
            byte[] val = null;
            FromByteArray(array, ref val, ref c);
            return val;
        }

        /// <summary>
        /// A value preceded by its data type, as state variables and attributes travel.
        /// </summary>
        protected void WriteTypedValue(byte[] array, eSvValueTypes type, object val, ref int c, bool twiddle)
        {
            ToByteArray(array, (byte)type, ref c);
            ToByteArray(array, type, val, ref c, twiddle);
        }

        protected object ReadTypedValue(byte[] array, out eSvValueTypes type, ref int c)
        {
            type = (eSvValueTypes)ReadByte(array, ref c);
            object val = 0;
            FromByteArray(array, type, ref val, ref c, true);
            return val;
        }

        /// <summary>
        /// A HiQnet address: node (2), virtual device (1), object (3).
        /// </summary>
        protected void WriteAddress(byte[] array, IQNetAddress addr, ref int c)
        {
            byte[] bytes = (addr ?? new IQNetAddress()).ToByteArray();
            foreach (byte b in bytes)
                ToByteArray(array, b, ref c);
        }

        protected IQNetAddress ReadAddress(byte[] array, ref int c)
        {
            ushort node = ReadWord(array, ref c);
            byte vd = ReadByte(array, ref c);
            uint obj = (uint)(ReadByte(array, ref c) << 16);
            obj |= ReadWord(array, ref c);
            return new IQNetAddress(node, vd, obj);
        }

        /// <summary>
        /// Network info of the kind the network id names, in network order.
        /// </summary>
        protected void WriteNetInfo(byte[] array, INetInfo netInfo, ref int c)
        {
            if (netInfo != null)
                netInfo.ToByteArray(array, ref c);
        }

        protected INetInfo ReadNetInfo(byte[] array, byte networkID, ref int c)
        {
            INetInfo netInfo;
            switch ((NETWORK_ID)networkID)
            {
                case NETWORK_ID.TCPIP:
                    netInfo = new TCPIPNetworkInfo();
                    break;
                case NETWORK_ID.ETHERNET_AVB:
                    netInfo = new AVBNetworkInfo();
                    break;
                case NETWORK_ID.USB:
                    netInfo = new USBNetInfo();
                    break;
                default:
                    return null;
            }
            if (array.Length < c + netInfo.SizeOf())
                return null;
            netInfo.FromByteArray(array, ref c);
            return netInfo;
        }
    }
}
