using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Data.SqlServerCe;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using NUnit.Framework;
using Storage.Database;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;
using LookupTable = Storage.ArrayLookupTable.ArrayLookupTable;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// Line arrays and ground stacks from the main window: StubSpeaker boxes in an array and StubSub boxes in a stack, their
    /// circuits from the SA database's lookup table, connected to StubAmp amplifiers in a rack, the array's LAC EQ in the
    /// amplifiers' EQ state variables, positions, venue files and the database's fallback.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class SpeakerArrayTests
    {
        private const uint EqAddress = 3; // StubAmp's EQ object (virtual device 1)
        private MainWindow _window;
        private NodeCollectionManager _ncm;

        [SetUp]
        public void SetUp()
        {
            SADatabase.DestroyInstance();
            LookupTable.DestroyInstance();
            _window = new MainWindow();
            _ncm = NodeCollectionManager.Instance;
            // What PassiveDeviceLoader does for the .deviceinfo files beside the program (under the test host the program's folder is the host's).
            foreach (string name in new[] { "StubSpeaker", "StubSub" })
            {
                if (_window.Products.Contains(name))
                    continue;
                ProductInfo pi = new ProductInfo(name, 8001, name);
                pi.GroupName = "Stub";
                pi.DeviceInfo.FromXml(XElement.Load(Path.Combine(MainWindow.ProductsFolder, "Stub." + name + ".deviceinfo")));
                pi.AssemblyClassName = typeof(PassiveDevice).FullName;
                pi.DllFileName = typeof(PassiveDevice).Module.FullyQualifiedName;
                _window.AddProduct(pi);
            }
        }

        [TearDown]
        public void TearDown()
        {
            _window.Close();
            _window.Dispose();
            SADatabase.DestroyInstance();
            LookupTable.DestroyInstance();
            AppDomain.CurrentDomain.SetData("DataDirectory", null);
        }

        private T Click<T>(string menuItem) where T : NodeCollection
        {
            ToolStripMenuItem venue = (ToolStripMenuItem)_window.MainMenuStrip.Items.Cast<ToolStripItem>().Last();
            venue.DropDownItems.Cast<ToolStripItem>().Single(item => item.Text == menuItem).PerformClick();
            return _ncm.GetNodeCollectionList().OfType<T>().Last();
        }

        private List<IVenueDevice> Add(string product, NodeCollection group, int count)
        {
            return Enumerable.Range(0, count).Select(i => _window.AddDevice(product, group.Path)).ToList();
        }

        private List<Node> Amps(int count)
        {
            Rack rack = _ncm.AddRack(@"\", Point.Empty, "Amps", "");
            return Add("StubAmp", rack, count).Cast<Node>().ToList();
        }

        private static StateVariable Eq(Node amp, int filter, int sv)
        {
            return amp.VirtualDevices[1].Objects[EqAddress].StateVariables[(ushort)(4 * filter + sv)];
        }

        private static List<SpeakerArray.LACFilterData> Lac(int freq)
        {
            return new List<SpeakerArray.LACFilterData>
            {
                new SpeakerArray.LACFilterData { enable = true, type = "PEQ", freq = freq, gain = -3.5, q = 2, slope = 0 },
                new SpeakerArray.LACFilterData { enable = true, type = "PEQ", freq = freq * 2, gain = 1.5, q = 4, slope = 0 },
            };
        }

        private List<TreeNode> ViewNodes()
        {
            _window.RefreshVenueView();
            List<TreeNode> all = _window.VenueView.Nodes.Cast<TreeNode>().ToList();
            for (int i = 0; i < all.Count; i++)
                all.AddRange(all[i].Nodes.Cast<TreeNode>());
            return all;
        }

        private void Select(IVenueDevice device)
        {
            _window.VenueView.SelectedNode = ViewNodes().Single(n => n.Tag == device);
        }

        private List<string> ViewTexts()
        {
            return ViewNodes().Select(n => n.Text).ToList();
        }

        private static List<int> Circuits(SpeakerArray array, int rows)
        {
            return Enumerable.Range(1, rows).Select(row => array.GetCircuitIdForPosition(new Point(0, row))).ToList();
        }

        /// <summary>
        /// Three boxes in a new array make the lookup table's circuits (Nominal, 4 amps: 2 + 1, bandpass H); connected to two
        /// amplifiers, the LAC EQ of a circuit goes to its amplifier's EQ filters 7 on, set before (on connecting) or after.
        /// </summary>
        [Test]
        public void LineArrayCircuitsComeFromTheLookupTableAndItsLacEqGoesToTheAmplifiers()
        {
            SpeakerArray array = Click<SpeakerArray>("Add A&rray");
            Add("StubSpeaker", array, 3);
            List<Node> amps = Amps(2);

            CollectionAssert.AreEqual(new[] { 1, 1, 2 }, Circuits(array, 3));
            Assert.AreEqual(BandpassChannelTypes.H, array.GetCircuits()[0].Bandpasses.Single().Type);

            array.AddFilterDataToCircuit(2, Lac(500));
            _window.ConnectCircuits(array);
            array.AddFilterDataToCircuit(1, Lac(4000));

            Assert.AreEqual(4000, Eq(amps[0], 6, 1).Value);
            Assert.AreEqual(-3.5f, Eq(amps[0], 6, 2).Value);
            Assert.AreEqual(4f, Eq(amps[0], 7, 3).Value);
            Assert.AreEqual((byte)1, Eq(amps[0], 7, 0).Value);
            Assert.AreEqual(1000, Eq(amps[0], 8, 1).Value);
            Assert.AreEqual(1000, Eq(amps[0], 5, 1).Value);
            Assert.AreEqual(500, Eq(amps[1], 6, 1).Value);
            Assert.AreEqual(BandpassChannelTypes.H, ((RackBandpass)array.GetCircuits()[1].Bandpasses[0].AssociatedBandpass).Type);
            Assert.AreEqual(amps[1].Address, ((RackBandpass)array.GetCircuits()[1].Bandpasses[0].AssociatedBandpass).ChannelData.DeviceId);
            CollectionAssert.IsSubsetOf(new[] { "1: StubSpeaker (Circuit 1)", "3: StubSpeaker (Circuit 2)" }, ViewTexts());
        }

        /// <summary>
        /// Boxes added to a new ground stack go down its columns (two rows each) and make a column's circuits (2, 1: bandpass S1); connected
        /// to amplifiers, the rack bandpasses take type S1 (a stack has no LAC EQ to push).
        /// </summary>
        [Test]
        public void GroundStackCircuitsComeFromTheLookupTableAndConnectToTheAmplifiers()
        {
            GroundStack stack = Click<GroundStack>("Add &Ground Stack");
            Add("StubSub", stack, 3);
            List<Node> amps = Amps(2);

            CollectionAssert.AreEqual(new[] { 1, 1, 2 }, new[] { new Point(0, 1), new Point(0, 2), new Point(1, 1) }.Select(stack.GetCircuitIdForPosition));
            _window.ConnectCircuits(stack);

            Assert.IsTrue(stack.GetCircuits().All(circuit => circuit.Bandpasses.Single().HasAssociation));
            Assert.AreEqual(BandpassChannelTypes.S1, ((RackBandpass)stack.GetCircuits()[1].Bandpasses[0].AssociatedBandpass).Type);
            Assert.AreEqual(1000, Eq(amps[0], 6, 1).Value);

            // a rack is no array or stack: it has no circuits to connect; an array's box is one that a stack takes too
            _window.ConnectCircuits((Rack)amps[0].Parent);
            IVenueDevice box = _window.AddDevice("StubSpeaker", stack.Path);
            CollectionAssert.Contains(stack.AllVenueDevices, box);
        }

        /// <summary>
        /// Moving a box up swaps it with the one above and the circuits are made again for the new order; removing a box
        /// takes its position out of its circuit and closes the gap, the boxes below keeping their circuits.
        /// </summary>
        [Test]
        public void PositionsAreMovedAndRemoved()
        {
            SpeakerArray array = Click<SpeakerArray>("Add A&rray");
            List<IVenueDevice> boxes = Add("StubSpeaker", array, 3);

            Select(boxes[2]);
            Click<SpeakerArray>("Move &Up");
            CollectionAssert.AreEqual(new[] { 1, 3, 2 }, boxes.Select(box => array.PositionOf(box).Y));
            CollectionAssert.AreEqual(new[] { 1, 1, 2 }, Circuits(array, 3));

            _ncm.RemoveNode(boxes[0]);
            CollectionAssert.AreEqual(new[] { 2, 1 }, boxes.Skip(1).Select(box => array.PositionOf(box).Y));
            CollectionAssert.AreEqual(new[] { 1, 2, 0 }, Circuits(array, 3));
        }

        /// <summary>
        /// An exported venue imports with its array and stack, their boxes at their positions, circuits, connections to the
        /// amplifiers and LAC EQ: exported again it is the same.
        /// </summary>
        [Test]
        public void ArraysAndStacksSurviveVenueExportAndImport()
        {
            SpeakerArray array = Click<SpeakerArray>("Add A&rray");
            List<IVenueDevice> boxes = Add("StubSpeaker", array, 3);
            GroundStack stack = Click<GroundStack>("Add &Ground Stack");
            Add("StubSub", stack, 2);
            Amps(3);
            Select(boxes[2]);
            Click<SpeakerArray>("Move &Up");
            _window.ConnectCircuits(array);
            _window.ConnectCircuits(stack);
            array.AddFilterDataToCircuit(1, Lac(250));
            List<string> view = ViewTexts();
            string dir = Path.Combine(Path.GetTempPath(), "SpeakerArrayTests");
            Directory.CreateDirectory(dir);
            try
            {
                _window.ExportVenueFile(Path.Combine(dir, "a.venue"));
                _window.ImportVenueFile(Path.Combine(dir, "a.venue"));
                _window.ExportVenueFile(Path.Combine(dir, "b.venue"));

                CollectionAssert.AreEquivalent(view, ViewTexts());
                Assert.IsTrue(XNode.DeepEquals(XElement.Load(Path.Combine(dir, "a.venue")), XElement.Load(Path.Combine(dir, "b.venue"))));
                SpeakerArray again = _ncm.GetNodeCollectionList().OfType<SpeakerArray>().Single();
                Assert.IsTrue(again.GetCircuits().All(circuit => circuit.HasAssociatedBandpasses));
                Assert.IsTrue(_ncm.GetNodeCollectionList().OfType<GroundStack>().Single().GetCircuits().All(circuit => circuit.HasAssociatedBandpasses));
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// The rules the array rests on: a ground-stack box may not hang in a line array (it is not added); the circuit mode
        /// picks the lookup table's rows (Economy: all boxes on one circuit) and a mode without rows leaves no circuits.
        /// </summary>
        [Test]
        public void ArrayRulesAndModesPickTheLookupTableRows()
        {
            SpeakerArray array = Click<SpeakerArray>("Add A&rray");
            Add("StubSpeaker", array, 3);

            Assert.IsNull(_window.AddDevice("StubSub", array.Path));
            Assert.AreEqual(3, array.AllVenueDevices.Count);
            Assert.IsFalse(array.CanAdd("StubSub"));
            Assert.AreEqual(4, SpeakerArrayLogic.GetInsertionPosition("StubSpeaker", array));

            array.CircuitMode = CircuitModes.Economy;
            CollectionAssert.AreEqual(new[] { 1, 1, 1 }, Circuits(array, 3));
            array.CircuitMode = CircuitModes.HighPerformance;
            CollectionAssert.AreEqual(new[] { 0, 0, 0 }, Circuits(array, 3));
        }

        /// <summary>
        /// With the database where the setting points of an older schema (the shipped file before its AC table), the lookup
        /// works on a new empty database in the temp folder (as with none there): the boxes hang in the array, with no circuits.
        /// </summary>
        [Test]
        public void OldDatabaseGivesAnEmptyOneInTemp()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SpeakerArrayTests-" + Guid.NewGuid().ToString("N"));
            string temp = Path.Combine(Path.GetTempPath(), "SADatabase1.sdf");
            string file = CopyDatabase(dir);
            using (SqlCeConnection connection = new SqlCeConnection("Data Source=" + file))
            {
                connection.Open();
                new SqlCeCommand("DROP TABLE AC", connection).ExecuteNonQuery();
            }
            AppDomain.CurrentDomain.SetData("DataDirectory", dir);
            try
            {
                SpeakerArray array = Click<SpeakerArray>("Add A&rray");
                Add("StubSpeaker", array, 2);
                Assert.IsTrue(File.Exists(temp));
                CollectionAssert.AreEqual(new[] { 0, 0 }, Circuits(array, 2));
            }
            finally
            {
                SADatabase.DestroyInstance();
                File.Delete(temp);
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Labels written for a subwoofer mode that has no rack of its own are refused (a rack is made first, by
        /// UpdateRackConfiguration): they would land on the Normal mode's rack, whose rows the mode is only read from.
        /// </summary>
        [Test]
        public void LabelsOfAModeWithoutItsOwnRackLeaveTheNormalRackAlone()
        {
            string dir = Path.Combine(Path.GetTempPath(), "SpeakerArrayTests-" + Guid.NewGuid().ToString("N"));
            CopyDatabase(dir);
            AppDomain.CurrentDomain.SetData("DataDirectory", dir);
            try
            {
                LookupTable table = LookupTable.Instance;
                table.AddSubMode(table.SubModeToString(SubwooferModes.Normal));
                List<string> amps = new List<string> { "StubAmp" };
                Assert.IsTrue(table.UpdateRackConfiguration("StubSpeaker", CircuitModes.Nominal, SubwooferModes.Normal, RackConfig.Four, amps));
                Assert.IsTrue(table.UpdateBandpassLabels("StubSpeaker", CircuitModes.Nominal, SubwooferModes.Normal, RackConfig.Four, new List<string> { "H" }));

                Assert.IsFalse(table.UpdateBandpassLabels("StubSpeaker", CircuitModes.Nominal, SubwooferModes.Parallel, RackConfig.Four, new List<string> { "LF" }));
                CollectionAssert.AreEqual(new[] { "H" }, table.GetBandpasses("StubSpeaker", CircuitModes.Nominal, SubwooferModes.Normal, RackConfig.Four));

                Assert.IsTrue(table.UpdateRackConfiguration("StubSpeaker", CircuitModes.Nominal, SubwooferModes.Parallel, RackConfig.Four, amps));
                Assert.IsTrue(table.UpdateBandpassLabels("StubSpeaker", CircuitModes.Nominal, SubwooferModes.Parallel, RackConfig.Four, new List<string> { "LF" }));
                CollectionAssert.AreEqual(new[] { "H" }, table.GetBandpasses("StubSpeaker", CircuitModes.Nominal, SubwooferModes.Normal, RackConfig.Four));
                CollectionAssert.AreEqual(new[] { "LF" }, table.GetBandpasses("StubSpeaker", CircuitModes.Nominal, SubwooferModes.Parallel, RackConfig.Four));
            }
            finally
            {
                SADatabase.DestroyInstance();
                Directory.Delete(dir, true);
            }
        }

        private static string CopyDatabase(string dir)
        {
            string file = Path.Combine(dir, "Database", "SADatabase.sdf");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.Copy(Path.Combine(TestContext.CurrentContext.TestDirectory, "Database", "SADatabase.sdf"), file);
            return file;
        }
    }
}
