using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using NUnit.Framework;
using TELTANEX.VALRIBEX.AccessControl;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Storage.AVB;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// The AVB jobs from the main window with the plug-in's StubAmp devices offline: streams kept as bytes in the
    /// devices' state variables, talker-to-listener connections, their names, teardown and bandwidth, the media clock.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class AvbTests
    {
        /// <summary>
        /// _c is set only by the tests that need a third amp.
        /// </summary>
        private MainWindow _window;
        private Node _a, _b, _c;

        [SetUp]
        public void SetUp()
        {
            _window = new MainWindow();
            _window.Show();
            // AddAmp puts its devices in this room, so the room has to exist before them.
            NodeCollectionManager.Instance.AddRoom(@"\Stage", System.Drawing.Point.Empty);
            _a = AddAmp();
            _b = AddAmp();
        }

        [TearDown]
        public void TearDown()
        {
            // One test installs an access-control session; clearing it here means a failed assert
            // cannot leave later tests running as that user.
            CheckPoint.CurrentSession = null;
            _window.Close();
            _window.Dispose();
        }

        private Node AddAmp()
        {
            Node amp = (Node)_window.AddDevice("StubAmp", @"\Stage");
            WhileBusy();
            return amp;
        }

        /// <summary>
        /// Lets the main window's message loop run the sync queue (it clears new devices' busy state).
        /// </summary>
        private static void WhileBusy()
        {
            // Stops after five seconds without failing; a device still busy then is caught by the
            // caller's asserts.
            DateTime end = DateTime.Now.AddSeconds(5);
            while (NodeCollectionManager.Instance.RootNodeCollection.AllNodesList.Any(n => n.Busy) && DateTime.Now < end)
            {
                // The test thread is the STA window's thread, so the sync queue only advances
                // while messages are pumped here.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        private static IEthernetAVB Avb(Node n) { return n.EthernetAVB; }
        private static IEthernetAVBSignal Signal(Node n, int i) { return Avb(n).Signals.ElementAt(i); }
        private static IEthernetAVBChannel Input(Node n, int i) { return Avb(n).Channels.ElementAt(i); }

        /// <summary>
        /// False means the window refused the connection, and the talker's streams and bandwidth
        /// are left as they were.
        /// </summary>
        private bool Connect(Node talker, int signal, Node listener, int input)
        {
            return _window.ConnectAvbStream(Avb(talker), Signal(talker, signal), Avb(listener), Input(listener, input));
        }

        [Test]
        public void StreamsAreWrittenToTheDevicesStateVariablesAsBytesAndReadBack()
        {
            IAvbTalkerStream talker = Avb(_a).TalkerStreams.First();
            talker.Set(0x0011223344550001, "Main", new ushort[] { 1, 0 });
            byte[] bytes = (byte[])talker.StreamSv.Value;
            // In this version-1 layout the stream ID comes after two leading bytes, most
            // significant byte first: 0x0011223344550001 is 00 11 22 33 44 55 00 01 in bytes 2 to
            // 9.
            CollectionAssert.AreEqual(new byte[] { 0x00, 0x01, 0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x00, 0x01 }, bytes.Take(10));

            // A fresh stream over the same state variable has only the stored bytes to go on, so
            // the asserts below check the round trip.
            IAvbTalkerStream again = AvbTalkerStreamFactory.Create(1, talker.StreamSv, null);
            Assert.IsTrue(again.IsConfigured);
            Assert.AreEqual("00-11-22-33-44-55-00-01", again.StreamIdReadable);
            Assert.AreEqual("Main", again.Name);
            CollectionAssert.AreEqual(new ushort[] { 1, 0 }, again.SlotMap);
            // Set gave neither value, so these are what the bytes hold by default.
            Assert.AreEqual(2000UL, again.PresentationOffset);
            Assert.AreEqual(0xFFFF, again.ListenerNodeId);

            IAvbListenerStream listener = Avb(_b).ListenerStreams.First();
            // The second slot is marked ignored rather than left out, so the slot map stays two
            // long.
            listener.Set(0x0011223344550001, _a.Address, "Main", new ushort[] { 0, AvbDeviceViewModelBase.LISTENER_SLOT_IGNORED });
            IAvbListenerStream copy = AvbListenerStreamFactory.Create(1, listener.StreamSv, null);
            Assert.AreEqual(_a.Address, copy.TalkerNodeId);
            CollectionAssert.AreEqual(listener.SlotMap, copy.SlotMap);

            // A value that comes from the device is read again.
            listener.StreamSv.SetValue(this, new byte[0]);
            // Empty bytes unconfigure the stream and remove it from the device's configured list.
            Assert.IsFalse(listener.IsConfigured);
            Assert.IsFalse(Avb(_b).ConfiguredListenerStreams.Any());
        }

        [Test]
        public void StreamsAndRoutesComeBackWithTheVenueFileAndTheDeviceFile()
        {
            Assert.IsTrue(Connect(_a, 0, _b, 1));
            List<string> before = _window.AvbStreamLines();
            // The import creates new Node objects, so the devices are looked up again by these
            // addresses.
            ushort a = _a.Address, b = _b.Address;
            string file = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "AvbTests.venue");
            string device = System.IO.Path.ChangeExtension(file, ".device");
            _window.ExportVenueFile(file);
            // With the venue emptied, everything compared below has to come from the file.
            NodeCollectionManager.Instance.ClearRootNodeCollection();
            _window.ImportVenueFile(file);
            WhileBusy();
            CollectionAssert.AreEqual(before, _window.AvbStreamLines());

            Node listener = NodeCollectionManager.Instance.GetNodeByAddress(b);
            Assert.IsTrue(_window.SaveDeviceFile(b, device));
            // Tearing down the talker also removes b's listener stream, so only the device file
            // can bring it back.
            _window.TearDownAvbStream(Avb(NodeCollectionManager.Instance.GetNodeByAddress(a)).ConfiguredTalkerStreams.Single());
            Assert.IsTrue(_window.OpenDeviceFile(b, device));
            WhileBusy();
            Assert.AreEqual(a, Avb(listener).ConfiguredListenerStreams.Single().TalkerNodeId);
            Assert.AreEqual(0, Input(listener, 1).RoutedSlotValue);
        }

        [Test]
        public void StreamBytesFollowTheirVersionAndBadBytesLeaveTheStreamUnconfigured()
        {
            StateVariable sv = new StateVariable(null, 0, 0, "Stream", eSvValueTypes.Block, new byte[0], null, null);
            // Version 0, stream ID 7, slot map holding 3.
            AvbTalkerStreamFactory.Create(0, sv, null).Set(7, "T", new ushort[] { 3 });
            byte[] v0 = (byte[])sv.Value;
            // The ID's last byte is byte 7, so in version 0 the eight ID bytes start at byte 0.
            Assert.AreEqual(7, v0[7]);
            Assert.AreEqual(3, AvbTalkerStreamFactory.Create(0, sv, null).SlotMap[0]);
            AvbTalkerStreamFactory.Create(1, sv, null).Set(7, "T", new ushort[] { 3 });
            // The same stream takes two more bytes in version 1.
            Assert.AreEqual(v0.Length + 2, ((byte[])sv.Value).Length);

            IAvbTalkerStream stream = AvbTalkerStreamFactory.Create(1, sv, null);
            // The version-1 stream rereads its bytes when the value changes, and 29 bytes are too
            // few to configure it.
            sv.SetValue(this, v0.Take(29).ToArray());
            Assert.IsFalse(stream.IsConfigured);
            sv.SetValue(this, v0.Take(36).ToArray());
            // A prefix cut short is refused as a whole, name included, and is not read in part.
            IAvbTalkerStream cut = AvbTalkerStreamFactory.Create(0, sv, null);
            Assert.IsFalse(cut.IsConfigured);
            Assert.AreEqual("", cut.Name);
        }

        [Test]
        public void TalkerConnectedToListenerShowsInBothDevicesRoutingAndUsesBandwidth()
        {
            Assert.IsTrue(Connect(_a, 0, _b, 1));

            IAvbTalkerStream talker = Avb(_a).ConfiguredTalkerStreams.Single();
            IAvbListenerStream listener = Avb(_b).ConfiguredListenerStreams.Single();
            Assert.AreEqual(talker.StreamId, listener.StreamId);
            Assert.AreEqual(_a.Address, listener.TalkerNodeId);
            string signal = _a.Address + " : " + _a.Name + " : Input";
            Assert.AreEqual(signal, Input(_b, 1).RoutingState);
            // -1 marks an input with no routed slot.
            Assert.AreEqual(-1, Input(_b, 0).RoutedSlotValue);
            Assert.AreEqual(Input(_b, 1).RoutedSlotValue, Avb(_b).GetRoutedSignalSlot(Avb(_a).GetRoutedSignalIndex(0)));
            Assert.IsTrue(Avb(_b).PoolChannels.First().IsAssigned);
            // The stream counts 8 against the talker's uplink and the listener's downlink only.
            Assert.AreEqual(8, Avb(_a).UpLinkNetworkBandwidthUsed);
            Assert.AreEqual(8, Avb(_b).DownLinkNetworkBandwidthUsed);
            Assert.AreEqual(0, Avb(_b).UpLinkNetworkBandwidthUsed);

            List<string> lines = _window.AvbStreamLines();
            // Stream lines are indented two spaces and quote the stream name, which here is the
            // signal's name.
            CollectionAssert.Contains(lines, "  talker " + talker.StreamIdReadable + " \"Input\": " + signal);
            CollectionAssert.Contains(lines, "  listener " + talker.StreamIdReadable + " \"Input\" from " + _a.Address + ": " + signal);

            // The signal's name is its channel's label, and the stream shows it.
            Signal(_a, 0).Name = "Vocal";
            StringAssert.EndsWith("Input Vocal", talker.SlotMapSignalNames[0]);
        }

        [Test]
        public void StreamIsNamedTornDownAndItsBandwidthFreed()
        {
            Assert.IsTrue(Connect(_a, 0, _b, 0));
            IAvbTalkerStream talker = Avb(_a).ConfiguredTalkerStreams.Single();

            _window.RenameAvbStream(talker, "Main L");
            // Read back through a fresh stream to show the new name reached the state variable's
            // bytes.
            Assert.AreEqual("Main L", AvbTalkerStreamFactory.Create(1, talker.StreamSv, null).Name);

            _window.TearDownAvbStream(talker);
            Assert.IsFalse(Avb(_a).ConfiguredTalkerStreams.Any());
            Assert.IsFalse(Avb(_b).ConfiguredListenerStreams.Any());
            Assert.IsFalse(Input(_b, 0).IsRoutedToAvb);
            Assert.AreEqual(0, Avb(_a).UpLinkNetworkBandwidthUsed);
            Assert.AreEqual(0, Avb(_b).DownLinkNetworkBandwidthUsed);
            // Two lines remain once no stream is configured.
            Assert.AreEqual(2, _window.AvbStreamLines().Count);
        }

        [Test]
        public void TalkerStreamStaysWhileAListenerTakesIt()
        {
            _c = AddAmp();
            Assert.IsTrue(Connect(_a, 0, _b, 0));
            // A second listener on the same signal shares the talker stream that already exists.
            Assert.IsTrue(Connect(_a, 0, _c, 0));
            Assert.AreEqual(1, Avb(_a).ConfiguredTalkerStreams.Count());

            List<IEthernetAVB> venue = NodeCollectionManager.Instance.AvbNodeList;
            // The talker stays because c still listens to it.
            EthernetAVUtilities.TearDownStreamAndDependents(venue, Avb(_b).ConfiguredListenerStreams.Single());
            Assert.IsFalse(Input(_b, 0).IsRoutedToAvb);
            Assert.AreEqual(1, Avb(_a).ConfiguredTalkerStreams.Count());

            // The last slot of a listener stream given up takes the stream, and the talker with it.
            Avb(_c).UpdateStreamSuspendListeningToPoolChannel(Avb(_c).PoolChannels.First());
            Assert.IsFalse(Avb(_c).ConfiguredListenerStreams.Any());
            Assert.IsFalse(Avb(_a).ConfiguredTalkerStreams.Any());
        }

        [Test]
        public void ConnectionWithoutAFreeListenerStreamOrSlotIsRefused()
        {
            _c = AddAmp();
            Assert.IsTrue(Connect(_a, 0, _c, 0));
            Assert.IsTrue(Connect(_b, 0, _c, 1));

            // c already listens to a and to b, so a's second signal finds no listener stream or
            // slot free.
            Assert.IsFalse(Connect(_a, 1, _c, 0));
            Assert.AreEqual(1, Avb(_a).ConfiguredTalkerStreams.Count());
            Assert.AreEqual(8, Avb(_a).UpLinkNetworkBandwidthUsed);
            Assert.IsFalse(Avb(_c).EnoughSlots(new List<Dictionary<ulong, ushort>> { Avb(_a).GetRoutedSignalIndex(1) }));
            // Signal 0 is already routed to c, so it needs no new slot.
            Assert.IsTrue(Avb(_c).EnoughSlots(new List<Dictionary<ulong, ushort>> { Avb(_a).GetRoutedSignalIndex(0) }));

            // The same signal to another input of the listener shares the slot it already takes.
            Assert.IsTrue(Connect(_a, 0, _c, 1));
            Assert.AreEqual(Input(_c, 0).RoutedSlotValue, Input(_c, 1).RoutedSlotValue);
        }

        [Test]
        public void MediaClockMasterIsTheDeviceTheManagersName()
        {
            _c = AddAmp();
            // With a different global clock ID, c is outside b's domain and its master stays 0.
            Avb(_c).MediaClockManager.GlobalMediaClockId = 2;
            _window.MakeMediaClockMaster(Avb(_b));
            Assert.AreEqual(_b.Address, Avb(_a).MediaClockManager.MasterAddress);
            Assert.AreEqual(_b.Address, Avb(_b).MediaClockManager.MasterAddress);
            Assert.AreEqual(0, Avb(_c).MediaClockManager.MasterAddress);
            Assert.AreEqual("48000.0 Hz", Avb(_a).MediaClockManager.ClockRate);
            Assert.AreEqual(234, EthernetAVManagerObject.Create(_a).PTPManager.ClassID);
        }

        [Test]
        public void MediaClockFollowsAccessControlAndReportsOnlyWhileWatched()
        {
            AvbMediaClockManagerViewModel clock = Avb(_a).MediaClockManager;
            StateVariable master = _a.VirtualDevices[2].Objects[0x400].StateVariables[AvbConstants.MCM_SV_ID.MEDIA_CLOCK_MASTER];
            List<string> seen = new List<string>();
            // Kept in a variable so that the same delegate instance can be unsubscribed.
            System.ComponentModel.PropertyChangedEventHandler watch = delegate(object s, System.ComponentModel.PropertyChangedEventArgs e) { seen.Add(e.PropertyName); };
            clock.PropertyChanged += watch;
            clock.MasterAddress = 9;
            clock.PropertyChanged -= watch;
            clock.Priority = 3;
            // Only the change made while subscribed is reported, not the Priority change made
            // after unsubscribing.
            CollectionAssert.AreEqual(new[] { AvbMediaClockManagerViewModel.PROPERTY_LABEL_MASTER_ADDRESS }, seen);

            // A value written to the device's state variable shows through the view model.
            master.SetValue(this, (byte)AvbConstants.MediaClockMasterState.PRIMARY_MASTER);
            Assert.AreEqual((byte)AvbConstants.MediaClockMasterState.PRIMARY_MASTER, clock.MediaClockMaster.Value);

            // A user with no role on a password-protected device neither reads nor writes its media clock.
            SASession session = new SASession();
            session.AddUser(SAUser.ADMIN_USER_NAME, "pw");
            session.CurrentUser = session.AddUser("op", "op");
            CheckPoint.CurrentSession = session;
            // Setting an admin password on the device is what makes it protected here.
            _a.NodeManager.AdminPassword = new MD5HashPassword("pw").PasswordHash;
            // The session's user reads 0 and NOT_CONFIGURED instead of the stored values.
            Assert.AreEqual(0, clock.MasterAddress);
            Assert.AreEqual((byte)AvbConstants.MediaClockMasterState.NOT_CONFIGURED, clock.MediaClockMaster.Value);
            clock.MasterAddress = 5;
            CheckPoint.CurrentSession = null;
            // The write made under the session was dropped, so the earlier 9 remains.
            Assert.AreEqual(9, clock.MasterAddress);
        }

        [Test]
        public void StreamDescriptionIsReadFromXmlAndWrittenBack()
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<Talker StreamKey=\"k1\" SdpKey=\"s1\" IsReserved=\"true\"><Name>Main</Name></Talker>");
            // true asks for a talker, and the bytes become its metadata.
            Stream talker = Stream.CreateStream(doc.DocumentElement, true, new byte[] { 1, 2 });
            Assert.IsTrue(talker is Stream.Talker && talker.IsReserved);
            Assert.AreEqual("k1", talker.StreamKey);
            System.IO.StringWriter text = new System.IO.StringWriter();
            using (XmlWriter w = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                talker.WriteXmlTo(w, false);
            // The metadata bytes 1, 2 are written after the name as Base64, "AQI=".
            Assert.AreEqual("<Talker StreamKey=\"k1\" SdpKey=\"s1\" IsReserved=\"true\"><Name>Main</Name><Metadata>AQI=</Metadata></Talker>", text.ToString());
            // Without the talker flag the same element gives a listener.
            Assert.IsTrue(Stream.CreateStream(doc.DocumentElement, false) is Stream.Listener);
        }
    }
}
