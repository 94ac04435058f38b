/*
 * Converts boxed values between C# types and the wire value kinds of eSvValueTypes. Cast is the
 * entry point: it returns null for a null value or UNKNOWN_, returns the object unchanged when its
 * runtime type already matches, and otherwise sends it to one private converter per target kind.
 * The integer and float converters clamp out-of-range numbers to the target's min or max before
 * falling back to Convert.ChangeType, read byte arrays as raw bits through BitConverter after zero
 * padding, and parse strings first. ToByteArray and ToString work as a pair, using BitConverter
 * bytes and UTF-16 little-endian text. NormalizedValue separately clamps a value between two
 * bounds of the same type.
 */
using System;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Converts eSvValueType to a C# Type and casts an object to the equivalent C# type
    /// </summary>
    public static class SVTypeConverter
    {
        /// <summary>
        /// Returns C# type for a given eSvValueTypes enum
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static Type SVTypeToSystemType(eSvValueTypes type)
        {
            // VAR_LENGTH and PARAMETERS both map to byte[]; UNKNOWN_ and any value not listed here
            // throw.
            switch(type)
            {
                case eSvValueTypes.INT8:       return typeof(sbyte);
                case eSvValueTypes.UINT8:      return typeof(byte);
                case eSvValueTypes.INT16:      return typeof(short);
                case eSvValueTypes.UINT16:     return typeof(ushort);
                case eSvValueTypes.INT32:      return typeof(int);
                case eSvValueTypes.UINT32:     return typeof(uint);
                case eSvValueTypes.FLOAT32:    return typeof(float);
                case eSvValueTypes.FLOAT64:    return typeof(double);
                case eSvValueTypes.VAR_LENGTH: 
                case eSvValueTypes.PARAMETERS: return typeof(byte[]);
                case eSvValueTypes.STRING:     return typeof(string);
                case eSvValueTypes.INT64:      return typeof(long);  
                case eSvValueTypes.UINT64:     return typeof(ulong);
                default                      : throw new Exception("DataType has not been set.");
            }
        }
        /// <summary>
        /// Casts an object to the equivalent of an eSvValueTypes
        /// </summary>
        /// <param name="type"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object Cast(eSvValueTypes type, object value)
        {
            // This check must come before the type lookup, because SVTypeToSystemType throws for
            // UNKNOWN_.
            if(value == null || type == eSvValueTypes.UNKNOWN_)
            {
                return null;
            }

            // The very same boxed object is returned when no conversion is needed; for example,
            // INT32 with a boxed int 5 returns that box. An enum value outside the switch throws
            // here, before any branch below is tried.
            if(value.GetType() == SVTypeToSystemType(type))
            {
                return value;
            }

            if(type == eSvValueTypes.UINT8)
            {
                return ToByte(value);
            }

            if(type == eSvValueTypes.INT8)
            {
                return ToSByte(value);
            }

            if(type == eSvValueTypes.FLOAT64)
            {
                return ToDfloat(value);
            }

            if(type == eSvValueTypes.FLOAT32)
            {
                return ToFloat(value);
            }

            // INT32 is handled by ToLong, which yields an int; a boxed long 5000000000 comes back
            // as int.MaxValue.
            if(type == eSvValueTypes.INT32)
            {
                return ToLong(value);
            }

            if(type == eSvValueTypes.INT64)
            {
                return ToLong64(value);
            }

            if(type == eSvValueTypes.UINT32)
            {
                return ToULong(value);
            }

            if(type == eSvValueTypes.UINT64)
            {
                return ToULong64(value);
            }

            if(type == eSvValueTypes.UINT16)
            {
                return ToUWord(value);
            }

            if(type == eSvValueTypes.INT16)
            {
                return ToWord(value);
            }

            if(type == eSvValueTypes.STRING)
            {
                return ToString(value);
            }

            // DYNAMIC array 
            if(type == eSvValueTypes.VAR_LENGTH)
            {
                // Both array kinds share one converter, so Cast treats them the same way.
                return ToByteArray(value);
            }

            // FIXED array
            if(type == eSvValueTypes.PARAMETERS)
            {
                return ToByteArray(value);
            }

            return null;
        }
        #region private

        /// int8
        private static object ToSByte(object val)
        {
            // Byte arrays give their first byte, strings are parsed, bools give 1 or 0, and
            // out-of-range numbers are clamped to -128 or 127 before the final conversion.
            if(val.GetType() == typeof(sbyte)) return val;

            if(val.GetType() == typeof(byte[]))            
            {
                var bytes = val as byte[];
                if(bytes.Length > 0)
                {
                    // Only the first byte is used, and longer arrays are not checked.
                    return (sbyte)bytes[0];
                }
                else
                {
                    // An empty array returns a boxed int 0, not an sbyte.
                    return 0;
                }
            } 

            // The parsed string is fed back through this method, so "300" clamps to 127 just like
            // a numeric 300 would.
            if(val.GetType() == typeof(string)) return ToSByte(Safe.ToDouble(val));

            if(val.GetType() == typeof(bool))   return ((bool)val)?(sbyte)1:(sbyte)0;

            // Each line pairs a type test with a bound test, and a value in range falls through to
            // the next line. For example, int 300 meets >= 127 and returns sbyte.MaxValue, and
            // double -200.5 returns sbyte.MinValue. Types without a line here, such as decimal,
            // are not clamped.
            if(val.GetType() == typeof(byte))   if((byte)val   >= sbyte.MaxValue) return sbyte.MaxValue;
            if(val.GetType() == typeof(short))  if((short)val  <= sbyte.MinValue) return sbyte.MinValue;
            if(val.GetType() == typeof(short))  if((short)val  >= sbyte.MaxValue) return sbyte.MaxValue;
            if(val.GetType() == typeof(int))    if((int)val    <= sbyte.MinValue) return sbyte.MinValue;
            if(val.GetType() == typeof(int))    if((int)val    >= sbyte.MaxValue) return sbyte.MaxValue;
            if(val.GetType() == typeof(long))   if((long)val   <= sbyte.MinValue) return sbyte.MinValue;
            if(val.GetType() == typeof(long))   if((long)val   >= sbyte.MaxValue) return sbyte.MaxValue;
            if(val.GetType() == typeof(ushort)) if((ushort)val >= sbyte.MaxValue) return sbyte.MaxValue;
            if(val.GetType() == typeof(uint))   if((uint)val   >= sbyte.MaxValue) return sbyte.MaxValue;
            if(val.GetType() == typeof(ulong))  if((ulong)val  >= (ulong)sbyte.MaxValue) return sbyte.MaxValue;
            if(val.GetType() == typeof(float))  if((float)val  <= sbyte.MinValue) return sbyte.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  >= sbyte.MaxValue) return sbyte.MaxValue;
            if(val.GetType() == typeof(double)) if((double)val <= sbyte.MinValue) return sbyte.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= sbyte.MaxValue) return sbyte.MaxValue;

            // Only in-range values and unclamped types reach this point. For doubles, Convert
            // rounds to the nearest integer and sends ties to even, so 2.5 becomes 2 and 3.5
            // becomes 4.
            return Convert.ChangeType(val, typeof(sbyte));
        }

        /// uint8
        private static object ToByte(object val)
        {
            // This mirrors ToSByte for the 0..255 range: negative inputs become 0 and anything at
            // or above 255 becomes 255.
            if(val.GetType() == typeof(byte)) return val;

            if(val.GetType() == typeof(byte[]))            
            {
                var bytes = val as byte[];
                if(bytes.Length > 0)
                {
                    return bytes[0];
                }
                else
                {
                    // An empty array returns a boxed int 0, not a byte.
                    return 0;
                }
            }  

            if(val.GetType() == typeof(string)) return ToByte(Safe.ToDouble(val));

            if(val.GetType() == typeof(bool))   return ((bool)val)?(byte)1:(byte)0;

            // An sbyte only needs a lower bound, because its largest value already fits in a byte;
            // sbyte -5 returns 0.
            if(val.GetType() == typeof(sbyte))  if((sbyte)val  <= byte.MinValue) return byte.MinValue;
            if(val.GetType() == typeof(short))  if((short)val  <= byte.MinValue) return byte.MinValue;
            if(val.GetType() == typeof(short))  if((short)val  >= byte.MaxValue) return byte.MaxValue;
            if(val.GetType() == typeof(int))    if((int)val    <= byte.MinValue) return byte.MinValue;
            if(val.GetType() == typeof(int))    if((int)val    >= byte.MaxValue) return byte.MaxValue;
            if(val.GetType() == typeof(long))   if((long)val   <= byte.MinValue) return byte.MinValue;
            if(val.GetType() == typeof(long))   if((long)val   >= byte.MaxValue) return byte.MaxValue;
            if(val.GetType() == typeof(ushort)) if((ushort)val >= byte.MaxValue) return byte.MaxValue;
            if(val.GetType() == typeof(uint))   if((uint)val   >= byte.MaxValue) return byte.MaxValue;
            if(val.GetType() == typeof(ulong))  if((ulong)val  >= byte.MaxValue) return byte.MaxValue;
            if(val.GetType() == typeof(float))  if((float)val  <= byte.MinValue) return byte.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  >= byte.MaxValue) return byte.MaxValue;
            if(val.GetType() == typeof(double)) if((double)val <= byte.MinValue) return byte.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= byte.MaxValue) return byte.MaxValue;

            // In-range floats are rounded by Convert, so 12.7 becomes 13.
            return Convert.ChangeType(val, typeof(byte));
        }

        /// int16
        private static object ToWord(object val)
        {
            // There is no bool branch here, so a bool goes straight to Convert.ChangeType.
            if(val.GetType() == typeof(short)) return val;
            if(val.GetType() == typeof(byte[]))
            {
                // The array is padded with trailing zeros to 2 bytes and read in machine byte
                // order. On a little-endian host, {0x01} becomes {0x01,0x00}, which gives 1; bytes
                // after the first two are ignored.
                return BitConverter.ToInt16(PadByteArray((byte[])val, 2),0);
            } 
            // A parsed string re-enters this method, so "40000" is clamped to 32767.
            if(val.GetType() == typeof(string)) return ToWord(Safe.ToDouble(val));

            // Byte and sbyte need no line here because they always fit in a short; ushort 40000
            // returns short.MaxValue.
            if(val.GetType() == typeof(ushort)) if((ushort)val >= short.MaxValue) return short.MaxValue;
            if(val.GetType() == typeof(int))    if((int)val    <= short.MinValue) return short.MinValue;
            if(val.GetType() == typeof(int))    if((int)val    >= short.MaxValue) return short.MaxValue;
            if(val.GetType() == typeof(uint))   if((uint)val   >= short.MaxValue) return short.MaxValue;
            if(val.GetType() == typeof(long))   if((long)val   <= short.MinValue) return short.MinValue;
            if(val.GetType() == typeof(long))   if((long)val   >= short.MaxValue) return short.MaxValue;
            if(val.GetType() == typeof(ulong))  if((ulong)val  >= (ulong)short.MaxValue) return short.MaxValue;
            if(val.GetType() == typeof(float))  if((float)val  <= short.MinValue) return short.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  >= short.MaxValue) return short.MaxValue;
            if(val.GetType() == typeof(double)) if((double)val <= short.MinValue) return short.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= short.MaxValue) return short.MaxValue;

            return Convert.ChangeType(val, typeof(short));
        }

        /// uint16
        private static object ToUWord(object val)
        {
            // This mirrors ToWord for 0..65535. Negative signed inputs become 0 and large ones
            // become 65535.
            if(val.GetType() == typeof(ushort)) return val;
            if(val.GetType() == typeof(byte[]))
            {
                // Two bytes little-endian on a little-endian host: {0x34,0x12} reads as 0x1234 =
                // 4660, and {0x34} alone reads as 0x34 = 52.
                return BitConverter.ToUInt16(PadByteArray((byte[])val, 2),0);
            } 
            if(val.GetType() == typeof(string)) return ToUWord(Safe.ToDouble(val));

            if(val.GetType() == typeof(bool))   return ((bool)val)?(ushort)1:(ushort)0;

            // Any negative sbyte, short, int, long, float or double returns 0; byte needs no line
            // because it always fits.
            if(val.GetType() == typeof(sbyte))  if((sbyte)val  <= ushort.MinValue) return ushort.MinValue;
            if(val.GetType() == typeof(short))  if((short)val  <= ushort.MinValue) return ushort.MinValue;
            if(val.GetType() == typeof(int))    if((int)val    <= ushort.MinValue) return ushort.MinValue;
            if(val.GetType() == typeof(int))    if((int)val    >= ushort.MaxValue) return ushort.MaxValue;
            if(val.GetType() == typeof(long))   if((long)val   <= ushort.MinValue) return ushort.MinValue;
            if(val.GetType() == typeof(long))   if((long)val   >= ushort.MaxValue) return ushort.MaxValue;
            if(val.GetType() == typeof(uint))   if((uint)val   >= ushort.MaxValue) return ushort.MaxValue;
            if(val.GetType() == typeof(ulong))  if((ulong)val  >= ushort.MaxValue) return ushort.MaxValue;
            if(val.GetType() == typeof(float))  if((float)val  <= ushort.MinValue) return ushort.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  >= ushort.MaxValue) return ushort.MaxValue;
            if(val.GetType() == typeof(double)) if((double)val <= ushort.MinValue) return ushort.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= ushort.MaxValue) return ushort.MaxValue;

            return Convert.ChangeType(val, typeof(ushort));
        }

        /// int32
        private static object ToLong(object val)
        {
            // This converter handles INT32 even though its name says long; it returns an int.
            if(val.GetType() == typeof(int)) return val;

            if(val.GetType() == typeof(byte[]))
            {
                // The array is padded to 4 bytes and read with BitConverter.ToInt32, so {0xFF}
                // becomes 255 on a little-endian host and does not become -1.
                return BitConverter.ToInt32(PadByteArray((byte[])val, 4),0);
            } 

            if(val.GetType() == typeof(string)) return ToLong(Safe.ToDouble(val));

            if(val.GetType() == typeof(bool))   return ((bool)val)?1:0;

            // Only types wider than int, or unsigned 32-bit, are checked; uint 3000000000 returns
            // int.MaxValue. Smaller types convert directly.
            if(val.GetType() == typeof(uint))   if((uint)val   >= int.MaxValue) return int.MaxValue;
            if(val.GetType() == typeof(long))   if((long)val   <= int.MinValue) return int.MinValue;
            if(val.GetType() == typeof(long))   if((long)val   >= int.MaxValue) return int.MaxValue;
            if(val.GetType() == typeof(ulong))  if((ulong)val  >= int.MaxValue) return int.MaxValue;
            if(val.GetType() == typeof(float))  if((float)val  <= int.MinValue) return int.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  >= int.MaxValue) return int.MaxValue;
            if(val.GetType() == typeof(double)) if((double)val <= int.MinValue) return int.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= int.MaxValue) return int.MaxValue;

            return Convert.ChangeType(val, typeof(int));
        }

        /// uint32
        private static object ToULong(object val)
        {
            // This converter targets uint; negatives clamp to 0 and values at or above 4294967295
            // clamp to uint.MaxValue.
            if(val.GetType() == typeof(uint)) return val;

            if(val.GetType() == typeof(byte[]))
            {
                return BitConverter.ToUInt32(PadByteArray((byte[])val, 4),0);
            } 

            if(val.GetType() == typeof(string)) return ToULong(Safe.ToDouble(val));

            if(val.GetType() == typeof(bool))   return (uint)((bool)val?1:0);

            // For example, int -1 returns 0, and long 5000000000 returns uint.MaxValue on the next
            // lines.
            if(val.GetType() == typeof(sbyte))  if((sbyte)val  <= uint.MinValue) return uint.MinValue;
            if(val.GetType() == typeof(short))  if((short)val  <= uint.MinValue) return uint.MinValue;
            if(val.GetType() == typeof(int))    if((int)val    <= uint.MinValue) return uint.MinValue;
            if(val.GetType() == typeof(long))   if((long)val   <= uint.MinValue) return uint.MinValue;
            if(val.GetType() == typeof(long))   if((long)val   >= uint.MaxValue) return uint.MaxValue;
            if(val.GetType() == typeof(ulong))  if((ulong)val  >= uint.MaxValue) return uint.MaxValue;
            if(val.GetType() == typeof(float))  if((float)val  <= uint.MinValue) return uint.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  >= uint.MaxValue) return uint.MaxValue;
            if(val.GetType() == typeof(double)) if((double)val <= uint.MinValue) return uint.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= uint.MaxValue) return uint.MaxValue;

            return Convert.ChangeType(val, typeof(uint));
        }

        /// int64
        private static object ToLong64(object val)
        {
            // Strings go to Safe.ToInt64 directly rather than through a double parse like the
            // narrower converters.
            if(val.GetType() == typeof(long)) return val;
            if(val.GetType() == typeof(byte[]))
            {
                return BitConverter.ToInt64(PadByteArray((byte[])val, 8),0);
            } 
            if(val.GetType() == typeof(string)) return Safe.ToInt64(val);

            if(val.GetType() == typeof(bool))   return ((bool)val)?1L:0L;

            // Only ulong and the float types can exceed long's range, so only they are clamped;
            // ulong 10000000000000000000 returns long.MaxValue.
            if(val.GetType() == typeof(ulong))  if((ulong)val  >= long.MaxValue) return long.MaxValue;
            if(val.GetType() == typeof(float))  if((float)val  <= long.MinValue) return long.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  >= long.MaxValue) return long.MaxValue;
            if(val.GetType() == typeof(double)) if((double)val <= long.MinValue) return long.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= long.MaxValue) return long.MaxValue;

            return Convert.ChangeType(val, typeof(long));
        }   

        /// uint64
        private static object ToULong64(object val)
        {
            // Negative signed inputs clamp to 0, and floats or doubles at or above ulong.MaxValue
            // clamp to it.
            if(val.GetType() == typeof(ulong)) return val;

            if(val.GetType() == typeof(byte[]))
            {
                return BitConverter.ToUInt64(PadByteArray((byte[])val, 8),0);
            } 

            // Like ToLong64, the string is parsed straight to the 64-bit target rather than
            // through a double.
            if(val.GetType() == typeof(string)) return Safe.ToUInt64(val);

            if(val.GetType() == typeof(bool))   return (ulong)((bool)val?1L:0L);

            // Zero is included in these tests, but it returns ulong.MinValue, which is also 0, so
            // the result is unchanged.
            if(val.GetType() == typeof(sbyte))  if((sbyte)val  <= 0) return ulong.MinValue;
            if(val.GetType() == typeof(short))  if((short)val  <= 0) return ulong.MinValue;
            if(val.GetType() == typeof(int))    if((int)val    <= 0) return ulong.MinValue;
            if(val.GetType() == typeof(long))   if((long)val   <= 0) return ulong.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  <= ulong.MinValue) return ulong.MinValue;
            if(val.GetType() == typeof(float))  if((float)val  >= ulong.MaxValue) return ulong.MaxValue;
            if(val.GetType() == typeof(double)) if((double)val <= ulong.MinValue) return ulong.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= ulong.MaxValue) return ulong.MaxValue;

            return Convert.ChangeType(val, typeof(ulong));
        }

        /// float32
        private static object ToFloat(object val)
        {
            // Only doubles are clamped, to ±float.MaxValue; every integer type and decimal falls
            // into float range and converts directly.
            if(val.GetType() == typeof(float)) return val;
            if(val.GetType() == typeof(byte[]))
            {
                return BitConverter.ToSingle(PadByteArray((byte[])val, 4),0);
            } 
            // The string is parsed and then converted to float without the double clamp below.
            if(val.GetType() == typeof(string)) return Convert.ChangeType(Safe.ToDouble(val), typeof(float));

            if(val.GetType() == typeof(bool))   return ((bool)val)?1F:0F;

            if(val.GetType() == typeof(double)) if((double)val <= float.MinValue) return float.MinValue;
            if(val.GetType() == typeof(double)) if((double)val >= float.MaxValue) return float.MaxValue;


            // Integers wider than 24 bits may lose low digits here, because float keeps about 7
            // significant digits.
            return Convert.ChangeType(val, typeof(float));
        }

        /// float64
        private static object ToDfloat(object val)
        {
            // Every numeric type fits in double's range, so this converter has no clamping step.
            if(val.GetType() == typeof(double)) return val;

            if(val.GetType() == typeof(byte[]))
            {
                // The array is padded to 8 bytes with trailing zeros, so a 4-byte array fills only
                // the low half of the double's bits on a little-endian host.
                return BitConverter.ToDouble(PadByteArray((byte[])val, 8),0);
            }

            if(val.GetType() == typeof(string)) return (Safe.ToDouble(val));          

            if(val.GetType() == typeof(bool)) return ((bool)val)?1D:0D;

            return Convert.ChangeType(val, typeof(double));   
        }


        /// string
        private static string ToString(object val)
        {
            if(val.GetType() == typeof(byte[]))
            {
                // The bytes are decoded as UTF-16 little-endian, which matches the encoding
                // ToByteArray uses for strings, so text round-trips between the two.
                return System.Text.Encoding.Unicode.GetString((byte[])val);
            }
            // Numbers are formatted with the current culture, so a decimal separator may appear as
            // a comma.
            return Convert.ToString(val);
        }

        /// byte[]
        private static byte[] ToByteArray(object val)
        {
            // This is the reverse direction to the numeric converters: each value becomes its
            // in-memory bytes.
            if(val.GetType() == typeof(byte[]))
            {
                // The same array instance is returned, so the caller and the result share it.
                return val as byte[];
            }

            // A bool becomes a single byte, 1 or 0.
            if(val.GetType() == typeof(bool))
            {
                return BitConverter.GetBytes((bool)val);
            }

            if(val.GetType() == typeof(byte))
            {
                return new byte[] {(byte)val};
            }

            if(val.GetType() == typeof(sbyte))
            {
                // An sbyte becomes one byte holding its raw bits, so -1 becomes {0xFF}.
                return new byte[] {GetUnchangedBits((sbyte)val)};            
            }

            if(val.GetType() == typeof(double))
            {
                // Multi-byte values use machine byte order, which is the same order the Padded
                // readers above use, so values written here read back correctly.
                return BitConverter.GetBytes((double)val);            
            }

            if(val.GetType() == typeof(float))
            {
                return BitConverter.GetBytes((float)val);            
            }

            if(val.GetType() == typeof(int))
            {
                return BitConverter.GetBytes((int)val);            
            }

            if(val.GetType() == typeof(long))
            {
                return BitConverter.GetBytes((long)val);            
            }

            if(val.GetType() == typeof(short))
            {
                return BitConverter.GetBytes((short)val);            
            }

            if(val.GetType() == typeof(string))
            {
                // The string is written as UTF-16 little-endian, two bytes per character, so "AB"
                // becomes 4 bytes.
                return System.Text.Encoding.Unicode.GetBytes((string)val);           
            }

            if(val.GetType() == typeof(uint))
            {
                return BitConverter.GetBytes((uint)val);            
            }

            if(val.GetType() == typeof(ulong))
            {
                return BitConverter.GetBytes((ulong)val);            
            }

            if(val.GetType() == typeof(ushort))
            {
                return BitConverter.GetBytes((ushort)val);            
            }

            // Types with no branch, such as decimal or char, reach this throw.
            throw new Exception("Unknown value type");
        }

        /// Takes a sbyte and returns the raw bits. 
        /// This avoids the 'overflow during arithmetic' marshalling error
        private static byte GetUnchangedBits(sbyte sb)
        {
             // The sbyte is widened to int with sign extension, and the mask keeps the low 8 bits:
             // -1 gives 0xFFFFFFFF & 0xFF = 255, and -128 gives 128.
             return (byte)(sb & 0xFF);
        }

        /// <summary>
        /// A UInt16 requires 2, short 2 (etc.)...
        /// Pads a shorter array with trailing zero bytes up to the required length<br />
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="requiredLength"></param>
        /// <returns>The original or zero padded byte array</returns>
        private static byte[] PadByteArray(byte[] bytes, int requiredLength)
        {
            // Longer arrays are not cut; the BitConverter reads that follow use only the leading
            // bytes they need.
            if(bytes.Length >= requiredLength)
                return bytes;

            // The new array starts zeroed, so any slot past the source length stays 0.
            byte[] ret = new byte[requiredLength];
            for(int i = bytes.Length - 1; i >= 0; i--)
            {
                // For example, {0x34,0x12} with required length 4 becomes {0x34,0x12,0x00,0x00};
                // copy order does not affect the result.
                ret[i] = bytes[i];
            }
            return ret;
        }

        #endregion

        /// <summary>
        /// Clip value between min and max value
        /// </summary>
        /// <param name="min"></param>
        /// <param name="max"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static object NormalizedValue(object min, object max, object value)
        {            
            // A missing bound or value turns clamping off and returns the value as given.
            if(min == null || max == null || value == null)
            {
                return value;
            }

            // All three must share one runtime type. An int value with double bounds is returned
            // unclamped, because IComparable.CompareTo on mismatched boxed types would throw.
            if(value.GetType() != min.GetType() || value.GetType() != max.GetType())
            {
                return value;
            }
            
            // Types that cannot compare themselves are returned unchanged.
            var val = value as IComparable;
            
            if(val == null)
            {
                return value;
            }
            
            // check if value is outside range
            if(val.CompareTo(min) < 0) 
            {
                // The bound object itself is returned: with min 0, max 10 and value -3, the result
                // is min's box, 0. When min is greater than max, the lower test wins first.
                return min;
            } 
            if(val.CompareTo(max) > 0) 
            {
                // With min 0, max 10 and value 15, the result is 10; values in range, boundaries
                // included, return the original object.
                return max;
            } 

            // else return value
            return value;
        }
    }
}
