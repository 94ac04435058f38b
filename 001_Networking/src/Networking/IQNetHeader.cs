using System;
using System.Text;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// The HiQnet message header, big-endian on the wire:
    /// version (1), header length (1), message length (4, header + payload), source address (6),
    /// destination address (6), message id (2), flags (2), hop count (1), sequence number (2), then,
    /// as the flags say, the error header (code 2, string), the multi-part header (start sequence 2,
    /// bytes remaining 4) and the session number (2).
    /// </summary>
    public class IQNetHeader
    {
        public enum BYTEFIELDS
        {
            VERSION = 0,
            HEADER_LENGTH = 1
        }

        public static byte HEADER_VERSION = 2;
        public const int HEADER_LEN_DEFAULT = 25;
        public const int HEADER_PRE_LEN = 2;
        public const int HEADER_LEN_BEFORE_TYPE_FIELD = 2;
        public const int Flags_f = 20;

        public byte Version = HEADER_VERSION;
        public uint PayloadLen;
        public IQNetAddress Src = new IQNetAddress();
        public IQNetAddress Dest = new IQNetAddress();
        public ushort Method;
        public ushort Flags;
        public byte HopCount;
        public ushort SequenceNum;
        public ushort ErrorCode;
        public string ErrorString = string.Empty;
        public ushort MultiStartSeq;
        public uint MultiBytesRemaining;
        public ushort SessionNo;

        public IQNetHeader()
        {
        }

        public IQNetHeader(IQNetHeader header)
        {
            Version = header.Version;
            PayloadLen = header.PayloadLen;
            Src = new IQNetAddress(header.Src);
            Dest = new IQNetAddress(header.Dest);
            Method = header.Method;
            Flags = header.Flags;
            HopCount = header.HopCount;
            SequenceNum = header.SequenceNum;
            ErrorCode = header.ErrorCode;
            ErrorString = header.ErrorString;
            MultiStartSeq = header.MultiStartSeq;
            MultiBytesRemaining = header.MultiBytesRemaining;
            SessionNo = header.SessionNo;
        }

        public IQNetHeader(byte[] bytes)
        {
            FromByteArray(bytes);
        }

        /// <summary>
        /// Builds the header from its first two bytes and the bytes that follow them.
        /// </summary>
        public IQNetHeader(byte version, byte headerLen, byte[] rest)
        {
            byte[] bytes = new byte[HEADER_LEN_BEFORE_TYPE_FIELD + rest.Length];
            bytes[0] = version;
            bytes[1] = headerLen;
            Buffer.BlockCopy(rest, 0, bytes, HEADER_LEN_BEFORE_TYPE_FIELD, rest.Length);
            FromByteArray(bytes);
        }

        /// <summary>
        /// The header's length on the wire, from the optional parts its flags name.
        /// </summary>
        public byte HeaderLen
        {
            get
            {
                int len = HEADER_LEN_DEFAULT;
                if ((Flags & FLAGS.IQMSGFLAG_ERROR) != 0)
                    len += 2 + StringSize(ErrorString);
                if ((Flags & FLAGS.IQMSGFLAG_MULTIPART) != 0)
                    len += 6;
                if ((Flags & FLAGS.IQMSGFLAG_SESSION_NO) != 0)
                    len += 2;
                return (byte)len;
            }
        }

        public uint TotalPacketLength
        {
            get { return HeaderLen + PayloadLen; }
        }

        private static int StringSize(string s)
        {
            return 2 + 2 * ((s == null) ? 0 : s.Length) + 2;
        }

        public byte[] ToByteArray()
        {
            byte[] b = new byte[HeaderLen];
            int c = 0;
            b[c++] = Version;
            b[c++] = HeaderLen;
            Put(b, ref c, TotalPacketLength, 4);
            Put(b, ref c, Src);
            Put(b, ref c, Dest);
            Put(b, ref c, Method, 2);
            Put(b, ref c, Flags, 2);
            b[c++] = HopCount;
            Put(b, ref c, SequenceNum, 2);
            if ((Flags & FLAGS.IQMSGFLAG_ERROR) != 0)
            {
                Put(b, ref c, ErrorCode, 2);
                string s = ErrorString ?? string.Empty;
                Put(b, ref c, (uint)(s.Length * 2 + 2), 2);
                Encoding.BigEndianUnicode.GetBytes(s, 0, s.Length, b, c);
                c += s.Length * 2 + 2;
            }
            if ((Flags & FLAGS.IQMSGFLAG_MULTIPART) != 0)
            {
                Put(b, ref c, MultiStartSeq, 2);
                Put(b, ref c, MultiBytesRemaining, 4);
            }
            if ((Flags & FLAGS.IQMSGFLAG_SESSION_NO) != 0)
                Put(b, ref c, SessionNo, 2);
            return b;
        }

        /// <summary>
        /// Reads the header from the start of a message; the payload length follows from the message length.
        /// </summary>
        public void FromByteArray(byte[] b)
        {
            int c = 0;
            Version = b[c++];
            c++;
            uint total = Get(b, ref c, 4);
            Src = GetAddress(b, ref c);
            Dest = GetAddress(b, ref c);
            Method = (ushort)Get(b, ref c, 2);
            Flags = (ushort)Get(b, ref c, 2);
            HopCount = b[c++];
            SequenceNum = (ushort)Get(b, ref c, 2);
            if ((Flags & FLAGS.IQMSGFLAG_ERROR) != 0)
            {
                ErrorCode = (ushort)Get(b, ref c, 2);
                int len = (int)Get(b, ref c, 2);
                if (len < 2 || c + len > b.Length)
                    throw new ArrayOverrunException("Bad error string in HiQnet header", null);
                ErrorString = Encoding.BigEndianUnicode.GetString(b, c, len - 2);
                c += len;
            }
            if ((Flags & FLAGS.IQMSGFLAG_MULTIPART) != 0)
            {
                MultiStartSeq = (ushort)Get(b, ref c, 2);
                MultiBytesRemaining = Get(b, ref c, 4);
            }
            if ((Flags & FLAGS.IQMSGFLAG_SESSION_NO) != 0)
                SessionNo = (ushort)Get(b, ref c, 2);
            PayloadLen = (total > HeaderLen) ? total - HeaderLen : 0;
        }

        /// <summary>
        /// True when the bytes hold a whole header of this version, with the optional parts its flags name.
        /// </summary>
        public static bool IsHeaderParseable(byte[] bytes)
        {
            if (bytes == null || bytes.Length < HEADER_LEN_DEFAULT || bytes[(int)BYTEFIELDS.VERSION] != HEADER_VERSION)
                return false;
            int statedLen = bytes[(int)BYTEFIELDS.HEADER_LENGTH];
            if (statedLen < HEADER_LEN_DEFAULT || statedLen > bytes.Length)
                return false;
            try
            {
                return new IQNetHeader(bytes).HeaderLen == statedLen;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static void Put(byte[] b, ref int c, uint val, int size)
        {
            for (int i = size - 1; i >= 0; i--)
                b[c++] = (byte)(val >> (8 * i));
        }

        private static void Put(byte[] b, ref int c, IQNetAddress addr)
        {
            byte[] a = addr.ToByteArray();
            Buffer.BlockCopy(a, 0, b, c, a.Length);
            c += a.Length;
        }

        private static uint Get(byte[] b, ref int c, int size)
        {
            if (c + size > b.Length)
                throw new ArrayOverrunException(string.Format("HiQnet header too short: length = {0}  c = {1}", b.Length, c), null);
            uint val = 0;
            for (int i = 0; i < size; i++)
                val = (val << 8) | b[c++];
            return val;
        }

        private static IQNetAddress GetAddress(byte[] b, ref int c)
        {
            ushort node = (ushort)Get(b, ref c, 2);
            byte vd = (byte)Get(b, ref c, 1);
            return new IQNetAddress(node, vd, Get(b, ref c, 3));
        }

        /// <summary>
        /// The header's bytes as hex.
        /// </summary>
        public string ToBytes()
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in ToByteArray())
                sb.AppendFormat("{0:X2} ", b);
            return sb.ToString();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Version: {0}\r\nHeader Length: {1}\r\nMessage Length: {2}\r\n", Version, HeaderLen, TotalPacketLength);
            sb.AppendFormat("Source: {0}\r\nDestination: {1}\r\n", Src, Dest);
            sb.AppendFormat("Message ID: 0x{0:X4} ({1})\r\nFlags: 0x{2:X4}\r\nHop Count: {3}\r\nSequence Number: {4}", Method, (METHODS)Method, Flags, HopCount, SequenceNum);
            if ((Flags & FLAGS.IQMSGFLAG_ERROR) != 0)
                sb.AppendFormat("\r\nError: {0} {1}", ErrorCode, ErrorString);
            if ((Flags & FLAGS.IQMSGFLAG_MULTIPART) != 0)
                sb.AppendFormat("\r\nMulti-part: start sequence {0}, bytes remaining {1}", MultiStartSeq, MultiBytesRemaining);
            if ((Flags & FLAGS.IQMSGFLAG_SESSION_NO) != 0)
                sb.AppendFormat("\r\nSession Number: {0}", SessionNo);
            return sb.ToString();
        }
    }
}
