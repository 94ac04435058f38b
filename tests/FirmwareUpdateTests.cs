using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.FirmwareUpdate;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// Firmware updates from the main window to the device stand-in (node 2 on 127.0.0.2, found online by the
    /// program's discovery): over HiQnet flash messages, and by TFTP to tftpd-hpa on the device's address.
    /// </summary>
    [TestFixture, Apartment(ApartmentState.STA), NonParallelizable]
    public class FirmwareUpdateTests
    {
        private MainWindow _window;
        private Process _device;
        private readonly StringBuilder _deviceLog = new StringBuilder();
        private string _dir;

        [OneTimeSetUp]
        public void GoOnlineWithTheDevice()
        {
            _dir = Path.Combine(Path.GetTempPath(), "FirmwareUpdateTests");
            Directory.CreateDirectory(_dir);
            _window = new MainWindow();
            _window.Prefs.Network.BroadcastAddress = "127.0.0.2";
            _window.Prefs.Network.LoopbackOnly = true;
            _window.Show();
            RenriRa.Start("System Architect", "1.0", _window);
            string exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe");
            _device = Start("mono", exe + " --ip 127.0.0.2 --node 2 --peer 127.0.0.1");
            NodeCollectionManager.Instance.StartNetwork();
            // If node 2 isn't online within 20 seconds, the fixture setup fails and no test runs.
            Assert.IsTrue(Until(() => NodeCollectionManager.Instance.DiscoveryManager.GetOnlineNode(2) != null, 20), "device 2 online");
        }

        [OneTimeTearDown]
        public void Close()
        {
            _device.StandardInput.WriteLine("quit");
            if (!_device.WaitForExit(5000))
                _device.Kill();
            _window.Close();
            _window.Dispose();
            Directory.Delete(_dir, true);
        }

        [TearDown]
        public void EndTheUpdate()
        {
            // Runs after every test, so an update left waiting (as the offline one is) doesn't
            // make the next StartFirmwareUpdate return false.
            _window.CancelFirmwareUpdate();
        }

        private Process Start(string program, string args)
        {
            // Redirecting the streams needs UseShellExecute off. Standard input is redirected so
            // Close can send quit.
            Process p = Process.Start(new ProcessStartInfo(program, args) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            p.OutputDataReceived += (s, e) => { lock (_deviceLog) _deviceLog.AppendLine(e.Data); };
            p.ErrorDataReceived += (s, e) => { lock (_deviceLog) _deviceLog.AppendLine(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            return p;
        }

        /// <summary>
        /// Pumps the window's messages while it waits, since the tests run on the STA thread that
        /// owns the window. The status bar only changes when those messages are handled. The
        /// condition is tested once more at the end, so one met at the deadline still counts. With
        /// a condition that is never true, it just pumps for the given seconds.
        /// </summary>
        private static bool Until(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }

        private string Status()
        {
            return _window.Controls.OfType<StatusStrip>().Single().Items[0].Text;
        }

        /// <summary>
        /// Runs an update from the main window to its end; the status bar's last words.
        /// </summary>
        private string Update(ushort node, string bundle)
        {
            Assert.IsTrue(_window.StartFirmwareUpdate(node, "StubAmp", bundle));
            Assert.IsTrue(Until(() => Status().Contains(" updated") || Status().Contains(" failed"), 30), Status() + "\n" + _deviceLog);
            return Status();
        }

        /// <summary>
        /// A bundle NAME.bundle (for StubAmp) with one file in its NAME$ folder.
        /// </summary>
        private string Bundle(string name, string attributes, string commands, string file, byte[] content)
        {
            // The bundle's files go in a folder beside the descriptor, named after the bundle with
            // a trailing $.
            Directory.CreateDirectory(Path.Combine(_dir, name + "$"));
            File.WriteAllBytes(Path.Combine(_dir, name + "$", file), content);
            string descriptor = Path.Combine(_dir, name + ".bundle");
            // attributes and commands are pasted in as they are, so they must already be
            // well-formed XML.
            File.WriteAllText(descriptor, "<Bundle ClassName='StubAmp' " + attributes + ">" + commands + "</Bundle>");
            return descriptor;
        }

        /// <summary>
        /// A flash file writing `image` at `address` in packages of 250 bytes, relocated from 0x00100000.
        /// </summary>
        private static byte[] FlashFile(string erase, uint address, byte[] image)
        {
            // erase is put in as it is, so it must be empty or end with a newline.
            StringBuilder text = new StringBuilder("# image\nAddress 0x00100000\n" + erase);
            for (int i = 0; i < image.Length; i += 250)
                text.AppendFormat("Package 0x{0:X8} {1}\n", 0x00100000 + address + i, BitConverter.ToString(image, i, Math.Min(250, image.Length - i)).Replace("-", ""));
            return Encoding.ASCII.GetBytes(text.ToString());
        }

        private static byte[] Image(int length, int seed)
        {
            byte[] image = new byte[length];
            // A fixed seed gives the same bytes on every run.
            new Random(seed).NextBytes(image);
            return image;
        }

        /// <summary>
        /// Sequence 1 is left free: the first test puts its Erase there, and the others leave a
        /// gap.
        /// </summary>
        private const string HiQnet = "<FlashCommand Sequence='0' Command='StartSession' Data='1'/><FlashCommand Sequence='2' Command='FirmwareFile' Data='app.hqf'/>"
            + "<FlashCommand Sequence='3' Command='EndSession'/>";

        [Test]
        public void FirmwareReachesTheDeviceThroughFlashMessagesAndTheDeviceHoldsItsBytes()
        {
            // three sectors: two erased by the bundle's Erase list (its addresses in hex and in decimal), one by the flash file's Erase
            byte[] image = Image(10000, 1);
            // The image covers 0x10000 to 0x1270F (10000 is 0x2710). After relocation the flash
            // file's 0x00111000 is 0x11000, and 73728 is 0x12000.
            string bundle = Bundle("good", "Version='2.0.0' UseHiQnet='true' ThrottleReqAckNum='4'",
                HiQnet + "<FlashCommand Sequence='1' Command='Erase' Data='0x10000, 73728'/>", "app.hqf", FlashFile("Erase 0x00111000\n", 0x10000, image));
            string flash = Path.Combine(Path.GetTempPath(), "DeviceStandIn.node2.flash");
            // Removed first so the comparison sees only what this update wrote. File.Delete does
            // nothing when the file is missing.
            File.Delete(flash);

            Assert.AreEqual("Device 2: firmware 2.0.0 updated", Update(2, bundle));
            Assert.AreEqual(100, _window.FirmwareProgress.Value);
            CollectionAssert.AreEqual(image, File.ReadAllBytes(flash));
        }

        [Test]
        public void ATransferWhoseCrcTheDeviceRejectsFails()
        {
            // nothing erased: the device's flash keeps bits of its old firmware, and the CRC of what it holds differs
            string bundle = Bundle("unerased", "Version='2.0.1' UseHiQnet='true' UseReqAck='true'", HiQnet, "app.hqf", FlashFile("", 0x20000, Image(500, 2)));
            Assert.AreEqual("Device 2: firmware update failed: Status=0x0000", Update(2, bundle));
        }

        [Test]
        public void TheTftpPathPutsTheFileOnTheDevicesTftpServer()
        {
            string root = Path.Combine(_dir, "tftp");
            Directory.CreateDirectory(root);
            // --create lets the upload make a new file and --secure serves from root, so the file
            // lands at root/app.bin. The server listens on the device's address, port 69.
            Process tftpd = Start("/usr/sbin/in.tftpd", "--foreground --listen --address 127.0.0.2:69 --create --secure --user root " + root);
            try
            {
                byte[] file = Image(3000, 3);
                string bundle = Bundle("tftp", "Version='3.0.0' UseTFTP='true'", "<SendFile>app.bin</SendFile>", "app.bin", file);
                Assert.AreEqual("Device 2: firmware 3.0.0 updated", Update(2, bundle));
                CollectionAssert.AreEqual(file, File.ReadAllBytes(Path.Combine(root, "app.bin")));
            }
            finally
            {
                // Killed whatever the outcome, so port 69 is free for the next run.
                tftpd.Kill();
            }
        }

        [Test]
        public void AnUpdateForAnOfflineDeviceWaitsForItsAnswerUntilCancelled()
        {
            ushort offline = ((IAddressableDevice)_window.AddDevice("StubAmp", NodeCollectionManager.Instance.RootNodeCollection.Path)).Address;
            Assert.IsNull(NodeCollectionManager.Instance.DiscoveryManager.GetOnlineNode(offline));

            // the start of the flash session goes nowhere, and no acknowledgement of it comes: no time-out, no result
            string bundle = Bundle("offline", "Version='2.0.0' UseHiQnet='true' UseReqAck='true'", HiQnet, "app.hqf", FlashFile("", 0x30000, new byte[10]));
            Assert.IsTrue(_window.StartFirmwareUpdate(offline, "StubAmp", bundle));
            // Only pumps for 2 seconds; the status must still be at 0% afterwards.
            Until(() => false, 2);
            Assert.AreEqual("Device " + offline + ": sending firmware 2.0.0, 0%", Status());
            // A second update is refused while one is still running.
            Assert.IsFalse(_window.StartFirmwareUpdate(2, "StubAmp", bundle));
            _window.CancelFirmwareUpdate();
            Assert.AreEqual("Device " + offline + ": firmware update cancelled", Status());
        }

        [Test]
        public void BundlesOfADeviceClassAreFoundAndTheirFlashFileIsHandedOutCommandByCommand()
        {
            string folder = Path.Combine(Application.StartupPath, "Firmware");
            Directory.CreateDirectory(Path.Combine(folder, "fwtest-b$"));
            File.WriteAllText(Path.Combine(folder, "fwtest-a.bundle"), "<Bundle ClassName='FwTestAmp' Version='1.9.2' UseTFTP='true'><SendFile>a.bin</SendFile></Bundle>");
            File.WriteAllText(Path.Combine(folder, "fwtest-b.bundle"), "<Bundle ClassName='FwTestAmp' Version='1.10.0' UseHiQnet='true' ThrottleReqAckNum='4'>"
                + "<FlashCommand Sequence='0' Command='StartSession' Data='1'/><FlashCommand Sequence='1' Command='FirmwareFile' Data='app.hqf'/>"
                + "<FlashCommand Sequence='2' Command='EndSession'/></Bundle>");
            File.WriteAllText(Path.Combine(folder, "fwtest-b$", "app.hqf"), "# test image\nAddress 0x8000\nErase 0x8000\nPackage 0x8000 0102FF\n");

            // The class name is matched without regard to case: fwtestamp finds both FwTestAmp
            // bundles.
            ArrayList bundles = FirmwareUpdate.FirmwareUpdate.FindDevicesBundles("fwtestamp");
            Assert.AreEqual(2, bundles.Count);
            Assert.AreEqual(0, FirmwareUpdate.FirmwareUpdate.FindDevicesBundles("OtherAmp").Count);
            string[] versions = { ((BundleInfo)bundles[0]).version, ((BundleInfo)bundles[1]).version };
            // Versions compare part by part as numbers, so 1.10.0 is newer than 1.9.2 even though
            // it sorts first as text.
            Assert.AreEqual("1.10.0", FirmwareUpdate.FirmwareUpdate.FindNewestVersion(versions));

            // The order FindDevicesBundles returns is not relied on.
            BundleInfo hq = ((BundleInfo)bundles[0]).useHiQnet ? (BundleInfo)bundles[0] : (BundleInfo)bundles[1];
            Assert.AreEqual(FlashCommand.FlashCommands.FirmwareFile, ((FlashCommand)hq.hiQnetCommands["1"]).command);
            NodeFirmwareUpdate nfu = new NodeFirmwareUpdate(5, null, null, null, hq);
            nfu.LocateFirmwareFileCmds("app.hqf");
            // The comment line gives no command. The rest come out in file order, and null marks
            // the end.
            Assert.AreEqual(eCmd.Address, nfu.GetFirmwareFileCmd().Cmd);
            Assert.AreEqual(eCmd.Erase, nfu.GetFirmwareFileCmd().Cmd);
            HQFlashCommand package = nfu.GetFirmwareFileCmd();
            Assert.AreEqual(0x8000u, package.Address);
            // The package's hex text 0102FF is read as the bytes 1, 2, 255.
            CollectionAssert.AreEqual(new byte[] { 1, 2, 0xFF }, package.Data);
            Assert.IsNull(nfu.GetFirmwareFileCmd());
        }
    }
}
