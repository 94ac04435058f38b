namespace TELTANEX.VALRIBEX.Storage
{
    #region imports

    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Xml;
    using System.Xml.Linq;

    using TELTANEX.VALRIBEX.Networking;
    using TELTANEX.VALRIBEX.Utils;

    #endregion

    /// <summary>
    ///  A preset for a panel - supplies a PresetItem for each SV with enough information to set it's
    ///        value on the panel without regard to time or order
    /// </summary>
    public class PanelPreset : IEnumerable<PanelPreset.PresetItem>, IComparable
    {
        #region Members

        private FormId _panelId;
        private int _presetNumber;
        private string _presetName;
        /// <summary>
        /// Items keep insertion order, but Equals and CompareTo ignore that order.
        /// </summary>
        private System.Collections.Generic.List<PresetItem> _presetItemList;

        #endregion

        #region events

        /// <summary>
        /// Raised with the panel id and preset number after a name change, AddItem, ChangeAddress
        /// and Clear. Not raised by the PanelId setter, RemovePresetWithSV or Clone.
        /// </summary>
        public event PanelPresetChangedHandler PanelPresetChanged;

        #endregion

        /// <summary>
        /// Represents a single SV in a preset
        /// </summary>
        public class PresetItem
        {
            #region Attributes

            private IQNetAddress _address;
            private ushort _nodeClassID;
            private ushort _svID;
            private ushort _svClassID;
            private object _value;
            private eSvValueTypes _dataType;

            #endregion

            #region Methods

            public PresetItem(IQNetAddress address,
                              ushort nodeClassID,
                              ushort svID,
                              ushort svClassID,
                              object value,
                              eSvValueTypes dataType)
            {
                Address = address;
                NodeClassID = nodeClassID;
                SVID = svID;
                SVClassID = svClassID;
                Value = value;
                DataType = dataType;
            }

            public PresetItem(PresetItem presetItem)
            {
                // The address is copied so that ChangeAddress, which edits addresses in place,
                // does not reach into the source item. Value is an object reference, so the copy
                // shares the same instance, for example the same byte[].
                Address = presetItem.Address == null ? null : new IQNetAddress(presetItem.Address);
                NodeClassID = presetItem.NodeClassID;
                SVID = presetItem.SVID;
                SVClassID = presetItem.SVClassID;
                Value = presetItem.Value;
                DataType = presetItem.DataType;
            }

            #endregion

            #region Properties

            /// <summary>
            /// gets/sets the Address of the node corresponding to this item
            /// </summary>
            public IQNetAddress Address
            {
                get { return _address; }
                set { _address = value; }
            }

            /// <summary>
            /// gets/sets the class ID of the node corresponding to this item
            /// </summary>
            public ushort NodeClassID
            {
                get { return _nodeClassID; }
                set { _nodeClassID = value; }
            }

            /// <summary>
            /// gets/sets the ID of the StateVariable corresponding to this item
            /// </summary>
            public ushort SVID
            {
                get { return _svID; }
                set { _svID = value; }
            }

            /// <summary>
            /// gets/sets the ClassID of the StateVariable corresponding to this item
            /// </summary>
            public ushort SVClassID
            {
                get { return _svClassID; }
                set { _svClassID = value; }
            }

            /// <summary>
            /// gets/sets the value to set ID of the StateVariable corresponding to this item
            /// </summary>
            public object Value
            {
                get { return _value; }
                set { _value = value; }
            }

            /// <summary>
            /// gets/sets the value to indicate the data type of this item value
            /// </summary>
            public eSvValueTypes DataType
            {
                get { return _dataType; }
                set { _dataType = value; }
            }

            #endregion

            #region Override Methods

            public override bool Equals(object obj)
            {
                PresetItem dest = obj as PresetItem;
                if (dest != null)
                {
                    // Value is compared by its ToString text, so the string "5" matches the
                    // integer 5. NodeClassID is not compared.
                    if (dest.SVID == SVID && dest.SVClassID == SVClassID && dest.Value.ToString() == Value.ToString() && dest.Address == Address && dest.DataType == DataType)
                    {
                        return true;
                    }
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            #endregion
        }

        #region Constructors

        /// <summary>
        ///  Creates a blank PanelPreset with the parameters provided
        /// </summary>
        /// <param name="formId"></param>
        /// <param name="number"></param>
        /// <param name="name"></param>
        public PanelPreset(FormId formId, int number, string name)
        {
            _panelId = formId;
            _presetNumber = number;
            _presetName = name;
            _presetItemList = new List<PresetItem>();
        }

        /// <summary>
        /// Creates a copy of the specified preset
        /// </summary>
        /// <param name="preset"></param>
        public PanelPreset(PanelPreset preset)
        {
            // PanelId is shared with the source preset, while Clone copies it. Event subscribers
            // are not carried over.
            _panelId = preset.PanelId;
            _presetNumber = preset.Number;
            _presetName = preset.Name;
            _presetItemList = new List<PresetItem>();
            // foreach binds to the generic IEnumerable<PresetItem> enumerator, which yields the
            // items in list order.
            foreach (PresetItem item in preset)
            {
                PresetItem newItem = new PresetItem(item);
                _presetItemList.Add(newItem);
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// gets the FormID of the panel to which this preset corresponds
        /// </summary>
        public FormId PanelId
        {
            get { return _panelId; }
            // Unlike Name, changing the panel id raises no change event.
            set { _panelId = value; }
        }

        /// <summary>
        /// gets the name of the hardware panel corresponding to this preset
        /// </summary>
        public string PanelName
        {
            get { return PanelNameFromId(_panelId); }
        }

        /// <summary>
        /// gets the preset number
        /// </summary>
        public int Number
        {
            get { return _presetNumber; }
        }

        /// <summary>
        /// gets/sets the preset name
        /// </summary>
        public string Name
        {
            get { return _presetName; }
            set
            {
                // The event fires after the new name is stored, so handlers see the new name.
                _presetName = value;
                if (PanelPresetChanged != null)
                {
                    PanelPresetChanged(_panelId, _presetNumber);
                }
            }
        }

        public PresetDescriptor PresetDescriptor
        {
            // A new descriptor is built on each call from the current id and number.
            get { return new PresetDescriptor(_panelId, _presetNumber); }
        }

        #endregion

        #region IEnumerable<PresetItem> Members

        IEnumerator<PresetItem> IEnumerable<PresetItem>.GetEnumerator()
        {
            foreach (PresetItem item in _presetItemList)
            {
                yield return item;
            }
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Not implemented!!
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            throw new System.Exception("The method or operation is not implemented.");
        }

        #endregion

        #region Methods

        public void Clone(PanelPreset source)
        {
            // Replaces every field with deep copies of the items and raises no PanelPresetChanged.
            _panelId = new FormId(source.PanelId);
            _presetNumber = source._presetNumber;
            _presetName = source._presetName;
            _presetItemList = new List<PresetItem>();
            foreach (PresetItem si in source._presetItemList)
            {
                _presetItemList.Add(new PresetItem(si));
            }

        }

        /// <summary>
        /// Override to compare the contents of the preset item
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            // Item order does not matter; each item of src only needs some equal item in this
            // preset. The preset name is not compared, so presets that differ only in name are
            // equal.
            bool isEqual = false;
            PanelPreset src = obj as PanelPreset;
            if (src == null)
            {
                return isEqual;
            }
            if (src.PanelId != PanelId || src.Number != Number || src._presetItemList.Count != _presetItemList.Count)
            {
                return isEqual;
            }
            foreach (PresetItem si in src._presetItemList)
            {
                foreach (PresetItem di in _presetItemList)
                {
                    if (si.Equals(di))
                    {
                        isEqual = true;
                        break;
                    }
                }
                if (!isEqual)
                {
                    return false;
                }
                isEqual = false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// adds a new PresetItem to the collection based on the values given using the default ClassID of the StateVariable.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="nodeClassID"></param>
        /// <param name="sv"></param>
        /// <param name="presetValue"></param>
        public void AddItem(IQNetAddress address, ushort nodeClassID, StateVariable sv, object presetValue)
        {
            // The StateVariable's own ClassID and DataType are used for the item.
            AddItem(address, nodeClassID, sv.ID, sv.ClassID, presetValue, sv.DataType);
        }

        /// <summary>
        /// adds a new PresetItem to the collection based on the values given
        /// </summary>
        /// <param name="address"></param>
        /// <param name="nodeID"></param>
        /// <param name="svID"></param>
        /// <param name="svClassID"></param>
        /// <param name="presetValue"></param>
        public void AddItem(IQNetAddress address, ushort nodeClassID, ushort svID, ushort svClassID, object value,
                            eSvValueTypes dataType)
        {
            PresetItem item = new PresetItem(address, nodeClassID, svID, svClassID, value, dataType);
            // Duplicates are not checked, so adding the same state variable twice gives two items.
            _presetItemList.Add(item);
            if (PanelPresetChanged != null)
            {
                PanelPresetChanged(_panelId, _presetNumber);
            }
        }

        // method to update all preset items when a node is changed
        public void ChangeAddress(ushort oldAddress, ushort newAddress)
        {
            // Only the node part of each address is rewritten, in place. The event is raised even
            // when no item matched.
            foreach (PresetItem si in _presetItemList)
            {
                if (si.Address.node == oldAddress)
                {
                    si.Address.node = newAddress;
                }
            }
            if (PanelPresetChanged != null)
            {
                PanelPresetChanged(_panelId, _presetNumber);
            }
        }

        /// <summary>
        /// removes the item from the preset if it is using the specified state variable. If 
        /// the specified state variable is null, no items are removed.
        /// </summary>
        /// <param name="removeSV"></param>
        public void RemovePresetWithSV(StateVariable removeSV)
        {
            if (removeSV == null)
            {
                return;
            }
            // Matches are collected first because removing from the list inside its own foreach
            // throws InvalidOperationException. The address is not checked, so matching items on
            // every node are removed, and no change event is raised.
            List<PresetItem> itemsToRemove = new List<PresetItem>();
            foreach (PresetItem si in _presetItemList)
            {
                if (removeSV.ClassID == si.SVClassID && removeSV.ID == si.SVID)
                {
                    itemsToRemove.Add(si);
                }
            }
            foreach (PresetItem si in itemsToRemove)
            {
                _presetItemList.Remove(si);
            }
        }

        /// <summary>
        /// removes all members of the collection
        /// </summary>

        public void Clear()
        {
            _presetItemList.Clear();
            if (PanelPresetChanged != null)
            {
                PanelPresetChanged(_panelId, _presetNumber);
            }
        }

        /// <summary>
        /// returns the preset having the specified panel name and preset number or null if it is not found.
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="presetNumber"></param>
        /// <returns></returns>
        public static PanelPreset GetPreset(PresetDescriptor presetDescriptor)
        {
            return GetPreset(presetDescriptor.PanelId, presetDescriptor.PresetNumber);
        }

        /// <summary>
        /// returns the preset having the specified panel name and preset number or null if it is not found
        /// </summary>
        /// <param name="panelId"></param>
        /// <param name="presetNumber"></param>
        /// <returns></returns>
        public static PanelPreset GetPreset(FormId panelId, int presetNumber)
        {
            return Presets.PanelPreset.GetPanelPreset(panelId, presetNumber);
        }

        /// <summary>
        /// returns the preset having the specified panel name and preset number or null if it is not found
        /// </summary>
        /// <param name="panelName"></param>
        /// <param name="presetNumber"></param>
        /// <returns></returns>
        public static PanelPreset GetPreset(string panelName, int presetNumber)
        {
            // try to find the panel in the custom panels first
            FormId id = PanelIdFromName(panelName);
            // An unknown panel name gives null without a lookup.
            if (id != null)
            {
                return Presets.PanelPreset.GetPanelPreset(id, presetNumber);
            }
            return null;
        }


        /// <summary>
        /// returns the panel ID for the specified panel name or null if nothing was found
        /// </summary>
        /// <param name="panelName"></param>
        /// <returns></returns>
        public static FormId PanelIdFromName(string panelName)
        {
            // try to find the panel in the custom panels
            FormId id = Presets.CustomPanels.PanelIdFromName(panelName);

            // if the name was not found, check in the room panels
            if (id == null)
                id = Presets.RoomPanels.PanelIdFromName(panelName);
            // Custom panels are searched first, so a custom panel takes precedence over a room
            // panel with the same name.
            return id;
        }

        /// <summary>
        /// returns the panel name being used for the specified panel id or empty string if nothing was found
        /// </summary>
        /// <param name="panelId"></param>
        /// <returns></returns>
        public static string PanelNameFromId(FormId panelId)
        {
            // try to find the panel in the custom panels
            string name = Presets.CustomPanels.PanelNameFromId(panelId);

            // if the name was not found, check in the room panels
            if (String.IsNullOrEmpty(name))
            {
                // A null or empty result from the custom panels falls through to the room panels.
                name = Presets.RoomPanels.PanelNameFromId(panelId);
            }
            return name;
        }

        /// <summary>
        /// returns the preset name being used for the specified preset or empty string if nothing was found
        /// </summary>
        /// <param name="panelValue"></param>
        /// <param name="presetValue"></param>
        /// <returns></returns>
        public static string PresetNameFromNumber(FormId panelId, int presetNumber)
        {
            PanelPreset preset = GetPreset(panelId, presetNumber);
            if (preset != null)
            {
                // Returns the stored preset's name, not that of any copy.
                return preset._presetName;
            }

            return "";
        }

        /// <summary>
        /// Returns the preset number followed by the preset name
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Gives "number: name", the form that FromString reads back.
            string presetString = Number + ": " + Name;
            return presetString;
        }

        /// <summary>
        /// tries to create a preset based on the information found in the preset string and the provided
        /// panel name
        /// </summary>
        /// <param name="panelEntry"></param>
        /// <returns></returns>
        public static PanelPreset FromString(string panelName, string presetString)
        {
            if (presetString == null)
            {
                return null;
            }
            // Only the text before the first ':' is used, so "3: Evening" looks up stored preset 3
            // for the panel. The name part is ignored, and the result is the stored preset, not a
            // new object.
            string[] split = presetString.Split(':');
            string presetNumString = split[0].Trim();
            int presetNum;
            if (int.TryParse(presetNumString, out presetNum))
            {
                FormId panelId = PanelIdFromName(panelName);
                if (panelId != null)
                {
                    return GetPreset(panelId, presetNum);
                }
            }
            return null;
        }

        /// <summary>
        /// formats the object as an XML fragment and writes it to 'writer'
        /// </summary>
        /// <param name="writer"></param>
        public void ToXml(XmlTextWriter w)
        {
            XElement el = ToXml();
            el.WriteTo(w);
        }

        /// <summary>
        /// formats the object as an XML fragment and returns an XElement with the data.
        /// </summary>
        /// <param name="writer"></param>
        public XElement ToXml()
        {
            // start building the XML element
            XElement outElement = new XElement("PanelPreset",
                                               new XAttribute("PanelId", _panelId.ToString()),
                                               new XAttribute("PresetNumber", _presetNumber.ToString()),
                                               new XAttribute("PresetName", _presetName));

            // some old presets might be completely empty
            if (_presetItemList == null || _presetItemList.Count < 1)
            {
                // A marker child is written for an empty preset. Both readers ignore it and
                // produce an empty item list.
                XElement emptyItem = new XElement("EmptyPreset");
                outElement.Add(emptyItem);
            }
            else
            {
                // for each preset item, add new XML element with attributes
                foreach (PresetItem item in _presetItemList)
                {
                    // Items with a null Value are not written, so they are lost when the XML is
                    // read back.
                    if (item.Value != null)
                    {
                        string val = item.Value.ToString();
                        if (item.DataType == eSvValueTypes.PVHP_STRING)
                        {
                            try
                            {
                                byte[] svVal = item.Value as byte[];
                                if (svVal == null && item.Value is string)
                                {
                                    svVal = Encoding.Unicode.GetBytes((string)item.Value);
                                }
                                // A length over 65535 bytes cannot be held in the two-byte prefix,
                                // so it is stored as an empty string, as is a Value that is
                                // neither byte[] nor string. For string types the ToString text
                                // set above is always replaced.
                                if (svVal == null || svVal.Length > UInt16.MaxValue)
                                {
                                    val = String.Empty;
                                }
                                else
                                {
                                    // The length prefix is a UInt16 taken from BitConverter, which
                                    // follows machine byte order, and then reversed. On a
                                    // little-endian machine this puts the high byte first. For
                                    // example, "abc" in Encoding.Unicode is 6 bytes, giving the
                                    // prefix {0x00, 0x06}, an 8-byte packet and a 12-character
                                    // base64 value.
                                    UInt16 byteLength = (ushort)svVal.Length;
                                    byte[] lengthData = BitConverter.GetBytes(byteLength);
                                    Array.Reverse(lengthData);

                                    byte[] packetData = new byte[svVal.Length + 2];
                                    Array.Copy(lengthData, packetData, 2); // 2 is sizeof(UInt16)
                                    Array.Copy(svVal, 0, packetData, 2, svVal.Length);

                                    val = Convert.ToBase64String(packetData);
                                }
                            }
                            catch (Exception ex)
                            {
                                val = String.Empty;
                            }
                        }
                        else if (item.DataType == eSvValueTypes.PVHP_LARGE_STRING)
                        {
                            try
                            {
                                byte[] svVal = item.Value as byte[];
                                if (svVal == null)
                                {
                                    val = String.Empty;
                                }
                                else
                                {
                                    // The large-string prefix is four bytes, reversed in the same
                                    // way, so a 6-byte array gives {0, 0, 0, 6} and a 10-byte
                                    // packet. Only a byte[] Value is encoded here; a string Value
                                    // is written as an empty string.
                                    UInt32 byteLength = (uint)svVal.Length;
                                    byte[] lengthData = BitConverter.GetBytes(byteLength);
                                    Array.Reverse(lengthData);

                                    byte[] packetData = new byte[svVal.Length + 4];
                                    Array.Copy(lengthData, packetData, 4);
                                    Array.Copy(svVal, 0, packetData, 4, svVal.Length);

                                    val = Convert.ToBase64String(packetData);
                                }
                            }
                            catch (Exception ex)
                            {
                                val = String.Empty;
                            }
                        }

                        XElement xmlItem = new XElement("PanelPresetItem",
                                                        new XAttribute("AddressNode", item.Address.node.ToString()),
                                                        new XAttribute("AddressObject", ((uint)item.Address.vd << 24 | item.Address.obj).ToString()), // read back as IQNetAddress(node, obj): the vd in the top byte
                                                        new XAttribute("NodeClassID", item.NodeClassID.ToString()),
                                                        new XAttribute("SVClassID", item.SVClassID.ToString()),
                                                        new XAttribute("SVID", item.SVID.ToString()),
                                                        new XAttribute("Value", val),
                                                        new XAttribute("DataType", item.DataType.ToString()));
                        outElement.Add(xmlItem);

                    }
                }
            }

            return outElement;

        }

        /// <summary>
        /// Writes only the 'header' or 'shallow' XML data for this object to the provided writer
        /// </summary>
        /// <param name="writer"></param>
        public void ToShallowXml(XmlTextWriter w)
        {
            // Only the id and number are written. The shallow readers use them to look up the
            // stored preset.
            XElement el = new XElement("PanelPreset",
                                       new XAttribute("PanelId", _panelId.ToString()),
                                       new XAttribute("PresetNumber", _presetNumber.ToString()));
            el.WriteTo(w);
        }

        /// <summary>
        /// sets the object properties and items based on the information in the XML
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public static PanelPreset FromXml(XmlTextReader r)
        {
            // The reader must be on the PanelPreset start element, because the attributes are read
            // before Read() moves it on. Other elements, EmptyPreset included, are skipped, which
            // leaves an empty item list.
            if (r.Name != "PanelPreset")
                return null;

            PanelPreset preset = new PanelPreset(ReadPanelIdFromXml(r),
                                                 ReadPresetNumberFromXml(r),
                                                 r.GetAttribute("PresetName"));
            // Reads until the closing PanelPreset tag. ToXml always writes at least one child
            // element, so an element it wrote has a closing tag.
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element && r.Name == "PanelPresetItem")
                {
                    ushort addressNode = Safe.ToUShort(r.GetAttribute("AddressNode"));
                    uint addressObj = Safe.ToUInt(r.GetAttribute("AddressObject"));
                    ushort nodeClassID = Safe.ToUShort(r.GetAttribute("NodeClassID"));
                    ushort svID = Safe.ToUShort(r.GetAttribute("SVID"));
                    ushort svClassID = Safe.ToUShort(r.GetAttribute("SVClassID"));
                    string valString = r.GetAttribute("Value");

                    eSvValueTypes dType = (eSvValueTypes)Safe.ToEnum(typeof(eSvValueTypes), r.GetAttribute("DataType"));

                    valString = DecodeStringValue(dType, valString);
                    object val = ResolveValue(addressNode, addressObj, svID, valString);
                    // AddItem raises PanelPresetChanged for every item, but this preset was
                    // created in this method, so no handler is attached yet.
                    preset.AddItem(new IQNetAddress(addressNode, addressObj), nodeClassID, svID, svClassID, val, dType);
                }
                else if (r.NodeType == XmlNodeType.EndElement && r.Name == "PanelPreset")
                {
                    break;
                }
            }

            return preset;
        }

        /// <summary>
        /// reads the Panel Id value from the XML reader
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public static FormId ReadPanelIdFromXml(XmlTextReader r)
        {
            if (r.Name != "PanelPreset")
            {
                return null;
            }
            string idString = r.GetAttribute("PanelId");

            // A missing PanelId falls back to UNINITIALIZED_ID rather than returning null.
            if (idString == null)
                idString = FormId.UNINITIALIZED_ID;
            return FormId.FromString(idString);
        }

        /// <summary>
        /// reads the preset number value from the XML reader
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public static int ReadPresetNumberFromXml(XmlTextReader r)
        {
            if (r.Name != "PanelPreset")
            {
                // 0 is returned when the reader is not on a PanelPreset element.
                return 0;
            }
            return Safe.ToInt(r.GetAttribute("PresetNumber"));
        }

        /// <summary>
        /// sets the object properties and items based on the information in the shallow XML
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public static PanelPreset FromShallowXml(XmlTextReader r)
        {
            // check the element name to ensure we have the right reader for this data
            if (r.Name == "PanelPreset")
            {
                string id = r.GetAttribute("PanelId");
                int preset = Safe.ToInt(r.GetAttribute("PresetNumber"));
                FormId fId = FormId.FromString(id);
                if (fId != null)
                {
                    // Returns the stored preset found by the lookup, not a new object. It is null
                    // when the element name or id does not match.
                    return GetPreset(fId, preset);
                }
            }
            return null;
        }

        /// <summary>
        /// sets the object properties and items based on the information in the XML element
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public static PanelPreset FromXml(XElement presetData)
        {
            if (presetData.Name != "PanelPreset")
                return null;

            // Every attribute read here must be present, because XElement.Attribute returns null
            // for a missing one.
            PanelPreset preset = new PanelPreset(ReadPanelIdFromXml(presetData),
                                                 Safe.ToInt(presetData.Attribute("PresetNumber").Value),
                                                 presetData.Attribute("PresetName").Value);

            var iEnum = from el in presetData.Elements("PanelPresetItem") select el;
            foreach (XElement item in iEnum)
            {

                ushort addressNode = Safe.ToUShort(item.Attribute("AddressNode").Value);
                uint addressObj = Safe.ToUInt(item.Attribute("AddressObject").Value);
                ushort nodeClassID = Safe.ToUShort(item.Attribute("NodeClassID").Value);
                ushort svID = Safe.ToUShort(item.Attribute("SVID").Value);
                ushort svClassID = Safe.ToUShort(item.Attribute("SVClassID").Value);
                string valString = item.Attribute("Value").Value;
                eSvValueTypes dType = (eSvValueTypes)Safe.ToEnum(typeof(eSvValueTypes), item.Attribute("DataType").Value);
                valString = DecodeStringValue(dType, valString);
                // generate a new value based on the local node
                object val = ResolveValue(addressNode, addressObj, svID, valString);
                // As in the reader overload, the change event has no subscribers yet on this new
                // preset.
                preset.AddItem(new IQNetAddress(addressNode, addressObj), nodeClassID, svID, svClassID, val, dType);
            }
            return preset;
        }

        /// <summary>
        /// decodes a string value as ToXml writes it: base64 of the length (2 bytes, or 4 for a large string) and the text.
        /// </summary>
        private static string DecodeStringValue(eSvValueTypes dType, string valString)
        {
            if (dType == eSvValueTypes.PVHP_STRING)
            {
                try
                {
                    byte[] decodedByte = Convert.FromBase64String(valString);
                    if (decodedByte == null || decodedByte.Length < 2)
                    {
                        valString = String.Empty;
                    }
                    else
                    {
                        // The two-byte length prefix is skipped, not checked, and the remaining
                        // bytes are read as UTF-16 text. Input shorter than the prefix, a null
                        // attribute or bad base64 (the FormatException is caught) all give an
                        // empty string.
                        valString = Encoding.Unicode.GetString(decodedByte, 2, decodedByte.Length - 2);
                    }
                }
                catch (Exception ex)
                {
                    valString = String.Empty;
                }
            }
            else if (dType == eSvValueTypes.PVHP_LARGE_STRING)
            {
                try
                {
                    byte[] decodedByte = Convert.FromBase64String(valString);
                    if (decodedByte == null || decodedByte.Length < 4)
                    {
                        valString = String.Empty;
                    }
                    else
                    {
                        // The four-byte prefix is skipped in the same way. A byte[] written by
                        // ToXml therefore comes back as a string built from those bytes, not as a
                        // byte[].
                        valString = Encoding.Unicode.GetString(decodedByte, 4, decodedByte.Length - 4);
                    }
                }
                catch (Exception ex)
                {
                    valString = String.Empty;
                }
            }
            // Types other than the two string types pass through unchanged.
            return valString;
        }

        /// <summary>
        /// cast the string to the data saved on the state variable.  Ensures that all comparisons are accurate.
        /// </summary>
        /// <param name="addressNode"></param>
        /// <param name="addressObj"></param>
        /// <param name="svID"></param>
        /// <param name="valueString"></param>
        /// <returns></returns>
        private static object ResolveValue(ushort addressNode, uint addressObj, ushort svID, string valueString)
        {
            // The value stays as the raw string unless the node manager exists and the node, the
            // object and the state variable at that address are all found. Conversion uses the
            // live state variable's DataType, not the DataType stored in the XML.
            object val = (object)valueString;

            if (NodeCollectionManager.Instance != null)
            {
                // addressObj is the packed value that ToXml writes as AddressObject.
                IQNetAddress addressObject = new IQNetAddress(addressNode, addressObj);
                Node node = NodeCollectionManager.Instance.GetNodeByAddress(addressNode);
                if (node != null)
                {
                    Object targetObject = node.FindObjectByAddress(addressObject);
                    if (targetObject != null)
                    {
                        StateVariable sv = targetObject.StateVariables[svID];
                        if (sv != null)
                        {
                            val = SVTypeConverter.Cast(sv.DataType, valueString);
                        }
                    }
                }
            }

            return val;
        }

        /// <summary>
        /// reads the Panel Id value from XElement
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public static FormId ReadPanelIdFromXml(XElement pElement)
        {
            string idString = pElement.Attribute("PanelId").Value;

            if (idString == null)
                idString = FormId.UNINITIALIZED_ID;
            return FormId.FromString(idString);
        }

        /// <summary>
        /// sets the object properties and items based on the information in the shallow XML
        /// </summary>
        /// <param name="r"></param>
        /// <returns></returns>
        public static PanelPreset FromShallowXml(XElement preset)
        {
            string id = preset.Attribute("PanelId").Value;
            int num = Safe.ToInt(preset.Attribute("PresetNumber").Value);
            FormId fId = FormId.FromString(id);
            if (fId != null)
            {
                // As in the reader overload, this returns the stored preset or null.
                return GetPreset(fId, num);
            }
            return null;
        }

        #endregion

        #region IComparable Members

        public int CompareTo(object obj)
        {
            PanelPreset preset = obj as PanelPreset;
            if (preset == null)
                throw new ArgumentException("object is not a PanelPreset");

            // Presets that are not equal are ordered by item count. Two different presets with the
            // same count therefore also compare as 0.
            if (Equals(preset))
                return 0;
            else
                return _presetItemList.Count.CompareTo(preset._presetItemList.Count);
        }

        #endregion
    }
}
