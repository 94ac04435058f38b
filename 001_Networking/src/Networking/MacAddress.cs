using System.Text;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Helpers for six-byte Ethernet addresses.
    /// </summary>
    public static class MacAddress
    {
        public static string FormatMacAddress(byte[] mac, char separator)
        {
            if (mac == null)
                return string.Empty;
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < mac.Length; i++)
            {
                if (i > 0)
                    sb.Append(separator);
                sb.AppendFormat("{0:X2}", mac[i]);
            }
            return sb.ToString();
        }

        public static bool Equals(byte[] a, byte[] b)
        {
            if (a == null || b == null)
                return a == b;
            if (a.Length != b.Length)
                return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                    return false;
            }
            return true;
        }
    }
}
