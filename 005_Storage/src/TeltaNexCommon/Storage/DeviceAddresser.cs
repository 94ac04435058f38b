/*
 * Lets a user renumber a set of selected devices, either by HiQnet node address or by IP settings,
 * through a dialog, and then sends the changes and waits for the devices to come back. Readdress
 * picks the path by IsIpReaddress; each path shows its form, fills _readdressList with
 * AddressChangeItem entries, asks for confirmation, sends each change, drops entries whose send
 * failed, and starts a timer. UpdateReaddressList is fed the addresses of devices as they report
 * in and removes matching entries. The run ends with ReaddressFinished when that list empties or
 * when the 90-second timer fires, whichever comes first.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.TeltaNexUtils;
using System.Net;
using TELTANEX.VALRIBEX.Storage.AVB;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.Networking;
using System.Linq;

namespace TELTANEX.VALRIBEX.Storage
{
    public class DeviceAddresser : IDisposable
    {
        /// <summary>
        /// The public events forward to the private delegates declared near the end of the class,
        /// so Dispose can drop every subscriber by nulling them. ReaddressStarted is raised each
        /// time the wait timer is started.
        /// </summary>
        public event EventHandler ReaddressStarted
        {
            add { _readdressStarted += value; }
            remove { _readdressStarted -= value; }
        }
        /// <summary>
        /// Raised when the pending list is emptied by UpdateReaddressList or when the wait times
        /// out.
        /// </summary>
        public event EventHandler ReaddressFinished
        {
            add { _readdressFinished += value; }
            remove { _readdressFinished -= value; }
        }

        /// <summary>
        /// Node addresses of the selected devices. The HiQnet path sorts this list ascending, and
        /// the IP path pairs it by position with the form's new IPs.
        /// </summary>
        private List<ushort>  _addresses = new List<ushort>();
        /// <summary>
        /// Pending changes, in the order they are sent. The Validate methods fill it, and entries
        /// leave it when a device reports in, when a send fails, or on timeout.
        /// </summary>
        private List<AddressChangeItem> _readdressList = new List<AddressChangeItem>();

        private static string READDRESS_HIQNET_TITLE = "Readdress Devices: HiQnet";
        private static string READDRESS_IP_TITLE = "Readdress Devices: IP";
        /// <summary>
        /// In milliseconds, so the wait for devices to report back lasts 90 seconds.
        /// </summary>
        private const int READDRESS_TIMEOUT = 90000;

        /// <summary>
        /// Created by StartReaddressTimer and disposed and nulled on expiry, so null means no wait
        /// is running.
        /// </summary>
        private Timer _readdressTimer = null;

        /// <summary>
        /// The given list is kept by reference, not copied. The sort in ReaddressHiQnet and the
        /// clear in Dispose therefore act on the caller's own list. Passing null leaves the empty
        /// list in place.
        /// </summary>
        public DeviceAddresser(List<ushort> oldAddresses)
        {
            if (oldAddresses != null)
            {
                _addresses = oldAddresses;
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            // Nulling the delegates detaches all handlers, so owners are no longer called after
            // disposal.
            _addresses.Clear();
            _readdressStarted = null;
            _readdressFinished = null;
        }

        #endregion

        public bool IsIpReaddress { get; set; }

        /// <summary>
        /// Both paths show modal forms and message boxes before anything is sent.
        /// </summary>
        public void Readdress()
        {
            if (IsIpReaddress)
            {
                ReaddressIP();
            }
            else
            {
                ReaddressHiQnet();
            }
        }


        /// <summary>
        /// Called with the node address of a device that has reported in. The device's current IP
        /// is looked up so an entry can match on either its new IP or its new node address. Only
        /// the first match is removed. The break is needed because the list was just changed inside
        /// the foreach, and the next iteration would throw. Removing the last entry ends the run
        /// early by calling the timer handler directly.
        /// </summary>
        public void UpdateReaddressList(ushort itemAddress)
        {
            // With nothing pending, no run is active, so the method returns before any discovery
            // lookup.
            if (_readdressList.Count == 0)
            {
                return;
            }

            IPAddress itemIP = NodeCollectionManager.Instance.DiscoveryManager.GetIPAddress(itemAddress);
            foreach (AddressChangeItem addressItem in _readdressList)
            {
                if (addressItem.IsMatch(itemAddress, itemIP))
                {
                    _readdressList.Remove(addressItem);
                    if (_readdressList.Count == 0)
                    {
                        ReaddressTimer_Expired(this, EventArgs.Empty);
                    }
                    break;
                }
            }
        }

        private void ReaddressHiQnet()
        {   
            if (_addresses.Count == 0)
            {
                return;
            }
            // Sorting puts the lowest address first, so the form's start address and step can come
            // from the first two entries.
            _addresses.Sort();
            EthernetAVUtilities.GetAddressesOfConfiguredTalkers(_addresses);
            ReaddressDevicesForm readdressForm = null;
            if (_addresses.Count > 1)
            {
                // The step is the gap between the two lowest addresses. For sorted [10, 12, 20],
                // the form opens with start 10, step 2 and count 3. Only the first gap is used.
                ushort  calcIncrement = (ushort)(_addresses[1] - _addresses[0]);
                readdressForm = new ReaddressDevicesForm(_addresses[0], calcIncrement, _addresses.Count);
            }
            else
            {
                // A single device gets a default step of 1.
                readdressForm = new ReaddressDevicesForm(_addresses[0], 1, _addresses.Count);
            }

            if (DialogResult.OK == readdressForm.ShowDialog())
            {
                //Verify that addresses can be used
                this.ValidateHiQnetAddresses(readdressForm.StartAddress, readdressForm.AddressIncrement);
                
                // ValidateHiQnetAddresses empties the list on any failure, so an empty list here
                // means a conflict or an out-of-range target.
                if (_readdressList.Count > 0)
                {
                    //We have all the valid addresses so start the readdress process
                    if (readdressForm.StartAddressSpinnerClick.Equals(true) || readdressForm.AddressIncrementSpinnerClick.Equals(true))
                    {
                        // Reached only when either spinner in the form was clicked. Otherwise OK
                        // sends nothing and no timer starts.
                        DialogResult drpNotification = MessageBox.Show("Warning: The HiQnet addresses for the selected device(s) will be reassigned. Continue?", READDRESS_HIQNET_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        if (DialogResult.Yes == drpNotification)
                        {
                            bool doAddressingNotification = false;

                            // Failed sends are collected and removed after the loop, because
                            // removing from _readdressList while enumerating it would throw.
                            List<AddressChangeItem> tempRemove = new List<AddressChangeItem>();
                            foreach (AddressChangeItem item in _readdressList)
                            {
                                // Entries are sent in list order. ValidateHiQnetAddresses arranged
                                // that order so a device vacates an address before another device
                                // moves onto it.
                                bool isSuccess = NodeCollectionManager.Instance.ReaddressDevice(item.OldAddress, item.NewAddress);
                                if (isSuccess == true)
                                {
                                    doAddressingNotification = true;
                                }
                                else
                                {
                                    tempRemove.Add(item);
                                }
                            }
                            //In case our resond failed for one of the devices remove those from the list as well.
                            //That way we don't have to wait for it to time out.
                            foreach (AddressChangeItem item in tempRemove)
                            {
                                _readdressList.Remove(item);
                            }
                            tempRemove.Clear();

                            //If any addresses were sent start the timer
                            if (doAddressingNotification == true)
                            {
                                // The timer starts only if at least one send succeeded. If every
                                // send failed, the list is already empty and no events are raised.
                                StartReaddressTimer(READDRESS_TIMEOUT);
                            }
                        }
                        
                    }
                }
                else
                {
                    MessageBox.Show("There is a conflict with another device's HiQnet address."+
                        "\nNone of the selected devices will be readdressed.", READDRESS_HIQNET_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }
        /// <summary>
        /// Pairs each old address, in sorted order, with start + n × increment. A target is
        /// accepted if it is free on the network or is held by one of the selected devices, since
        /// that device will move too. A target of 0 or 65535, or one held elsewhere, empties the
        /// whole list, so no device is changed.
        /// </summary>
        private void ValidateHiQnetAddresses(ushort startAddress, ushort addressIncrement)
        {
            _readdressList.Clear();
            bool canReaddress = true;
            ushort calculatedAddress = startAddress;
            foreach (ushort oldAddress in _addresses)
            {
                if ((calculatedAddress > 0) && (calculatedAddress < ushort.MaxValue))  //Can't address to 0
                {
                    if (NodeCollectionManager.Instance.IsHiQnetAddressAvailable(calculatedAddress) ||
                        _addresses.Contains(calculatedAddress))
                    {
                        AddressChangeItem newAddressItem = new AddressChangeItem(oldAddress, calculatedAddress);
                        //Insert each item into the list so that as the address being changed to doesn't
                        //conflict with a previous device then the old address must be free.
                        if (this._readdressList.Any(address => oldAddress == address.NewAddress))
                        {
                            // Example with old addresses [1, 2], start 2 and step 1. First 1→2 is
                            // appended. Then 2→3 is checked; because 2 is already an earlier
                            // item's target, 2→3 goes to the front. The list becomes [2→3, 1→2],
                            // so address 2 is freed before it is reused.
                            _readdressList.Insert(0, newAddressItem);
                        }
                        else
                        {
                            _readdressList.Add(newAddressItem);
                        }
                    }
                    else
                    {
                        canReaddress = false;
                        break;
                    }

                    // The target advances only after the current one is accepted.
                    calculatedAddress += addressIncrement;
                }
                else
                {
                    canReaddress = false;
                    break;
                }
            }
            if (canReaddress == false)
            {
                _readdressList.Clear();
            }
        }

        /// <summary>
        /// Seeds the form from the first selected device's current IP, mask, gateway and DHCP
        /// state. If discovery cannot supply the IP, mask or gateway, the method returns without
        /// showing the form.
        /// </summary>
        private void ReaddressIP()
        {
            if (_addresses.Count == 0)
            {
                return;
            }

            DiscoveryManager discoManager = NodeCollectionManager.Instance.DiscoveryManager;

            ushort indexAddress = _addresses[0];
            IPAddress initialIPAddress = discoManager.GetIPAddress(indexAddress);
            IPAddress initialSubnetMask = discoManager.GetSubnetMask(indexAddress);
            IPAddress initialGateway = discoManager.GetGateway(indexAddress);
            bool initialUseDhcp = discoManager.GetDHCP(indexAddress);


            if (initialIPAddress == null || initialSubnetMask == null || initialGateway == null)
            {
                return;
            }

            ReaddressIPForm readdressForm = new ReaddressIPForm(initialIPAddress, initialSubnetMask, initialGateway, initialUseDhcp, _addresses.Count);

            if (DialogResult.OK == readdressForm.ShowDialog())
            {
                bool doAddressingNotification = false;

                // On the static path, the form supplies one IP per device plus a shared mask and
                // gateway. Validation must succeed before the user is asked to confirm.
                if (readdressForm.UseDHCP == false)
                {
                    //Verify that addresses can be used
                    this.ValidateIPAddresses(readdressForm.IPAddresses, readdressForm.SubnetMask);

                    if (_readdressList.Count > 0)
                    {
                        //We have all the valid addresses so start the readdress process
                        DialogResult drpNotification = MessageBox.Show("Warning: The IP addresses for all selected device(s) will be reassigned. Continue?", READDRESS_IP_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

                        if (DialogResult.Yes == drpNotification)
                        {
                            List<AddressChangeItem> tempRemove = new List<AddressChangeItem>();
                            foreach (AddressChangeItem item in _readdressList)
                            {
                                // Each device gets its own new IP but the form's common mask and
                                // gateway.
                                bool isSuccess = discoManager.ReaddressDevice(item.OldAddress, item.NewIPAddress, readdressForm.SubnetMask, readdressForm.Gateway, readdressForm.UseDHCP);
                                if (isSuccess == true)
                                {
                                    doAddressingNotification = true;
                                }
                                else
                                {
                                    tempRemove.Add(item);
                                }
                                
                            }
                            //In case our resond failed for one of the devices remove those from the list as well.
                            //That way we don't have to wait for it to time out.
                            foreach (AddressChangeItem item in tempRemove)
                            {
                                _readdressList.Remove(item);
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("There is a conflict with another device's IP address."+
                            "\nNone of the selected devices will be readdressed." ,
                            READDRESS_IP_TITLE, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
                else
                {
                    DialogResult drpNotification = MessageBox.Show("The selected devices will obtain their IP addresses from a DHCP server." + System.Environment.NewLine + 
                                                                   "If no DHCP server is found on the network, the Devices will go AutoIP." + 
                                                                   System.Environment.NewLine + System.Environment.NewLine +
                                                                   "Continue?", 
                                                                   READDRESS_IP_TITLE, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (DialogResult.Yes == drpNotification)
                    {
                        // The DHCP path skips validation. The list is rebuilt only from devices
                        // that accepted the request.
                        _readdressList.Clear();
                        foreach (ushort item in _addresses)
                        {
                            // Devices that are not TCP are skipped, and nothing is sent to them.
                            if (discoManager.IsTcp(item))
                            {
                                OnlineNode onlineNode = discoManager.GetOnlineNode(item);
                                if (onlineNode != null && onlineNode.NetInfo is TCPIPNetworkInfo)
                                {
                                    TCPIPNetworkInfo originalNetInfo = onlineNode.NetInfo as TCPIPNetworkInfo;
                                    // The device's current IP, mask and gateway are sent back
                                    // unchanged, with the DHCP flag set to true.
                                    bool isSuccess = discoManager.ReaddressDevice(item, originalNetInfo.IPAddr, originalNetInfo.SubnetMask, originalNetInfo.Gateway, true);
                                    if (isSuccess == true)
                                    {
                                        doAddressingNotification = true;
                                        // The entry records IPAddress.Any as its new IP and 0 as
                                        // its new node address, because the address a DHCP server
                                        // will assign is not known here.
                                        _readdressList.Add(new AddressChangeItem(item, IPAddress.Any));
                                    }
                                }
                            }
                        }
                    }
                }
                
                //If any addresses were sent start the timer
                if (doAddressingNotification == true)
                {
                    // Shared by both IP branches, so the wait starts only if some request
                    // succeeded.
                    StartReaddressTimer(READDRESS_TIMEOUT);
                }
            }
        }
        /// <summary>
        /// Matches new IPs to devices by position: the nth address in _addresses gets
        /// newIPAddresses[n]. If the counts differ, the method returns without touching
        /// _readdressList.
        /// </summary>
        private void ValidateIPAddresses(List<IPAddress> newIPAddresses, IPAddress subnetMask)
        {
            //Count has to be the same
            if (_addresses.Count != newIPAddresses.Count)
            {
                return;
            }

            _readdressList.Clear();
            DiscoveryManager discoManager = NodeCollectionManager.Instance.DiscoveryManager;
            bool canReaddress = true;
            foreach (ushort address in _addresses)
            {
                // IndexOf returns the first occurrence of the address, which gives the matching
                // position in the form's IP list.
                IPAddress newIPAddress = newIPAddresses[_addresses.IndexOf(address)];  //Checked above to make sure counts are equal
                // Devices that are not TCP add no entry and do not fail validation.
                if (discoManager.IsTcp(address))
                {
                    // A free IP goes to the front when an earlier entry is moving onto this
                    // device's current IP, so this device leaves that IP first. Otherwise it is
                    // appended.
                    if (discoManager.IsAddressAvailable(newIPAddress))
                    {
                        AddressChangeItem newAddressItem = new AddressChangeItem(address, newIPAddress);
                        _readdressList.Insert(this._readdressList.Any(addressItem => addressItem.NewIPAddress.Equals(discoManager.GetIPAddress(address))) ? 0 : _readdressList.Count, newAddressItem);
                    }
                    else
                    {
                        //check if the new address conflict is within the devices in list of addresses used to readress 
                        if (_addresses.Any(conflictAddress => newIPAddress.Equals(discoManager.GetIPAddress(conflictAddress))))
                        {
                            //The IP address is in the list of devices that will readdress.
                            //Insert each item into the list so that as the address being changed to doesn't
                            //conflict with a previous device then the old address must be free.
                            AddressChangeItem newAddressItem = new AddressChangeItem(address, newIPAddress);
                            // A taken IP is accepted only when a selected device currently holds
                            // it. The same front-or-back ordering then applies.
                            if (this._readdressList.Any(addressItem => addressItem.NewIPAddress.Equals(discoManager.GetIPAddress(address))))
                            {
                                _readdressList.Insert(0, newAddressItem);
                            }
                            else
                            {
                                _readdressList.Add(newAddressItem);
                            }
                        }
                        else
                        {
                            //The IP address isn't one of the readdressed devices
                            canReaddress = false;
                            // An IP held by a device outside the selection aborts validation, and
                            // the list is cleared below.
                            break;
                        }
                    }
                }
            }
            if (canReaddress == false)
            {
                _readdressList.Clear();
            }
        }

        private event EventHandler            _readdressStarted;
        private event EventHandler            _readdressFinished;
        /// <summary>
        /// One pending change, made of the old node address plus either a new node address or a new
        /// IP. The unused target keeps its default: IPAddress.None for HiQnet entries and 0 for IP
        /// entries.
        /// </summary>
        private class AddressChangeItem
        {
            ushort _oldAddress;
            ushort _newAddress;

            IPAddress _newIPAddress = IPAddress.None;

            public AddressChangeItem(ushort oldAddress, ushort newAddress)
            {
                this.OldAddress = oldAddress;
                this.NewAddress = newAddress;
            }

            public AddressChangeItem(ushort oldAddress, IPAddress newIPAddress)
            {
                this.OldAddress = oldAddress;
                _newIPAddress = newIPAddress;
                this.NewAddress = 0;
            }

            public ushort OldAddress
            {
                get { return _oldAddress; }
                set { _oldAddress = value; }
            }

            public ushort NewAddress
            {
                get { return _newAddress; }
                set { _newAddress = value; }
            }

            public IPAddress NewIPAddress
            {
                get { return _newIPAddress; }
                set { _newIPAddress = value; }
            }

            /// <summary>
            /// Returns true when the reported IP equals the new IP, or else when the reported node
            /// address equals the new node address. The null check lets a lookup that found no IP
            /// still match by node address.
            /// </summary>
            public bool IsMatch(ushort address, IPAddress ipAddress)
            {
                if (ipAddress != null && ipAddress.Equals(_newIPAddress))
                {
                    return true;
                }
                else if (address == _newAddress)
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Lists all three values, for diagnostics.
            /// </summary>
            public override string ToString()
            {
                StringBuilder retVal = new StringBuilder();
                retVal.Append("Old nodeid: ");
                retVal.Append(this.OldAddress.ToString());
                retVal.Append(" New nodeid: ");
                retVal.Append(this.NewAddress.ToString());
                retVal.Append(" New IPaddr: ");
                retVal.Append(this.NewIPAddress.ToString());
                return retVal.ToString();
            }
        }

        /// <summary>
        /// Raises ReaddressStarted, then creates the timer or stops the existing one. Starting
        /// again resets the 90-second wait instead of adding a second timer. A Windows Forms timer
        /// raises Tick through the message loop of the thread that created it.
        /// </summary>
        private void StartReaddressTimer(int interval)
        {
            if (_readdressStarted != null)
            {
                _readdressStarted(this, EventArgs.Empty);
            }
            if (_readdressTimer == null)
            {
                _readdressTimer = new Timer();
                _readdressTimer.Tick += new EventHandler(ReaddressTimer_Expired);
            }
            else
            {
                _readdressTimer.Stop();
            }
            _readdressTimer.Interval = interval;
            _readdressTimer.Start();
        }
        /// <summary>
        /// Ends a readdress run, whether called by the timer's first Tick or by UpdateReaddressList
        /// when the list empties. Disposing and nulling the timer stops further ticks and lets the
        /// next StartReaddressTimer create a fresh one. Any entries still pending are discarded.
        /// </summary>
        private void ReaddressTimer_Expired(object sender, EventArgs e)
        {
            _readdressList.Clear();
            if (_readdressTimer != null)
            {
                _readdressTimer.Dispose();
                _readdressTimer = null;
            }
            if (_readdressFinished != null)
            {
                _readdressFinished(this, EventArgs.Empty);
            }
        }
    }
}
