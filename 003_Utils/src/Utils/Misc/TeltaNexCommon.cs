using System;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// Tells a device's brand from its HiQnet class name, which begins with the brand's name.
    /// </summary>
    public static class TeltaNexCommon
    {
        public static bool IsBssDevice(string className)
        {
            return HasPrefix(className, "BSS");
        }

        public static bool IsPCMDevice(string className)
        {
            return HasPrefix(className, "PCM");
        }

        public static bool IsRalrarexDevice(string className)
        {
            return HasPrefix(className, "Ralrarex");
        }

        private static bool HasPrefix(string className, string brand)
        {
            return !string.IsNullOrEmpty(className) && className.StartsWith(brand, StringComparison.OrdinalIgnoreCase);
        }
    }
}
