/*
 * Groups devices that sit in a grid of columns and rows into array circuits, keyed by each
 * device's grid point, and saves and restores that circuit setup as XML. Adding a device or
 * changing CircuitMode, SubMode or RackSetup calls SetCircuitMode, which clears every circuit,
 * walks each column from top to bottom, splits it into runs of devices with the same model, and
 * asks SpeakerArrayLogic how many devices go in each circuit. CopyCircuitInfo takes a snapshot of
 * every bandpass into CopiedCircuitInfo; CircuitToXml writes that snapshot and CircuitFromXml
 * reads it back. SetupAssociations later uses the snapshot to relink bandpasses to rack nodes and
 * restore their composite guids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using System.Drawing;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    public class GroundStack : ContainerCollection, ICompositable
    {
        #region Enumerations

        public enum StackOrientation
        {
            HORIZONTAL,
            VERTICAL
        }

        #endregion
        #region Fields
        private StackOrientation _orientation;
        private CircuitModes _circuitMode;
        private SubwooferModes _subMode;
        private RackConfig _rackSetup;
        
        /// <summary>
        /// Holds one entry per mapped grid position, and positions in the same circuit share one
        /// ArrayCircuit instance, so Values repeats circuits; GetCircuits and CopyCircuitInfo both
        /// remove the repeats.
        /// </summary>
        private Dictionary<Point, ArrayCircuit> _circuitMap = new Dictionary<Point, ArrayCircuit>();

        /// <summary>
        /// Backing delegate for CircuitModeReset; the custom add accessor below keeps it free of
        /// duplicate handlers.
        /// </summary>
        private event VoidFunctionDelegate _circuitModeReset;
        #endregion

        #region Initialization

        public GroundStack()
            : this("")
        {
        }

        public GroundStack(string name)
            : base(name)
        {            
            // Each of these three property setters calls SetCircuitMode, so the circuit map is
            // rebuilt once per assignment.
            this.CircuitMode = CircuitModes.Nominal;
            this.SubMode = SubwooferModes.Discrete;
            this.RackSetup = Storage.RackConfig.Four;
            this.CompositeGuid = Guid.NewGuid();
            this.EmptyRowDisplayCount = DefaultEmptyRowCount;
            this.EmptyColDisplayCount = DefaultEmptyColCount;
            // Columns are passed before rows, the same order FromXml uses, so the defaults give 4
            // columns and 2 rows.
            this.SetRowsCols((ushort)EmptyColDisplayCount, (ushort)EmptyRowDisplayCount);
        }

        public override void Dispose()
        {
            // The loop runs over map values, so a circuit that covers several positions is reached
            // once for each of its positions.
            foreach (ArrayCircuit circ in _circuitMap.Values)
            {
                circ.Dispose();
            }
            Utils.Composite.RemoveFromVisibleComposites(this);
            base.Dispose();
        }

        public List<Storage.ArrayCircuit> GetCircuits()
        {
            // Distinct collapses the repeated references left by circuits that span several
            // positions.
            return new List<ArrayCircuit>(this._circuitMap.Values.Distinct());
        }

        #endregion

        #region Properties

        /// <summary>
        /// Stays null until CopyCircuitInfo or CircuitFromXml assigns it, which is why
        /// SetupAssociations checks it for null.
        /// </summary>
        public override System.Collections.Generic.List<BandpassCopy> CopiedCircuitInfo {
            get;
            set;
        }

        /// <summary>
        /// Any change to the ground stack's CircuitMode rebuilds the
        /// ground stack's circuits and raises CircuitModeReset.  Please call 
        /// CopyCircuitInfo() after changing the circuit, sub, or rack
        /// modes.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public CircuitModes CircuitMode
        {
            get { return this._circuitMode; }
            set {
                // The value is stored before the rebuild because SetCircuitMode reads CircuitMode,
                // and listeners are notified last so they see the new circuits.
                this._circuitMode = value;
                this.SetCircuitMode();
                if (_circuitModeReset != null)
                {
                    _circuitModeReset();
                }
            }
        }

        [System.ComponentModel.Browsable(false)]
        public SubwooferModes SubMode
        {
            get { return this._subMode; }
            // Unlike CircuitMode, this setter raises no reset of its own, but AddPositionToCircuit
            // still raises CircuitModeReset for each position it maps during the rebuild.
            set { this._subMode = value; this.SetCircuitMode();}
        }

        [System.ComponentModel.Browsable(false)]
        public RackConfig RackSetup
        {
            get { return this._rackSetup; }
            set { this._rackSetup = value; this.SetCircuitMode(); }
        }

        [System.ComponentModel.Browsable(false)]
        public bool ContainsPassiveDevices
        {
            get {
                // Add reads this to decide whether adding a sortable array device should rebuild
                // the circuits.
                return this.AllVenueDevices.Any(device =>
                                                device is PassiveDevice );
            }
        }
       
        [System.ComponentModel.Browsable(false)]
        public bool HasSelectedCircuits
        {
            get {
                // True when any bandpass of any distinct circuit is selected; false when there are
                // no circuits.
                return GetCircuits().Any(
                    c => c.Bandpasses.Any(
                        b => b.IsSelected
                        )
                    ); 
            }
        }

        [System.ComponentModel.Browsable(false)]
        public int EmptyRowDisplayCount { get; set; }

        [System.ComponentModel.Browsable(false)]
        public int EmptyColDisplayCount { get; set; }

        /// <summary>
        /// Used at construction and by FromXml when the NumRows or NumCols element is absent.
        /// </summary>
        public static readonly int DefaultEmptyRowCount = 2;
        public static readonly int DefaultEmptyColCount = 4;

        public StackOrientation Orientation
        {
            get { return this._orientation; }
            set { this._orientation = value; }
        }

       
        /// <summary>
        /// Determines if the venue item can be inserted into this ground stack
        /// </summary>
        /// <param name="venueItem">The item to insert</param>
        /// <returns>True if the venue item can be inserted, False otherwise</returns>
        public override bool CanAdd(IVenueItem venueItem)
        {
            // The item must carry IDeviceInfo and a GroundStack or Array container type before the
            // base class rules are checked.
            IDeviceInfo info = venueItem as IDeviceInfo;
            if (info == null)
            {
                return false;
            }
            if (!this.CanAdd(info.ContainerType))
            {
                return false;
            }

            return base.CanAdd(venueItem);
        }

        public bool CanAdd(DeviceContainerType containerType)
        {
            if(containerType != DeviceContainerType.GroundStack &&
                containerType != DeviceContainerType.Array)
            {
                return false;
            }
            return true;
        }

        public override ushort FirstOpenPosition(ushort column)
        {
            throw new System.NotImplementedException();
        }

        public override System.Drawing.Point GetNearestInsertionPosition(System.Drawing.Point position)
        {
            throw new System.NotImplementedException();
        }

        protected override void AddUniqueXmlData(XElement element)
        {
            element.SetAttributeValue("Type", "GroundStack");
            element.SetAttributeValue("ID", this.ID);
            // The row count is taken from column 0 alone.
            element.Add(new XElement("NumRows", this.GetNumSpaces(0)));
            element.Add(new XElement("NumCols", NumCols));
            // CircuitToXml calls CopyCircuitInfo first, so saving also replaces CopiedCircuitInfo
            // with a fresh snapshot.
            element.Add(CircuitToXml());
            element.SetAttributeValue("CompositeGuid", this.CompositeGuid.ToString());
        }

        public override void FromXml(XElement element)
        {
            // The ID attribute is read without a null check, while missing NumRows or NumCols fall
            // back to the defaults.
            this.ID = Convert.ToUInt16(element.Attribute("ID").Value);
            var numRowsElem = element.Element("NumRows");
            var numRows = numRowsElem != null ? int.Parse(numRowsElem.Value) : GroundStack.DefaultEmptyRowCount;
            
            var numColsElem = element.Element("NumCols");
            var numCols = numColsElem != null ? int.Parse(numColsElem.Value) : GroundStack.DefaultEmptyColCount;
            // The grid is sized before CircuitFromXml because each mode setter it calls rebuilds
            // circuits from the devices in the grid.
            this.SetRowsCols((ushort)numCols, (ushort)numRows);

            CircuitFromXml(element);
            var guid = element.Attribute("CompositeGuid");
            if (guid != null)
            {
                // Keeps the new guid made by the constructor when the attribute is absent.
                this.CompositeGuid = new Guid(guid.Value);
            }
            // Registration runs after the saved guid is restored, so the stack is registered under
            // it.
            Composite.XmlHelper.AddElement(this);
        }

        private XElement CircuitToXml()
        {
            this.CopyCircuitInfo();

            XElement circuitInfo = new XElement("CircuitsInfo");
            circuitInfo.Add(new XElement("ContainerPath", this.Path));
            // The lookup table turns each mode enum into text here, and CircuitFromXml turns the
            // text back with the matching FromString call.
            circuitInfo.Add(new XElement("CircuitMode", global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.CircuitModeToString(CircuitMode)));
            circuitInfo.Add(new XElement("SubMode", global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.SubModeToString(SubMode)));
            circuitInfo.Add(new XElement("RackConfig", global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.RackConfigToString(RackSetup)));
            XElement bps = new XElement("Bandpasses");
            this.CopiedCircuitInfo.ForEach(
                (BandpassCopy bc) => { bps.Add(bc.ToXml()); }
                );
            circuitInfo.Add(bps);
            XElement guids = new XElement("CompositeGroupIDs");
            guids.SetAttributeValue("Guid", CompositeGuid.ToString());
            // Writes one CircID entry per mapped position, named by Point.ToString, so a circuit
            // that covers three positions gets three entries.
            foreach (var kvp in _circuitMap)
            {
                XElement pos = new XElement("CircID");
                pos.SetAttributeValue("id", kvp.Key.ToString());
                guids.Add(pos);
            }
            circuitInfo.Add(guids);
            return circuitInfo;
        }
        private void CircuitFromXml(XElement element)
        {
            XElement circuitInfo = element.Element("CircuitsInfo");
            // Without a CircuitsInfo element the modes and CopiedCircuitInfo keep their current
            // values; with one, a missing Bandpasses element leaves an empty list.
            if (circuitInfo != null)
            {
                XElement circuitModeElem = circuitInfo.Element("CircuitMode");
                if (circuitModeElem != null)
                {
                    // Each mode assignment here triggers a full circuit rebuild through its
                    // setter.
                    CircuitMode = global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.CircuitModeFromString(circuitModeElem.Value);
                }
                XElement subModeElem = circuitInfo.Element("SubMode");
                if (subModeElem != null)
                {
                    SubMode = global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.SubModeFromString(subModeElem.Value);
                }
                XElement rackSetupElem = circuitInfo.Element("RackConfig");
                if (rackSetupElem != null)
                {
                    RackSetup = global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.RackConfigFromString(rackSetupElem.Value);
                }

                List<BandpassCopy> infos = new List<BandpassCopy>();
                XElement bps = circuitInfo.Element("Bandpasses");
                if (bps != null)
                {
                    var bpCopies = bps.Elements("BandpassCopy");
                    foreach (var bp in bpCopies)
                    {
                        infos.Add(BandpassCopy.FromXml(bp));
                    }
                }
                this.CopiedCircuitInfo = infos;
            }
        }

        public override bool RepositionDevice(IVenueItem vItem, Point newIndex)
        {
            // Conflicts are checked at the item's current position; more than one device there
            // makes the call fail and leave the item where it is.
            Point pos = PositionOf(vItem);

            if (GetConflictingDevices(pos).Count > 1)
            {
                return false;
            }

            SetContainerPosition(vItem, newIndex);
            return true;
        }

        public override void RepositionDeviceAfterUndo(IVenueItem vItem, Point newIndex)
        {
            // The undo path applies the same conflict check, and its success result is discarded.
            this.RepositionDevice(vItem, newIndex);
        }

        public override void CopyCircuitInfo()
        {
            List<BandpassCopy> copiedInfo = new List<BandpassCopy>();
            var circuits = new List<ArrayCircuit>();
            // The circuits list tracks instances already copied, so a circuit mapped at several
            // positions has its bandpasses copied once, in dictionary enumeration order.
            foreach (ArrayCircuit c in _circuitMap.Values)
            {
                if (!circuits.Contains(c))
                {
                    c.Bandpasses.ForEach(
                        (IBandpass bandpass) => { copiedInfo.Add(bandpass.Copy()); }
                        );
                    circuits.Add(c);
                }
            }
            CopiedCircuitInfo = copiedInfo;
        }

        internal override void Add(IVenueItem n)
        {
            IDeviceInfo info = n as IDeviceInfo;
            IVenueDevice v = n as IVenueDevice;
            // Items that lack either interface, or that have the wrong container type, are ignored
            // without an error.
            if (info == null || v == null)
            {
                return;
            }
            if (!this.CanAdd(info.ContainerType))
            {
                return;
            }

            base.Add(n);
            // A sortable array device rebuilds the circuits only while the stack holds no passive
            // devices; every other device always triggers a rebuild.
            if (n is ISortableArrayDevice)
            {
                if (!this.ContainsPassiveDevices)
                {
                    this.SetCircuitMode();
                }
            }
            else
            {
                this.SetCircuitMode();
            }
           
            
        }
        
        /// <summary>
        /// Removes/Resets all circuit information and creates
        /// new information based on ground stack setup.
        /// </summary>
        public void SetCircuitMode()
        {
            // Clearing first frees every circuit id, so numbering restarts at 1 on each rebuild.
            RemoveAllCircuits();
            for (int col = 0; col < this.NumCols; col++)
            {
                IVenueDevice[] devicesInColumn = GetNodesInColByPositionAscending(col);
                // Example: a column holding models A, A, A, B from top to bottom gives runs [0,3]
                // and [3,1], so the A run covers positions 0 to 3, end excluded.
                List<int[]> likeDevicePositions = FindLikeModelGroupsInCol(col);
                if (likeDevicePositions == null)
                {
                    // A null result means the column is empty or its top device has no
                    // IDeviceInfo.
                    continue;
                }
                foreach (int[] map in likeDevicePositions)
                {
                    int start = map[0];
                    int end = start + map[1];
                    IDeviceInfo devInfo = devicesInColumn[start] as IDeviceInfo;
                    if (devInfo != null)
                    {
                        string model = devInfo.Model;
                        this.SetCircuitGroup(col, start, end, model);
                    }
                }
            }
        }

        public void RemoveAllCircuits()
        {
            foreach (KeyValuePair<Point, ArrayCircuit> kvp in this._circuitMap)
            {
                // Associations are removed before each circuit is disposed, and the map is cleared
                // only after the loop, since changing a dictionary while enumerating it throws.
                kvp.Value.RemoveAllAssociations();
                kvp.Value.Dispose();
            }
            this._circuitMap.Clear();
        }

        public int GetCircuitIdForPosition(Point position)
        {
            if (this._circuitMap.ContainsKey(position))
            {
                return this._circuitMap[position].Id;
            }
            // Returns 0 for an unmapped position; real ids start at 1, so 0 never names a circuit.
            return 0;
        }

        public IVenueDevice[] GetNodesInColByPositionAscending(int column)
        {
            // Keeps the devices whose column (X) matches, then sorts them by row (Y) ascending,
            // top to bottom.
            List<IVenueDevice> nodes = new List<IVenueDevice>(AllVenueDevices.Where(dev => this.PositionOf(dev).X == column));
            nodes.Sort(new VerticalPositionComparer(this));
            return nodes.ToArray();
        }

        /// <summary>
        /// Sets the circuits for ground stack rows starting at position "start" until position "end"
        /// </summary>
        /// <param name="column">The column that the selected row exists in</param>
        /// <param name="start">The row to start looking for nodes in</param>
        /// <param name="end">The row to end looking for nodes in</param>

        private void SetCircuitGroup(int column, int start, int end, string model)
        {
            IVenueDevice[] devicesInColumn = GetNodesInColByPositionAscending(column);

            // Returns the device count for each circuit in turn; these counts must cover end -
            // start devices, or indexing devsPerCircuit past its end throws.
            List<int> devsPerCircuit = SpeakerArrayLogic.GetModelNumbersForEachCircuit(model, end - start, CircuitMode, SubMode, RackSetup);

            if (devsPerCircuit.Count == 0)
            {
                return;
            }

            int circuitId = GetNextAvailableCircuitId();
            int devCountInCurrentCircuit = 0;
            int circuitIndex = 0;
            // Example: a run of 5 with counts [3,2] on an empty map puts positions 0 to 2 in
            // circuit 1; at position 3 the count reaches 3, so a new id, 2, is taken for the last
            // two.
            for (int position = start; position < end; position++)
            {
                if (devCountInCurrentCircuit >= devsPerCircuit[circuitIndex])
                {
                    circuitIndex++;
                    devCountInCurrentCircuit = 0;
                    // A new id is taken only after the previous circuit was stored in the map by
                    // AddPositionToCircuit, so it will not repeat the previous one.
                    circuitId = GetNextAvailableCircuitId();
                }
                // The bandpass count and labels are worked out for every position but are used
                // only when the circuit is first created.
                AddPositionToCircuit(PositionOf(devicesInColumn[position]), circuitId, SpeakerArrayLogic.GetNumberOfBandpasses(model, CircuitMode, SubMode, RackSetup), SpeakerArrayLogic.GetBandpasses(model, CircuitMode, SubMode, RackSetup));
                devCountInCurrentCircuit++;
            }
        }



        public void AddPositionToCircuit(Point position, int circuitId, int numOfBandpasses, List<string> bandpassLabels)
        {
            // Rows are 1-based here: Y must fall between 1 and the column's space count, or the
            // position is skipped without a circuit.
            if (position.Y <= 0 || position.Y > this.GetNumSpaces((ushort)position.X))
            {
                return;
            }
            // An existing circuit with this id is reused; otherwise one bandpass is built per
            // label, with index i matching the label's place in the list.
            ArrayCircuit circuit = GetCircuitById(circuitId) as ArrayCircuit;
            if (circuit == null)
            {
                var bps = new List<ArrayBandpass>();
                for (int i = 0; i < bandpassLabels.Count; i++)
                {
                    bps.Add(new ArrayBandpass(Path, circuitId, i, bandpassLabels[i]));
                }
                circuit = new ArrayCircuit(circuitId, numOfBandpasses, bps);
            }
            _circuitMap[position] = circuit;

            if (_circuitModeReset != null)
            {
                // Raised for every mapped position, so one rebuild can notify listeners many
                // times.
                _circuitModeReset();
            }
        }

        public event VoidFunctionDelegate CircuitModeReset
        {
            add
            {
                // A handler already in the invocation list is not added again, so it runs once per
                // raise.
                if (_circuitModeReset == null || !_circuitModeReset.GetInvocationList().Contains(value))
                {
                    this._circuitModeReset += value;
                }
            }
            remove
            {
                _circuitModeReset -= value;
            }
        }

        private List<int[]> FindLikeModelGroupsInCol(int column)
        {
            // Each entry is [start index, length] into the column's top-to-bottom device array.
            List<int[]> potentialCircuitPositions = new List<int[]>();
            IVenueDevice[] devices = GetNodesInColByPositionAscending(column);
            if ( devices.Length == 0)
            {
                return null;
            }
            int startPos = 0;
            int endPos = 0;
            IDeviceInfo info = devices[0] as IDeviceInfo;
            if( info == null)
            {
                return null;
            }
            string prevModel = info.Model;

            // The loop runs one step past the last device so the final run is recorded; example A,
            // A, B, B, B gives [0,2] and [2,3].
            for (int i = 0; i <= devices.Length; i++)
            {
                if (i == devices.Length)
                {
                    endPos = i;
                    potentialCircuitPositions.Add(new int[] { startPos, endPos - startPos });
                }
                else if ((info = devices[i] as IDeviceInfo) != null && prevModel != info.Model)
                {
                    endPos = i;
                    potentialCircuitPositions.Add(new int[] { startPos, endPos - startPos });
                    startPos = i;
                    prevModel = info.Model;
                }
            }
            return potentialCircuitPositions;
        }

        public override ICircuit GetCircuitById(int id)
        {
            // Returns null when no circuit has this id.
            return _circuitMap.Values.FirstOrDefault(circuit => id == circuit.Id);
        }

        public bool HasCircuit()
        {
            return (this._circuitMap.Keys.Count > 0);
        }

        public int GetNextAvailableCircuitId()
        {
            int id = 1;
            bool isAvailable;
            // The id goes up by one only on a match, so every skipped value is in use and the
            // result is the smallest unused id: ids {1,2} give 3, and {2} gives 1.
            do
            {
                isAvailable = true;
                foreach (Storage.ArrayCircuit circuit in _circuitMap.Values)
                {
                    if (circuit.Id == id)
                    {
                        id++;
                        isAvailable = false;
                    }
                }
            } while (!isAvailable);
            return id;
        }
        #endregion

        /// <summary>
        /// Call after the circuits are rebuilt and CopiedCircuitInfo is loaded, since it matches
        /// each copy to a live circuit by CircuitId and bandpass Index.
        /// </summary>
        public override void SetupAssociations()
        {
            if (this.CopiedCircuitInfo != null)
            {
                foreach (BandpassCopy copy in CopiedCircuitInfo)
                {
                    ICircuit arrayCirc = GetCircuitById(copy.CircuitId);
                    // Links only when the copy had an association and the live bandpass has none,
                    // so a second call adds no duplicate links.
                    if (copy.HasAssociation && arrayCirc != null && !arrayCirc.GetBandpass(copy.Index).HasAssociation)
                    {
                        // AssociatedCircuitId is used as a node address, and the node's parent
                        // path leads to the Rack that owns the bandpass to link.
                        Node subNode = NodeCollectionManager.Instance.GetNodeByAddress((ushort)copy.AssociatedCircuitId);
                        if (subNode != null)
                        {
                            Rack subRack = NodeCollectionManager.Instance.FindNodeCollectionByPath(subNode.ParentPath) as Storage.Rack;
                            if (subRack != null)
                            {
                                IBandpass subBand = subRack.GetBandpass(subNode, copy.AssociatedBandpassIndex);
                                arrayCirc.Associate(copy.Index, subBand);
                                // The link is set from both sides: the circuit to the rack
                                // bandpass, and the rack bandpass back to the circuit's bandpass.
                                subBand.Associate(arrayCirc.GetBandpass(copy.Index));
                            }
                        }
                    }
                    // Compositing runs for every copy whose circuit exists, whether or not it was
                    // linked above.
                    if (arrayCirc != null)
                    {
                        SetupCompositing(copy, arrayCirc);
                    }
                }
            }
        }

        private static void SetupCompositing(BandpassCopy copy, ICircuit circuit)
        {
            IBandpass band = circuit.GetBandpass(copy.Index);
            // Only ArrayBandpass instances get the saved guid and are registered with the
            // composite XML helper.
            var arrayBand = band as ArrayBandpass;
            if (arrayBand != null)
            {
                arrayBand.CompositeGuid = copy.CompositeGuid;
                Composite.XmlHelper.AddElement(arrayBand);
            }
        }

        #region ICompositable

        public void Add(ICompositable addTo)
        {
            // The stack acts as a leaf composite, so it takes no children and GetItems returns
            // only itself.
            throw new NotSupportedException("Cannot add to a leaf member of a composite");
        }

        public IEnumerable<ICompositable> GetItems()
        {
            return new ICompositable[]{ this };
        }

        [System.ComponentModel.Browsable(false)]
        public bool IsLocked 
        { 
            get { return false; } 
        }

        [System.ComponentModel.Browsable(false)]
        public bool IsValidConfiguration
        {
            get { throw new NotImplementedException(); }
        }

        [System.ComponentModel.Browsable(false)]
        public Guid CompositeGuid { get; private set; }
        #endregion ICompositable


        
        /// <summary>
        /// Orders devices by grid row alone, using the parent stack's positions; devices in
        /// different columns are never compared, because callers first filter by column.
        /// </summary>
        private class VerticalPositionComparer : IComparer<IVenueDevice>
        {
            
            private GroundStack _parent;

            public VerticalPositionComparer(GroundStack parent)
            {
                _parent = parent;
            }

            public int Compare(IVenueDevice a, IVenueDevice b)
            {
                Point pointA = _parent.PositionOf(a);
                Point pointB = _parent.PositionOf(b);
                return pointA.Y - pointB.Y;
            }
        }
    }
}
