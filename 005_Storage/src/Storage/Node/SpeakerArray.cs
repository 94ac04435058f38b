/*
 * Keeps speaker devices in a column-and-row layout, alongside a map from occupied positions to
 * ArrayCircuit objects that several positions can share. That map is rebuilt from scratch when the
 * circuit, subwoofer or rack mode changes, and when devices are added or removed under conditions
 * on the device types. Row shifts through IncrementPositions and DecrementPositions move circuit
 * keys before the base container moves devices, so keys stay aligned with device rows. Saving
 * writes the modes, one copy of each circuit's bandpasses and per-position LAC filter lists to
 * XML. Loading parks these in CopiedCircuitInfo and a position-keyed helper until
 * SetupAssociations relinks rack bandpasses and attaches the filter lists to the rebuilt circuits.
 */
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Utils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Xml.Linq;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// SpeakerArray says, "Show me your speakers.!"
    /// </summary>
    public class SpeakerArray : ContainerCollection, IDisposable, ICompositable
    {
        /// <summary>
        /// The mode to view the Circuit data on the SpeakerArrayStatusView
        /// </summary>
        private CircuitModes _circuitMode;
        /// <summary>
        /// The subwoofer mode to view the data on the SpeakerArrayStatusView
        /// </summary>
        private SubwooferModes _subMode;
        /// <summary>
        /// The rack config produces less circuits for 2-rack and 3-rack configurations
        /// </summary>
        private RackConfig _rackSetup;
        /// <summary>
        /// Sets the default row size for empty rows
        /// </summary>
        public static readonly int DefaultEmptyRowCount = 8;
        /// <summary>
        /// Maximum number of devices in an array
        /// </summary>
        public static readonly int MAX_DEVICES = 24;
        /// <summary>
        /// Temp helper dictionary to store LAC/EQ XML data during deserialization
        /// </summary>
        private Dictionary<Point, List<LACFilterData>> _lacEQXmlHelperDictionary;
        /// <summary>
        /// Maps each array position to its circuit
        /// </summary>
        private Dictionary<Point, ArrayCircuit> _circuitMap = new Dictionary<Point, ArrayCircuit>();
        /// <summary>
        /// Matches a list of the LACFilterData to a specific circuit
        /// </summary>
        private Dictionary<ArrayCircuit, List<LACFilterData>> _lacFilterDictionary = new Dictionary<ArrayCircuit, List<LACFilterData>>();

        /// <summary>
        /// Represents a collection of speakers in Venue
        /// </summary>
        public SpeakerArray() : this("") { }

        /// <summary>
        /// initializes the SpeakerArray with its name
        /// </summary>
        /// <param name="name">the array's name</param>
        public SpeakerArray(string name) : base(name)
        {
            // setup defaults

            CircuitMode = CircuitModes.Nominal;
            // Each mode setter runs SetCircuitMode; on a new, empty array that rebuild finds no
            // devices and leaves the circuit map empty.
            SubMode = SubwooferModes.Discrete;
            RackSetup = RackConfig.Four;
            // A fresh identity for compositing; FromXml replaces it when the saved element carries
            // a CompositeGuid attribute.
            CompositeGuid = Guid.NewGuid();
            LACData = null;
            EmptyRowDisplayCount = DefaultEmptyRowCount;
        }

        /// <summary>
        /// Clears the stored LAC filter lists and disposes the circuits held in the map, then
        /// withdraws the array from Composite's visible set before the base container disposes.
        /// </summary>
        public override void Dispose()
        {
            _lacFilterDictionary.Clear();

            foreach (ArrayCircuit circuit in _circuitMap.Values)
            {
                circuit.Dispose();
            }
            Composite.RemoveFromVisibleComposites(this);
            base.Dispose();
        }

        /// <summary>
        /// Filled by CopyCircuitInfo before saving and by CircuitFromXml when loading;
        /// SetupAssociations reads it back to restore associations and composite ids.
        /// </summary>
        [Browsable(false)]
        public override List<BandpassCopy> CopiedCircuitInfo
        {
            get;
            set;
        }

        [Browsable(false)]
        public CircuitModes CircuitMode 
        {
            get
            {
                return _circuitMode;
            }
            set
            {
                // Assigning any value, even the current one, rebuilds the whole circuit map, which
                // removes every existing circuit's associations and assigns ids again from 1.
                _circuitMode = value;
                SetCircuitMode();
            }
        }

        /// <summary>
        /// Saved as the EmptyRowCount element; loading falls back to DefaultEmptyRowCount (8) when
        /// that element is absent.
        /// </summary>
        [Browsable(false)]
        public int EmptyRowDisplayCount
        {
            get;
            set;
        }

        [Browsable(false)]
        public SubwooferModes SubMode
        {
            get
            {
                return _subMode;
            }
            set
            {
                _subMode = value;
                SetCircuitMode();
            }
        }

        [Browsable(false)]
        public RackConfig RackSetup
        {
            get
            {
                return _rackSetup;
            }
            set
            {

                _rackSetup = value;
                SetCircuitMode();
            }
        }

        /// <summary>
        /// Kept as raw bytes and saved as base64 in a LACData element only when not null; loading
        /// leaves it null if the element is missing.
        /// </summary>
        [Browsable(false)]
        public List<byte> LACData
        {
            get;
            set;
        }

        /// <returns>Number of spaces needed to fit the 
        /// allocated number of devices per row</returns>
        [Browsable(false)]
        public override ushort GetNumSpaces(ushort column)
        {
            // The space count of a column is taken to be its last occupied row, so callers treat
            // rows 1 through this value as the column's used range.
            return LastOccupiedPosition(column);
        }

        /// <summary>
        /// Finds the first empty position in the given column
        /// </summary>
        /// <param name="column">column to search</param>
        /// <returns>the first open position</returns>
        public override ushort FirstOpenPosition(ushort column)
        {
            Point position = new Point(column, 0);
            // Row 0 is never checked, matching GetNearestInsertionPosition, which pushes any
            // insertion at row 0 or above down to row 1.
            for (ushort row = 1; row < Count; row++)
            {
                position.Y = row;
                if (GetDeviceAtPosition(position) == null)
                {
                    return row;
                }
            }
            // Returned when rows 1 through Count - 1 are all filled; e.g. with Count 3 and rows 1
            // and 2 occupied the result is 4.
            return (ushort)(Count + 1);
        }

        [Browsable(false)]
        public bool ContainsPassiveDevices
        {
            get
            {
                return AllVenueDevices.Any(device => device is PassiveDevice);
            }
        }

        [Browsable(false)]
        public bool HasSelectedCircuits
        {
            get
            {
                // Circuits shared by several positions are visited once because GetCircuits
                // removes duplicates.
                return GetCircuits().Any(c => c.Bandpasses.Any(b => b.IsSelected));
            }
        }

        internal override void Remove(IVenueItem item)
        {
            IVenueDevice device = item as IVenueDevice;
            if (device == null)
            {
                return;
            }

            // Read before base.Remove, while the device still occupies this row.
            Point position = PositionOf(device);

            // if we're removing the last device in the row, then we need to do a position decrement

            if (!HasCollision(device))
            {
                // A device that does not collide owns its row, so its circuit entry is dropped and
                // every row below moves up one; e.g. removing row 3 of a column whose last
                // occupied row is 6 moves rows 4 to 6 to rows 3 to 5. A colliding device leaves
                // the rows untouched.
                RemovePositionFromCircuit(position);
                Point start = new Point(position.X, position.Y + 1);
                // GetNumSpaces still counts the departing device here, so the shift range reaches
                // the true last row.
                Point end = new Point(position.X, GetNumSpaces((ushort)position.X));
                DecrementPositions(start, end, 1);
            }

            // The base removal runs after the shift, so the device is dropped from its own row and
            // not from a row it moved into.
            base.Remove(item);

            // update the circuit map

            if (AllVenueDevices.Any(venueDevice => venueDevice is ISortableArrayDevice) && !(item is ISortableArrayDevice))
            {
                // The circuits are rebuilt only when a sortable device is still present and the
                // removed item was not sortable.
                SetCircuitMode();
            }
        }

        /// <summary>
        /// Reorders all the nodes according to address
        /// </summary>
        /// <param name="ascending">ascending or descending order</param>
        public override void ReorderByAddress(bool ascending)
        {
            // first we have to find our like model groups

            List<IVenueDevice> masterGroup = new List<IVenueDevice>();
            // Each group is a pair of start index and length over devices sorted by column then
            // row; a null result means no groups, so masterGroup stays empty.
            List<int[]> groups = FindLikeModelGroups();
            if (groups != null)
            {
                int start, end;
                foreach (var group in groups)
                {
                    start = group[0];
                    // end is one past the group's last index; e.g. group {2, 3} gives start 2 and
                    // end 5.
                    end = start + group[1];
                    ReorderByAddress(start, end, ascending, ref masterGroup);
                }
            }

            // The concatenated per-group order becomes the container's new order, keyed by each
            // device's Key.
            ReorderbyList(masterGroup.ConvertAll<IVenueElementKey>(item => item.Key));
        }

        /// <summary>
        /// Reorders the devices within a row by address
        /// </summary>
        /// <param name="start">starting row position</param>
        /// <param name="end">ending row position</param>
        /// <param name="ascending">ascending or descending order</param>
        /// <param name="masterGroup">list to contain the re-ordered list of devices</param>
        private void ReorderByAddress(int start, int end, bool ascending, ref List<IVenueDevice> masterGroup)
        {
            // next in our like groups we have to sort by their row position

            List<IVenueDevice> copyList = GetNodesByPositionAscending().ToList();
            // Rebuilt on every call, so each group works from the current positions.
            List<IVenueDevice> group = new List<IVenueDevice>();
            // Find the list of devices to reorder
            group.AddRange(copyList.FindAll(item =>
            {
                Point position = PositionOf(item);
                // Only the row is tested, and an index range maps to rows start + 1 through end;
                // e.g. start 0 and end 3 picks rows 1, 2 and 3 in any column.
                return (position.Y > start && !(PositionOf(item).Y > end));
            }));
            // Sort the list of devices
            group.Sort(new AddressCompare(group));
            // For our descending order
            if (!ascending)
            {
                // Descending order is the ascending AddressCompare result reversed.
                group.Reverse();
            }
            masterGroup.AddRange(group);
        }

        /// <summary>
        /// Determines whether or not the connected device can
        /// be added to the array.
        /// </summary>
        public override bool CanAdd(IVenueItem venueItem)
        {
            // The checks run in order and the first failure returns false: device info is needed,
            // the device must be of the array container type, fewer than MAX_DEVICES (24) may
            // already be present, and its address must not be locked.
            IDeviceInfo deviceInfo = venueItem as IDeviceInfo;
            if (deviceInfo == null)
            {
                return false;
            }

            if (deviceInfo.ContainerType != DeviceContainerType.Array)
            {
                return false;
            }

            if (AllNodesList.Count >= MAX_DEVICES)
	        {
                return false;
	        }

            IAddressableDevice addressableDevice = venueItem as IAddressableDevice;
            if (addressableDevice != null && NodeCollectionManager.Instance.IsDeviceLocked(addressableDevice.Address))
            {
                return false;
            }

            // Only an item that passes every array-specific check reaches the base container's
            // rules.
            return base.CanAdd(venueItem);
        }

        public bool CanAdd(string productName)
        {
            // An insertion position of 0 means SpeakerArrayLogic found no place for this product
            // in the array.
            if (SpeakerArrayLogic.GetInsertionPosition(productName, this) == 0)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// For copy/pasting
        /// </summary>
        public override void CopyCircuitInfo()
        {
            List<BandpassCopy> copiedInfo = new List<BandpassCopy>();
            // Several positions map to the same circuit object, so this list makes sure each
            // circuit's bandpasses are copied once.
            List<ArrayCircuit> copiedCircuits = new List<ArrayCircuit>();
            foreach (ArrayCircuit circuit in _circuitMap.Values)
            {
                if (!copiedCircuits.Contains(circuit))
                {
                    circuit.Bandpasses.ForEach(bandpass => copiedInfo.Add(bandpass.Copy()));
                    copiedCircuits.Add(circuit);
                }
            }
            // The list is replaced on every call, so the copies always reflect the circuit map as
            // it is now.
            CopiedCircuitInfo = copiedInfo;
        }

        /// <summary>
        /// Adds our node into our SpeakerArray
        /// </summary>
        /// <param name="n"></param>
        internal override void Add(IVenueItem n)
        {
            IDeviceInfo temp = n as IDeviceInfo;
            IVenueDevice vDevice = n as IVenueDevice;
            // An item is accepted only if it is both device info and a venue device; anything else
            // is ignored silently.
            if (temp == null || vDevice == null)
            {
                return;
            }

            if (temp.ContainerType != DeviceContainerType.Array)
            {
                return;
            }

            // If we get positioned OnPropertyChanged instead of 
            if (vDevice.LocationHint.Y > MAX_DEVICES)
            {
                // A hint row above MAX_DEVICES is treated as unplaced, and the device takes the
                // first open row of the hinted column.
                vDevice.LocationHint = new Point(vDevice.LocationHint.X, FirstOpenPosition((ushort)vDevice.LocationHint.X));
            }

            base.Add(n);

            // Update the circuit map
            
            if (n is ISortableArrayDevice)
            {
                // Only update if the luxo is the first device added to an array to
                // force only that luxo to have the element update
                if (!ContainsPassiveDevices)
                {
                    // A sortable device rebuilds the circuits only while the array holds no
                    // passive devices; with passive devices present the existing map is kept.
                    SetCircuitMode();
                }
            }
            else
            {
                // Every other array device triggers a full rebuild, so its position gets a circuit
                // under the current modes.
                SetCircuitMode();
            }
        }

        /// <summary>
        /// Inserts X amount of spaces to the position given
        /// </summary>
        /// <param name="position">position to insert the spaces to</param>
        /// <param name="numSpacesNeeded">number of spaces to insert</param>
        /// <returns>true if succesful</returns>
        public override bool InsertSpaces(Point position, int numSpacesNeeded)
        {
            // Rejects the insert when it would push the array past MAX_DEVICES; e.g. 22 devices
            // plus 3 spaces fails.
            if (Count + numSpacesNeeded > MAX_DEVICES)
            {
                return false;
            }
            // No need to insert spaces if we're already there
            if (IsPositionAvailable(position))
            {
                // A free position needs no shifting and is reported as success.
                return true;
            }
            else
            {
                return base.InsertSpaces(position, numSpacesNeeded);
            }
        }

        public override void IncrementPositions(Point startPosition, Point endPosition, int numSpaces)
        {
            // Circuit keys move before the base moves devices, and only keys whose column equals
            // both the start and end columns move.
            IncrementCircuitPositions(startPosition, endPosition, numSpaces);
            base.IncrementPositions(startPosition, endPosition, numSpaces);
        }

        public override void DecrementPositions(Point startPosition, Point endPosition, int numSpaces)
        {
            // DecrementCircuitPositions moves keys up by exactly one row and does nothing when the
            // start row is 0 or past the column's last occupied row.
            DecrementCircuitPositions(startPosition, endPosition);
            base.DecrementPositions(startPosition, endPosition, numSpaces);
        }

        /// <summary>
        /// Returns the resident nodes ordered by their position in the speakerArray
        /// </summary>
        /// <returns></returns>
        public IVenueDevice[] GetNodesByPositionAscending()
        {
            // A copy is sorted, so the base container's own order is left unchanged.
            List<IVenueDevice> list = new List<IVenueDevice>(AllVenueDevices);
            list.Sort(new PositionComparer(this));

            return list.ToArray();
        }

        #region Position Comparers

        /// <summary>
        /// class to compare two objects and sort them according
        /// to their position in the speakerArray
        /// </summary>
        private class PositionComparer : IComparer<IVenueDevice>
        {
            private SpeakerArray _parent;

            public PositionComparer(SpeakerArray parent)
            {
                _parent = parent;
            }

            public int Compare(IVenueDevice a, IVenueDevice b)
            {
                Point aPos = _parent.PositionOf(a);
                Point bPos = _parent.PositionOf(b);

                // Orders by column first and only then by row; e.g. (0, 3) sorts before (1, 1)
                // because 0 - 1 is negative.
                int first = aPos.X - bPos.X;
                if (first == 0)
                {
                    return aPos.Y - bPos.Y;
                }

                return first;
            }
        }

        #endregion

        /// <summary>
        /// finds the groups of like model speakers in the array
        /// </summary>
        /// <returns>list of groups represented by their start and end position</returns>
        private List<int[]> FindLikeModelGroups()
        {
            List<int[]> list = new List<int[]>();
            // Groups are runs of consecutive devices with the same Model in column-then-row order;
            // e.g. models A, A, B, A give {0, 2}, {2, 1}, {3, 1}.
            IVenueDevice[] array = GetNodesByPositionAscending();
            if (array.Length == 0)
            {
                // null, not an empty list, signals that there are no groups, and callers check for
                // it.
                return null;
            }

            int pos = 0;
            int end = 0;
            IDeviceInfo deviceInfo = array[0] as IDeviceInfo;
            if (deviceInfo == null)
            {
                return null;
            }
            string model = deviceInfo.Model;
            // The loop runs one step past the last index so the final run is closed and added.
            for (int i = 0; i <= array.Length; i++)
            {
                // if we get to the end of the list we
                // need to add the last group.
                if (i == array.Length)
                {
                    end = i;
                    list.Add(new int[] { pos, end - pos });
                }
                else
                {
                    deviceInfo = array[i] as IDeviceInfo;
                    // A device without device info joins the current run instead of starting a new
                    // one.
                    if (deviceInfo != null && model != deviceInfo.Model)
                    {
                        end = i;
                        list.Add(new int[] { pos, end - pos });
                        pos = i;
                        model = deviceInfo.Model;
                    }
                }
            }

            return list;
        }

        public override void RepositionDeviceAfterUndo(IVenueItem vItem, Point newPosition)
        {
            // The bool result is discarded; undo only needs the position change.
            RepositionDevice(vItem, newPosition);
        }

        public override bool RepositionDevice(IVenueItem vItem, Point newPosition)
        {
            Point oldPosition = PositionOf(vItem);
            bool hasConflicts = false;
            // More than one device at the old position counts as a conflict, meaning the moving
            // device shares its row.
            if (GetConflictingDevices(oldPosition).Count > 1)
            {
                hasConflicts = true;
            }

            // Device wasn't moved far enough to do anything
            if (newPosition == oldPosition)
            {
                // When a sharing device is dropped on its own row, the other devices from that row
                // down are pushed one row lower, and the moved device is put back at its row,
                // returning false.
                if (hasConflicts)
                {
                    Point endPosition = new Point(newPosition.X, GetNumSpaces((ushort)oldPosition.X));
                    IncrementPositions(newPosition, endPosition, 1);
                    // Move us back to our original, set our position back as the original move didn't take
                    SetContainerPosition(vItem, newPosition);
                }
                return false;
            }
            if (newPosition.Y < oldPosition.Y)
	        {
                // Moving up from row 5 to row 2 without conflict shifts rows 2 to 4 down to rows 3
                // to 5, filling the gap the device leaves.
                ushort end = (ushort)(oldPosition.Y - 1);
                if (hasConflicts)
                {
                    // With a conflict the old row stays occupied, so everything from the new row
                    // to the last occupied row must move down.
                    end = GetNumSpaces((ushort)newPosition.X);
                }
                Point endPosition = new Point(oldPosition.X, end);
                // Wanted to move up
                IncrementPositions(newPosition, endPosition, 1);
            }
            else
            {
                // What to do if nobody is conflicting with the new position
                if (!hasConflicts)
                {
                    // Moving down from row 2 to row 5 without conflict shifts rows 3 to 5 up to
                    // rows 2 to 4 before the device takes row 5.
                    Point startPosition = new Point(oldPosition.X, oldPosition.Y + 1);
                    // Wanted to move down and nobody else is in our way
                    DecrementPositions(startPosition, newPosition, 1);
                }
                else
                {
                    // With a conflict nothing needs to close up behind the device, so room is
                    // opened at the target by pushing the rows below down.
                    Point endPosition = new Point(newPosition.X, GetNumSpaces((ushort)newPosition.X));
                    // Wanted to move down and we're the only one on our row
                    IncrementPositions(newPosition, endPosition, 1);
                }
            }
            // Set last, after the shifts, so the shifts cannot move the device away from its
            // target.
            SetContainerPosition(vItem, newPosition);
            return true;
        }

        /// <summary>
        /// Given position, will return a position that can be inserted to. Will return
        /// the same position or a position one down depending on collisions
        /// </summary>
        /// <param name="position">position to check against</param>
        /// <returns>position that can be used for inserting</returns>
        public override Point GetNearestInsertionPosition(Point position)
        {
            // Can't insert reveiver at top of array
            if (position.Y <= 0)
            {
                // Row 0 is never used for devices, so the topmost insertion row is 1.
                position.Y = 1;
                return position;
            }
            int circuitId = GetCircuitIdForPosition(position);
            if (circuitId > 0)
            {
                // A position inside a circuit is redirected to the first key of that circuit found
                // while enumerating the map, keeping circuits whole.
                position = GetFirstPositionInCircuit(circuitId);
                return position;
            }
            else if(IsPositionAvailable(position))
            {
                return position;
            }
            // An occupied row outside any circuit yields the row just below it.
            position.Y += 1;
            return position;
        }

        #region Xml

        protected override void AddUniqueXmlData(XElement element)
        {
            // The element carries Type, ID, EmptyRowCount, CircuitsInfo, CompositeGuid and, when
            // present, LACData; FromXml reads the same names.
            element.SetAttributeValue("Type", "LineArray");
            element.SetAttributeValue("ID", ID);
            element.Add(new XElement("EmptyRowCount", EmptyRowDisplayCount));
            element.Add(CircuitToXml());
            element.SetAttributeValue("CompositeGuid", CompositeGuid.ToString());
            if (LACData != null)
            {
                // The raw bytes are kept intact as base64 text.
                element.Add(new XElement("LACData", Convert.ToBase64String(LACData.ToArray())));
            }
        }

        public override void FromXml(XElement element)
        {
            // The ID attribute must be present; the other values fall back when missing.
            ID = Convert.ToUInt16(element.Attribute("ID").Value);
            XElement emptyRowElement = element.Element("EmptyRowCount");
            EmptyRowDisplayCount = emptyRowElement != null ? int.Parse(emptyRowElement.Value) : DefaultEmptyRowCount;
            // Setting the modes inside rebuilds the circuits from the devices already held.
            CircuitFromXml(element);
            XAttribute compositeGuidAttr = element.Attribute("CompositeGuid");
            if (compositeGuidAttr != null)
            {
                // A missing attribute keeps the guid the constructor generated.
                CompositeGuid = new Guid(compositeGuidAttr.Value);
            }
            XElement lacDataElement = element.Element("LACData");
            if (lacDataElement != null)
            {
                LACData = new List<byte>(Convert.FromBase64String(lacDataElement.Value));
            }
            // Registration lets composite links be resolved once everything is loaded.
            Composite.XmlHelper.AddElement(this);
        }

        private XElement CircuitToXml()
        {
            // Refreshed here so the saved bandpasses match the circuits exactly as they stand at
            // save time.
            CopyCircuitInfo();
            XElement circuitsInfo = new XElement("CircuitsInfo");
            circuitsInfo.Add(new XElement("ContainerPath", Path));
            // Modes are saved as strings through the lookup table, and CircuitFromXml reverses
            // them with the matching FromString methods.
            circuitsInfo.Add(new XElement("CircuitMode", global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.CircuitModeToString(CircuitMode)));
            circuitsInfo.Add(new XElement("SubMode", global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.SubModeToString(SubMode)));
            circuitsInfo.Add(new XElement("RackConfig", global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.RackConfigToString(RackSetup)));

            XElement bandpasses = new XElement("Bandpasses");
            CopiedCircuitInfo.ForEach(bc => bandpasses.Add(bc.ToXml()));
            circuitsInfo.Add(bandpasses);

            XElement lacCircuitData = new XElement("LACCircuitData");
            // One CircID element is written for each position and not for each circuit, so a
            // circuit shared by three positions writes its filter list three times.
            foreach (KeyValuePair<Point, ArrayCircuit> pair in _circuitMap)
            {
                XElement circuitElement = new XElement("CircID");
                PointConverter converter = new PointConverter();
                // The position is stored as its PointConverter string so CircuitFromXml can turn
                // it back into the same Point.
                circuitElement.SetAttributeValue("id", converter.ConvertToString(pair.Key));
                if (_lacFilterDictionary.ContainsKey(pair.Value))
                {
                    foreach (LACFilterData filterData in _lacFilterDictionary[pair.Value])
                    {
                        filterData.ToXml(circuitElement);
                    }
                }
                lacCircuitData.Add(circuitElement);
            }
            circuitsInfo.Add(lacCircuitData);
            return circuitsInfo;
        }

        private void CircuitFromXml(XElement element)
        {
            XElement circuitsInfo = element.Element("CircuitsInfo");
            // Without CircuitsInfo the modes, CopiedCircuitInfo and the helper dictionary are all
            // left as they were.
            if (circuitsInfo == null)
            {
                return;
            }

            XElement circuitModeElement = circuitsInfo.Element("CircuitMode");
            if (circuitModeElement != null)
            {
                // Each mode setter rebuilds the circuit map, so by the end the map matches the
                // saved modes and the current devices.
                CircuitMode = global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.CircuitModeFromString(circuitModeElement.Value);
            }
            XElement subModeElement = circuitsInfo.Element("SubMode");
            if (subModeElement != null)
            {
                SubMode = global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.SubModeFromString(subModeElement.Value);
            }
            XElement rackConfigElement = circuitsInfo.Element("RackConfig");
            if (rackConfigElement != null)
            {
                RackSetup = global::Storage.ArrayLookupTable.ArrayLookupTable.Instance.RackConfigFromString(rackConfigElement.Value);
            }

            List<BandpassCopy> copies = new List<BandpassCopy>();
            XElement bandpassesElement = circuitsInfo.Element("Bandpasses");
            if (bandpassesElement != null)
            {
                foreach (XElement bandpassElement in bandpassesElement.Elements("BandpassCopy"))
                {
                    copies.Add(BandpassCopy.FromXml(bandpassElement));
                }
            }

            // The filter lists are keyed by position because the circuit objects are replaced on
            // every rebuild; SetupAssociations later swaps each position key for its circuit.
            _lacEQXmlHelperDictionary = new Dictionary<Point, List<LACFilterData>>();
            PointConverter converter = new PointConverter();
            XElement lacCircuitData = circuitsInfo.Element("LACCircuitData");
            if (lacCircuitData != null)
            {
                foreach (XElement circuitElement in lacCircuitData.Elements("CircID"))
                {
                    // A CircID without an id attribute throws, and a repeated id makes
                    // Dictionary.Add throw ArgumentException.
                    string id = circuitElement.Attribute("id").Value;
                    Point position = (Point)converter.ConvertFromString(id);
                    List<LACFilterData> filterList = new List<LACFilterData>();
                    foreach (XElement filterElement in circuitElement.Elements("LACFilterData"))
                    {
                        filterList.Add(LACFilterData.MakeFromXml(filterElement));
                    }
                    _lacEQXmlHelperDictionary.Add(position, filterList);
                }
            }
            // Only the bandpass copies are kept here; associations need other nodes, so they wait
            // for SetupAssociations.
            CopiedCircuitInfo = copies;
        }

        #endregion

        #region Circuits

        /// <summary>
        /// Restores the bandpass associations and LAC data read from XML
        /// </summary>
        public override void SetupAssociations()
        {
            if (CopiedCircuitInfo != null)
            {
                foreach (BandpassCopy copy in CopiedCircuitInfo)
                {
                    // Circuits are found by id, which works only while the rebuilt map gives
                    // circuits the same ids as when the array was saved.
                    ICircuit circuit = GetCircuitById(copy.CircuitId);
                    // A bandpass that is already associated is skipped, so calling this twice does
                    // not relink it.
                    if (copy.HasAssociation && circuit != null && !circuit.GetBandpass(copy.Index).HasAssociation)
                    {
                        // The association id is used as a node address; the link is made only when
                        // that node exists and belongs to a Rack.
                        Node node = NodeCollectionManager.Instance.GetNodeByAddress((ushort)copy.AssociatedCircuitId);
                        if (node != null)
                        {
                            Rack rack = NodeCollectionManager.Instance.FindNodeCollectionByPath(node.ParentPath) as Rack;
                            if (rack != null)
                            {
                                IBandpass rackBandpass = rack.GetBandpass(node, copy.AssociatedBandpassIndex);
                                // Both sides are linked, the array bandpass to the rack bandpass
                                // and the rack bandpass back to it.
                                circuit.Associate(copy.Index, rackBandpass);
                                rackBandpass.Associate(circuit.GetBandpass(copy.Index));
                            }
                        }
                    }
                    // Compositing is restored for every copy whose circuit exists, whether or not
                    // it had an association.
                    if (circuit != null)
                    {
                        SetupCompositing(copy, circuit);
                    }
                }
            }

            if (_lacEQXmlHelperDictionary != null)
            {
                foreach (KeyValuePair<Point, List<LACFilterData>> pair in _lacEQXmlHelperDictionary)
                {
                    ArrayCircuit circuit;
                    // Positions no longer in the map are dropped, and when positions share a
                    // circuit the first entry enumerated supplies its filter list.
                    if (_circuitMap.TryGetValue(pair.Key, out circuit) && !_lacFilterDictionary.Keys.Contains(circuit))
                    {
                        _lacFilterDictionary.Add(circuit, pair.Value);
                    }
                }
                _lacEQXmlHelperDictionary.Clear();
                // Nulling the helper makes a later call skip this step entirely.
                _lacEQXmlHelperDictionary = null;
            }
        }

        private static void SetupCompositing(BandpassCopy copy, ICircuit circuit)
        {
            IBandpass bandpass = circuit.GetBandpass(copy.Index);
            ArrayBandpass arrayBandpass = bandpass as ArrayBandpass;
            if (arrayBandpass != null)
            {
                // Restores the saved composite id so the composite XML helper can match this
                // bandpass with its saved partners.
                arrayBandpass.CompositeGuid = copy.CompositeGuid;
                Composite.XmlHelper.AddElement(arrayBandpass);
            }
        }

        public bool HasCircuit()
        {
            return _circuitMap.Keys.Count > 0;
        }

        /// <summary>
        /// Returns the lowest circuit id not yet in use
        /// </summary>
        public int GetNextAvailableCircuitId()
        {
            // Each pass raises id past any circuit using it and repeats until a full pass finds no
            // match; e.g. ids {1, 2, 4} give 3.
            int id = 1;
            bool available;
            do
            {
                available = true;
                foreach (ArrayCircuit circuit in _circuitMap.Values)
                {
                    if (circuit.Id == id)
                    {
                        id++;
                        available = false;
                    }
                }
            } while (!available);
            return id;
        }

        public Point GetFirstPositionInCircuit(int circuitId)
        {
            foreach (Point position in _circuitMap.Keys)
            {
                if (_circuitMap[position].Id == circuitId)
                {
                    return position;
                }
            }
            // Point.Empty is (0, 0), and row 0 is never a key because AddPositionToCircuit rejects
            // it, so this result means no such circuit.
            return Point.Empty;
        }

        public List<Point> GetPositionsInCircuit(int circuitId)
        {
            List<Point> positions = new List<Point>();
            foreach (Point position in _circuitMap.Keys)
            {
                if (_circuitMap[position].Id == circuitId)
                {
                    positions.Add(position);
                }
            }
            return positions;
        }

        public void AddPositionToCircuit(Point position, int circuitId, int numOfBandpasses, List<string> bandpassLabels)
        {
            // Only rows 1 through the column's last occupied row can join a circuit; other
            // positions are ignored.
            if (position.Y <= 0 || position.Y > GetNumSpaces((ushort)position.X))
            {
                return;
            }

            // Reusing an existing circuit with the same id is what makes several positions share
            // one ArrayCircuit object.
            ArrayCircuit circuit = GetCircuitById(circuitId) as ArrayCircuit;
            if (circuit == null)
            {
                List<ArrayBandpass> bandpasses = new List<ArrayBandpass>();
                for (int i = 0; i < bandpassLabels.Count; i++)
                {
                    // One bandpass is built for each label, indexed from 0 in label order;
                    // numOfBandpasses is handed to the circuit separately.
                    bandpasses.Add(new ArrayBandpass(Path, circuitId, i, bandpassLabels[i]));
                }
                circuit = new ArrayCircuit(circuitId, numOfBandpasses, bandpasses);
            }
            // The indexer replaces any circuit previously mapped at this position.
            _circuitMap[position] = circuit;
        }

        public void AddPositionsToCircuit(Point startPosition, Point endPosition, int circuitId, int numOfBandpasses, List<string> bandpassLabels)
        {
            Point position = new Point(startPosition.X, startPosition.Y);
            // Rows run inclusively from start to end in startPosition's column; endPosition.X is
            // not used.
            for (ushort row = (ushort)startPosition.Y; row <= (ushort)endPosition.Y; row++)
            {
                position.Y = row;
                AddPositionToCircuit(position, circuitId, numOfBandpasses, bandpassLabels);
            }
        }

        public void RemoveAllCircuits()
        {
            foreach (KeyValuePair<Point, ArrayCircuit> pair in _circuitMap)
            {
                // Associations are removed before disposal so rack bandpasses do not stay linked
                // to a discarded circuit.
                pair.Value.RemoveAllAssociations();
                pair.Value.Dispose();
            }
            _circuitMap.Clear();
        }

        public void RemovePositionFromCircuit(Point position)
        {
            if (_circuitMap.ContainsKey(position))
            {
                ArrayCircuit circuit = _circuitMap[position];
                _circuitMap.Remove(position);
                // dispose the circuit once no position refers to it anymore
                if (!_circuitMap.ContainsValue(circuit))
                {
                    // A circuit is disposed only once its last position is gone; while other
                    // positions still map to it, it keeps its associations.
                    circuit.RemoveAllAssociations();
                    circuit.Dispose();
                }
            }
        }

        public int GetCircuitIdForPosition(Point position)
        {
            if (_circuitMap.ContainsKey(position))
            {
                return _circuitMap[position].Id;
            }
            // 0 means no circuit, which cannot be confused with a real id because ids start at 1.
            return 0;
        }

        public override ICircuit GetCircuitById(int id)
        {
            return _circuitMap.Values.FirstOrDefault(circuit => id == circuit.Id);
        }

        public List<ArrayCircuit> GetCircuits()
        {
            // Distinct removes the repeats that come from positions sharing a circuit.
            return new List<ArrayCircuit>(_circuitMap.Values.Distinct());
        }

        private void IncrementCircuitPositions(Point startPosition, Point endPosition, int numSpaces)
        {
            List<Point> positions = new List<Point>(_circuitMap.Keys);
            PointCompare comparer = new PointCompare();
            positions.Sort(comparer);
            // Keys are moved from the end of the comparer's order, so with rows ascending a key
            // moves only after the one below it has left; e.g. rows 2 and 3 shifted by 1 move 3 to
            // 4 before 2 to 3, and Dictionary.Add never meets a key that is still present.
            positions.Reverse();
            foreach (Point position in positions)
            {
                if (startPosition.X == position.X && endPosition.X == position.X && startPosition.Y <= position.Y && endPosition.Y >= position.Y)
                {
                    ArrayCircuit circuit = _circuitMap[position];
                    _circuitMap.Remove(position);
                    _circuitMap.Add(new Point(position.X, position.Y + numSpaces), circuit);
                }
            }
        }

        private void DecrementCircuitPositions(Point startPosition, Point endPosition)
        {
            // Nothing moves when the start row is 0 or below the last occupied row of its column.
            if (startPosition.Y == 0 || startPosition.Y > GetNumSpaces((ushort)startPosition.X))
            {
                return;
            }

            List<Point> positions = new List<Point>(_circuitMap.Keys);
            PointCompare comparer = new PointCompare();
            positions.Sort(comparer);
            // Keys are moved in the comparer's order, lowest rows first, so each key moves up into
            // a row that has already been emptied.
            foreach (Point position in positions)
            {
                if (startPosition.X == position.X && endPosition.X == position.X && startPosition.Y <= position.Y && endPosition.Y >= position.Y)
                {
                    ArrayCircuit circuit = _circuitMap[position];
                    _circuitMap.Remove(position);
                    _circuitMap.Add(new Point(position.X, position.Y - 1), circuit);
                }
            }
        }

        /// <summary>
        /// Splits a group of like model devices into circuits
        /// </summary>
        private void SetCircuitGroup(int start, int end, string model)
        {
            IVenueDevice[] devices = GetNodesByPositionAscending();
            // The logic returns how many devices each circuit should hold; an empty list leaves
            // this group of devices without circuits.
            List<int> devicesPerCircuit = SpeakerArrayLogic.GetModelNumbersForEachCircuit(model, end - start, CircuitMode, SubMode, RackSetup);
            if (devicesPerCircuit.Count == 0)
            {
                return;
            }

            int circuitId = GetNextAvailableCircuitId();
            int countInCircuit = 0;
            int circuitIndex = 0;
            for (int i = start; i < end; i++)
            {
                // When the current circuit reaches its quota a new id is taken; e.g. quotas [2, 3]
                // over five devices put indices 0 and 1 in one circuit and 2 to 4 in the next.
                if (countInCircuit >= devicesPerCircuit[circuitIndex])
                {
                    circuitIndex++;
                    countInCircuit = 0;
                    // The previous circuit is already in the map by now, so the next free id
                    // differs from it.
                    circuitId = GetNextAvailableCircuitId();
                }
                AddPositionToCircuit(PositionOf(devices[i]), circuitId,
                    SpeakerArrayLogic.GetNumberOfBandpasses(model, CircuitMode, SubMode, RackSetup),
                    SpeakerArrayLogic.GetBandpasses(model, CircuitMode, SubMode, RackSetup));
                countInCircuit++;
            }
        }

        /// <summary>
        /// Rebuilds the circuit map for the current modes
        /// </summary>
        public void SetCircuitMode()
        {
            // The map is emptied first, so circuit ids start again from 1 and every earlier
            // association is dropped.
            RemoveAllCircuits();
            IVenueDevice[] devices = GetNodesByPositionAscending();
            List<int[]> groups = FindLikeModelGroups();
            if (groups != null)
            {
                int start, end;
                foreach (int[] group in groups)
                {
                    start = group[0];
                    end = start + group[1];
                    // A run whose first device has no device info is skipped and gets no circuits.
                    IDeviceInfo deviceInfo = devices[start] as IDeviceInfo;
                    if (deviceInfo != null)
                    {
                        string model = deviceInfo.Model;
                        SetCircuitGroup(start, end, model);
                    }
                }
            }
        }

        #endregion

        public void Collection_Remove(Node node)
        {
            // Takes the node out of the global flat list and the local list directly, without the
            // row shifts and circuit updates that Remove performs.
            NodeCollectionManager.Instance.FlatNodes.Remove(node.Key);
            _list.Remove(node);
        }

        #region ICompositable interface

        public void Add(ICompositable addTo)
        {
            // The array is a leaf in the composite, so it cannot hold other compositables.
            throw new NotSupportedException("Cannot add to a leaf member of a composite");
        }

        public IEnumerable<ICompositable> GetItems()
        {
            // A leaf yields only itself.
            return new ICompositable[] { this };
        }

        [Browsable(false)]
        public bool IsLocked
        {
            get
            {
                return false;
            }
        }

        [Browsable(false)]
        public bool IsValidConfiguration 
        {
            get
            {
                // Every device must still be allowed at its current position; an array with no
                // devices counts as valid.
                return AllVenueDevices.All(device => SpeakerArrayLogic.CanAddToArray(device.ProductName, PositionOf(device), this));
            }
        }

        [Browsable(false)]
        public Guid CompositeGuid
        {
            get;
            private set;
        }

        #endregion

        public struct LACFilterData
        {
            // type, freq, q-gain-slope (in that order)

            // "LOWPASS"
            // "HIGHPASS"
            // "BAND PASS"
            // "NOTCH"
            // "LOW SHELF"
            // "HIGH SHELF"
            // "PEQ"
            public bool enable;
            public string type;
            public int freq;
            public double gain;
            public double q;
            public double slope;

            public void ToXml(XElement parentElement)
            {
                XElement xmlParentElement = new XElement("LACFilterData");

                // Writes one LACFilterData child with six attributes that MakeFromXml reads back
                // by the same names.
                xmlParentElement.SetAttributeValue("Enable", enable);
                xmlParentElement.SetAttributeValue("Type", type);
                xmlParentElement.SetAttributeValue("Frequency", freq);
                xmlParentElement.SetAttributeValue("Gain", gain);
                xmlParentElement.SetAttributeValue("Q", q);
                xmlParentElement.SetAttributeValue("Slope", slope);

                parentElement.Add(xmlParentElement);
            }

            public static LACFilterData MakeFromXml(XElement element)
            {
                // All six attributes are required; a missing one makes its .Value access throw
                // NullReferenceException.
                XAttribute enableAttr = element.Attribute("Enable");
                XAttribute typeAttr = element.Attribute("Type");
                XAttribute freqAttr = element.Attribute("Frequency");
                XAttribute gainAttr = element.Attribute("Gain");
                XAttribute qAttr = element.Attribute("Q");
                XAttribute slopeAttr = element.Attribute("Slope");

                return new LACFilterData() { 
                    enable = Safe.ToBool(enableAttr.Value), 
                    type = typeAttr.Value, 
                    freq = Safe.ToInt(freqAttr.Value), 
                    gain = Safe.ToDouble(gainAttr.Value), 
                    q = Safe.ToDouble(qAttr.Value), 
                    slope = Safe.ToDouble(slopeAttr.Value) 
                };
            }

            public override bool Equals(object obj)
            {
                if (!(obj is LACFilterData))
                {
                    return false;
                }

                LACFilterData comparison = (LACFilterData)obj;
                // All six fields must match exactly, with the doubles compared by ==.
                return  comparison.enable == enable &&
                        comparison.type.Equals(type) &&
                        comparison.freq == freq &&
                        comparison.gain == gain &&
                        comparison.q == q &&
                        comparison.slope == slope;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        public void AddFilterDataToCircuit(int circuitIndex, List<LACFilterData> lacData)
        {
            // The parameter is a circuit id, looked up in the current map, and the new list
            // replaces any list the circuit had before.
            ArrayCircuit circuit = GetCircuitById(circuitIndex) as ArrayCircuit;
            _lacFilterDictionary[circuit] = lacData;

            // If this circuit has bandpasses associated, then push right away
            if (circuit.HasAssociatedBandpasses)
            {
                // Bandpasses already linked to a rack get the settings straight away, using the
                // rack channel's device and channel number.
                foreach (ArrayBandpass bandpass in circuit.Bandpasses)
                {
                    if (bandpass.HasAssociation)
                    {
                        RackBandpass associatedBandpass = bandpass.AssociatedBandpass as RackBandpass;
                        PushLAC_EQSettings(associatedBandpass.ChannelData.DeviceId, bandpass.CircuitId, associatedBandpass.ChannelData.Number);
                    }
                }
            }
        }

        public void PushLAC_EQSettings(ushort nodeAddress, int circuitID, int channelNumber)
        {
            // Only apply the LAC EQ settings if the circuit contains LAC data
            ArrayCircuit circuit = GetCircuitById(circuitID) as ArrayCircuit;
            // Does nothing unless the circuit exists and has a filter list stored.
            if (circuit == null || !_lacFilterDictionary.Keys.Contains(circuit))
            {
                return;
            }

            AmplifierSVTableBasic.EQ_SVs eqParams = AmplifierSVTableBasic.GetEQParamsForChannel(nodeAddress, channelNumber);

            List<LACFilterData> filterList = _lacFilterDictionary[circuit];

            // skip the first 6 EQ slots
            for (int i = 0; i < filterList.Count; i++)
            {
                // Filter i goes to EQ slot i + 6, so the first filter writes slot 6; enable,
                // frequency, gain and Q are written and slope is not.
                eqParams.enable[i + 6].SetValue(this, filterList[i].enable);
                eqParams.frequency[i + 6].SetValue(this, filterList[i].freq);
                eqParams.gain[i + 6].SetValue(this, filterList[i].gain);
                eqParams.Q[i + 6].SetValue(this, filterList[i].q);
            }
        }
    }
}
