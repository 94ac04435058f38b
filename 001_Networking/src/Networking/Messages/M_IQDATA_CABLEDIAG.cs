using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Cable diagnostics request: serial number block of the interface, port count (1), then per port its number (1) and tests (4).
    /// </summary>
    public class M_IQDATA_CABLEDIAG : M_IQPAYLOAD
    {
        public GUID_BLOCK_TYPE Guid = new GUID_BLOCK_TYPE();
        public byte numPorts;
        public byte[] port = new byte[0];
        public uint[] tests = new uint[0];

        protected override void Write(byte[] array, ref int c, bool twiddle)
        {
            ToByteArray(array, Guid, ref c);
            ToByteArray(array, numPorts, ref c);
            for (int i = 0; i < numPorts; i++)
            {
                ToByteArray(array, port[i], ref c);
                ToByteArray(array, tests[i], ref c, twiddle);
            }
        }

        protected override void Read(byte[] array, ref int c)
        {
            Guid = new GUID_BLOCK_TYPE(ReadBlock(array, ref c));
            numPorts = ReadByte(array, ref c);
            port = new byte[numPorts];
            tests = new uint[numPorts];
            for (int i = 0; i < numPorts; i++)
            {
                port[i] = ReadByte(array, ref c);
                tests[i] = ReadLong(array, ref c);
            }
        }
    }
}
