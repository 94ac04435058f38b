using System;

namespace TELTANEX.VALRIBEX.Utils
{
    public class NodeCollectionPathHelper
    {
        public NodeCollectionPathHelper()
        {
        }

        public static string Combine(string path1, string path2)
        {
            if (path1.EndsWith("\\") && path2.StartsWith("\\"))
            {
                path2 = path2.Substring(1, path2.Length - 1);
            }
            else if (!path1.EndsWith("\\") && !path2.StartsWith("\\"))
            {
                path1 += "\\";
            }
            return path1 + path2;
        }
    }
}
