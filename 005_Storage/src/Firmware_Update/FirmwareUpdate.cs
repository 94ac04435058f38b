using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.FirmwareUpdate
{
    /// <summary>
    /// Finds the firmware bundles in the "Firmware" folder beside the program.
    /// A bundle is a descriptor NAME.bundle:
    ///   &lt;Bundle ClassName="..." Version="1.2.0" UseTFTP="false" UseHiQnet="true" UseReqAck="false" ThrottleReqAckNum="8"&gt;
    ///     &lt;FlashCommand Sequence="0" Command="StartSession" Data="1" /&gt; ...
    ///     &lt;SendFile&gt;app.bin&lt;/SendFile&gt; ...
    ///   &lt;/Bundle&gt;
    /// with its files in the folder NAME$ beside it. A file named by a FirmwareFile command holds one
    /// command a line: "Erase|Address|Package|ResetUnit|Nil 0xADDRESS [hex data]" ('#' starts a comment).
    /// </summary>
    public class FirmwareUpdate
    {
        public static ArrayList FindDevicesBundles(string className)
        {
            ArrayList bundles = new ArrayList();
            string folder = Path.Combine(Application.StartupPath, "Firmware");
            if (!Directory.Exists(folder))
            {
                return bundles;
            }
            foreach (string descriptor in Directory.GetFiles(folder, "*.bundle"))
            {
                BundleInfo bundle = ReadBundle(descriptor, className);
                if (bundle != null)
                {
                    bundles.Add(bundle);
                }
            }
            return bundles;
        }

        /// <summary>
        /// Reads a bundle descriptor and the files in its NAME$ folder; null when the bundle is for another device class.
        /// </summary>
        public static BundleInfo ReadBundle(string descriptor, string className)
        {
            XElement root = XElement.Load(descriptor);
            if (string.Compare((string)root.Attribute("ClassName"), className, true) != 0)
            {
                return null;
            }
            BundleInfo bundle = new BundleInfo();
            bundle.version = (string)root.Attribute("Version");
            bundle.useTFTP = (bool?)root.Attribute("UseTFTP") ?? false;
            bundle.useHiQnet = (bool?)root.Attribute("UseHiQnet") ?? false;
            bundle.useReqAck = (bool?)root.Attribute("UseReqAck") ?? false;
            bundle.throttleReqAckNum = (int?)root.Attribute("ThrottleReqAckNum") ?? 1;
            foreach (XElement e in root.Elements("FlashCommand"))
            {
                FlashCommand fc = new FlashCommand();
                fc.sequence = (int)e.Attribute("Sequence");
                fc.command = (FlashCommand.FlashCommands)Enum.Parse(typeof(FlashCommand.FlashCommands), (string)e.Attribute("Command"), true);
                fc.data = (string)e.Attribute("Data") ?? "";
                bundle.hiQnetCommands[fc.sequence.ToString()] = fc;
            }
            foreach (XElement e in root.Elements("SendFile"))
            {
                bundle.filesToSend.Add(e.Value.Trim());
            }
            string filesFolder = Path.Combine(Path.GetDirectoryName(descriptor), Path.GetFileNameWithoutExtension(descriptor) + "$");
            if (Directory.Exists(filesFolder))
            {
                foreach (string fName in Directory.GetFiles(filesFolder))
                {
                    bundle.fileNames.Add(fName);
                }
            }
            foreach (FlashCommand fc in bundle.hiQnetCommands.Values)
            {
                if (fc.command != FlashCommand.FlashCommands.FirmwareFile)
                    continue;
                foreach (string fName in bundle.fileNames)
                {
                    if (string.Compare(Path.GetFileName(fName), fc.data, true) == 0)
                    {
                        bundle.parsedFiles[fName] = ParseFlashFile(fName);
                    }
                }
            }
            return bundle;
        }

        /// <summary>
        /// Returns the highest of the versions ("1.2.3.4" form).
        /// </summary>
        public static string FindNewestVersion(string[] versions)
        {
            string newest = null;
            foreach (string version in versions)
            {
                if (newest == null || VersionCompare.IsLessThan(newest, version))
                {
                    newest = version;
                }
            }
            return newest;
        }

        private static ArrayList ParseFlashFile(string fName)
        {
            ArrayList cmds = new ArrayList();
            foreach (string line in File.ReadAllLines(fName))
            {
                string text = line;
                int iComment = text.IndexOf('#');
                if (iComment >= 0)
                    text = text.Substring(0, iComment);
                string[] tokens = text.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                    continue;
                HQFlashCommand cmd = new HQFlashCommand();
                cmd.Cmd = (eCmd)Enum.Parse(typeof(eCmd), tokens[0], true);
                if (tokens.Length > 1)
                {
                    string addr = tokens[1];
                    if (addr.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                        cmd.Address = UInt32.Parse(addr.Substring(2), NumberStyles.HexNumber);
                    else
                        cmd.Address = UInt32.Parse(addr);
                }
                string hex = tokens.Length > 2 ? tokens[2] : "";
                cmd.Data = new byte[hex.Length / 2];
                for (int i = 0; i < cmd.Data.Length; i++)
                {
                    cmd.Data[i] = Byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
                }
                cmds.Add(cmd);
            }
            return cmds;
        }
    }
}
