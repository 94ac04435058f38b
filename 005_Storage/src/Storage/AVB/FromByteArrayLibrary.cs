/*
 * Reads unsigned integers, single bytes and length-prefixed strings out of a byte array at a
 * cursor c that each call moves past what it consumed, so successive calls walk a packed buffer
 * field by field. The numeric readers copy bytes one at a time into an EightByte or TwoByte,
 * Twiddle them when asked, and read back the combined value. Any failure in those readers,
 * including a null array, is rethrown as ArrayOverrunException carrying the array length and
 * cursor.
 */
using System;
using System.Text;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    class FromByteArrayLibrary
    {
        public static void FromByteArray(byte[] array, ref ulong val, ref int c, bool twiddle)
        {
            try
            {
                EightByte lx = new EightByte();
                for (int i = 0; i < 8; i++)
                {
                    // Because c++ runs before the bounds check, a failing read leaves c one past
                    // the bad index, and that is the value the exception message reports.
                    lx[i] = array[c++];
                }
                if (twiddle)
                {
                    lx.Twiddle();
                }
                val = lx.lval;
            }
            catch (Exception ex)
            {
                throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", array == null ? 0 : array.Length, c), ex);
            }
        }

        public static void FromByteArray(byte[] array, ref ushort val, ref int c, bool twiddle)
        {
            try
            {
                TwoByte lx = new TwoByte();
                for (int i = 0; i < 2; i++)
                {
                    lx[i] = array[c++];
                }
                if (twiddle)
                {
                    lx.Twiddle();
                }
                val = lx.uval;
            }
            catch (Exception ex)
            {
                throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", array == null ? 0 : array.Length, c), ex);
            }
        }

        public static void FromByteArray(byte[] array, ref byte val, ref int c)
        {
            try
            {
                val = array[c++];
            }
            catch (Exception ex)
            {
                throw new ArrayOverrunException(string.Format("Array Overrun in FromByteArray: array.length = {0}  c = {1}", array == null ? 0 : array.Length, c), ex);
            }
        }

        public static void FromByteArray(byte[] array, ref string val, ref int c)
        {
            try
            {
                TwoByte lt = new TwoByte();
                lt.b1 = array[c++];
                lt.b0 = array[c++];
                ushort len = lt.uval;
                // The string field is a two-byte length followed by that many bytes, and c moves
                // past all of them even when the result is empty; for a length of 6, four bytes
                // are decoded as big-endian UTF-16 and c moves 2 + 6 = 8 bytes in total.
                if(len < 4)
                {
                    val = string.Empty;
                }
                else
                {
                    Encoding enc = Encoding.GetEncoding(Encoding.BigEndianUnicode.CodePage, new EncoderReplacementFallback(), new DecoderReplacementFallback());
                    // len -2 for the spurious padding
                    val = enc.GetString(array, c, len-2);
                }
                c = c + len;
            }
            catch (Exception ex)
            {
                 // Unlike the other readers, this one logs the error and does not rethrow it, so
                 // val keeps its old value and c may already have moved by one or two bytes.
                 RenriRa.Log(0,logType.TELTANEXAppNotifications,logCategory.Training,logPriority.Mid,DateTime.Now, "FromByteArray(string)", ex.Message);
            }
        }
    }
}
