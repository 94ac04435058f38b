namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The USB network info of a node, 9 bytes on the wire: flags (1) and device handle (8, network order).
    /// </summary>
    public class USBNetInfo : INetInfo
    {
        public byte Flags;
        public ulong DeviceHandle;

        public USBNetInfo()
        {
        }

        public USBNetInfo(byte flags, ulong deviceHandle)
        {
            Flags = flags;
            DeviceHandle = deviceHandle;
        }

        public ushort netType
        {
            get { return (ushort)NETWORK_ID.USB; }
        }

        public ushort SizeOf()
        {
            return 9;
        }

        /// <summary>
        /// Nothing to do: both directions already put the handle's high byte first, whatever the
        /// host order.
        /// </summary>
        public void Twiddle()
        {
        }

        public void FromByteArray(byte[] array, ref int c)
        {
            // One flag byte, then eight handle bytes, high byte first; for example, bytes 00 00 00
            // 00 00 00 01 02 give 0x0102.
            Flags = array[c++];
            DeviceHandle = 0;
            for (int i = 0; i < 8; i++)
                DeviceHandle = (DeviceHandle << 8) | array[c++];
        }

        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[SizeOf()];
            int c = 0;
            ToByteArray(bytes, ref c);
            return bytes;
        }

        public void ToByteArray(byte[] array, ref int c)
        {
            // Room for all 9 bytes is checked before any is written, so an overrun leaves the
            // array untouched.
            if (array == null || c < 0 || array.Length < c + SizeOf())
                throw new ArrayOverrunException(string.Format("Array Overrun in USBNetInfo: array.length = {0}  c = {1}", (array == null) ? 0 : array.Length, c), null);
            array[c++] = Flags;
            for (int i = 7; i >= 0; i--)
                array[c++] = (byte)(DeviceHandle >> (8 * i));
        }
    }
}
