using System;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Tests
{
    [TestFixture]
    public class NetworkingTests
    {
        [Test]
        public void HeaderIsWrittenBigEndianWithTheOptionalPartsItsFlagsName()
        {
            IQFRAME frame = new IQFRAME();
            IQNetHeader h = frame.Header;
            h.Src = new IQNetAddress(0x1234, 0x01000056);
            h.Dest = new IQNetAddress(0xFFFF);
            h.Method = (ushort)METHODS.IQMSG_MULTISVSET;
            h.Flags = (ushort)(FLAGS.IQMSGFLAG_ERROR | FLAGS.IQMSGFLAG_MULTIPART | FLAGS.IQMSGFLAG_SESSION_NO);
            h.HopCount = 5;
            h.SequenceNum = 0x0A0B;
            h.ErrorCode = 9;
            h.ErrorString = "no";
            h.MultiStartSeq = 0x0A0B;
            h.MultiBytesRemaining = 0x010203;
            h.SessionNo = 0x7788;
            frame.Payload = new byte[10];

            byte[] b = h.ToByteArray();
            // 25 + error (2 + 2 + 2 chars + null) + multi-part 6 + session 2
            Assert.AreEqual(25 + 10 + 6 + 2, b.Length);
            Assert.AreEqual(new byte[] { 2, (byte)b.Length, 0, 0, 0, (byte)(b.Length + 10) }, Slice(b, 0, 6));
            Assert.AreEqual(new byte[] { 0x12, 0x34, 0x01, 0x00, 0x00, 0x56, 0xFF, 0xFF, 0, 0, 0, 0, 0x01, 0x00 }, Slice(b, 6, 14));
            Assert.AreEqual(b[IQNetHeader.Flags_f + 1], 0x48);
            Assert.AreEqual(new byte[] { 0, 9, 0, 6, 0, (byte)'n', 0, (byte)'o', 0, 0 }, Slice(b, 25, 10));
            Assert.AreEqual(new byte[] { 0x0A, 0x0B, 0, 1, 2, 3, 0x77, 0x88 }, Slice(b, 35, 8));

            Assert.IsTrue(IQNetHeader.IsHeaderParseable(b));
            IQNetHeader read = new IQNetHeader(b[0], b[1], Slice(b, 2, b.Length - 2));
            Assert.AreEqual(h.ToString(), read.ToString());
            Assert.AreEqual(10, read.PayloadLen);

            b[1]--;
            Assert.IsFalse(IQNetHeader.IsHeaderParseable(b));
            Assert.IsFalse(IQNetHeader.IsHeaderParseable(Slice(b, 0, 24)));
        }

        [Test]
        public void AddressesSplitTheVirtualDeviceFromTheObjectAndReadTheirText()
        {
            IQNetAddress a = new IQNetAddress(7, 0x03000010);
            Assert.AreEqual(3, a.vd);
            Assert.AreEqual(0x10u, a.Obj);
            Assert.AreEqual(a, new IQNetAddress(a.ToString()));
            Assert.AreNotEqual(a, new IQNetAddress(7, 0x10));
        }

        [Test]
        public void StateVariablesTravelWithTheirTypesInNetworkOrder()
        {
            M_IQDATA_MULTISVSET set = new M_IQDATA_MULTISVSET();
            set.SvList = new SV_DATA_VAL[] {
                new SV_DATA_VAL(0x0102, eSvValueTypes.UWord, (ushort)0x0304),
                new SV_DATA_VAL(2, eSvValueTypes.Float, -1.5f),
                new SV_DATA_VAL(3, eSvValueTypes.String, "Amp"),
                new SV_DATA_VAL(4, eSvValueTypes.Block, new byte[] { 9, 8 }) };
            set.Twiddle();
            byte[] bytes = set.ToByteArray();
            Assert.AreEqual(new byte[] { 0, 4, 0x01, 0x02, (byte)eSvValueTypes.UWord, 0x03, 0x04 }, Slice(bytes, 0, 7));

            M_IQDATA_MULTISVSET read = new M_IQDATA_MULTISVSET();
            read.FromByteArray(bytes);
            read.Twiddle();
            for (int i = 0; i < set.SvList.Length; i++)
            {
                Assert.AreEqual(set.SvList[i].ID, read.SvList[i].ID);
                Assert.AreEqual(set.SvList[i].Type, read.SvList[i].Type);
                Assert.AreEqual(set.SvList[i].Val, read.SvList[i].Val);
            }

            // the disco's fixed part ends where the network info begins; its network id is the last byte
            M_IQINFO_DISCO disco = new M_IQINFO_DISCO();
            disco.NetworkID = 1;
            disco.Twiddle();
            Assert.AreEqual(28, disco.SizeOf());
            Assert.AreEqual(1, disco.ToByteArray()[27]);
        }

        private static byte[] Slice(byte[] b, int start, int length)
        {
            byte[] r = new byte[length];
            Array.Copy(b, start, r, 0, length);
            return r;
        }
    }
}
