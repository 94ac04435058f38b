using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// Issue M: the rest of the first commit's classes, each on the job the program gives it.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class RestTests
    {
        /// <summary>
        /// A main window whose venue holds two devices of the plug-in's StubAmp product, in a room.
        /// </summary>
        private static void WithTwoAmps(Action<MainWindow, Node, Node> run)
        {
            using (MainWindow window = new MainWindow())
            {
                NodeCollectionManager.Instance.AddRoom(@"\Hall", System.Drawing.Point.Empty);
                Node a = (Node)window.AddDevice("StubAmp", @"\Hall");
                Node b = (Node)window.AddDevice("StubAmp", @"\Hall");
                // Waits at most five seconds for both devices to stop being busy, pumping messages
                // so that their work can run.
                for (DateTime end = DateTime.Now.AddSeconds(5); (a.Busy || b.Busy) && DateTime.Now < end; System.Threading.Thread.Sleep(20))
                    Application.DoEvents();
                run(window, a, b);
                window.Close();
            }
        }

        private static ToolStripItem Item(ToolStripMenuItem menu, string text)
        {
            foreach (ToolStripItem i in menu.DropDownItems)
                if (i.Text == text)
                    return i;
            return null;
        }

        [Test]
        public void ACommandForAllReachesTheOtherDevicesOfTheSameKind()
        {
            WithTwoAmps((window, a, b) =>
            {
                // The command goes to the other devices of the same kind and not to its sender, so
                // a's own locate stays off.
                a.SendCommandAll("locate", "on");
                Assert.IsTrue(b.IsLocateOn);
                Assert.IsFalse(a.IsLocateOn);
            });
        }

        [Test]
        public void CopiedDeviceSettingsPasteBackFromTheClipboard()
        {
            WithTwoAmps((window, a, b) =>
            {
                ToolStripMenuItem venue = (ToolStripMenuItem)window.MainMenuStrip.Items[window.MainMenuStrip.Items.Count - 1];
                window.RefreshVenueView();
                // Copy and Paste act on the device selected in the venue view.
                window.VenueView.SelectedNode = OnlineTests.Find(window.VenueView.Nodes, a);
                a.VirtualDevices[1].Objects[1].StateVariables[0].SetValue(this, -60);
                a.VirtualDevices[1].Objects[2].StateVariables[2].SetValue(this, "Main");
                Item(venue, "&Copy Settings").PerformClick();
                // The clipboard holds the settings as XML text; the clipboard needs the STA
                // apartment set on the fixture.
                StringAssert.Contains("<StateVariable Name=\"Gain\" ID=\"0\"", Clipboard.GetText());
                a.VirtualDevices[1].Objects[1].StateVariables[0].SetValue(this, 20);
                a.VirtualDevices[1].Objects[2].StateVariables[2].SetValue(this, "Other");
                Item(venue, "&Paste Settings").PerformClick();
                Assert.AreEqual((short)-60, a.VirtualDevices[1].Objects[1].StateVariables[0].Value);
                Assert.AreEqual("Main", a.VirtualDevices[1].Objects[2].StateVariables[2].Value);
            });
        }

        [Test]
        public void StateVariableDataGoesToTheDatabaseFileTheSettingNames()
        {
            string file = Path.Combine(Path.GetTempPath(), "RestTests-storage.sdf");
            // Deleting first makes the File.Exists check below prove that the constructor created
            // the file.
            File.Delete(file);
            // The setting is read by reflection from the Storage assembly's Settings type; its
            // shipped default is checked before it is pointed at the temp file.
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(SVDataBaseData).Assembly.GetType("Storage.Properties.Settings").GetProperty("Default").GetValue(null);
            Assert.AreEqual(@"c:\storage.sdf", settings["SVDataBaseFile"]);
            settings["SVDataBaseFile"] = file;
            SVLoadedData loaded = new SVLoadedData { ID = 3, ClassID = 0x107, Name = "Gain", DataType = eSvValueTypes.FLOAT32, Value = -5f, Min = -80f, Max = 10f };
            using (SVDataBaseData data = new SVDataBaseData(loaded))
            {
                Assert.IsTrue(File.Exists(file));
                // ID and ClassID come back as ushort, so the expected values are boxed as ushort
                // for the comparison.
                Assert.AreEqual(new object[] { (ushort)3, (ushort)0x107, "Gain", -5f, -80f, 10f }, new object[] { data.ID, data.ClassID, data.Name, data.Value, data.Min, data.Max });
                data.Value = 2.5f;
                Assert.AreEqual(2.5f, data.Value);
            }
        }
    }
}
