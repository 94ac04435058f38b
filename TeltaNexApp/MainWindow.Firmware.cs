using System;
using System.IO;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.FirmwareUpdate;
using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The main window's firmware update: the Venue menu sends a firmware bundle the user picks to the selected device
    /// through FWController and NodeFirmwareUpdate, over the program's HiQnet messaging or by TFTP as the bundle says;
    /// the status bar shows the progress and the result.
    /// </summary>
    public partial class MainWindow
    {
        private readonly ToolStripProgressBar _firmwareProgress = new ToolStripProgressBar();
        private FWController _firmware;
        private ushort _firmwareNode;
        private string _firmwareVersion;

        private void InitializeFirmware()
        {
            _firmwareProgress.Visible = false;
            _statusBar.Items.Add(_firmwareProgress);

            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("Update &Firmware...", null, delegate { LaunchFirmwareUpdate(); }));
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("&Cancel Firmware Update", null, delegate { CancelFirmwareUpdate(); }));
            // the update's threads would keep the program running
            FormClosed += delegate { CancelFirmwareUpdate(); };
        }

        public ToolStripProgressBar FirmwareProgress
        {
            get { return _firmwareProgress; }
        }

        /// <summary>
        /// Asks for a firmware bundle (NAME.bundle, its files in the NAME$ folder beside it; the Firmware folder beside
        /// the program holds those the device tree offers) and sends it to the selected device.
        /// </summary>
        public void LaunchFirmwareUpdate()
        {
            Node node = SelectedItem() as Node;
            if (node == null)
            {
                SetStatus("Select a device to update its firmware");
                return;
            }
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.InitialDirectory = Path.Combine(Application.StartupPath, "Firmware");
            string bundle = AskFile(dlg, "", "Firmware Bundle|*.bundle");
            if (bundle != null)
                StartFirmwareUpdate(node.Address, node.ClassName, bundle);
        }

        /// <summary>
        /// Starts sending a firmware bundle to the device at an address over the program's messaging; false when
        /// it can't start (another update running, the network never started, a bundle of another device class).
        /// </summary>
        public bool StartFirmwareUpdate(ushort address, string className, string bundleFile)
        {
            DiscoveryManager dm = NodeCollectionManager.Instance.DiscoveryManager;
            if (_firmware != null)
            {
                SetStatus("Device " + _firmwareNode + " is being updated");
                return false;
            }
            if (dm == null || dm.Messaging == null)
            {
                SetStatus("The network is not started");
                return false;
            }
            BundleInfo bundle = FirmwareUpdate.FirmwareUpdate.ReadBundle(bundleFile, className);
            if (bundle == null)
            {
                SetStatus(Path.GetFileName(bundleFile) + " is not firmware for " + className);
                return false;
            }

            _firmwareNode = address;
            _firmwareVersion = bundle.version;
            _firmware = new FWController(dm.Messaging, dm.Network);
            _firmware.Init();
            _firmware.statusUpdate += FirmwareStatus;
            _firmware.abortUpdate += FirmwareAborted;
            _firmware.completeUpdate += FirmwareCompleted;
            NodeFirmwareUpdate nfu = new NodeFirmwareUpdate(address, FirmwareStatus, FirmwareAborted, FirmwareCompleted, bundle);
            Node node = NodeCollectionManager.Instance.GetNodeByAddress(address);
            if (node != null)
                node.Nfu = nfu;
            _firmware.AddFirmwareUpdateObject(address, nfu);
            _firmwareProgress.Value = 0;
            _firmwareProgress.Visible = true;
            SetStatus("Device " + address + ": sending firmware " + bundle.version);
            _firmware.BeginFirmwareUpdate();
            return true;
        }

        /// <summary>
        /// Stops the running update (FWController.AbortFirmwareUpdate) and lets go of it.
        /// </summary>
        public void CancelFirmwareUpdate()
        {
            if (_firmware == null)
                return;
            _firmware.AbortFirmwareUpdate(_firmwareNode);
            EndFirmwareUpdate(_firmwareNode, "Device " + _firmwareNode + ": firmware update cancelled");
        }

        // FWController and NodeFirmwareUpdate report from their own threads: the window hears of it on its own.
        private void FirmwareStatus(ushort node, ushort percent)
        {
            BeginInvoke(new MethodInvoker(delegate
            {
                if (_firmware != null && node == _firmwareNode)
                {
                    _firmwareProgress.Value = Math.Min((int)percent, 100);
                    SetStatus("Device " + node + ": sending firmware " + _firmwareVersion + ", " + percent + "%");
                }
            }));
        }

        private void FirmwareAborted(ushort node, string reason)
        {
            BeginInvoke(new MethodInvoker(delegate { EndFirmwareUpdate(node, "Device " + node + ": firmware update failed: " + reason); }));
        }

        private void FirmwareCompleted(ushort node)
        {
            BeginInvoke(new MethodInvoker(delegate { EndFirmwareUpdate(node, "Device " + node + ": firmware " + _firmwareVersion + " updated"); }));
        }

        private void EndFirmwareUpdate(ushort node, string result)
        {
            if (_firmware == null || node != _firmwareNode)
                return;
            _firmware.Term();
            _firmware = null;
            Node n = NodeCollectionManager.Instance.GetNodeByAddress(node);
            if (n != null)
                n.Nfu = null;
            _firmwareProgress.Visible = false;
            SetStatus(result);
        }
    }
}
