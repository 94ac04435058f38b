using System;
using System.Net;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The TCP/IP network info of a node, 19 bytes on the wire: MAC address (6), DHCP (1),
    /// IP address (4), subnet mask (4), gateway (4). Addresses are kept in network order, so Twiddle has nothing to do.
    /// </summary>
    public class TCPIPNetworkInfo : INetInfo
    {
        public const int Size = 19;

        public byte[] MacAddr = new byte[6];
        public bool UseDHCP;
        public IPAddress IPAddr = IPAddress.Any;
        public IPAddress SubnetMask = IPAddress.Any;
        public IPAddress Gateway = IPAddress.Any;
        public bool foundFlag;

        public TCPIPNetworkInfo()
        {
        }

        public TCPIPNetworkInfo(byte[] bytes)
        {
            int c = 0;
            FromByteArray(bytes, ref c);
        }

        public TCPIPNetworkInfo(byte[] mac, bool useDHCP, IPAddress ip, IPAddress mask, IPAddress gateway)
        {
            MacAddr = (byte[])mac.Clone();
            UseDHCP = useDHCP;
            IPAddr = ip;
            SubnetMask = mask;
            Gateway = gateway;
        }

        public virtual ushort netType
        {
            get { return (ushort)NETWORK_ID.TCPIP; }
        }

        public ushort SizeOf()
        {
            return Size;
        }

        public void Twiddle()
        {
        }

        public void FromByteArray(byte[] array, ref int c)
        {
            if (array == null || array.Length < c + Size)
                throw new ArrayOverrunException(string.Format("Array Overrun in TCPIPNetworkInfo: array.length = {0}  c = {1}", (array == null) ? 0 : array.Length, c), null);
            MacAddr = new byte[6];
            Buffer.BlockCopy(array, c, MacAddr, 0, 6);
            c += 6;
            UseDHCP = array[c++] != 0;
            IPAddr = ReadAddress(array, ref c);
            SubnetMask = ReadAddress(array, ref c);
            Gateway = ReadAddress(array, ref c);
        }

        private static IPAddress ReadAddress(byte[] array, ref int c)
        {
            byte[] b = new byte[4];
            Buffer.BlockCopy(array, c, b, 0, 4);
            c += 4;
            return new IPAddress(b);
        }

        public byte[] ToByteArray()
        {
            byte[] bytes = new byte[Size];
            int c = 0;
            ToByteArray(bytes, ref c);
            return bytes;
        }

        public void ToByteArray(byte[] array, ref int c)
        {
            if (array == null || array.Length < c + Size)
                throw new ArrayOverrunException(string.Format("Array Overrun in TCPIPNetworkInfo: array.length = {0}  c = {1}", (array == null) ? 0 : array.Length, c), null);
            Buffer.BlockCopy(MacAddr, 0, array, c, 6);
            c += 6;
            array[c++] = (byte)(UseDHCP ? 1 : 0);
            foreach (IPAddress a in new IPAddress[] { IPAddr, SubnetMask, Gateway })
            {
                Buffer.BlockCopy(a.GetAddressBytes(), 0, array, c, 4);
                c += 4;
            }
        }
    }
}
