using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// The online jobs from the main window (program on 127.0.0.1) with the device stand-in running as a process
    /// on 127.0.0.2, node 2.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class OnlineTests
    {
        private MainWindow _window;
        private NodeCollectionManager _ncm;
        private Process _device;
        private int _answered;
        private readonly System.Collections.Generic.List<string> _said = new System.Collections.Generic.List<string>();

        [SetUp]
        public void SetUp()
        {
            _said.Clear();
            _answered = 0;
            _window = new MainWindow();
            _ncm = NodeCollectionManager.Instance;
            TeltaNexEventLog.RenriRa.Start("System Architect", "1.0", _window);
            NetworkPreferences net = _window.Prefs.Network;
            net.BroadcastAddress = "127.0.0.2";
            net.LoopbackOnly = true;
            net.VenueView_AutoPopulateOnDisco = true;
            _window.Show();
        }

        [TearDown]
        public void TearDown()
        {
            StopDevice();
            if (TestContext.CurrentContext.Result.Outcome.Status == NUnit.Framework.Interfaces.TestStatus.Failed)
                TestContext.Progress.WriteLine(string.Join("\n", _said));
            _window.Close();
            _window.Dispose();
        }

        private void StartDevice(params string[] input)
        {
            string exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" --ip 127.0.0.2 --node 2 --peer 127.0.0.1");
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            psi.RedirectStandardOutput = true;
            _device = Process.Start(psi);
            // Lines arrive on another thread, so the list is locked here and in Said. At end of
            // stream Data is null, which is why Said skips null lines.
            _device.OutputDataReceived += (s, e) => { lock (_said) _said.Add(e.Data); };
            // The handler must be attached before reading starts, or early lines are lost.
            _device.BeginOutputReadLine();
            // Lines are written right after start, so the device already holds these values when
            // the program finds it.
            foreach (string line in input)
                _device.StandardInput.WriteLine(line);
        }

        /// <summary>
        /// Whether the stand-in has said a line holding `text`.
        /// </summary>
        private bool Said(string text)
        {
            lock (_said)
                return _said.Any(l => l != null && l.Contains(text));
        }

        private void StopDevice()
        {
            if (_device == null)
                return;
            if (!_device.HasExited)
                _device.Kill();
            // Waiting ensures the process has ended before the next test starts another one on the
            // same address.
            _device.WaitForExit();
            _device = null;
        }

        /// <summary>
        /// Runs the main window's message loop until `done` holds (or the time is up); whether it holds.
        /// </summary>
        internal static bool Until(Func<bool> done, int seconds = 20)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                // Without pumping the message loop on this STA thread, the window's network events
                // and the Forms timers behind Answer never run, so every wait would time out.
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            // Checked once more so a condition met on the last pass still counts.
            return done();
        }

        /// <summary>
        /// Starts the stand-in and clicks Venue > Go Online; the device at node 2 once it is online and not busy.
        /// </summary>
        private Node GoOnline(params string[] input)
        {
            StartDevice(input);
            return FoundOnline();
        }

        /// <summary>
        /// Clicks Venue > Go Online; the device at node 2 once it is online and not busy.
        /// </summary>
        private Node FoundOnline()
        {
            ClickVenue("&Go Online");
            // Busy is still true while a sync runs; the node is returned only after that.
            Assert.IsTrue(Until(() => _ncm.GetNodeByAddress(2) != null && _ncm.GetNodeByAddress(2).Online && !_ncm.GetNodeByAddress(2).Busy));
            return _ncm.GetNodeByAddress(2);
        }

        private void ClickVenue(string item)
        {
            // The Venue menu is taken to be the last item of the main menu.
            ToolStripMenuItem venue = (ToolStripMenuItem)_window.MainMenuStrip.Items[_window.MainMenuStrip.Items.Count - 1];
            // The text includes the "&" mnemonic; First throws when no item matches.
            venue.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == item).PerformClick();
        }

        /// <summary>
        /// A StubAmp at node 2 in the venue, offline, with its gain at `gain`.
        /// </summary>
        private Node InVenue(short gain)
        {
            Node amp = (Node)NodeCollectionManager.CreateProduct("Amp", "StubAmp", 2, false, null, true, @"\");
            _ncm.AddNode(amp, @"\", false, SyncReasonType.None, FileLoadReasonSubtype.None);
            Assert.IsTrue(Until(() => !amp.Busy));
            Gain(amp).SetValue(this, gain);
            return amp;
        }

        private static StateVariable Gain(Node amp)
        {
            return amp.VirtualDevices[1].Objects[1].StateVariables[0];
        }

        private TreeNode ViewNode(Node amp)
        {
            return Find(_window.VenueView.Nodes, amp);
        }

        internal static TreeNode Find(TreeNodeCollection nodes, object tag)
        {
            foreach (TreeNode n in nodes)
            {
                // Depth-first search by reference equality of Tag; null when the node is not
                // shown.
                TreeNode found = n.Tag == tag ? n : Find(n.Nodes, tag);
                if (found != null)
                    return found;
            }
            return null;
        }

        [Test]
        public void TheProgramsWindowGoesOnlineAtItsStartAsThePreferencesSay()
        {
            // The SetUp window is replaced so a new one reads the preferences file at startup;
            // TearDown then closes the new one.
            _window.Close();
            _window.Dispose();
            string path = Path.Combine(Application.CommonAppDataPath, "Preferences.xml");
            File.WriteAllText(path, "<Preferences><NetworkPreferences><GoOnlineCheckedInfo>true</GoOnlineCheckedInfo><BroadcastAddress>127.0.0.2</BroadcastAddress>"
                + "<LoopbackOnly>true</LoopbackOnly><VenueView_AutoPopulateOnDisco>true</VenueView_AutoPopulateOnDisco></NetworkPreferences></Preferences>");
            // The device is started first so it is there when the window goes online at start.
            StartDevice();
            try
            {
                _window = new MainWindow(true);
            }
            finally
            {
                // The file is removed even if the constructor throws, so these preferences do not
                // reach other tests.
                File.Delete(path);
            }
            _ncm = NodeCollectionManager.Instance;
            _window.Show();
            Assert.IsTrue(Until(() => _ncm.GetNodeByAddress(2) != null && _ncm.GetNodeByAddress(2).Online));
        }

        [Test]
        public void DeviceIsDiscoveredAddedToTheVenueAndShowsOnline()
        {
            Node amp = GoOnline();
            Assert.AreEqual("StubAmp", amp.ClassName);
            Assert.IsTrue(Until(() => ViewNode(amp) != null && ViewNode(amp).ForeColor != System.Drawing.SystemColors.GrayText));
        }

        [Test]
        public void StateVariablesGoToTheDeviceAndComeBackFromIt()
        {
            Node amp = GoOnline();
            Gain(amp).SetValue(this, -120);
            Assert.IsTrue(Until(() => Said("set 0002.01.000001 0=-120 from FF00")));
            _device.StandardInput.WriteLine("set 1 1 0 -50");
            Assert.IsTrue(Until(() => (short)Gain(amp).Value == -50));
        }

        [Test]
        public void APanelPresetRecalledOnlineReachesTheDevice()
        {
            Node amp = GoOnline("set 1 1 0 -120");
            Assert.IsTrue(Until(() => (short)Gain(amp).Value == -120));
            PanelPreset preset = _window.StorePanelPreset(amp, "Vocal");
            Gain(amp).SetValue(this, 30);
            Assert.IsTrue(Until(() => Said("0=30 from FF00")));
            // Cleared so the next match can only come from the recall.
            lock (_said)
                _said.Clear();
            Presets.PanelPreset.RecallPanelPresetByName(preset.PanelId, preset.Number);
            Assert.IsTrue(Until(() => Said("0=-120 from FF00")));
        }

        [Test]
        public void SyncSendsTheVenueToTheDeviceAsThePreferenceSays()
        {
            // Without a dialog, the venue's gain of -60 overrides the -70 the device starts with.
            _window.Prefs.Sync.DiscoveredDevice.AlwaysAsk = false;
            _window.Prefs.Sync.DiscoveredDevice.SendSettings = true;
            Node amp = InVenue(-60);
            Assert.AreEqual(System.Drawing.SystemColors.GrayText, ViewNode(amp).ForeColor);
            // The discovered device is merged into the venue node, not added as a new one.
            Assert.AreSame(amp, GoOnline("set 1 1 0 -70"));
            Assert.IsTrue(Until(() => ViewNode(amp).ForeColor != System.Drawing.SystemColors.GrayText));
            Assert.IsTrue(Until(() => Said("0=-60 from FF00")));
            Assert.AreEqual((short)-60, Gain(amp).Value);
        }

        [Test]
        public void SyncReceivesFromTheDeviceAsTheDialogChooses()
        {
            Node amp = InVenue(-60);
            // Disposing the timer stops it, so no later dialog gets answered.
            using (Answer<SyncDiscoveredDevice>("_receiveFromDevice"))
            {
                Assert.AreSame(amp, GoOnline("set 1 1 0 -70"));
                Assert.IsTrue(Until(() => (short)Gain(amp).Value == -70));
            }
            Assert.AreEqual(1, _answered);
        }

        [Test]
        public void WorkingOfflineInTheFileLoadDialogTakesTheProgramOffline()
        {
            Node amp = GoOnline();
            string file = Path.Combine(Path.GetTempPath(), "OnlineTests.device");
            Assert.IsTrue(_window.SaveDeviceFile(2, file));
            using (Answer<SyncFileLoad>("_workOffline"))
            {
                Assert.IsTrue(_window.OpenDeviceFile(2, file));
                Assert.IsTrue(Until(() => !_ncm.IsNetworkActive() && !amp.Online));
            }
            Assert.AreEqual(1, _answered);
            Assert.IsTrue(Until(() => Said("goodbye from FF00")));
            File.Delete(file);
        }

        [Test]
        public void ADeviceFileSentToTheDeviceNamesOnlyItsNodeManager()
        {
            Node amp = GoOnline();
            _ncm.ChangeElementName(amp, "Stage");
            Assert.IsTrue(Until(() => Said(@"set attributes 1=\Stage")));
            string file = Path.Combine(Path.GetTempPath(), "OnlineTests.device");
            Assert.IsTrue(_window.SaveDeviceFile(2, file));
            using (Answer<SyncFileLoad>("_sendToNetwork"))
            {
                Assert.IsTrue(_window.OpenDeviceFile(2, file));
                Assert.IsTrue(Until(() => Said("set attributes 1=AVB")));
            }
            File.Delete(file);
            // Forgetting all nodes makes FoundOnline read the name back from the device.
            _ncm.StopNetwork();
            _ncm.ClearRootNodeCollection();
            Assert.AreEqual("Stage", FoundOnline().Name);
        }

        /// <summary>
        /// Clicks `button` of a dialog of type T as soon as one is open (the sync dialogs are modal).
        /// </summary>
        private Timer Answer<T>(string button) where T : Form
        {
            // Reflection on a private field; a wrong name gives a null and the click throws inside
            // the timer tick.
            return Answer(f => f is T, dialog => ((Button)typeof(T).GetField(button, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dialog)).PerformClick());
        }

        /// <summary>
        /// Answers the first open dialog that `match` takes, as soon as one is open.
        /// </summary>
        private Timer Answer(Func<Form, bool> match, Action<Form> answer)
        {
            // A Forms timer ticks through the message loop, and a modal dialog runs its own loop,
            // so the ticks keep firing while ShowDialog blocks the test.
            Timer click = new Timer();
            click.Interval = 100;
            click.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
                if (dialog == null)
                    return;
                // This counts every tick that finds a match, so a dialog still open at the next
                // tick is counted and clicked again; the tests expect exactly one.
                _answered++;
                answer(dialog);
            };
            click.Start();
            return click;
        }

        [Test]
        public void AnAvbStreamGoesFromADeviceThatWentOnlineToAnOfflineOneThroughTheDialog()
        {
            Node talker = GoOnline();
            _ncm.AddRack(@"\", System.Drawing.Point.Empty, "Rack", "");
            Node listener = (Node)_window.AddDevice("StubAmp", @"\Rack");
            Assert.IsTrue(Until(() => !listener.Busy));
            string[] shown = null;
            using (Answer(f => f.Text == "Connect AVB Stream", delegate(Form dialog)
            {
                // The boxes are taken in order: talker, its output, listener, its input.
                ComboBox[] boxes = dialog.Controls.OfType<ComboBox>().ToArray();
                boxes[0].SelectedItem = talker;
                boxes[1].SelectedIndex = 0;
                boxes[2].SelectedItem = listener;
                boxes[3].SelectedIndex = 0;
                shown = boxes.Select(b => b.GetItemText(b.SelectedItem)).ToArray();
                dialog.AcceptButton.PerformClick();
            }))
                ClickVenue("Connect AVB &Stream...");
            CollectionAssert.AreEqual(new[] { "2 " + talker.Name, "Input", listener.Address + " " + listener.Name, "AVB Input 1" }, shown);
            IAvbTalkerStream stream = talker.EthernetAVB.ConfiguredTalkerStreams.Single();
            Assert.AreEqual(2, listener.EthernetAVB.ConfiguredListenerStreams.Single().TalkerNodeId);
            CollectionAssert.Contains(_window.AvbStreamLines(), "  AVB Input 1 <- " + stream.SlotMapSignalNames[0]);
        }

        [Test]
        public void AnEntryInTheDevicesEventLogReachesTheProgramsEventLog()
        {
            // One second early so an entry stamped within the same second still counts.
            DateTime started = DateTime.Now.AddSeconds(-1);
            GoOnline();
            Assert.IsTrue(Until(() => Said("subscribe event log from")));
            _device.StandardInput.WriteLine("log 1 Fan failed");
            // a node that subscribes again is kept once: one entry goes out
            Assert.IsTrue(Until(() => Said("Fan failed (to 1 subscribers)")));
            System.Data.DataRow entry = null;
            Assert.IsTrue(Until(() => (entry = EventLogFixture.Entries(null).Cast<System.Data.DataRow>().FirstOrDefault(r => (DateTime)r["DateTime"] >= started
                && Convert.ToInt32(r["Address"]) == 2 && ((string)r["Details"]).Contains("Fan failed"))) != null));
            Assert.AreEqual(TeltaNexEventLog.logType.Warning, (TeltaNexEventLog.logType)Convert.ToInt32(entry["Type"]));
        }

        [Test]
        public void DeviceThatStopsAnsweringGoesOfflineAndComesBack()
        {
            // With no dialog, going online again is not blocked by a modal question.
            _window.Prefs.Sync.DiscoveredDevice.AlwaysAsk = false;
            _window.Prefs.Sync.DiscoveredDevice.ReceiveSettings = true;
            Node amp = GoOnline();
            // SIGSTOP freezes the process without ending it, so it stays on the network but stops
            // answering. This needs a Unix kill command. Detection is slow, hence the 60-second
            // waits.
            Signal("STOP");
            Assert.IsTrue(Until(() => !amp.Online, 60));
            Assert.IsTrue(Until(() => ViewNode(amp).ForeColor == System.Drawing.SystemColors.GrayText));
            Signal("CONT");
            Assert.IsTrue(Until(() => amp.Online && !amp.Busy, 60));
        }

        private void Signal(string name)
        {
            // Waiting for kill ensures the signal has gone out before polling starts.
            Process.Start("kill", "-" + name + " " + _device.Id).WaitForExit();
        }
    }
}
