using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using NUnit.Framework;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexUtils;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// Readdressing from the main window (DeviceAddresser), with the device stand-in as a process on 127.0.0.2, node 2;
    /// and the proxy entries ProxyInfoParser reads.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class ReaddressTests
    {
        private MainWindow _window;
        private readonly List<string> _dialogs = new List<string>();
        private Timer _answer;

        [SetUp]
        public void SetUp()
        {
            _window = new MainWindow();
            TeltaNexEventLog.RenriRa.Start("System Architect", "1.0", _window);
            _window.Prefs.Network.BroadcastAddress = "127.0.0.2";
            _window.Prefs.Network.LoopbackOnly = true;
            _window.Show();
        }

        [TearDown]
        public void TearDown()
        {
            if (_answer != null)
                _answer.Dispose();
            _window.Close();
            _window.Dispose();
        }

        private ToolStripItem VenueMenu(string text)
        {
            // The Venue menu is taken as the last top-level item, so adding a menu after it breaks
            // this lookup.
            ToolStripMenuItem venue = (ToolStripMenuItem)_window.MainMenuStrip.Items[_window.MainMenuStrip.Items.Count - 1];
            return venue.DropDownItems.Cast<ToolStripItem>().First(i => i.Text == text);
        }

        /// <summary>
        /// Readdresses the devices at `addresses` (null: the Venue menu's, for the selection) as the user would: `fill` types into the readdress dialog, which is
        /// then OK'd; a message box is answered with its first button (Yes, OK) and noted as its caption and buttons.
        /// </summary>
        private DeviceAddresser Readdress(List<ushort> addresses, bool ip, Action<Form> fill)
        {
            _dialogs.Clear();
            // ShowDialog blocks the test thread in a modal loop; a WinForms Timer ticks on that
            // loop, so it can answer the dialogs the call opens.
            _answer = new Timer();
            _answer.Interval = 50;
            _answer.Tick += delegate
            {
                // ToList takes a snapshot, because clicking a button closes the form and changes
                // OpenForms during the loop.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                {
                    List<Button> buttons = f.Controls.OfType<Button>().ToList();
                    // The readdress dialogs are filled and accepted but not recorded; every other
                    // modal form is recorded as "caption: buttons" with the mnemonic & removed.
                    if (f is ReaddressDevicesForm || f is ReaddressIPForm)
                    {
                        fill(f);
                        ((Button)f.AcceptButton).PerformClick();
                        continue;
                    }
                    _dialogs.Add(f.Text + ": " + string.Join(",", buttons.Select(b => b.Text.Replace("&", ""))));
                    buttons.First().PerformClick();
                }
            };
            _answer.Start();
            DeviceAddresser addresser = null;
            if (addresses == null)
                VenueMenu(ip ? "Readdress &IP..." : "Readdress &HiQnet...").PerformClick();
            else
                addresser = _window.ReaddressDevices(addresses, ip);
            // Disposed once the call returns, so a dialog that opens later is not answered.
            _answer.Dispose();
            _answer = null;
            return addresser;
        }

        private static Action<Form> Type(string text)
        {
            return f =>
            {
                if (f is ReaddressDevicesForm)
                    f.Controls.OfType<NumericUpDown>().First().Value = decimal.Parse(text);
                else
                    f.Controls.OfType<TextBox>().First().Text = text;
            };
        }

        [Test]
        public void TheDeviceIsReaddressedAndFoundAtItsNewAddress()
        {
            string exe = Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../stubs/DeviceStandIn/bin/Debug/net48/DeviceStandIn.exe");
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" --ip 127.0.0.2 --node 2 --peer 127.0.0.1");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process device = Process.Start(psi))
            {
                // The handler is attached before reading starts, so the log holds the process's
                // output from its first line.
                device.OutputDataReceived += (s, e) => TestContext.Progress.WriteLine("device: " + e.Data);
                device.BeginOutputReadLine();
                try
                {
                    VenueMenu("&Go Online").PerformClick();
                    DiscoveryManager dm = NodeCollectionManager.Instance.DiscoveryManager;
                    Assert.IsTrue(OnlineTests.Until(() => dm.GetOnlineNode(2) != null));
                    // Kept to prove that the node later found at 7 is the same device.
                    byte[] serial = dm.GetOnlineNode(2).Guid.Guid;

                    // a new HiQnet address: the device leaves node 2 and is found at node 7, the same device
                    bool finished = false;
                    Readdress(new List<ushort> { 2 }, false, Type("7")).ReaddressFinished += delegate { finished = true; };
                    Assert.AreEqual(new[] { "Readdress Devices: HiQnet: Yes,No" }, _dialogs);
                    Assert.IsTrue(OnlineTests.Until(() => finished));
                    Assert.AreEqual(serial, dm.GetOnlineNode(7).Guid.Guid);
                    Assert.IsTrue(OnlineTests.Until(() => dm.GetOnlineNode(2) == null));

                    // a new IP address: found at 127.0.0.3
                    finished = false;
                    Readdress(new List<ushort> { 7 }, true, Type("127.0.0.3")).ReaddressFinished += delegate { finished = true; };
                    Assert.AreEqual(new[] { "Readdress Devices: IP: Yes,No" }, _dialogs);
                    Assert.IsTrue(OnlineTests.Until(() => finished));
                    Assert.AreEqual(IPAddress.Parse("127.0.0.3"), dm.GetIPAddress(7));
                }
                finally
                {
                    // Runs on failure too, so the process never outlives the test.
                    device.Kill();
                    device.WaitForExit();
                }
            }
        }
    
        [Test]
        public void AnOfflineDeviceIsReaddressedInTheVenueOnlyToAFreeAddressTheUserChose()
        {
            NodeCollectionManager.Instance.AddRoom(@"\Stage", System.Drawing.Point.Empty);
            Node a = (Node)_window.AddDevice("StubAmp", @"\Stage");
            Node b = (Node)_window.AddDevice("StubAmp", @"\Stage");
            ushort address = a.Address;
            Assert.IsTrue(_window.NavigateToVenue(a.Path));

            // b's address is taken, so the user sees a single OK box and no device is readdressed.
            Readdress(null, false, Type(b.Address.ToString()));
            Assert.AreEqual(new[] { "Readdress Devices: HiQnet: OK" }, _dialogs);     // conflict: none is readdressed
            // An unchanged dialog opens no message box at all.
            Readdress(null, false, f => { });
            Assert.IsEmpty(_dialogs);                                                   // nothing changed in the dialog
            Assert.AreEqual(address, a.Address);

            Readdress(null, false, Type("300"));
            Assert.AreEqual(new[] { "Readdress Devices: HiQnet: Yes,No" }, _dialogs);
            Assert.AreEqual(300, a.Address);
            Assert.AreSame(a, NodeCollectionManager.Instance.GetNodeByAddress(300));
        }

        [Test]
        public void AProxyEntryThatCannotBeParsedIsRefusedByProxyInfoParser()
        {
            ProxyInfoParser parser = new ProxyInfoParser();
            string msg;
            int count = parser.ParseProxyInfo(new List<string> { "127.0.0.2:3805, no.such.ip ,127.0.0.3", "", "127.0.0.4:99999,127.0.0.2:3805", "127.0.0.5:x" }, out msg);
            Assert.AreEqual(2, count);
            Assert.AreEqual(1, parser.VLANCount);
            Assert.AreEqual(new IPEndPoint(IPAddress.Parse("127.0.0.3"), 3804), parser.ProxyEndpoint(0, 1));
            // VLAN 1 does not exist, so its endpoint address is IPAddress.None.
            Assert.AreEqual(IPAddress.None, parser.ProxyEndpoint(1, 0).Address);
            Assert.AreEqual(new[] { "Invalid IP Address: no.such.ip", "Invalid Port Number: 99999 for IP Address: 127.0.0.4",
                "Duplicate detected: 127.0.0.2:3805", "Invalid Port Number: x for IP Address: 127.0.0.5" },
                msg.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            // Only the accepted entries are written back, without the spaces of the input.
            Assert.AreEqual(new[] { "127.0.0.2:3805,127.0.0.3" }, parser.GenerateProxyInfo());
        }
    }
}
