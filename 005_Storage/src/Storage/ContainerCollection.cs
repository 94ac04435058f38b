/*
 * Keeps a grid of child items for a container node, mapping each child's element key to a (column,
 * row) point, with X as the column and Y as the row, plus a per-column count of spaces. Add gives
 * a child a position from its location hint, or from the subclass's first open row; Remove drops
 * that position. The occupancy, collision and conflict queries treat a device as covering its rack
 * height in consecutive rows, starting at its Y. Moves, insertions and reorders rewrite the map,
 * then call VenueDataChanged on the devices they touch and broadcast a ContainerEventArgs through
 * the NodeCollectionManager singleton.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using System.Linq;
using Storage;

namespace TELTANEX.VALRIBEX.Storage
{
    public abstract class ContainerCollection : NodeCollection
    {
        protected ushort _id;
        protected ushort _numCols;
        /// <summary>
        /// Holds one space count per column, indexed by zero-based column; the array length is
        /// meant to match _numCols.
        /// </summary>
        protected ushort[] _numSpaces;
        protected ContainerDimensionality _dimensionality;
        protected Guid _guid;

        /// <summary>
        /// Add calls this when an item's hint row is 0, so each subclass decides which row counts
        /// as the first free one in a column.
        /// </summary>
        public abstract ushort FirstOpenPosition(ushort column);

        public abstract List<BandpassCopy> CopiedCircuitInfo { get; set; } 

        public abstract Point GetNearestInsertionPosition(Point position);

        public abstract bool RepositionDevice(IVenueItem vItem, Point newPosition);

        public abstract void RepositionDeviceAfterUndo(IVenueItem vItem, Point newPosition);

        public abstract void CopyCircuitInfo();

        public abstract ICircuit GetCircuitById(int id);

        public abstract void SetupAssociations();

        /// <summary>
        /// Keys are compared by StorageElementKeyComparer rather than by default equality, so
        /// lookups, ContainsKey and Remove all follow that comparer.
        /// </summary>
        Dictionary<IVenueElementKey, Point> _devicePositions = new Dictionary<IVenueElementKey, Point>(new StorageElementKeyComparer());

        /// <summary>
        /// With no arguments the container has an empty name, one-dimensional layout and a single
        /// column.
        /// </summary>
        public ContainerCollection() : this("", ContainerDimensionality.ONE, 1)
        { }

        public ContainerCollection(string name) : this(name, ContainerDimensionality.ONE, 1)
        { }

        public ContainerCollection(string name, ContainerDimensionality dim, ushort numCols)
            : base(name)
        {
            ProductName = "";
            _dimensionality = dim;
            _numCols = numCols;
            // Every column starts with zero spaces until SetNumSpaces, SetRowsCols or
            // UpdateProperties raises it.
            _numSpaces = new ushort[numCols];
        }

        [ReadOnly(true)]
        public ushort ID
        {
            get { return _id; }
            set
            {
                _id = value;
                // Each device child is told its venue data changed, because the container ID is
                // part of what those devices report.
                NotifyNodesOfIDChange();
            }
        }

        [Browsable(false)]
        public ushort NumCols
        {
            get { return _numCols; }
        }

        public virtual ushort GetNumSpaces(ushort column)
        {
            // A column outside the array throws IndexOutOfRangeException; there is no range check
            // here.
            return _numSpaces[column];
        }

        [Browsable(false)]
        public ushort MaxRowsOverAllCols
        {
            // Returns the largest space count across columns; for example counts {4, 10, 6} give
            // 10, and no columns give 0.
            get
            {
                ushort _max = 0;
                for (ushort i = 0; i < _numCols; i++)
                {
                    if (_numSpaces[i] > _max)
                        _max = _numSpaces[i];
                }

                return _max;
            }
        }

        public virtual void SetNumSpaces(ushort column, ushort value)
        {
            _numSpaces[column] = value;
        }

        public void SetRowsCols(ushort cols, ushort rows)
        {
            // The old counts are thrown away, and every column gets the same row count;
            // SetRowsCols(2, 8) yields {8, 8}. Note the argument order is columns, then rows.
            _numSpaces = new ushort[cols];
            for (int i = 0; i < cols; i++)
            {
                _numSpaces[i] = rows;
            }
            _numCols = cols;
        }

        [Browsable(false)]
        public string ProductName { get; set; }

        [Browsable(false)]
        public ContainerDimensionality Dimensionality
        {
            get { return _dimensionality; }
        }

        [Browsable(false)]
        public bool IsComposite
        {
            get
            {
                // The constructor sets ProductName to empty, so a container is not composite until
                // a product name is assigned.
                return (!string.IsNullOrEmpty(ProductName));
            }
        }

        [Browsable(false)]
        public Dictionary<IVenueElementKey, Point> DevicePositions
        {
            get
            {
                return _devicePositions;
            }
            set
            {
                // Replacing the map also replaces its key comparer with whatever the new
                // dictionary was built with.
                _devicePositions = value;
            }
        }

        public override string FolderPath
        {
            get
            {
                // A container has no folder of its own; it reports its parent's folder, or empty
                // when it has no parent.
                if (_parent == null)
                {
                    return string.Empty;
                }
                else
                {
                    return _parent.FolderPath;
                }
            }
        }

        [Browsable(false)]
        public ushort LastOccupiedPosition(ushort column)
        {
            ushort i = 0;
            // For each device in the column, the bottom row is Y + height - 1; a device at row 3
            // with height 2 ends at row 4. An empty column returns 0.
            foreach (KeyValuePair<IVenueElementKey, Point> kvp in DevicePositions)
            {
                if (kvp.Value.X == column)
                {
                    ushort lastOccupiedPosition = (ushort)(GetHeightForElementKey(kvp.Key) + kvp.Value.Y - 1);
                    if (lastOccupiedPosition > i)
                        i = lastOccupiedPosition;
                }
            }

            return i;
        }

        [Browsable(false)]
        public virtual DeviceContainerType ContainerType
        {
            get { return DeviceContainerType.None; }
        }

        [Browsable(false)]
        public Guid ContainerGuid
        {
            get
            {
                return _guid;
            }

            set
            {
                _guid = value;
            }
        }

        #region IVenueContainer Members

        internal override void Add(IVenueItem vItem)
        {
            if (vItem == null) return;

            Contains(vItem);

            // An existing entry is kept as it is, so re-adding an item, or one whose key was
            // carried over by UpdateDeviceAddress, keeps its old place.
            if (!DevicePositions.ContainsKey(vItem.Key))
            {
                ushort position;

                position = (ushort)vItem.LocationHint.Y;
                // A hint row of 0 means no row was requested, so the subclass picks the first open
                // row in the hint's column.
                if ((int)position == 0)
                    position = FirstOpenPosition((ushort)vItem.LocationHint.X);

                DevicePositions[vItem.Key] = new Point(vItem.LocationHint.X, position);
            }

            // The list check stops a repeated Add from putting the same item in twice.
            if (!_list.Contains(vItem)) _list.Add(vItem);

            vItem.Parent = this;
        }

        internal override void AddNoEvent(IVenueItem vItem)
        {
            // Add raises no container event itself, so the no-event variant just forwards to it.
            Add(vItem);
        }

        internal override void Remove(IVenueItem vItem)
        {
            // The position entry goes first, so a removed item no longer takes up rows in later
            // occupancy checks.
            ResetContainerPosition(vItem);

            base.Remove(vItem);
        }

        public override List<IVenueItem> GetChildrenInDeletionOrder()
        {
            List<IVenueItem> children = base.GetChildrenInDeletionOrder();

            // Sorting by row and then reversing puts the lowest items first; rows 1, 3 and 5 come
            // back as 5, 3, 1. Items with no position read as row 0 and end up last. List.Sort is
            // not stable, so the order of items on the same row is not fixed.
            children.Sort((item1, item2) => PositionOf(item1).Y.CompareTo(PositionOf(item2).Y));
            children.Reverse();

            return children;
        }

        public void Update(ContainerEventArgs args)
        {
            NodeCollectionManager eventMgr = NodeCollectionManager.Instance;
            if (eventMgr != null)
            {
                // Every event is stamped with this container's path before it is fired; if there
                // is no manager instance, nothing is sent.
                args.Path = this.Path;
                eventMgr.FireCollectionDataChanged(args);
            }
        }

        public Point PositionOf(IVenueItem vItem)
        {
            if (DevicePositions.ContainsKey(vItem.Key))
                return DevicePositions[vItem.Key];

            // Point.Empty is (0, 0), so a caller cannot tell an unplaced item from one stored at
            // that point.
            return Point.Empty;
        }

        public static Point PositionOf(IVenueElementKey key)
        {
            // Finds the item anywhere in the tree, then asks its parent container for the point;
            // it returns Point.Empty when the item or a container parent is not found.
            IVenueItem item = NodeCollectionManager.Instance.GetByElementKey(key);

            if (item != null)
            {
                ContainerCollection ic = NodeCollectionManager.Instance.FindNodeCollectionByPath(item.ParentPath) as ContainerCollection;
                if (ic != null)
                    return ic.PositionOf(item);
            }

            return Point.Empty;
        }

        public IVenueDevice GetDeviceAtPosition(Point position)
        {
            foreach (KeyValuePair<IVenueElementKey, Point> kvp in DevicePositions)
            {
                // Only an exact match on a device's top point counts, not the lower rows it
                // covers. The first match in dictionary order wins, and a key that does not
                // resolve to a device gives null.
                if (kvp.Value == position)
                {
                    IVenueDevice d = NodeCollectionManager.Instance.GetByElementKey(kvp.Key) as IVenueDevice;
                    return d;
                }
            }

            return null;
        }

        public virtual bool IsPositionAvailable(Point position)
        {
            foreach (KeyValuePair<IVenueElementKey, Point> kvp in DevicePositions)
            {
                ushort height = GetHeightForElementKey(kvp.Key);

                // A row is taken when it falls in [Y, Y + height) of any entry in the same column;
                // a device at row 3 with height 2 blocks rows 3 and 4 but not row 5.
                if ((kvp.Value.X == position.X) && (position.Y >= kvp.Value.Y))
                    if (position.Y < kvp.Value.Y + height)
                        return false;
            }

            return true;
        }

        public int GetRackSpacesNeeded(Point position, int numDeviceSpaces)
        {
            int numOpenSpaces = GetConsecutiveOpenSpaces(position);

            // Subtracts the free run below the position from the rows required, with 0 as the
            // floor; 3 needed with 2 free gives 1, and 2 needed with 5 free gives 0.
            if (numDeviceSpaces >= numOpenSpaces)
                numDeviceSpaces -= numOpenSpaces;
            else
                numDeviceSpaces = 0;

            return numDeviceSpaces;
        }

        public int GetConsecutiveOpenSpaces(Point position)
        {
            int numOpenSpaces = 0;

            // Counts one row at a time from the given row, stopping at the first row
            // IsPositionAvailable reports as taken; the column's space count is not consulted.
            while (IsPositionAvailable(position))
            {
                numOpenSpaces++;
                position.Y++;
            }

            return numOpenSpaces;
        }

        public virtual bool InsertSpaces(Point position, int numSpacesNeeded)
        {
            // Inserting zero spaces changes nothing and raises no event.
            if (numSpacesNeeded == 0) return true;

            // Every device in this column at or below the start row, up to Rack.MAX_SPACES, is
            // pushed down by the number of spaces. The SpaceCountChanged event then carries the
            // start point and count to listeners.
            IncrementPositions(position, new Point(position.X, Rack.MAX_SPACES), numSpacesNeeded);

            ContainerEventArgs args = new ContainerEventArgs(ContainerAction.SpaceCountChanged);
            args.Path = Path;
            args.NumSpacesNeeded = numSpacesNeeded;
            args.StartPosition = position;
            Update(args);

            return true;
        }

        public virtual void IncrementPositions(Point startPosition, Point endPosition, int numSpaces)
        {
            // Entries are reached by index through ElementAt instead of foreach, so values can be
            // overwritten without an open enumerator.
            for (int i = 0; i < DevicePositions.Count; i++)
            {
                KeyValuePair<IVenueElementKey, Point> kvp = DevicePositions.ElementAt(i);

                // Only a single column is shifted: both ends must share the entry's X, and the row
                // range is inclusive at both ends.
                if ((kvp.Value.X == startPosition.X) &&
                    (kvp.Value.X == endPosition.X) &&
                    (kvp.Value.Y >= startPosition.Y) &&
                    (kvp.Value.Y <= endPosition.Y))
                {
                    DevicePositions[kvp.Key] = new Point(endPosition.X, kvp.Value.Y + numSpaces);
                    IVenueDevice d = NodeCollectionManager.Instance.GetByElementKey(kvp.Key) as IVenueDevice;
                    if (d != null)
                        d.VenueDataChanged();
                }
            }
        }

        public virtual void DecrementPositions(Point startPosition, Point endPosition, int numSpaces)
        {
            List<IVenueElementKey> devices = new List<IVenueElementKey>();

            // Keys are gathered first and rewritten afterward, so the dictionary is never changed
            // while it is being enumerated.
            foreach (KeyValuePair<IVenueElementKey, Point> kvp in DevicePositions)
            {
                if ((kvp.Value.X == startPosition.X) &&
                    (kvp.Value.X == endPosition.X) &&
                    (startPosition.Y <= kvp.Value.Y) &&
                    (endPosition.Y >= kvp.Value.Y))
                    devices.Add(kvp.Key);
            }

            foreach (IVenueElementKey key in devices)
            {
                DevicePositions[key] = new Point(endPosition.X, DevicePositions[key].Y - numSpaces);
                IVenueDevice d = NodeCollectionManager.Instance.GetByElementKey(key) as IVenueDevice;
                if (d != null)
                    d.VenueDataChanged();
            }
        }

        public virtual void SetContainerPosition(IVenueItem vItem, Point containerPosition)
        {
            // The indexer throws KeyNotFoundException when the item has no position, so the item
            // must already be placed.
            if (DevicePositions[vItem.Key] != containerPosition)
            {
                ContainerEventArgs args = new ContainerEventArgs(ContainerAction.ItemMoved);
                // The old point is recorded in the ItemMoved args before it is overwritten, so
                // listeners get both ends of the move. No collision check is made here.
                args.Add(vItem.Key, DevicePositions[vItem.Key], containerPosition);
                DevicePositions[vItem.Key] = containerPosition;

                Update(args);

                IVenueDevice vd = vItem as IVenueDevice;
                if (vd != null) vd.VenueDataChanged();
            }
        }

        public bool HasCollision(IVenueItem vItem)
        {
            if (vItem == null) return false;

            // Items that are not children, not device info, or sit on row 0 or below are treated
            // as having no collision.
            if (!_list.Contains(vItem)) return false;

            Point p = PositionOf(vItem);

            IDeviceInfo di = vItem as IDeviceInfo;
            if (di == null) return false;
            ushort height = (ushort)di.RackHeightUnits;

            if (p.Y > 0)
            {
                Point position = new Point(p.X, p.Y);
                // Checks every row the item covers, from its top row through top + height - 1.
                for (ushort row = (ushort)p.Y; row < p.Y + height; row++)
                {
                    position.Y = row;
                    if (HasCollision(position))
                        return true;
                }
            }

            return false;
        }

        public bool HasCollision(Point position)
        {
            List<IVenueItem> devices = GetDevicesIntersectingPosition(position);
            if (devices.Count == 0) return false;
            // Two or more devices on the same row is a collision at once.
            if (devices.Count > 1) return true;

            IDeviceInfo di = devices[0] as IDeviceInfo;
            if (di == null) return false;

            Point newPosition = new Point(position.X, position.Y);
            // With a single device on the row, its other rows are checked for overlaps. For
            // example, with A at row 2, height 3, and B at row 4, checking row 2 finds only A; row
            // 4 then holds A and B, so the result is true.
            for (ushort row = (ushort)DevicePositions[devices[0].Key].Y; row < (ushort)DevicePositions[devices[0].Key].Y + di.RackHeightUnits; row++)
            {
                if (row == position.Y) continue;

                newPosition.Y = row;
                if (GetDevicesIntersectingPosition(newPosition).Count > 1)
                    return true;
            }

            return false;
        }

        public List<IVenueElementKey> GetConflictingDevices(Point position)
        {
            List<IVenueElementKey> keys = new List<IVenueElementKey>();

            List<Point> checkedPositions = new List<Point>();
            List<Point> positions = new List<Point>();
            positions.Add(position);

            // A breadth-first walk over rows in the start column. Each newly found device queues
            // every row it spans, and checkedPositions keeps a row from being visited twice. With
            // A on rows 1-3, B on 3-4 and C on 4, starting at row 1 returns A, B and C. A device
            // alone at the start row is still returned.
            while (positions.Count > 0)
            {
                List<IVenueItem> devices = GetDevicesIntersectingPosition(positions[0]);

                foreach (IVenueItem vItem in devices)
                {
                    if (!keys.Exists((key) => key.Equals(vItem.Key)))
                    {
                        keys.Add(vItem.Key);

                        IDeviceInfo di = vItem as IDeviceInfo;
                        if (di != null)
                        {
                            for (ushort row = (ushort)DevicePositions[vItem.Key].Y; row < DevicePositions[vItem.Key].Y + di.RackHeightUnits; row++)
                            {
                                Point newPosition = new Point(position.X, row);
                                if (!checkedPositions.Contains(newPosition) && (!positions.Contains(newPosition)))
                                    positions.Add(newPosition);
                            }
                        }
                    }
                }

                checkedPositions.Add(positions[0]);
                positions.RemoveAt(0);
            }

            return keys;
        }

        public List<IVenueItem> GetDevicesIntersectingPosition(Point position)
        {
            List<IVenueItem> list = new List<IVenueItem>();

            foreach (IVenueItem ite in _list)
            {
                IDeviceInfo di = ite as IDeviceInfo;
                if (di != null)
                {
                    // Every device child must have a position entry, or this indexer throws.
                    // Height here comes from RackHeightUnits directly, while IsPositionAvailable
                    // uses GetHeightForElementKey, which gives 1 to non-rack devices.
                    Point p = DevicePositions[ite.Key];
                    if ((position.X == p.X) &&
                        (position.Y >= p.Y) &&
                        (position.Y <= (p.Y + di.RackHeightUnits - 1)))
                        list.Add(ite);
                }
            }

            return list;
        }

        public void UpdateProperties(IVenueItem vItem, VenueData venueData)
        {
            IDeviceInfo di = vItem as IDeviceInfo;
            if (di == null) return;

            // A missing key is logged and the method returns early, so the name update and
            // PropertyChanged event are skipped.
            if (!DevicePositions.ContainsKey(vItem.Key))
            {
                RenriRa.Log(0, logType.FILE, logCategory.DEBUG, logPriority.MEDIUM, DateTime.Now, "ContainerColletion.UpdateProperties", "Key: " + vItem.Key.ToString() + " not found in DevicesPositions");
                return;
            }

            if (DevicePositions[vItem.Key] != venueData.ContainerPosition)
            {
                // In a speaker array the requested row is capped at SpeakerArray.MAX_DEVICES
                // before it is stored.
                if (this is SpeakerArray)
                    if (venueData.ContainerPosition.Y > SpeakerArray.MAX_DEVICES)
                        venueData.ContainerPosition = new Point(venueData.ContainerPosition.X, SpeakerArray.MAX_DEVICES);

                DevicePositions[vItem.Key] = venueData.ContainerPosition;

                // The column's space count grows to reach the device's bottom row; row 10 with
                // height 2 and a count of 8 raises it to 11. The count is never lowered here.
                if (GetNumSpaces((ushort)venueData.ContainerPosition.X) < venueData.ContainerPosition.Y + di.RackHeightUnits - 1)
                    SetNumSpaces((ushort)venueData.ContainerPosition.X, (ushort)(venueData.ContainerPosition.Y + di.RackHeightUnits - 1));
            }

            // The name is set and PropertyChanged is raised even when the position did not change.
            SetName(venueData.ContainerName);

            ContainerEventArgs args = new ContainerEventArgs(ContainerAction.PropertyChanged);
            args.Path = Path;
            Update(args);
        }

        public void UpdateDeviceAddress(IVenueItem vItem, int oldAddress)
        {
            // The old entry is found by rebuilding a HiQnetDeviceKey from the numeric address,
            // then moved to the item's current key with the same point. Dictionary.Add throws if
            // the new key already has an entry.
            HiQnetDeviceKey oldKey = new HiQnetDeviceKey((ushort)oldAddress);

            if (DevicePositions.ContainsKey(oldKey))
            {
                Point savePosition = DevicePositions[oldKey];
                DevicePositions.Remove(oldKey);
                DevicePositions.Add(vItem.Key, savePosition);
            }
        }

        protected override void NotifyNodesOfNameChange()
        {
            foreach (object obj in _list)
            {
                IVenueDevice vd = obj as IVenueDevice;
                if (vd != null)
                    vd.VenueDataChanged();
            }
        }

        protected void NotifyNodesOfIDChange()
        {
            foreach (object obj in _list)
            {
                IVenueDevice vd = obj as IVenueDevice;
                if (vd != null)
                    vd.VenueDataChanged();
            }
        }

        #endregion

        /// <summary>
        /// Does nothing for an item without a position, so Remove is fine for unplaced items.
        /// </summary>
        void ResetContainerPosition(IVenueItem item)
        {
            if (DevicePositions.ContainsKey(item.Key))
                DevicePositions.Remove(item.Key);
        }

        private ushort GetHeightForElementKey(IVenueElementKey key)
        {
            IVenueItem vItem = NodeCollectionManager.Instance.GetByElementKey(key);
            IDeviceInfo di = vItem as IDeviceInfo;

            // Unresolved keys and non-rack devices count as one row tall.
            if ((di != null) && di.IsRackType)
                return (ushort)di.RackHeightUnits;

            return 1;
        }

        public void UpdateDeviceAddress(IVenueElementKey oldAddress, IVenueElementKey newAddress)
        {
            foreach (KeyValuePair<IVenueElementKey, Point> kvp in DevicePositions)
            {
                // The loop breaks right after changing the dictionary, so the enumerator is never
                // moved on after the change.
                if (kvp.Key.Equals(oldAddress))
                {
                    DevicePositions.Remove(kvp.Key);
                    DevicePositions.Add(newAddress, kvp.Value);
                    break;
                }
            }
        }

        /// <summary>
        /// Packs the listed items into column 0 from row 1, with each item starting below the one
        /// before it; heights 2, 1 and 3 give rows 1, 3 and 4. Keys that do not resolve are skipped
        /// and use no rows. Each listed key must already have a position, or the indexer throws.
        /// </summary>
        public void ReorderbyList(List<IVenueElementKey> keys)
        {
            Point p = new Point(0, 1);
            ContainerEventArgs args = new ContainerEventArgs(ContainerAction.ItemMoved);
            foreach (IVenueElementKey key in keys)
            {
                IVenueItem vItem = NodeCollectionManager.Instance.GetByElementKey(key);
                if (vItem != null)
                {
                    if (DevicePositions[key] != p)
                    {
                        args.Add(key, DevicePositions[key], p);
                        DevicePositions[key] = p;
                        IVenueDevice vd = vItem as IVenueDevice;
                        if (vd == null) continue;
                        vd.VenueDataChanged();
                    }

                    IDeviceInfo di = vItem as IDeviceInfo;
                    if (di != null)
                        p.Y += (ushort)di.RackHeightUnits;
                }
            }
            // All the moves go out as one ItemMoved event, which is sent even when nothing moved.
            Update(args);
        }

        public virtual void ReorderByAddress(bool ascending)
        {
            // Sorting by address is handed to ContainerSorter, which works on this container.
            ContainerSorter.SortElements(this, StorageSortby.ByAddress, ascending);
        }

        public void ChangeBandpassSelection(int circuitId, int bandpassId, bool select)
        {
            // An unknown circuit or bandpass id leaves the selection as it is.
            ICircuit circ = GetCircuitById(circuitId);
            if (circ != null)
            {
                IBandpass bandpass = circ.GetBandpass(bandpassId);

                if (bandpass != null)
                {
                    if (select)
                        bandpass.Select();
                    else
                        bandpass.Unselect();
                }
            }
        }

        public void ChangeCircuitSelection(int circuitId, bool select)
        {
            ICircuit circ = GetCircuitById(circuitId);
            if (circ != null)
            {
                if (select)
                    circ.Select();
                else
                    circ.Unselect();
            }
        }

        /// <summary>
        /// Does nothing by default; subclasses may override it to build their circuits.
        /// </summary>
        public virtual void SetupCircuits()
        { }
    }
}
