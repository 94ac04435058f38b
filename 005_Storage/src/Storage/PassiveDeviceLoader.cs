/*
 * Walks the application's startup directory for .deviceinfo files and registers each part number
 * once with the host. The group name and part number come from the file name. The device details
 * are loaded from the file itself. Composite products are always added. Passive products are added
 * only when their tour-manager flag matches the mode the application is running in, and they are
 * bound to the PassiveDevice class. Any other product is skipped.
 */
using System;
using System.IO;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace Storage
{
    public class PassiveDeviceLoader
    {
        public PassiveDeviceLoader() { }

        public static void LoadPassiveDevices(IProductHost host, ProductInfoCollection pic)
        {
            DirectoryFileScanner dfs = new DirectoryFileScanner("^[a-zA-Z0-9/_\\-][a-zA-Z0-9/_\\-\\.\\w]+\\.deviceinfo");
			dfs.WalkDirectory(Application.StartupPath);
            foreach (FileInfo fInfo in dfs.FileList)
            {
                // A file named Group.Part.deviceinfo yields ["Group", "Part"]. Any further
                // dot-separated segments are ignored, and a name with fewer than two segments is
                // skipped.
                string[] Names = Path.GetFileNameWithoutExtension(fInfo.Name).Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                if (Names.Length >= 2)
                {
                    string PartNumber = Names[1];
                    if (!pic.Contains(PartNumber)) // make sure only added once
                    {
                        ProductInfo pi = new ProductInfo(PartNumber, 8001, PartNumber);
                        pi.GroupName = Names[0];
                        pi.LoadDeviceInfo();
                        if (pi.IsComposite)
                        {
                            host.AddProduct(pi);
                        }
                        else if (pi.IsPassive)
                        {
                            // This amounts to requiring IsTourManagerDevice to equal
                            // RunningTourManager.
                            if (((TeltaNexApplication.RunningTourManager) && (pi.IsTourManagerDevice)) ||
                                ((!TeltaNexApplication.RunningTourManager) && (!pi.IsTourManagerDevice)))
                            {
                                // Every passive device is loaded through the PassiveDevice type
                                // from this assembly's module, whatever the file describes.
                                pi.AssemblyClassName = typeof(PassiveDevice).FullName;
                                pi.DllFileName = typeof(PassiveDevice).Module.FullyQualifiedName;
                                host.AddProduct(pi);
                            }
                            
                        }
                    }

                }

            }
        }
    }
}
