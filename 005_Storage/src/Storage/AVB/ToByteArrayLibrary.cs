/*
 * Writes unsigned integers, single bytes and length-prefixed strings into a caller-sized byte
 * array at cursor c, moving c past each field so that calls can be chained to build a packed
 * buffer. Numeric values go through EightByte or TwoByte, are Twiddled when asked, and are copied
 * out one byte at a time. Any failure is rethrown as ArrayOverrunException with the array length
 * and cursor, and bytes already written stay in the array.
 */
using System;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    class ToByteArrayLibrary
    {
        public static void ToByteArray(byte[] array, ulong val, ref int c, bool twiddle)
        {
            try
            {
                EightByte lx = new EightByte(val);
                if (twiddle)
                {
                    lx.Twiddle();
                }
                for (int i = 0; i < 8; i++)
                {
                    array[c++] = lx[i];
                }
            }
            catch (Exception ex)
            {
                throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", array == null ? 0 : array.Length, c), ex);
            }
        }

        public static void ToByteArray(byte[] array, ushort val, ref int c, bool twiddle)
        {
            try
            {
                TwoByte lx = new TwoByte(val);
                if (twiddle)
                {
                    lx.Twiddle();
                }
                for (int i = 0; i < 2; i++)
                {
                    array[c++] = lx[i];
                }
            }
            catch (Exception ex)
            {
                throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", array == null ? 0 : array.Length, c), ex);
            }
        }

        public static void ToByteArray(byte[] array, byte val, ref int c)
        {
            try
            {
                array[c++] = val;
            }
            catch (Exception ex)
            {
                throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", array == null ? 0 : array.Length, c), ex);
            }
        }

        public static void ToByteArray(byte[] array, string val, ref int c)
        {
            try
            {
                // A null or empty string is written as the fixed four bytes 0, 2, 0, 0, so the
                // array needs at least four free bytes from c.
                if (val == null || val == "")
                {
                    array[c++] = 0;
                    array[c++] = 2;
                    array[c++] = 0;
                    array[c++] = 0;
                }
                else
                {
                    // The length counts two bytes per char plus the two trailing zero bytes, and
                    // it is always Twiddled here; for "AB" it is 6, so the whole field takes 2 + 6
                    // = 8 bytes.
                    TwoByte lx = new TwoByte((ushort)(val.Length * 2 + 2));
                    lx.Twiddle();
                    for (int i = 0; i < 2; i++)
                    {
                        array[c++] = lx[i];
                    }

                    foreach (char ch in val)
                    {
                        // Each char is written as a zero byte followed by (byte)ch, which keeps
                        // only its low 8 bits; for example, 'A' becomes 00 41.
                        array[c++] = (byte)0;
                        array[c++] = (byte)ch;
                    }
                    array[c++] = 0;
                    array[c++] = 0;

                }
            }
            catch (Exception ex)
            {
                throw new ArrayOverrunException(string.Format("Array Overrun in ToByteArray: array.length = {0}  c = {1}", array == null ? 0 : array.Length, c), ex);
            }
        }
    }
}
