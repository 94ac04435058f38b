using System;
using System.Globalization;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// Conversions of values read from files (attribute text, objects) that give the type's default when the value is missing or malformed.
    /// </summary>
    public static class Safe
    {
        public static double ToDouble(object value)
        {
            double d;
            if (value is string)
                return double.TryParse((string)value, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0;
            try { return value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        public static int ToInt(object value)
        {
            return (int)Math.Round(ToDouble(value));
        }

        public static ushort ToUShort(object value)
        {
            double d = ToDouble(value);
            return d < ushort.MinValue || d > ushort.MaxValue ? (ushort)0 : (ushort)d;
        }

        public static uint ToUInt(object value)
        {
            double d = ToDouble(value);
            return d < uint.MinValue || d > uint.MaxValue ? 0u : (uint)d;
        }

        public static long ToInt64(object value)
        {
            long l;
            if (value is string && long.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                return l;
            return (long)ToDouble(value);
        }

        public static ulong ToUInt64(object value)
        {
            ulong l;
            if (value is string && ulong.TryParse((string)value, NumberStyles.Integer, CultureInfo.InvariantCulture, out l))
                return l;
            double d = ToDouble(value);
            return d < 0 ? 0ul : (ulong)d;
        }

        public static bool ToBool(object value)
        {
            bool b;
            if (value is string)
                return bool.TryParse((string)value, out b) ? b : ToDouble(value) != 0;
            try { return value != null && Convert.ToBoolean(value, CultureInfo.InvariantCulture); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The enum value named (or numbered) by the text; the enum's zero value when the text names none.
        /// </summary>
        public static object ToEnum(Type enumType, string value)
        {
            try { return Enum.Parse(enumType, value, true); }
            catch (Exception) { return Enum.ToObject(enumType, 0); }
        }
    }
}
