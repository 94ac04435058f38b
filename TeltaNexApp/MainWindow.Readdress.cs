using System.Collections.Generic;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.Storage;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// Readdressing from the Venue menu: the selected device, or the devices of the selected group, get new HiQnet
    /// or IP addresses through DeviceAddresser; each device that comes online at its new address is ticked off.
    /// </summary>
    public partial class MainWindow
    {
        private DeviceAddresser _addresser;

        private void InitializeReaddress()
        {
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("Readdress &HiQnet...", null, delegate { ReaddressDevices(SelectedAddresses(), false); }));
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("Readdress &IP...", null, delegate { ReaddressDevices(SelectedAddresses(), true); }));
            FormClosed += delegate
            {
                if (_addresser != null)
                    _addresser.Dispose();
            };
            NodeCollectionManager.Instance.DiscoveryManager.NodeOnline += delegate(OnlineNode node)
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    if (_addresser != null)
                        _addresser.UpdateReaddressList(node.NodeAddress);
                });
            };
        }

        private List<ushort> SelectedAddresses()
        {
            List<ushort> addresses = new List<ushort>();
            IVenueItem item = SelectedItem();
            if (item is IAddressableDevice)
                addresses.Add(((IAddressableDevice)item).Address);
            else if (item is NodeCollection)
                addresses.AddRange(((NodeCollection)item).AllNodesList.ConvertAll(n => n.Address));
            return addresses;
        }

        /// <summary>
        /// Asks for the new addresses of the devices at `addresses` and sends them; the status bar says when the
        /// devices are found at their new addresses (or the wait is over).
        /// </summary>
        public DeviceAddresser ReaddressDevices(List<ushort> addresses, bool ip)
        {
            if (_addresser != null)
                _addresser.Dispose();
            _addresser = new DeviceAddresser(addresses);
            _addresser.IsIpReaddress = ip;
            _addresser.ReaddressStarted += delegate { SetStatus("Readdressing devices..."); };
            _addresser.ReaddressFinished += delegate
            {
                SetStatus("Readdressing finished");
                RefreshVenueView();
            };
            _addresser.Readdress();
            return _addresser;
        }
    }
}
