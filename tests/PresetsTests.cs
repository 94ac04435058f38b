using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// Panel presets, the panel-preset queue, venue presets and master venue recalls from the main window,
    /// on offline devices of the plug-in's product.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class PresetsTests
    {
        private MainWindow _window;
        private Node _amp;

        [SetUp]
        public void SetUp()
        {
            _window = new MainWindow();
            _window.Show(); // a device reports that it is no longer busy to the window's thread
            NodeCollectionManager.Instance.AddRoom(@"\Stage", System.Drawing.Point.Empty);
            _amp = AddAmp();
        }

        [TearDown]
        public void TearDown()
        {
            _window.Close();
            _window.Dispose();
        }

        private Node AddAmp()
        {
            return WhileBusy((Node)_window.AddDevice("StubAmp", @"\Stage"));
        }

        /// <summary>
        /// Lets the window's message loop run the sync queue and then the preset operations queued for the device.
        /// </summary>
        private static Node WhileBusy(Node node)
        {
            // Gives up after five seconds and returns the node even if it is still busy or still
            // has queued presets, so a hang shows up as a failed assertion in the caller.
            DateTime end = DateTime.Now.AddSeconds(5);
            while ((node.Busy || StoredPanelPresetTable.Instance.HasPresetsInQueue(node.Address)) && DateTime.Now < end)
            {
                // The test thread is the window's thread, so work posted to it only runs while
                // this loop pumps messages; the sleep keeps the wait from spinning.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            return node;
        }

        private static StateVariable Gain(Node amp)
        {
            return amp.VirtualDevices[1].Objects[1].StateVariables[0];
        }

        private static StateVariable Label(Node amp)
        {
            return amp.VirtualDevices[1].Objects[2].StateVariables[2];
        }

        /// <summary>
        /// The gain in the copy of a preset the device holds.
        /// </summary>
        private static object GainOnDevice(Node amp, PanelPreset preset)
        {
            // Must name the same state variable as Gain: object 1's address with SVID 0. First
            // throws if the device's copy of the preset holds no such entry.
            return amp.GetPanelPreset(preset.PresetDescriptor).First(i => i.Address.Equals(amp.VirtualDevices[1].Objects[1].IQAddress) && i.SVID == 0).Value;
        }

        [Test]
        public void PanelPresetOfADeviceRecallsTheStoredValues()
        {
            // The stored values differ from the ones set before the recall, so a recall that does
            // nothing fails the assertions.
            Gain(_amp).SetValue(this, -120);
            Label(_amp).SetValue(this, "Vocal");
            PanelPreset preset = _window.StorePanelPreset(_amp, "Vocal");

            Gain(_amp).SetValue(this, 30);
            Label(_amp).SetValue(this, "x");
            Presets.PanelPreset.RecallPanelPresetByName(preset.PanelId, preset.Number);

            Assert.AreEqual((short)-120, Gain(_amp).Value);
            Assert.AreEqual("Vocal", Label(_amp).Value);
            Assert.AreEqual((short)-120, GainOnDevice(_amp, preset));
            CollectionAssert.AreEqual(new[] { _amp.Address }, StoredPanelPresetTable.Instance.GetAddresses(preset));
            Assert.AreEqual("Vocal", Presets.DevicePreset.GetNodePresetName(_amp.Address, (ushort)preset.Number));
        }

        [Test]
        public void DevicePresetsListTheDevicesSortedByAddress()
        {
            Node second = AddAmp();
            _window.StorePanelPreset(second, "Only");
            // second is listed first on purpose, so the expected order comes only from
            // AddressSorter.
            ArrayList names = new ArrayList(new[] { Presets.DevicePreset.GetNodeString(second), Presets.DevicePreset.GetNodeString(_amp) });
            names.Sort(new AddressSorter());

            CollectionAssert.AreEqual(Presets.DevicePreset.GetNodeList(), names);
            // Only second has a stored preset, so only it is a preset device.
            CollectionAssert.AreEqual(new[] { Presets.DevicePreset.GetNodeString(second) }, Presets.DevicePreset.GetNamesOfPresetDevices());
            string className;
            // Both devices are StubAmp, so either sorted entry must give the same class name.
            Assert.IsTrue(Presets.DevicePreset.GetNodeClassNameFromString((string)names[1], out className));
            Assert.AreEqual("StubAmp", className);
        }

        [Test]
        public void QueuedAddUpdateAndDeleteRunInOrderWhenTheDeviceIsNoLongerBusy()
        {
            Gain(_amp).SetValue(this, -100);
            PanelPreset one = _window.StorePanelPreset(_amp, "One");
            PanelPreset two = _window.StorePanelPreset(_amp, "Two");

            // While the device is busy, the update, store and delete are queued instead of sent;
            // the next asserts check that the device still holds the old state.
            _amp.Busy = true;
            Gain(_amp).SetValue(this, -50);
            _window.UpdatePanelPreset(one);
            PanelPreset three = _window.StorePanelPreset(_amp, "Three");
            _window.DeletePanelPreset(two);
            Assert.IsTrue(StoredPanelPresetTable.Instance.HasPresetsInQueue(_amp.Address));
            Assert.AreEqual((short)-100, GainOnDevice(_amp, one));
            Assert.IsNotNull(_amp.GetPanelPreset(two.PresetDescriptor));
            Assert.IsNull(_amp.GetPanelPreset(three.PresetDescriptor));

            // No WhileBusy follows: clearing Busy is expected to drain the queue before the
            // asserts run.
            _amp.Busy = false;

            Assert.IsFalse(StoredPanelPresetTable.Instance.HasPresetsInQueue(_amp.Address));
            Assert.AreEqual((short)-50, GainOnDevice(_amp, one));
            Assert.IsNull(_amp.GetPanelPreset(two.PresetDescriptor));
            // three was stored after the gain became -50, so it carries -50 and not the -100 in
            // one's first copy.
            Assert.AreEqual((short)-50, GainOnDevice(_amp, three));
            CollectionAssert.AreEqual(new[] { _amp.Address }, StoredPanelPresetTable.Instance.GetAddresses(three));
        }

        [Test]
        public void QueuedUpdatesOfOnePresetLeaveTheLastValues()
        {
            PanelPreset one = _window.StorePanelPreset(_amp, "One");
            _amp.Busy = true;
            Gain(_amp).SetValue(this, -10);
            // Both updates of one are queued while busy; after the queue drains, the device must
            // hold the later value, -20, not -10.
            _window.UpdatePanelPreset(one);
            Gain(_amp).SetValue(this, -20);
            _window.UpdatePanelPreset(one);
            _amp.Busy = false;

            Assert.AreEqual((short)-20, GainOnDevice(_amp, one));
        }

        [Test]
        public void VenuePresetRecallsTheVenue()
        {
            Node second = AddAmp();
            Gain(_amp).SetValue(this, -30);
            Label(second).SetValue(this, "Sub");
            ushort number = _window.StoreVenuePreset("Show");

            Gain(_amp).SetValue(this, 0);
            Label(second).SetValue(this, "");
            Presets.VenuePresetRecall.RecallVenuePreset(number);

            Assert.AreEqual((short)-30, Gain(_amp).Value);
            Assert.AreEqual("Sub", Label(second).Value);
            Assert.AreEqual("Show", Presets.VenuePresetRecall.GetVenuePresetName(number));
            Assert.IsTrue(second.NodeManager.VenueTable.Contains(number));
        }

        [Test]
        public void MasterVenueRecallRunsItsRecallsInOrder()
        {
            Gain(_amp).SetValue(this, -100);
            PanelPreset first = _window.StorePanelPreset(_amp, "A");
            Gain(_amp).SetValue(this, -200);
            PanelPreset second = _window.StorePanelPreset(_amp, "B");
            // The recall runs B (-200) and then A (-100), so the final gain is -100; with the
            // order reversed it would be -200.
            ActionCollection actions = new ActionCollection(new Storage.Action("B", (ushort)second.Number, 0, eAction.Preset));
            actions.Add(new Storage.Action("A", (ushort)first.Number, 0, eAction.Preset));
            // The device's venue recall and the master venue recall share number 7, which the
            // recall below uses.
            _amp.NodeManager.VenueTable.Add(new VenueRecall(7, actions));
            _window.VenueRecalls.Add(new MasterVenueRecall("B then A", 7));

            Gain(_amp).SetValue(this, 0);
            Presets.VenuePresetRecall.RecallVenuePreset(7);

            Assert.AreEqual((short)-100, Gain(_amp).Value);
        }

        [Test]
        public void PresetsSurviveVenueExportAndImport()
        {
            Gain(_amp).SetValue(this, -60);
            PanelPreset preset = _window.StorePanelPreset(_amp, "Sixty");
            ushort number = _window.StoreVenuePreset("Show");
            string file = Path.Combine(Path.GetTempPath(), "PresetsTests.venue");
            // The import replaces the nodes, so the address is kept in order to find the new node
            // again.
            ushort address = _amp.Address;

            _window.ExportVenueFile(file);
            _window.ImportVenueFile(file);
            File.Delete(file);
            Node again = WhileBusy(NodeCollectionManager.Instance.GetNodeByAddress(address));
            Assert.AreNotSame(_amp, again);

            Assert.AreEqual(2, _window.GetAllPanelPresets().Count);
            Assert.AreEqual("Show", Presets.VenuePresetRecall.GetVenuePresetName(number));
            Assert.IsTrue(again.NodeManager.VenueTable.Contains(number));
            Assert.AreEqual((short)-60, GainOnDevice(again, preset));
            Gain(again).SetValue(this, 10);
            Presets.VenuePresetRecall.RecallVenuePreset(number);
            Assert.AreEqual((short)-60, Gain(again).Value);
        }

        [Test]
        public void RecallingADeletedPresetLeavesTheValues()
        {
            PanelPreset preset = _window.StorePanelPreset(_amp, "Gone");
            ushort number = _window.StoreVenuePreset("Gone");
            _window.DeletePanelPreset(preset);
            _window.VenueRecalls.Remove(number);
            Gain(_amp).SetValue(this, 25);

            // Both recalls refer to presets that are gone and must leave the gain at 25.
            Presets.PanelPreset.RecallPanelPresetByName(preset.PanelId, preset.Number);
            Presets.VenuePresetRecall.RecallVenuePreset(number);

            Assert.AreEqual((short)25, Gain(_amp).Value);
            Assert.IsNull(PanelPreset.GetPreset(preset.PresetDescriptor));
            Assert.AreEqual("", preset.PresetDescriptor.PresetName);
            Assert.IsNull(_amp.GetPanelPreset(preset.PresetDescriptor));
            // Add refuses a descriptor whose preset has been deleted.
            Assert.IsFalse(StoredPanelPresetTable.Instance.Add(preset.PresetDescriptor, _amp.Address));
            Assert.IsFalse(_amp.NodeManager.VenueTable.Contains(number));
            Assert.AreEqual("", Presets.VenuePresetRecall.GetVenuePresetName(number));
        }
    }
}
