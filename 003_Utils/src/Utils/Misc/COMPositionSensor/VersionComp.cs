using System;

namespace TELTANEX.VALRIBEX.Utils
{
    public static class VersionCompare
    {
        public static int Compare(Version v1, Version v2)
        {
            // Compare the major version numbers
            if (v1.Major > v2.Major)
            {
                return 1;
            }
            else if (v1.Major < v2.Major)
            {
                return -1;
            }

            // Compare the minor version numbers
            if (v1.Minor > v2.Minor)
            {
                return 1;
            }
            else if (v1.Minor < v2.Minor)
            {
                return -1;
            }

            // Compare the build numbers
            if (v1.Build > v2.Build)
            {
                return 1;
            }
            else if (v1.Build < v2.Build)
            {
                return -1;
            }

            // Compare the revision numbers
            if (v1.Revision > v2.Revision)
            {
                return 1;
            }
            else if (v1.Revision < v2.Revision)
            {
                return -1;
            }

            // Versions are equal
            return 0;
        }


        public static bool IsLessThan(string s1, string s2)
        {
            try
            {
                Version v1 = new Version(s1);
                Version v2 = new Version(s2);
                return (VersionCompare.Compare(v1, v2) < 0);
            }
            catch
            {
                // Ignore versions issues (very likely malformed version stirng).
            }
            return false;
        }

        public static bool IsLessThanEqualTo(string s1, string s2)
        {
            try
            {
                Version v1 = new Version(s1);
                Version v2 = new Version(s2);
                return (VersionCompare.Compare(v1, v2) <= 0);
            }
            catch
            {
                // Ignore versions issues (very likely malformed version stirng).
            }
            return false;
        }


        public static bool AreEqual(string s1, string s2)
        {
            try
            {
                Version v1 = new Version(s1);
                Version v2 = new Version(s2);
                return (VersionCompare.Compare(v1, v2) == 0);
            }
            catch
            {
                // Ignore versions issues (very likely malformed version stirng).
            }
            return false;
        }


        public static bool IsGreaterThan(string s1, string s2)
        {
            try
            {
                Version v1 = new Version(s1);
                Version v2 = new Version(s2);
                return (VersionCompare.Compare(v1, v2) > 0);
            }
            catch
            {
                // Ignore versions issues (very likely malformed version stirng).
            }
            return false;
        }


        public static bool IsGreaterThanEqualTo(string s1, string s2)
        {
            try
            {
                Version v1 = new Version(s1);
                Version v2 = new Version(s2);
                return (VersionCompare.Compare(v1, v2) >= 0);
            }
            catch
            {
                // Ignore versions issues (very likely malformed version stirng).
            }
            return false;
        }
    }
}
