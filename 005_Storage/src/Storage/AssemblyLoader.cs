using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Loads the device product plug-ins (DLLs named by ProductInfo) from beside the program, once each,
    /// and reads images embedded in them.
    /// </summary>
    public static class AssemblyLoader
    {
        private static readonly Dictionary<string, Assembly> _assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The assembly of a DLL file (relative names are looked up beside the program and in its products folder); null when there is none.
        /// </summary>
        public static Assembly GetAssembly(string dll)
        {
            if (string.IsNullOrEmpty(dll))
                return null;
            lock (_assemblies)
            {
                Assembly a;
                if (_assemblies.TryGetValue(dll, out a))
                    return a;
                string path = dll;
                if (!Path.IsPathRooted(path))
                {
                    path = Path.Combine(Application.StartupPath, dll);
                    if (!File.Exists(path))
                        path = Path.Combine(Path.Combine(Application.StartupPath, "products"), dll);
                }
                if (!File.Exists(path))
                    return null;
                a = Assembly.LoadFrom(path);
                _assemblies[dll] = a;
                return a;
            }
        }

        /// <summary>
        /// An image embedded in an assembly under a resource name ending in the given name; null when there is none.
        /// </summary>
        public static Image GetImageFromAssembly(Assembly assembly, string imageName)
        {
            if (assembly == null || string.IsNullOrEmpty(imageName))
                return null;
            foreach (string resource in assembly.GetManifestResourceNames())
            {
                if (resource.EndsWith(imageName, StringComparison.OrdinalIgnoreCase))
                    return LoadImage(assembly, resource);
            }
            return null;
        }

        /// <summary>
        /// An image embedded beside a type (the resource named by the type's namespace and the image name); null when there is none.
        /// </summary>
        public static Image GetImageFromAssemblyByType(Assembly assembly, Type type, string imageName)
        {
            if (assembly == null || type == null || string.IsNullOrEmpty(imageName))
                return null;
            string resource = type.Namespace + "." + imageName;
            if (Array.IndexOf(assembly.GetManifestResourceNames(), resource) < 0)
                return null;
            return LoadImage(assembly, resource);
        }

        private static Image LoadImage(Assembly assembly, string resource)
        {
            using (Stream s = assembly.GetManifestResourceStream(resource))
            {
                return s == null ? null : new Bitmap(Image.FromStream(s));
            }
        }
    }
}
