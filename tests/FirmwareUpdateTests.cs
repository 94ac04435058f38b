using System.Collections;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.FirmwareUpdate;
using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.Tests
{
    [TestFixture]
    public class FirmwareUpdateTests
    {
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

            ArrayList bundles = FirmwareUpdate.FirmwareUpdate.FindDevicesBundles("fwtestamp");
            Assert.AreEqual(2, bundles.Count);
            Assert.AreEqual(0, FirmwareUpdate.FirmwareUpdate.FindDevicesBundles("OtherAmp").Count);
            string[] versions = { ((BundleInfo)bundles[0]).version, ((BundleInfo)bundles[1]).version };
            Assert.AreEqual("1.10.0", FirmwareUpdate.FirmwareUpdate.FindNewestVersion(versions));

            BundleInfo hq = ((BundleInfo)bundles[0]).useHiQnet ? (BundleInfo)bundles[0] : (BundleInfo)bundles[1];
            Assert.AreEqual(FlashCommand.FlashCommands.FirmwareFile, ((FlashCommand)hq.hiQnetCommands["1"]).command);
            NodeFirmwareUpdate nfu = new NodeFirmwareUpdate(5, null, null, null, hq);
            nfu.LocateFirmwareFileCmds("app.hqf");
            Assert.AreEqual(eCmd.Address, nfu.GetFirmwareFileCmd().Cmd);
            Assert.AreEqual(eCmd.Erase, nfu.GetFirmwareFileCmd().Cmd);
            HQFlashCommand package = nfu.GetFirmwareFileCmd();
            Assert.AreEqual(0x8000u, package.Address);
            CollectionAssert.AreEqual(new byte[] { 1, 2, 0xFF }, package.Data);
            Assert.IsNull(nfu.GetFirmwareFileCmd());
        }
    }
}
