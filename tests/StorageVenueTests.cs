using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// The venue jobs from the main window: groups, devices of the plug-in's product and a passive product,
    /// state variables of an offline device, device files and venue files.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class StorageVenueTests
    {
        private MainWindow _window;
        private NodeCollectionManager _ncm;
        private string _dir;

        [SetUp]
        public void SetUp()
        {
            _window = new MainWindow();
            _ncm = NodeCollectionManager.Instance;
            if (!_window.Products.Contains("StubSpeaker"))
            {
                // What PassiveDeviceLoader does for a .deviceinfo beside the program (under the test host the program's
                // folder is the host's): a passive product made by PassiveDevice.
                ProductInfo pi = new ProductInfo("StubSpeaker", 8001, "StubSpeaker");
                pi.GroupName = "Stub";
                pi.DeviceInfo.FromXml(XElement.Load(Path.Combine(MainWindow.ProductsFolder, "Stub.StubSpeaker.deviceinfo")));
                pi.AssemblyClassName = typeof(PassiveDevice).FullName;
                pi.DllFileName = typeof(PassiveDevice).Module.FullyQualifiedName;
                _window.AddProduct(pi);
            }
            _dir = Path.Combine(Path.GetTempPath(), "StorageVenueTests");
            Directory.CreateDirectory(_dir);
        }

        [TearDown]
        public void TearDown()
        {
            _window.Close();
            _window.Dispose();
            Directory.Delete(_dir, true);
        }

        private List<string> ViewPaths()
        {
            List<string> paths = new List<string>();
            Walk(_window.VenueView.Nodes, paths);
            return paths;
        }

        private static void Walk(TreeNodeCollection nodes, List<string> paths)
        {
            foreach (TreeNode n in nodes)
            {
                // Only tagged venue items are listed, but every node's children are walked.
                IVenueItem item = n.Tag as IVenueItem;
                if (item != null)
                    paths.Add(item.GetType().Name + ":" + item.Path);
                Walk(n.Nodes, paths);
            }
        }

        private static StateVariable Gain(Node amp)
        {
            return amp.VirtualDevices[1].Objects[1].StateVariables[0];
        }

        /// <summary>
        /// Lets the main window's message loop run the sync queue (it clears a new device's busy state).
        /// </summary>
        internal static void WhileBusy(Node node)
        {
            // The wait is capped at five seconds and returns even if the node is still busy;
            // callers that need it idle assert Busy themselves.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (node.Busy && DateTime.Now < end)
            {
                // Pumping messages lets the sync queue run on this STA thread.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        private Node MakeVenue()
        {
            _ncm.AddRoom(@"\Stage", System.Drawing.Point.Empty);
            _ncm.AddRack(@"\Stage", System.Drawing.Point.Empty, "Rack 1", "");
            _ncm.AddArray(@"\Stage", System.Drawing.Point.Empty, "Left");
            Node amp = (Node)_window.AddDevice("StubAmp", @"\Stage\Rack 1");
            // The speaker goes straight into the room, outside the rack and the array.
            _window.AddDevice("StubSpeaker", @"\Stage");
            // The venue is returned only after the new amplifier's busy state clears, so tests do
            // not start on a busy device.
            WhileBusy(amp);
            return amp;
        }

        [Test]
        public void VenueWithRoomsRacksArraysAndDevicesShowsInTheVenueView()
        {
            Assert.IsTrue(_window.Products.Contains("StubAmp"));
            Assert.IsTrue(_window.Products.Contains("StubSpeaker"));
            Node amp = MakeVenue();
            _window.RefreshVenueView();
            // The amplifier's path comes from the node itself, because its name is not fixed here.
            CollectionAssert.IsSubsetOf(new[] { @"Room:\Stage\", @"Rack:\Stage\Rack 1\", @"SpeakerArray:\Stage\Left\",
                "StubAmp:" + amp.Path, @"PassiveDevice:\Stage\StubSpeaker" }, ViewPaths());
            Assert.IsTrue(_window.IsDirty);
        }

        [Test]
        public void DevicesAreRenamedMovedAndDeleted()
        {
            Node amp = MakeVenue();
            IVenueDevice speaker = (IVenueDevice)_ncm.GetNodeCollectionList().First(nc => nc.Path == @"\Stage\").Collection.OfType<PassiveDevice>().First();

            Assert.IsTrue(_ncm.ChangeElementName(amp, "Amp A"));
            Assert.AreEqual("Amp A", amp.Name);

            NodeCollection stage = _ncm.FindNodeCollectionByPath(@"\Stage\");
            NodeCollection rack = _ncm.FindNodeCollectionByPath(@"\Stage\Rack 1\");
            // Moves the amplifier from the rack up to the room.
            _ncm.MoveToNodeCollection(amp, rack, stage, false);
            Assert.AreSame(stage, amp.Parent);

            _ncm.RemoveNode(speaker);
            _ncm.Delete(amp);
            _window.RefreshVenueView();
            Assert.IsFalse(ViewPaths().Any(p => p.StartsWith("StubAmp:") || p.StartsWith("PassiveDevice:")));
            Assert.IsNull(_ncm.GetNodeByAddress(amp.Address));
            Assert.AreEqual(0, _ncm.VenueDeviceCount);
        }

        [Test]
        public void StateVariableOfAnOfflineDeviceChangesAndMarksTheVenueDirty()
        {
            Node amp = MakeVenue();
            // Cleared first, so the last assert proves that SetValue alone marked the venue dirty.
            _window.IsDirty = false;
            List<eSvChangeType> seen = new List<eSvChangeType>();
            Gain(amp).SvChanged += delegate(object sender, StateVariable sv, eSvChangeType type) { seen.Add(type); };

            Gain(amp).SetValue(this, -120);

            Assert.AreEqual((short)-120, Gain(amp).Value);
            CollectionAssert.Contains(seen, eSvChangeType.Value);
            Assert.IsFalse(amp.Online);
            Assert.IsTrue(_window.IsDirty);
        }

        [Test]
        public void DeviceFileSavesAndOpensAgain()
        {
            Node amp = MakeVenue();
            Gain(amp).SetValue(this, -60);
            string file = Path.Combine(_dir, "amp.device");
            Assert.IsTrue(_window.SaveDeviceFile(amp.Address, file));

            // Changed after saving, so opening the file must bring back -60.
            Gain(amp).SetValue(this, 50);
            Assert.IsTrue(_window.OpenDeviceFile(amp.Address, file));
            Assert.AreEqual((short)-60, Gain(amp).Value);
            WhileBusy(amp);
            Assert.IsFalse(amp.Busy);
        }

        [Test]
        public void VenueFileExportsAndImportsWithTreeDevicesAndValues()
        {
            Node amp = MakeVenue();
            Gain(amp).SetValue(this, -35);
            amp.VirtualDevices[1].Objects[2].StateVariables[2].SetValue(this, "Sub");
            _window.RefreshVenueView();
            List<string> before = ViewPaths();
            ushort address = amp.Address;
            string file = Path.Combine(_dir, "show.venue");

            _window.ExportVenueFile(file);
            // The venue is emptied first, so everything checked after this comes from the file.
            _ncm.ClearRootNodeCollection();
            _window.ImportVenueFile(file);

            CollectionAssert.AreEquivalent(before, ViewPaths());
            Node again = _ncm.GetNodeByAddress(address);
            Assert.AreEqual((short)-35, Gain(again).Value);
            Assert.AreEqual("Sub", again.VirtualDevices[1].Objects[2].StateVariables[2].Value);
            // An imported venue starts out not dirty.
            Assert.IsFalse(_window.IsDirty);
        }

        [Test]
        public void VenueNamingAnUnknownProductLoadsTheRest()
        {
            ushort address = MakeVenue().Address;
            string file = Path.Combine(_dir, "show.venue");
            _window.ExportVenueFile(file);
            XElement venue = XElement.Load(file);
            // A copy of the first device is renamed to an unknown class and put first, so the
            // import meets it before the known devices.
            XElement unknown = new XElement(venue.Element("Nodes").Elements("NODE").First());
            unknown.Element("Node").SetAttributeValue("ClassName", "NoSuchProduct");
            unknown.Element("Node").SetAttributeValue("Address", "77");
            venue.Element("Nodes").AddFirst(unknown);
            venue.Save(file);

            // Creating the unknown product on its own throws; the import below must skip that
            // device and still load the rest.
            Assert.Throws<TELTANEX.VALRIBEX.Storage.Exceptions.StorageNodeException>(
                () => NodeCollectionManager.CreateProduct("x", "NoSuchProduct", 77, false, null, true, @"\"));
            _window.ImportVenueFile(file);

            Assert.IsNull(_ncm.GetNodeByAddress(77));
            Assert.IsNotNull(_ncm.GetNodeByAddress(address));
            Assert.IsNotNull(_ncm.FindNodeCollectionByPath(@"\Stage\Rack 1\"));
        }
    }
}
