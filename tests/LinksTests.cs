using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// Issue L: the network trace window, the HiQnet Listener link, the serial and USB links and the adapter list.
    /// </summary>
    [TestFixture, Apartment(ApartmentState.STA)]
    public class LinksTests
    {
        // The nodes here use loopback addresses of their own (127.0.0.3 to .8), apart from the other tests' .1 and .2.

        /// <summary>
        /// One HiQnet node in an application domain of its own, on loopback address `ip`, whose broadcasts go to `peer`,
        /// opening its TCP link through the HiQnet Listener when `useHQL` says so, or (`appProtocol`) a HiQnet application
        /// link (HiQnetAppProtocol) that announces the node.
        /// </summary>
        public class LinkNode : MarshalByRefObject
        {
            private Router _router;
            private IQMessaging _app;
            private NetworkingTests.Inbox _inbox;
            private readonly byte[] _guid = Guid.NewGuid().ToByteArray();

            public static LinkNode Create(string ip, string peer, ushort node, bool useHQL, bool appProtocol = false)
            {
                AppDomain domain = AppDomain.CreateDomain("link " + ip, null, AppDomain.CurrentDomain.SetupInformation);
                LinkNode n = (LinkNode)domain.CreateInstanceAndUnwrap(typeof(LinkNode).Assembly.FullName, typeof(LinkNode).FullName);
                n.Start(ip, peer, node, useHQL, appProtocol);
                return n;
            }

            private void Start(string ip, string peer, ushort node, bool useHQL, bool appProtocol)
            {
                NetworkPreferences prefs = new NetworkPreferences();
                prefs.BroadcastAddress = peer;
                prefs.LoopbackAddress = ip;
                prefs.LoopbackOnly = true;
                prefs.UseHiQnetListener = useHQL;
                Router.NetworkPrefs = prefs;
                _router = new Router(null);
                _app = new IQMessaging(null, _router.OpenGUIConnection(node, _guid), null);
                _inbox = NetworkingTests.Listen(_app);
                _router.NetworkConnectionActive += (n, guid) => _inbox.Put("Online", n);
                _app.Start(50, 0, 0);
                if (appProtocol)
                {
                    System.Collections.Hashtable discos = new System.Collections.Hashtable();
                    discos[node] = IQTCP.MakeDisco(node, new Guid(_guid), 0xFFFF, 0);
                    IQFRAME[] announced = new IQFRAME[] { (IQFRAME)discos[node] };
                    Assert.IsTrue(_router.OpenHiQnetAppConnection(discos, System.Net.IPAddress.Parse(ip), Router.NetworkPrefs.UseHiQnetListener,
                        adapter => announced, false, false));
                    return;
                }
                Assert.IsNull(_router.OpenTCPConnection(ip, IQTCP.defaultPort, node, Router.NetworkPrefs.UseHiQnetListener, 5000, _guid));
                foreach (ConnectionItem ci in _router._Connections)
                {
                    if (ci._Protocol is IQTCP)
                        Assert.AreEqual(useHQL, ((IQTCP)ci._Protocol).UseHiQnetListener);
                }
            }

            public void Disco() { _app.SendDisco(new IQNetAddress(0xFFFF), 10000); }
            public void Hello(ushort to, ushort session) { _app.SendHello(new IQNetAddress(to), session); }
            public string Take(string name) { return string.Join(" ", _inbox.Take(name)); }

            public void Close()
            {
                _app.Stop();
                _router.CloseAllConnections();
            }
        }

        [Test]
        public void TheTraceWindowListsWhatIsSentAndWhatArrivesOnLoopback()
        {
            INetworkPreferences before = Router.NetworkPrefs;
            NetworkPreferences prefs = new NetworkPreferences();
            prefs.BroadcastAddress = "127.0.0.4";
            prefs.LoopbackAddress = "127.0.0.3";
            prefs.LoopbackOnly = true;
            Router.NetworkPrefs = prefs;
            LinkNode peer = LinkNode.Create("127.0.0.4", "127.0.0.3", 0x0202, false);
            Router router = new Router(null);
            byte[] guid = Guid.NewGuid().ToByteArray();
            IQMessaging app = new IQMessaging(null, router.OpenGUIConnection(0x0101, guid), null);
            NetworkingTests.Inbox inbox = NetworkingTests.Listen(app);
            router.NetworkConnectionActive += (n, g) => inbox.Put("Online", n);
            try
            {
                app.StartNetworkTrace(IntPtr.Zero);
                app.Start(50, 0, 0);
                Assert.IsNull(router.OpenTCPConnection("127.0.0.3", IQTCP.defaultPort, 0x0101, false, 5000, guid));
                app.SendDisco(new IQNetAddress(0xFFFF), 10000);
                Assert.AreEqual("257", peer.Take("Online"));
                Assert.AreEqual(0x0202, inbox.Take("Online")[0]);
                app.SendHello(new IQNetAddress(0x0202), 5);
                peer.Hello(0x0101, 6);
                inbox.Take("Hello");
                // the router hands on its TCP link's network information of a node
                byte[] serial = null;
                bool connected = false;
                string netInfo = null;
                router.GetNetworkInfoString(0x0202, ref serial, ref connected, ref netInfo);
                StringAssert.Contains("IP=127.0.0.4", netInfo);

                ListView list = null;
                foreach (Control c in app.TraceForm.Controls)
                    list = list ?? c as ListView;
                IQTrace.IQTraceMessageItem sent = null, received = null;
                for (DateTime end = DateTime.Now.AddSeconds(10); (sent == null || received == null) && DateTime.Now < end; Thread.Sleep(20))
                {
                    Application.DoEvents();
                    foreach (ListViewItem row in list.Items)
                    {
                        IQTrace.IQTraceMessageItem item = (IQTrace.IQTraceMessageItem)row.Tag;
                        if (item._sMessageName != METHODS.IQMSG_HELLO.ToString())
                            continue;
                        // the row shows direction, name, length and addresses
                        Assert.AreEqual(new[] { item._Dir.ToString(), item._sMessageName, item._nLength.ToString(), item._From.ToString(), item._To.ToString() },
                            new[] { row.SubItems[0].Text, row.SubItems[1].Text, row.SubItems[2].Text, row.SubItems[3].Text, row.SubItems[4].Text });
                        if (item._Dir == IQTrace.IQDirection.SEND)
                            sent = item;
                        else
                            received = item;
                    }
                }
                Assert.IsNotNull(sent, "the hello sent");
                Assert.IsNotNull(received, "the hello received");
                Assert.AreEqual(new IQNetAddress(0x0101), sent._From);
                Assert.AreEqual(new IQNetAddress(0x0202), sent._To);
                Assert.AreEqual(new IQNetAddress(0x0202), received._From);
                Assert.AreEqual(new IQNetAddress(0x0101), received._To);
                // the header's bytes (version 2, length 25), then the payload's: session number 6, flag mask 0
                StringAssert.StartsWith("02 19 00 00 00 1D 02 02 ", received._sFrameData);
                StringAssert.EndsWith("\r\n00 06 00 00 ", received._sFrameData);
                Assert.AreEqual(received._nLength, (uint)received._sFrameData.Replace("\r\n", "").Length / 3);
            }
            finally
            {
                app.StopNetworkTrace();
                app.Stop();
                router.CloseAllConnections();
                peer.Close();
                Router.NetworkPrefs = before;
            }
        }

        [Test]
        public void TwoNodesTalkThroughTheHiQnetListener()
        {
            LinkNode a = LinkNode.Create("127.0.0.5", "127.0.0.6", 0x0101, true);
            LinkNode b = LinkNode.Create("127.0.0.6", "127.0.0.5", 0x0202, true);
            try
            {
                a.Disco();
                Assert.AreEqual("257", b.Take("Online"));
                Assert.AreEqual("514", a.Take("Online"));
                a.Hello(0x0202, 5);
                Assert.AreEqual("0101.00.000000 5", b.Take("Hello"));
                b.Hello(0x0101, 6);
                Assert.AreEqual("0202.00.000000 6", a.Take("Hello"));
            }
            finally
            {
                a.Close();
                b.Close();
            }
        }

        [Test]
        public void TheMainWindowsMenuOpensTheTraceWindowAndTheAdapterList()
        {
            using (MainWindow window = new MainWindow())
            {
                window.Show();
                Router router = new Router(null);
                IQMessaging app = new IQMessaging(null, router.OpenGUIConnection(0x0101, Guid.NewGuid().ToByteArray()), null);
                try
                {
                    ToolStripMenuItem view = (ToolStripMenuItem)window.MainMenuStrip.Items[1];
                    view.DropDownItems[1].PerformClick();
                    Assert.IsTrue(app.TraceForm.Visible);
                    // closed by its user, the trace window opens again from the menu
                    app.TraceForm.Close();
                    Assert.IsNull(app.TraceForm);
                    view.DropDownItems[1].PerformClick();
                    Assert.IsTrue(app.TraceForm.Visible);
                    // the adapter list fails at the Windows call: the status says so and an empty list shows
                    view.DropDownItems[2].PerformClick();
                    StringAssert.StartsWith("The network adapters can't be listed", window.MainMenuStrip.Parent.Controls.OfType<StatusStrip>().Single().Items[0].Text);
                    Assert.AreEqual("Network Adapters", window.OwnedForms[0].Text);
                }
                finally
                {
                    app.StopNetworkTrace();
                    router.CloseAllConnections();
                }
            }
        }

        [Test]
        public void AnApplicationProtocolAnnouncesItsNodesThroughTheHiQnetListener()
        {
            LinkNode a = LinkNode.Create("127.0.0.7", "127.0.0.8", 0x0101, true, true);
            LinkNode b = LinkNode.Create("127.0.0.8", "127.0.0.7", 0x0202, true);
            try
            {
                // b's disco query makes a announce its node at once
                b.Disco();
                Assert.AreEqual("257", b.Take("Online"));
            }
            finally
            {
                a.Close();
                b.Close();
            }
        }

        /// <summary>
        /// A main window started on a Preferences.xml whose network preferences list the loopback adapter as 127.0.0.9
        /// (broadcasts to 127.0.0.10) and hold `network`, taken online by Venue > Go Online; the messages it shows
        /// meanwhile are closed and their captions kept in `shown`. Returns the links the program's router opened.
        /// </summary>
        private static List<Protocol> GoOnline(MainWindow[] window, Log log, string network, List<string> shown)
        {
            string path = Path.Combine(Application.CommonAppDataPath, "Preferences.xml");
            File.WriteAllText(path, "<Preferences><NetworkPreferences><BroadcastAddress>127.0.0.10</BroadcastAddress>"
                + "<LoopbackAddress>127.0.0.9</LoopbackAddress>" + network + "</NetworkPreferences></Preferences>");
            window[0] = new MainWindow();
            File.Delete(path);
            log.Start();
            window[0].Show();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    shown.Add(f.Text);
                    f.Close();
                }
            };
            timer.Start();
            ToolStripMenuItem venue = window[0].MainMenuStrip.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "V&enue");
            venue.DropDownItems.OfType<ToolStripItem>().Single(i => i.Text == "&Go Online").PerformClick();
            timer.Dispose();
            // the program goes on online, whatever link failed
            Assert.IsTrue(NodeCollectionManager.Instance.IsNetworkActive());
            return NodeCollectionManager.Instance.DiscoveryManager.Network._Connections.OfType<ConnectionItem>().Select(c => c._Protocol).ToList();
        }

        /// <summary>
        /// The event log, started after the main window as the program starts it.
        /// </summary>
        private class Log : EventLogFixture
        {
            public void Start() { StartLog(new TeltaNexEventLog.LogPrefs()); }
            public void Stop() { if (_dir != null) StopLog(); }
        }

        private static void WithWindow(Action<MainWindow[], Log> run)
        {
            INetworkPreferences before = Router.NetworkPrefs;
            MainWindow[] window = new MainWindow[1];
            Log log = new Log();
            try
            {
                run(window, log);
            }
            finally
            {
                if (window[0] != null)
                {
                    window[0].Close();
                    window[0].Dispose();
                }
                log.Stop();
                Router.NetworkPrefs = before;
            }
        }

        [TestCase(false), TestCase(true)]
        public void GoOnlineOpensTheTcpLinkOnThePreferencesAdapterDirectOrThroughTheHiQnetListener(bool useHQL)
        {
            LinkNode peer = LinkNode.Create("127.0.0.10", "127.0.0.9", 0x0202, false);
            WithWindow((window, log) =>
            {
                try
                {
                    IQTCP tcp = GoOnline(window, log, "<EthernetInfo><string>127.0.0.9</string></EthernetInfo><UseHiQnetListener>" + (useHQL ? "true" : "false") + "</UseHiQnetListener>", new List<string>())
                        .OfType<IQTCP>().Single();
                    Assert.AreEqual("127.0.0.9", tcp.adapterIPAddress);
                    Assert.AreEqual(useHQL, tcp.UseHiQnetListener);
                    // a node on the other side finds the program (0xFF00) there
                    peer.Disco();
                    Assert.AreEqual("65280", peer.Take("Online"));
                }
                finally
                {
                    peer.Close();
                }
            });
        }

        [Test]
        public void GoOnlineOpensTheSerialPortsOfThePreferencesAndReportsTheFailure()
        {
            WithWindow((window, log) =>
            {
                List<string> shown = new List<string>();
                List<Protocol> links = GoOnline(window, log, "<ComPortInfo><string>COM1</string></ComPortInfo>", shown);
                CollectionAssert.AreEqual(new[] { "COM Port In Use By Another Program" }, shown);
                // the TCP link still opens, on the loopback adapter as no adapter is named
                Assert.AreEqual("127.0.0.9", links.OfType<IQTCP>().Single().adapterIPAddress);
            });
        }

        [Test]
        public void GoOnlineOpensTheUsbLinkForThePreferencesDevices()
        {
            WithWindow((window, log) =>
            {
                List<string> shown = new List<string>();
                Protocol usb = GoOnline(window, log, "<USB20VendorID><string>1240</string></USB20VendorID><USB20ProductID><string>63</string></USB20ProductID>"
                    + "<USB20VersionNumber><string>0</string></USB20VersionNumber>", shown).Single(p => p.GetType().Name == "IQUSB20");
                HIDClient.CHIDClient.CVendorProductVersion vp = (HIDClient.CHIDClient.CVendorProductVersion)((System.Collections.ArrayList)usb.GetType()
                    .GetField("m_aVendorProductVersion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(usb))[0];
                Assert.AreEqual(new[] { "1240", "63", "" }, new[] { vp.strVendorID, vp.strProductID, vp.strVersionNumber });
                // no device here: nothing to report
                CollectionAssert.IsEmpty(shown);
            });
        }
    }
}
