using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using Action = TELTANEX.VALRIBEX.Storage.Action;
using Object = TELTANEX.VALRIBEX.Storage.Object;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The main window as the presets' host: it fills the Presets slots (panel presets, venue preset recall, device
    /// presets, momentary presets and the panels' names) and its Venue menu stores and recalls panel presets of the
    /// selected devices and venue presets. A device's panel holds the state variables of its virtual devices, a group's
    /// panel those of the devices in it; a device's presets are its panel's presets. A venue preset stores a device preset
    /// on every device and maps the venue recall to it in the device's venue table, as the devices keep them.
    /// </summary>
    public partial class MainWindow : IPanelPreset, IVenuePresetRecall, IDevicePreset, IMomentaryPreset, IProvideCCPData
    {
        /// <summary>
        /// A device's panel id is this prefix and its address, so address 3 gives "Device 3";
        /// PanelNameFromId finds a device by this prefix, so the two must agree.
        /// </summary>
        private const string DEVICE_PANEL = "Device ";
        private readonly PresetCollection _panelPresets = new PresetCollection();
        private readonly Dictionary<ushort, PanelPreset> _momentaryPresets = new Dictionary<ushort, PanelPreset>();

        private void InitializePresets()
        {
            Presets.PanelPreset = this;
            Presets.VenuePresetRecall = this;
            Presets.DevicePreset = this;
            Presets.MomentaryPreset = this;
            Presets.CustomPanels = this;
            Presets.RoomPanels = this;
            // The preset table is a shared instance; it starts empty here and is filled only by
            // this window's stores and venue reads.
            StoredPanelPresetTable.Instance.Clear();
            // Each device added gets the busy handler, so queued preset operations run when it is
            // free.
            NodeCollectionManager.Instance.NodeAdded += new NodeEventDelegate(NodeAdded);
            _venueRecalls.PresetRemoved += new VenueRecallRemovedDelegate(VenueRecallRemoved);

            ToolStripMenuItem venue = _venueMenu;
            venue.DropDownItems.Add(new ToolStripSeparator());
            // A cancelled name is null, and StorePanelPreset stores nothing for a null name.
            venue.DropDownItems.Add(new ToolStripMenuItem("Store &Panel Preset...", null, delegate { StorePanelPreset(SelectedItem(), AskText("Store Panel Preset", "Preset")); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("Re&call Panel Preset...", null, delegate { PanelPreset p = ChoosePanelPreset(); if (p != null) RecallPanelPresetByName(p.PanelId, p.Number); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("&Update Panel Preset...", null, delegate { PanelPreset p = ChoosePanelPreset(); if (p != null) UpdatePanelPreset(p); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("De&lete Panel Preset...", null, delegate { PanelPreset p = ChoosePanelPreset(); if (p != null) DeletePanelPreset(p); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("Store &Venue Preset...", null, delegate { string name = AskText("Store Venue Preset", "Venue Preset"); if (name != null) StoreVenuePreset(name); }));
            // 0 is the number for "nothing chosen" (see ChooseVenuePresetNumber).
            venue.DropDownItems.Add(new ToolStripMenuItem("Recall Venue Pre&set...", null, delegate { ushort n = ChooseVenuePresetNumber(); if (n != 0) RecallVenuePreset(n); }));
            venue.DropDownItems.Add(new ToolStripMenuItem("Delete Venue Preset...", null, delegate { _venueRecalls.Remove(ChooseVenuePresetNumber()); }));
        }

        #region Panels (IProvideCCPData)

        private static FormId DevicePanelId(ushort address)
        {
            return FormId.FromString(DEVICE_PANEL + address);
        }

        /// <summary>
        /// The panel of a device or a group of the venue; null for an item without one (a passive device).
        /// </summary>
        public static FormId PanelIdOf(IVenueItem item)
        {
            if (item is Node)
                return DevicePanelId(((Node)item).Address);
            if (item is NodeCollection)
                return FormId.FromString(item.Path);
            return null;
        }

        private static List<Node> NodesUnder(IVenueItem item)
        {
            List<Node> nodes = new List<Node>();
            if (item is Node)
                nodes.Add((Node)item);
            else if (item is NodeCollection)
                foreach (object o in ((NodeCollection)item).Collection)
                    nodes.AddRange(NodesUnder(o as IVenueItem));
            return nodes;
        }

        private static List<Node> VenueNodes()
        {
            return NodesUnder(NodeCollectionManager.Instance.RootNodeCollection);
        }

        public FormId PanelIdFromName(string panelName)
        {
            // Device names are searched before group paths, so a device named like a group's path
            // wins. With duplicate names, the first device found wins.
            foreach (Node n in VenueNodes())
                if (n.Name == panelName)
                    return DevicePanelId(n.Address);
            foreach (NodeCollection nc in NodeCollectionManager.Instance.GetNodeCollectionList())
                if (nc.Path == panelName)
                    return FormId.FromString(nc.Path);
            return null;
        }

        public string PanelNameFromId(FormId panelId)
        {
            string id = panelId.ToString();
            ushort address;
            // "Device 3" gives the name of device 3, or "" when it is gone. Any other id is
            // returned as it stands only when a group has that path, otherwise "".
            if (id.StartsWith(DEVICE_PANEL) && ushort.TryParse(id.Substring(DEVICE_PANEL.Length), out address))
            {
                Node n = GetNode(address);
                return n == null ? "" : n.Name;
            }
            return NodeCollectionManager.Instance.GetNodeCollectionList().Any(nc => nc.Path == id) ? id : "";
        }

        public string[] GetCustomPanelNames()
        {
            // Device names come first, then group paths, the same order PanelIdFromName searches
            // them in.
            return VenueNodes().Select(n => n.Name).Concat(NodeCollectionManager.Instance.GetNodeCollectionList().Select(nc => nc.Path)).ToArray();
        }

        #endregion

        #region Panel presets (IPanelPreset)

        /// <summary>
        /// The state variables of the devices' virtual devices (not their node managers) as a preset of a panel.
        /// </summary>
        private static PanelPreset Capture(FormId panelId, int number, string name, IEnumerable<Node> nodes)
        {
            PanelPreset preset = new PanelPreset(panelId, number, name);
            foreach (Node node in nodes)
                foreach (VirtualDevice vd in node.VirtualDevices)
                    if (!(vd is NodeManager))
                        AddItems(preset, node, vd);
            return preset;
        }

        private static void AddItems(PanelPreset preset, Node node, Object o)
        {
            foreach (StateVariable sv in o.StateVariables.Collection)
                preset.AddItem(o.IQAddress, node.ClassID, sv, sv.Value);
            foreach (Object child in o.Objects)
                AddItems(preset, node, child);
        }

        /// <summary>
        /// Sets each state variable of the preset that the venue holds (online devices are sent the values).
        /// </summary>
        private void Apply(PanelPreset preset)
        {
            foreach (PanelPreset.PresetItem item in preset)
            {
                Node node = GetNode(item.Address.node);
                Object o = node == null ? null : node.FindObjectByAddress(item.Address);
                StateVariable sv = o == null ? null : o.StateVariables[item.SVID];
                // Items whose device, object or state variable the venue no longer holds are
                // skipped without notice.
                if (sv != null)
                    sv.SetValue(this, item.Value);
            }
        }

        /// <summary>
        /// Stores the state of a device (or of the devices of a group) as a new preset of its panel, and puts it on the
        /// devices (StoredPanelPresetTable queues it for a busy device).
        /// </summary>
        public PanelPreset StorePanelPreset(IVenueItem item, string name)
        {
            // Nothing is stored, and null is returned, for a missing item or name or for an item
            // without a panel.
            FormId panelId = item == null || name == null ? null : PanelIdOf(item);
            if (panelId == null)
                return null;
            PanelPreset preset = Capture(panelId, _panelPresets.GetFirstOpenPresetNumber(panelId), name, NodesUnder(item));
            _panelPresets.Add(preset);
            // The devices come from the captured items, so a device without state variables gets
            // no entry in the table.
            foreach (ushort address in GetPanelPresetNodeList(panelId, preset.Number))
                StoredPanelPresetTable.Instance.Add(preset.PresetDescriptor, address);
            IsDirty = true;
            SetStatus("Stored panel preset " + preset + " of " + PanelNameFromId(panelId));
            return preset;
        }

        /// <summary>
        /// Stores the present state of a preset's devices in it, on the devices too.
        /// </summary>
        public void UpdatePanelPreset(PanelPreset preset)
        {
            // The devices are those the stored preset names, not the panel's present members. A
            // device added to the group since is not captured, and one gone from the venue is
            // dropped.
            PanelPreset updated = Capture(preset.PanelId, preset.Number, preset.Name,
                GetPanelPresetNodeList(preset.PanelId, preset.Number).Select(a => GetNode(a)).Where(n => n != null));
            _panelPresets.Add(updated);
            StoredPanelPresetTable.Instance.UpdatePreset(updated);
            IsDirty = true;
        }

        public void DeletePanelPreset(PanelPreset preset)
        {
            // The preset is removed by its descriptor string, so only its panel and number matter,
            // not the instance.
            _panelPresets.Remove(preset.PresetDescriptor.ToString());
            StoredPanelPresetTable.Instance.RemovePreset(preset);
            IsDirty = true;
        }

        public void RecallPanelPresetByName(FormId customPanelId, int presetNumber)
        {
            PanelPreset preset = PanelPreset.GetPreset(customPanelId, presetNumber);
            if (preset == null)
            {
                // A missing preset only changes the status line; no device is touched.
                SetStatus("Panel preset " + presetNumber + " of " + PanelNameFromId(customPanelId) + " does not exist");
                return;
            }
            Apply(preset);
            SetStatus("Recalled panel preset " + preset + " of " + PanelNameFromId(customPanelId));
        }

        public string[] GetPresetCustomPanelNames()
        {
            return _panelPresets.SeparateById().Select(pc => PanelNameFromId(pc.GetPanelIdOfFirstPreset())).ToArray();
        }

        public PresetCollection GetAllPanelPresets()
        {
            return _panelPresets;
        }

        public PresetCollection GetPanelPresetCollection(FormId customPanelId)
        {
            PresetCollection presets = new PresetCollection();
            foreach (PanelPreset p in _panelPresets)
                if (p.PanelId == customPanelId)
                    presets.Add(p);
            return presets;
        }

        public PanelPreset GetPanelPreset(FormId panelId, int presetNumber)
        {
            return _panelPresets.GetPreset(panelId, presetNumber);
        }

        public List<ushort> GetPanelPresetNodeList(FormId panelId, int presetNumber)
        {
            PanelPreset preset = GetPanelPreset(panelId, presetNumber);
            // These are the distinct device addresses of the preset's items, or an empty list when
            // the panel has no such preset.
            return preset == null ? new List<ushort>() : preset.Select(item => item.Address.node).Distinct().ToList();
        }

        private void NodeAdded(Node node)
        {
            // Removing first keeps a node that is added again from getting the handler twice.
            node.NodeBusyStatusChanged -= new Node.NodeBusyStatusChangedHandler(NodeBusyChanged);
            node.NodeBusyStatusChanged += new Node.NodeBusyStatusChangedHandler(NodeBusyChanged);
        }

        /// <summary>
        /// When a device is no longer busy, the preset operations queued for it are carried out and the presets it now
        /// holds are entered in the preset table.
        /// </summary>
        private void NodeBusyChanged(Node node)
        {
            // Only a device leaving the busy state acts; becoming busy does nothing.
            if (node.Busy)
                return;
            StoredPanelPresetTable.Instance.ProcessPanelPresetQueue();
            // Every preset is entered again for every device that is free now, not only for the
            // device that changed.
            foreach (PanelPreset p in _panelPresets)
                foreach (ushort address in GetPanelPresetNodeList(p.PanelId, p.Number))
                {
                    Node n = GetNode(address);
                    if (n != null && !n.Busy)
                        StoredPanelPresetTable.Instance.AddExistingPreset(p, n);
                }
        }

        private PanelPreset ChoosePanelPreset()
        {
            FormId panelId = PanelIdOf(SelectedItem());
            if (panelId == null)
                return null;
            // Null when the selected item has no panel; the choice is parsed against that panel's
            // name.
            return PanelPreset.FromString(PanelNameFromId(panelId), Choose("Panel Presets", GetPanelPresetCollection(panelId).ToStringArray(), null));
        }

        #endregion

        #region Venue presets (IVenuePresetRecall)

        /// <summary>
        /// Stores a device preset of each device and maps a new venue recall to it in each device's venue table (sent to
        /// online devices, which store their state under the preset's number).
        /// </summary>
        public ushort StoreVenuePreset(string name)
        {
            // The venue number is taken before any device is stored, and the venue recall is added
            // only after all devices have it.
            ushort number = _venueRecalls.NextAvailable;
            foreach (Node node in VenueNodes())
            {
                // The name is never null here, so each device gets a new preset of its own panel,
                // with its own number, named after the venue preset.
                PanelPreset preset = StorePanelPreset(node, name);
                // Removing first makes the number map only to the new action, even if the table
                // already held it.
                node.NodeManager.VenueTable.Remove(number);
                node.NodeManager.VenueTable.Add(new VenueRecall(number, new ActionCollection(new Action(name, (ushort)preset.Number, 0, eAction.Preset))));
                if (node.Online)
                {
                    // The store message carries the preset number as a byte. Offline devices get
                    // the table only locally.
                    node.NodeManager.SendStore((byte)eAction.Preset, (byte)preset.Number);
                    node.NodeManager.SendSetVenueTable();
                }
            }
            _venueRecalls.Add(new MasterVenueRecall(name, number));
            IsDirty = true;
            SetStatus("Stored venue preset " + name);
            return number;
        }

        /// <summary>
        /// Each device runs the venue recall (Node.Execute "recallvenue"); an offline device can't be sent it, so the
        /// program recalls the device presets its venue table names, in their order.
        /// </summary>
        public void RecallVenuePreset(ushort presetNum)
        {
            foreach (Node node in VenueNodes())
            {
                // A device is recalled here only when Execute returns false, it is offline, and
                // its venue table holds the number. An online device whose Execute fails is left
                // as it is.
                if (node.Execute("recallvenue", presetNum) || node.Online || node.NodeManager.VenueTable[presetNum] == null)
                    continue;
                foreach (Action a in node.NodeManager.VenueTable[presetNum].Actions.Collection)
                    RecallNodePreset(node.Address, a.uLocalRecall);
            }
            SetStatus("Recalled venue preset " + presetNum + " " + GetVenuePresetName(presetNum));
        }

        private void VenueRecallRemoved(ushort presetNumber)
        {
            foreach (Node node in VenueNodes())
            {
                node.NodeManager.VenueTable.Remove(presetNumber);
                // Every device loses the number locally; only online devices are sent the new
                // table.
                if (node.Online)
                    node.NodeManager.SendSetVenueTable();
            }
            IsDirty = true;
        }

        public string ChooseVenuePreset()
        {
            return ChooseVenuePreset(null);
        }

        public string ChooseVenuePreset(string preset)
        {
            return Choose("Venue Presets", GetVenuePresets(), preset);
        }

        public ushort ChooseVenuePresetNumber()
        {
            // A cancelled choice looks up "", and no match gives 0.
            MasterVenueRecall v = _venueRecalls[ChooseVenuePreset() ?? ""];
            return v == null ? (ushort)0 : v.uVenueRecall;
        }

        public string[] GetVenuePresets()
        {
            return _venueRecalls.Collection.Cast<MasterVenueRecall>().Select(v => v.Name).ToArray();
        }

        public string GetVenuePresetName(ushort presetNum)
        {
            MasterVenueRecall v = _venueRecalls[presetNum];
            return v == null ? "" : v.Name;
        }

        public MasterVenueRecallCollection GetVenuePresetCollection()
        {
            return _venueRecalls;
        }

        /// <summary>
        /// Enters in the application's venue recalls those the devices' venue tables hold and it lacks.
        /// </summary>
        public void CollectVenueRecalls(IApplication app)
        {
            foreach (Node node in VenueNodes())
                foreach (VenueRecall vr in node.NodeManager.VenueTable.Collection)
                    if (!app.VenueRecalls.Contains(vr.uVenueRecall))
                    {
                        Action first = vr.Actions == null ? null : vr.Actions.ByIndex(0);
                        app.VenueRecalls.Add(new MasterVenueRecall(first == null ? "Venue Recall " + vr.uVenueRecall : first.sLocalRecall, vr.uVenueRecall));
                    }
        }

        /// <summary>
        /// The venue file's panel presets and venue recalls (MainWindow.Venue.cs ExportVenueFile).
        /// </summary>
        private void WriteVenuePresets(XElement venue)
        {
            venue.Add(_panelPresets.ToXml());
            StringBuilder recalls = new StringBuilder();
            // The venue recalls write themselves through an XmlWriter, so they are written to text
            // and parsed into the venue element.
            using (XmlTextWriter w = new XmlTextWriter(new StringWriter(recalls)))
                _venueRecalls.ToXml(w);
            venue.Add(XElement.Parse(recalls.ToString()));
        }

        /// <summary>
        /// Reads them back once the venue's devices are in (their values take the state variables' types) and puts the
        /// panel presets on the devices again.
        /// </summary>
        private void ReadVenuePresets(XElement venue)
        {
            // Everything of the previous venue goes, momentary presets included, before the file's
            // presets are read.
            StoredPanelPresetTable.Instance.Clear();
            _momentaryPresets.Clear();
            _panelPresets.Clear();
            _panelPresets.Add(PresetCollection.FromXml(venue));
            // A file without venue recalls reads as an empty collection.
            XElement recalls = venue.Element("MasterVenueRecallCollection") ?? new XElement("MasterVenueRecallCollection");
            using (XmlTextReader r = new XmlTextReader(new StringReader(recalls.ToString())))
            {
                // This moves the reader onto the collection element, where FromXml starts.
                r.Read();
                _venueRecalls.FromXml(r);
            }
            // Recalls that only the devices' venue tables hold are added after the file's recalls,
            // so the file's names win.
            CollectVenueRecalls(this);
            foreach (PanelPreset p in _panelPresets.ToList())
                foreach (ushort address in GetPanelPresetNodeList(p.PanelId, p.Number))
                    StoredPanelPresetTable.Instance.Add(p.PresetDescriptor, address);
        }

        #endregion

        #region Device presets (IDevicePreset, IMomentaryPreset)

        public Node GetNode(ushort address)
        {
            return NodeCollectionManager.Instance.GetNodeByAddress(address);
        }

        public string GetNodeString(Node node)
        {
            // For example "StubAmp (3) Amp A"; GetNodeAddressFromString reads the address back
            // from the first parentheses.
            return string.Format("{0} ({1}) {2}", node.ProductName, node.Address, node.Name);
        }

        public string GetNodeString(ushort address)
        {
            Node node = GetNode(address);
            return node == null ? "" : GetNodeString(node);
        }

        /// <summary>
        /// The address in a node string ("StubAmp (3) Amp A").
        /// </summary>
        public bool GetNodeAddressFromString(string node, out ushort address)
        {
            address = 0;
            int open = node == null ? -1 : node.IndexOf('(');
            int close = open < 0 ? -1 : node.IndexOf(')', open);
            // Returns false with address 0 for null, for a missing '(' or a missing ')' after it,
            // or for a non-number between them.
            return close > open && ushort.TryParse(node.Substring(open + 1, close - open - 1), out address);
        }

        public bool GetNodeClassNameFromString(string node, out string className)
        {
            ushort address;
            Node n = GetNodeAddressFromString(node, out address) ? GetNode(address) : null;
            // Null and false when the string names no device in the venue.
            className = n == null ? null : n.ClassName;
            return n != null;
        }

        public void RecallNodePreset(string node, string preset)
        {
            ushort address;
            if (!GetNodeAddressFromString(node, out address))
                return;
            PanelPreset p = PanelPreset.FromString(PanelNameFromId(DevicePanelId(address)), preset);
            if (p != null)
                RecallNodePreset(address, (ushort)p.Number);
        }

        public void RecallNodePreset(ushort address, ushort presetIndex)
        {
            // A device preset is its device panel's preset of the same number.
            RecallPanelPresetByName(DevicePanelId(address), presetIndex);
        }

        public string[] ChooseNodePreset()
        {
            return ChooseNodePreset(null, null);
        }

        public string[] ChooseNodePreset(string node, string preset)
        {
            string n = Choose("Devices", (string[])GetNodeList().ToArray(typeof(string)), node);
            string p = n == null ? null : Choose("Device Presets", GetNodePresets(n), preset);
            // Null when either choice is cancelled; otherwise the device string and the preset
            // string.
            return p == null ? null : new string[] { n, p };
        }

        public ArrayList GetNodeList()
        {
            return new ArrayList(VenueNodes().Select(n => GetNodeString(n)).ToArray());
        }

        public ArrayList GetNamesOfChannelDevices()
        {
            return new ArrayList(VenueNodes().Where(n => n.NodeManager.ChannelTable.Count > 0).Select(n => GetNodeString(n)).ToArray());
        }

        public ArrayList GetNamesOfPresetDevices()
        {
            return new ArrayList(VenueNodes().Where(n => GetNodePresetNames(n.Address).Length > 0).Select(n => GetNodeString(n)).ToArray());
        }

        public string[] GetNodePresets(string node)
        {
            ushort address;
            return GetNodeAddressFromString(node, out address) ? GetNodePresetNames(address) : new string[0];
        }

        public string[] GetNodePresetNames(ushort nodeAddress)
        {
            return GetPanelPresetCollection(DevicePanelId(nodeAddress)).ToStringArray();
        }

        public string GetNodePresetName(ushort nodeAddress, ushort presetNum)
        {
            return PanelPreset.PresetNameFromNumber(DevicePanelId(nodeAddress), presetNum);
        }

        /// <summary>
        /// A momentary preset: the device's state kept aside until recalled.
        /// </summary>
        void IMomentaryPreset.Store(ushort address)
        {
            Node node = GetNode(address);
            if (node != null)
                _momentaryPresets[address] = Capture(DevicePanelId(address), 0, "Momentary", new Node[] { node });
        }

        void IMomentaryPreset.Recall(ushort address)
        {
            PanelPreset preset;
            // Recalling a device that was never stored does nothing.
            if (_momentaryPresets.TryGetValue(address, out preset))
                Apply(preset);
        }

        #endregion
    }
}
