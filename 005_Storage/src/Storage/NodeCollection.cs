/*
 * Holds a tree of venue items (devices and nested collections) and answers questions about the
 * whole subtree. Each collection keeps its direct children in _list and a link to its parent. Its
 * Path is built by joining the names of all its ancestors. The enumerators walk nested collections
 * with an explicit stack, and every lookup (by address, GUID, key or path) runs on top of them.
 * Add and AddNoEvent append a child and set its Parent, and Add also renames incoming collections
 * and fires change notifications for the devices involved. ToXml writes one Group element per
 * collection. The static FromXml rebuilds a collection through NodeCollectionManager, and
 * subclasses extend both directions through virtual hooks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    // Represents a container of VenueItems. This can be rooms, racks, speaker arrays, etc.
    public class NodeCollection : IEnumerable, IVenueItem, ISimpleVenueItem, IDisposable, ICanBeExported, ISupportLinqXml
    {
        // Constants
        public static readonly int MAX_ICON_WIDTH = 280;
        /// <summary>
        /// Added to the icon image height in _IconSz, so each icon is 256 + 17 = 273 pixels tall.
        /// </summary>
        public static readonly int ICON_TEXT_HEIGHT = 17;
        #region Constructors
        /// <summary>
        /// Leaves _name as string.Empty until SetName or DisplayName assigns one.
        /// </summary>
        public NodeCollection()
        {}
        public NodeCollection(string name)
        {
            // Stores the name as given, without the separator check or the change event that the
            // DisplayName setter applies.
            _name = name;
        }
        #endregion

        #region Dispose

        // make sure we unsubscribe our node change event before disposing so that nodes don't try to 
        // talk back to disposed objects (like a List)
        public delegate void NodeCollectionNameChangedHandler(NodeCollection nc, string oldname, string newname);

        /// <summary>
        /// Raised from the DisplayName setter with the old and new names, before the separator and
        /// length checks run. Dispose clears all subscribers.
        /// </summary>
        public event NodeCollectionNameChangedHandler DisplayNameChanged;

        /// <summary>
        /// Children are disposed and removed from the last index down, so each RemoveAt never
        /// shifts an index still to be visited. The cast throws InvalidCastException if a child is
        /// not IDisposable.
        /// </summary>
        public virtual void Dispose()
        {
            DisplayNameChanged = null;

            for (int i = _list.Count - 1; i >= 0; i--)
            {
                ((IDisposable)_list[i]).Dispose();
                _list.RemoveAt(i);
            }
            _parent = null;
        }

        #endregion

        #region Display Items <<interface>>

        private string _name = string.Empty;
        /// <summary>
        /// Starts at (-1, -1) until a layout or FromXml assigns a real position.
        /// </summary>
        private Point _Loc = new Point(-1, -1);

        /// <summary>
        /// VENUE_SIZE_DEFAULT is MAX_ICON_WIDTH * 9 = 280 * 9 = 2520. Static fields are initialised
        /// before any instance exists, so a new collection is 2520 x 2520.
        /// </summary>
        private Size _Size = new Size(VENUE_SIZE_DEFAULT, VENUE_SIZE_DEFAULT);
        private Point _ScrlPos = new Point(0, 0);
        public const double SCALE_DEFAULT = .30;
        private double _Scale = SCALE_DEFAULT;
        /// <summary>
        /// This field is not reassigned anywhere in this class, so IconSize, ItemWidth and
        /// ItemHeight stay at 338 x 273.
        /// </summary>
        private Size _IconSz = new Size(338, 256 + ICON_TEXT_HEIGHT);
        [System.ComponentModel.ReadOnly(true)]
        [System.ComponentModel.MergableProperty(false)]
        [System.ComponentModel.DisplayName("Name")]
        public string DisplayName
        {
            get 
            { 
                return _name; 
            }
            set
            {
                // A null or empty value, or one equal to the current name, returns before anything
                // else happens. The comparison is ordinal and case-sensitive, so renaming "stage"
                // to "Stage" goes ahead.
                if (string.IsNullOrEmpty(value) || value.Equals(DisplayName)) return;

                // notify concerned subscribers
                if (DisplayNameChanged != null)
                    DisplayNameChanged(this, DisplayName, value);

                // Leading and trailing backslashes are trimmed only for validation; _name keeps
                // the value as passed. For example, "\Stage\" is checked as "Stage" but stored
                // with its backslashes.
                string newName = value.Trim('\\');
                // Path joins names with WORKGROUP_SEPARATOR, so a name containing it would add a
                // level to every path under this collection. A name made only of backslashes trims
                // to length 0 and is also refused.
                if (newName.Contains(TeltaNexStrings.WORKGROUP_SEPARATOR) || newName.Length == 0)
                {
                    MessageBox.Show("This folder name is invalid and cannot be applied.", TeltaNexStrings.APP_NAME,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Storing the name changes Path and Key for this collection and for every
                // descendant, because both are computed from the names on demand.
                _name = value;
                NotifyNodesOfNameChange();
            }
        }

        /// <summary>
        /// Bypasses the validation, the DisplayNameChanged event and NotifyNodesOfNameChange.
        /// </summary>
        internal void SetName(string name)
        {
            _name = name;
        }

        /// <summary>
        /// Empty in the base class. The setter calls it only after a name has been accepted, so
        /// overrides run with the new name already in place.
        /// </summary>
        protected virtual void NotifyNodesOfNameChange()
        {
            
        }

        /// <summary>
        /// For a root named Venue with a child Stage, the root's Path is Venue plus separator, and
        /// the child's is Venue, separator, Stage, separator. Each call recomputes the path by
        /// walking up the parent chain.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public virtual string Path
        {
            get
            {
                if (_parent == null)
                    return Name + TeltaNexStrings.WORKGROUP_SEPARATOR;
                
                return ParentPath + Name + TeltaNexStrings.WORKGROUP_SEPARATOR;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public string ParentPath
        {
            get
            {
                return _parent == null ? string.Empty : _parent.Path;
            }
        }
        /// <summary>
        /// Defaults to Path. Derived classes may override it to report a different folder.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public virtual string FolderPath
        {
            get
            {
                return Path;
            }
        }
        /// <summary>
        /// An alias for DisplayName, so setting it goes through the same validation and event.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public string Name
        {
            get
            {
                return DisplayName;
            }
            set
            {
                DisplayName = value;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public Point LocationHint
        {
            get { return _Loc; }
            set { _Loc = value; }
        }

        [System.ComponentModel.Browsable(false)]
        public int ItemWidth
        {
            get { return IconSize.Width; }
        }
        [System.ComponentModel.Browsable(false)]
        public int ItemHeight
        {
            get { return IconSize.Height; }
        }
        [System.ComponentModel.Browsable(false)]
        public Image ItemImage
        {
            get { throw new NotImplementedException(); }
        }

        #endregion

        [System.ComponentModel.Browsable(false)]
        public int Count
        {
            get { return _list.Count; }
        }

        [System.ComponentModel.Browsable(false)]
        public Size Size
        {
            get { return _Size; }
            set { _Size = value; }
        }
        [System.ComponentModel.Browsable(false)]
        public Point ScrollPos
        {
            get { return _ScrlPos; }
            set { _ScrlPos = value; }
        }
        [System.ComponentModel.Browsable(false)]
        public double Scale
        {
            get { return _Scale; }
            set { _Scale = value; }
        }
        [System.ComponentModel.Browsable(false)]
        public Size IconSize
        {
            get { return new Size(_IconSz.Width, _IconSz.Height); }
        }

        /// <summary>
        /// Starts from this collection's own path length. It then takes the maximum over
        /// addressable-device children and, recursively, nested collections; children of any other
        /// type are ignored.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public int LongestPathLength
        {
            get
            {
                int temp = this.Path.Length;
                foreach (IVenueItem v in _list)
                {
                    if (v is IAddressableDevice)
                    {
                        if (v.Path.Length > temp)
                            temp = v.Path.Length;
                    }
                    else if (v is NodeCollection)
                    {
                        int c = ((NodeCollection)v).LongestPathLength;
                        if (c > temp) temp = c;
                    }
                }
                return temp;
            }
        }

        /// <summary>
        /// Iterates through this collection's enumerator, which reaches addressable devices at
        /// every nesting depth. One IDeviceInfo device that refuses renaming makes the result
        /// false, and an empty collection gives true.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public bool AllowsChildNameChange
        {
            get
            {
                foreach (IVenueItem i in this)
                {
                    IDeviceInfo iDev = i as IDeviceInfo;
                    if (iDev != null && !iDev.AllowsNameChange)
                        return false;
                }
                return true;
            }
        }

        private bool _needsAutoDelete = false;
        [System.ComponentModel.Browsable(false)]
        public bool NeedsAutoDelete
        {
            // True only while the flag is set and there are no direct children. Adding a child
            // hides the flag without clearing it, so it applies again once the collection empties.
            get { return _needsAutoDelete && Count == 0; }
            set { _needsAutoDelete = value; }
        }

        /// <summary>
        /// Reset to Rectangle.Empty by Clear, NodeLocationChanged and ResetOpenLocation.
        /// </summary>
        private Rectangle _openLocation;

        [System.ComponentModel.Browsable(false)]
        public virtual bool CanModifyCollection
        {
            get { return true; }
        }

        /// <summary>
        /// Holds only direct children. Nested collections keep their own lists, which the
        /// enumerators and finders reach through this protected field.
        /// </summary>
        protected List<IVenueItem> _list = new List<IVenueItem>();

        /// <summary>
        /// Detaches each child by setting its Parent to null, but does not dispose it, unlike
        /// Dispose.
        /// </summary>
        internal void Clear()
        {
            foreach (IVenueItem i in _list)
                i.Parent = null;

            _list.Clear();
            _openLocation = Rectangle.Empty;
        }

        #region IVenueItem Members

        public static readonly int DEVICE_SPACE_DEFAULT = 3;   
        [System.ComponentModel.Browsable(false)]
        public Rectangle ImageRectangle
        {
            // At the default LocationHint this gives (-1, -1, 338, 273).
            get 
            {
                Point loc = LocationHint;
                return new Rectangle( loc.X, LocationHint.Y, IconSize.Width, IconSize.Height );
            }
        }
        /// <summary>
        /// Checks direct children only, comparing keys with Equals. An empty list returns false
        /// without ever reading findItem.Key.
        /// </summary>
        public bool Contains(IVenueItem findItem)
        {
            foreach (IVenueItem i in _list)
                if (i.Key.Equals(findItem.Key))
                    return true;
            return false;
        }

        /// <summary>
        /// Unlike the IVenueItem overload, this searches the whole subtree through FindByAddress.
        /// </summary>
        public bool Contains(ushort address)
        {
            if (FindByAddress(address) != null) return true;

            return false;
        }

        public Node GetNodeByAddr(ushort nodeID)
        {
            return FindByAddress(nodeID);
        }
        /// <summary>
        /// The IAddressableDevice test comes first, so an item that is also an IVenueDevice gets
        /// the address rule instead of the duplicate check.
        /// </summary>
        public virtual bool CanAdd(IVenueItem venueItem)
        {
            if (venueItem is IAddressableDevice)
            {
                IAddressableDevice aD = venueItem as IAddressableDevice;
                // An addressable device is refused only if the manager already knows its address
                // and that address is locked. Otherwise it is accepted, even if it is already a
                // child here.
                if( NodeCollectionManager.Instance.GetNodeByAddress(aD.Address) != null &&
                    NodeCollectionManager.Instance.IsDeviceLocked( aD.Address ) )
                    return false;
                return true;
            }
            else if (venueItem is IVenueDevice)
                return !this.Contains(venueItem);

            else if (venueItem is NodeCollection)
            {
                NodeCollection itemNodeCol = venueItem as NodeCollection;
                if (itemNodeCol != null)
                {
                    // A collection is accepted only if every direct child passes CanAdd. Nested
                    // collections recurse, so one locked device at any depth refuses the whole
                    // group, while an empty group is accepted.
                    foreach (IVenueItem i in itemNodeCol._list)
                        if (!CanAdd(i))
                            return false;
                }
                return true;
            }

            // Item types matched by none of the branches above are refused.
            return false;
        }
        /// <summary>
        /// MUST CLONE BEFORE CALLING METHOD.
        /// </summary>
        internal virtual void Add(IVenueItem newItem)
        {
            if (newItem == null)
                return;

            List<IVenueItem> devicesToAdd = new List<IVenueItem>();

            if (newItem is NodeCollection)
            {
                NodeCollection nC2 = newItem as NodeCollection;
                // The name is chosen relative to this collection before the length check, so the
                // check applies to the name that will actually be used.
                string name = NodeCollectionManager.FindUniqueNameForGroup(nC2.DisplayName, this);

                if (!NodeCollectionManager.NewNodeNamesAreValidLength(this, nC2, name))
                    throw new Exception("A device collection name attribute can not exceed " + 128 + " characters in length.");

                // Renaming goes through the DisplayName setter, so the incoming collection raises
                // its own DisplayNameChanged if the name differs.
                nC2.DisplayName = name;

                // For a group, every venue device in its subtree is queued for notification, not
                // just its direct children.
                foreach (IVenueDevice i in nC2.AllVenueDevices)
                    devicesToAdd.Add(i);
            }
            else
            {
                // The key comparison covers direct children only. A duplicate is logged and
                // dropped without raising an error.
                if (this.Contains(newItem))
                {
                    RenriRa.Log(0, logType.LogError, logCategory.devDebug, logPriority.priMed, DateTime.Now,
                        "Add", "Attempt to add duplicate device address: " + ((ISimpleVenueItem)newItem).Key.Value);
                    return;
                }
                devicesToAdd.Add(newItem);
            }
         
            // The item is listed before its Parent is set, so any ParentChanged handler sees this
            // collection already containing it.
            _list.Add(newItem);
            newItem.Parent = this;

            // Only queued items that are Node instances with a NodeManager are notified, passing
            // this collection and the lock-change flag.
            foreach (IVenueItem i in devicesToAdd)
            {
                Node n = i as Node;
                if (n != null && n.NodeManager != null)
                    n.NodeManager.FireChangeNotification(this, (ulong)Node.NodeModFlags.kModLocked);
            }
        }

        /// <summary>
        /// Skips renaming, the length check and the lock notifications that Add performs. A
        /// NodeCollection child still raises its own ParentChanged through the Parent setter.
        /// </summary>
        internal virtual void AddNoEvent(IVenueItem venueItem)
        {
            IVenueItem newItem = venueItem;
            if (newItem != null)
            {
                if (this.Contains(newItem))
                {
                    RenriRa.Log(0, logType.LogError, logCategory.devDebug, logPriority.priMed, DateTime.Now,
                        "AddNoEvent", "Attempt to add duplicate device address: " + ((ISimpleVenueItem)newItem).Key.Value);
                    return;
                }

                _list.Add(newItem);
                newItem.Parent = this;
            }
        }

        #endregion

        [System.ComponentModel.Browsable(false)]
        public Node this[ushort address]
        {
            // Searches the whole subtree and returns the first Node with the address in traversal
            // order, or null.
            get
            {
                return FindByAddress(address);
            }
        }

        /// <summary>
        /// Removes only a direct child. The removed item's Parent is left unchanged and nothing is
        /// notified.
        /// </summary>
        internal virtual void Remove(IVenueItem item)
        {
            _list.Remove(item);
        }

        /// <summary>
        /// The argument is ignored; any location change simply clears the cached open location.
        /// </summary>
        public void NodeLocationChanged(object node)
        {
            _openLocation = Rectangle.Empty;
        }

        public void ResetOpenLocation()
        {
            _openLocation = Rectangle.Empty;
        }
        /// <summary>
        /// Returns the live list itself, so items added or removed through it bypass the checks in
        /// Add and CanAdd.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        public IList Collection
        {
            get { return _list; }
        }

        [System.ComponentModel.Browsable(false)]
        public List<IVenueDevice> AllVenueDevices
        {
            // Builds a snapshot, so later changes to the tree are not reflected in the returned
            // list.
            get
            {
                return new List<IVenueDevice>(VenueDeviceEnumerator());
            }
        }

        [System.ComponentModel.Browsable(false)]
        public NodeArrayList AllNodes
        {
            // This collection's enumerator yields addressable devices from every depth, and only
            // those that are Node instances are kept.
            get
            {
                NodeArrayList result = new NodeArrayList();
                foreach (IVenueItem i in this)
                {
                    if (i is Node)
                        result.SpecialAdd(i);
                }
                return result;
            }
        }

        [System.ComponentModel.Browsable(false)]
        public List<Node> AllNodesList
        {
            get
            {
                List<Node> result = new List<Node>();
                foreach (IVenueItem i in this)
                {
                    Node n = i as Node;
                    if (n != null)
                        result.Add(n);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns a shallow copy of the direct children in insertion order, so callers can remove
        /// items from this collection while iterating the copy.
        /// </summary>
        public virtual List<IVenueItem> GetChildrenInDeletionOrder()
        {
            List<IVenueItem> children = new List<IVenueItem>(_list);
            return children;
        }

        #region Custom Sort Methods
        // Sorts by name
        public class NameOrderClass : IComparer
        {
            public int Compare(object x, object y)
            {
                IVenueItem nX = x as IVenueItem;
                IVenueItem nY = y as IVenueItem;
                // Uses culture-sensitive string.Compare on Name. A non-IVenueItem argument becomes
                // null and throws when Name is read.
                return string.Compare(nX.Name, nY.Name);
            }
        }


        // Sorts by ID
        public class IdOrderClass : IComparer
        {
            public int Compare(object x, object y)
            {
                IAddressableDevice nX = x as IAddressableDevice;
                IAddressableDevice nY = y as IAddressableDevice;
                // The sign of the difference gives the order. For addresses 5 and 12 the result is
                // -7, so 5 sorts first.
                return nX.Address - nY.Address;
            }
        }

        // Sorts by ID reverse order (i.e. high to low)
        public class IdReverseOrderClass : IComparer
        {
            public int Compare(object x, object y)
            {
                IAddressableDevice nX = x as IAddressableDevice;
                IAddressableDevice nY = y as IAddressableDevice;
                // Operands are swapped, so for 5 and 12 the result is 7 and 12 sorts before 5.
                return nY.Address - nX.Address;
            }
        }
        #endregion

        // Used to copy the VenueItem, and return a new object.
        // This object has no reference to the old object.
        // We use this when we don't want to update the old object,
        // but we still need to keep a template of the object in a saved venue
        private class VenueItemPlaceholder : ISimpleVenueItem
        {
            private Point _location;
            private Size _itemSize;

            /// <summary>
            /// Point and Size are value types, so location and size are copied at construction;
            /// later moves or resizes of copyItem do not affect the placeholder.
            /// </summary>
            public VenueItemPlaceholder(IVenueItem copyItem)
            {
                _location = copyItem.LocationHint;
                _itemSize.Width = copyItem.ItemWidth;
                _itemSize.Height = copyItem.ItemHeight;
            }

            public VenueItemPlaceholder(Point location, int width, int height)
            {
                _location = location;
                _itemSize.Width = width;
                _itemSize.Height = height;
            }

            #region IVenueItem Members

            public Point LocationHint
            {
                get { return _location; }
                set { _location = value; }
            }

            public int ItemWidth
            {
                get { return _itemSize.Width; }
            }

            public int ItemHeight
            {
                get { return _itemSize.Height; }
            }

            public IVenueElementKey Key
            {
                get { throw new NotImplementedException(); }
            }
            #endregion
        }
        /// <summary>
        /// Sort Order Collection Methods
        /// </summary>
        private class SortedList : IEnumerator
        {
            private ArrayList SortedNodes;
            /// <summary>
            /// -1 means positioned before the first element.
            /// </summary>
            private int pos = -1;

            public SortedList(NodeCollection nodeCollection, SortOrder So)
            {
                SortedNodes = new ArrayList();
                if (So == SortOrder.Insertion)
                    return;

                // Iterating nodeCollection uses its GetEnumerator, so the sorted view is a flat
                // list of addressable devices from every nesting depth, captured when enumeration
                // starts.
                foreach (IVenueItem i in nodeCollection)
                {
                    if (i is IAddressableDevice)
                        SortedNodes.Add(i);
                }

                IComparer cmp;
                switch (So)
                {
                    case SortOrder.Name:
                        cmp = new NameOrderClass();
                        break;

                    case SortOrder.ID:
                        cmp = new IdOrderClass();
                        break;

                    case SortOrder.ReverseId:
                        cmp = new IdReverseOrderClass();
                        break;
            
                    // Any other value falls back to name order.
                    default:
                        cmp = new NameOrderClass();
                        break;

                }//switch(So)
                // ArrayList.Sort is not stable, so items that compare equal, such as equal names,
                // may come out in any relative order.
                SortedNodes.Sort(cmp);
            }

            #region IEnumerator Members

            public void Reset()
            {
                pos = -1;
            }

            public object Current
            {
                get
                {
                    // Returns null before the first MoveNext. After the end, pos is not advanced,
                    // so Current keeps returning the last element.
                    return pos == -1 ? null : SortedNodes[pos];
                }
            }

            public bool MoveNext()
            {
                if (pos + 1 < SortedNodes.Count)
                {
                    ++pos;
                    return true;
                }
                return false;
            }

            #endregion
        }//private class SortedList : IEnumerator

        /// <summary>
        /// Each GetEnumerator call builds a new SortedList, so every foreach re-reads and re-sorts
        /// the collection's current contents.
        /// </summary>
        private class SortedCollection : IEnumerable
        {
            NodeCollection _NodeCollection;
            SortOrder _So;

            public SortedCollection(NodeCollection nodeCollection, SortOrder so)
            {
                _NodeCollection = nodeCollection;
                _So = so;
            }

            #region IEnumerable Members

            public IEnumerator GetEnumerator()
            {
                return new SortedList(_NodeCollection, _So);
            }

            #endregion
        }

        /// <summary>
        /// Yields only addressable devices; collections are descended into but not yielded. A
        /// popped list is scanned fully before the most recently pushed child list, so for [A,
        /// C1(x), B, C2(y)] the order is A, B, y, x.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            Stack<List<IVenueItem>> nodeStack = new Stack<List<IVenueItem>>();
            nodeStack.Push(this._list);
            while (nodeStack.Count > 0)
            {
                List<IVenueItem> currentList = nodeStack.Pop();
                foreach (IVenueItem vItem in currentList)
                {
                    if (vItem is IAddressableDevice)
                        yield return vItem as IAddressableDevice;
                    else if (vItem is NodeCollection)
                    {
                        NodeCollection nCollection = vItem as NodeCollection;
                        nodeStack.Push(nCollection._list);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the items from VenueItemEnumerator that are IVenueDevice.
        /// </summary>
        public IEnumerable<IVenueDevice> VenueDeviceEnumerator()
        {
            foreach (IVenueItem item in VenueItemEnumerator())
            {
                IVenueDevice device = item as IVenueDevice;
                if (device != null)
                    yield return device;
            }
        }

        /// <summary>
        /// Lazy: the predicate runs only for Node instances that are both venue devices and
        /// addressable, and only as far as the caller iterates.
        /// </summary>
        public IEnumerable<Node> FindWithPredicate(Predicate<IAddressableDevice> predicate)
        {
            foreach (IVenueDevice device in VenueDeviceEnumerator())
            {
                IAddressableDevice addressDevice = device as IAddressableDevice;
                if (addressDevice != null && addressDevice is Node && predicate(addressDevice))
                    yield return device as Node;
            }
        }

        public Node FindByAddress(ushort address2Find)
        {
            // Returns on the first match, so if the same address appears more than once, the one
            // found first in traversal order wins.
            foreach (Node nodeFound in FindWithPredicate(delegate(IAddressableDevice node) { return address2Find == node.Address; }))
                return nodeFound;

            return null;
        }

        public Node FindByGUID(GUID_BLOCK_TYPE guid)
        {
            foreach (Node nodeFound in FindWithPredicate(delegate(IAddressableDevice item)
            {
                Node node = item as Node;
                // Wraps each node's NodeManager serial number in a new GUID_BLOCK_TYPE and
                // compares it with Equals.
                return node != null && guid.Equals(new GUID_BLOCK_TYPE(node.NodeManager.SerialNumber));
            }))
            {
                return nodeFound;
            }

            return null;
        }

        public IVenueItem GetByElementKey(IVenueElementKey itemKey)
        {
            // Because VenueItemEnumerator also yields collections, this can find a nested
            // collection by its path-based key as well as a device.
            foreach (IVenueItem target in VenueItemEnumerator())
            {
                if (target.Key.Equals(itemKey))
                {
                    return target;
                }
            }

            return null;
        }

    
        /// <summary>
        /// Yields every item, collections included, and pushes each collection's list so its
        /// contents come later. For [C1(x), A] the order is C1, A, x.
        /// </summary>
        public IEnumerable<IVenueItem> VenueItemEnumerator()
        {
            Stack<List<IVenueItem>> itemStack = new Stack<List<IVenueItem>>();
            itemStack.Push(this._list);
            while (itemStack.Count > 0)
            {
                List<IVenueItem> currentList = itemStack.Pop();
                foreach (IVenueItem vItem in currentList)
                {
                    if (vItem is NodeCollection)
                    {
                        NodeCollection nCollection = vItem as NodeCollection;
                        itemStack.Push(nCollection._list);
                    }
                    yield return vItem;
                }
            }
        }
       
        public NodeCollection FindCollection(string level)
        {
            return FindCollection(this, level);
        }

        public NodeCollection FindCollection(NodeCollection col, string level)
        {
            // The collection itself is tested first, then its child collections depth-first in
            // list order. A level written with or without the trailing backslashes of Path
            // matches.
            if (col.Path == level || col.Path.TrimEnd('\\') == level)
                return col;

            foreach (IVenueItem i in col.Collection)
            {
                if (i is NodeCollection)
                {
                    NodeCollection nc = FindCollection((NodeCollection)i, level);
                    if (nc != null)
                        return nc;
                }
            }
            return null;
        }

        public NodeCollection FindPartialMatch(string level)
        {
            return FindPartialMatch(this, level, true);
        }

        /// <summary>
        /// Matches the first collection whose full Path contains level. Every descendant's path
        /// starts with its ancestors' paths, so an ancestor that matches is returned before any of
        /// its descendants.
        /// </summary>
        public NodeCollection FindPartialMatch(NodeCollection col, string level, bool matchCase)
        {
            string src, find;
            if (matchCase)
            {
                src = col.Path;
                find = level;
            }
            else
            {
                // Lowercasing both strings makes the match case-insensitive. The single-argument
                // overload passes true, so it is case-sensitive.
                src = col.Path.ToLower();
                find = level.ToLower();
            }
            
            if (src.IndexOf(find) != -1 || src.TrimEnd('\\').IndexOf(find)!= -1)
                return col;

            foreach(IVenueItem i in col._list)
            {
                if (i is NodeCollection)
                {
                    NodeCollection nc = FindPartialMatch((NodeCollection)i, level, matchCase);
                    if (nc != null)
                        return nc;
                }
            }
            return null;
        }

        // Gets collection in specified order
        [System.ComponentModel.Browsable(false)]
        public IEnumerable NameOrderedCollection
        {
            // Each of these properties returns a lazy view that sorts its snapshot when
            // enumerated, not when the property is read.
            get
            {
                return new SortedCollection(this, SortOrder.Name);
            }
        }

        [System.ComponentModel.Browsable(false)]
        public IEnumerable IDOrderedCollection
        {
            get
            {
                return new SortedCollection(this, SortOrder.ID);
            }
        }

        [System.ComponentModel.Browsable(false)]
        public IEnumerable IdReverseOrderedCollection
        {
            get
            {
                return new SortedCollection(this, SortOrder.ReverseId);
            }
        }

        [System.ComponentModel.Browsable(false)]
        public IEnumerable InsertOrderedCollection
        {
            get
            {
                return new SortedCollection(this, SortOrder.Insertion);
            }
        }

        protected NodeCollection _parent;

        public event ParentChangedHandler ParentChanged;

        [System.ComponentModel.Browsable(false)]
        public IVenueItem Parent
        {
            get { return _parent; }
            set 
            {
                // Compared by reference, so assigning the current parent again raises no event.
                if ((object) _parent == (object) value)
                    return;

                NodeCollection tmpParent = value as NodeCollection;
                // A non-null parent that is not a NodeCollection is silently ignored; null is
                // accepted and detaches the collection.
                if (value != null && (tmpParent == null))
                    return;

                // Holds this collection's own key, computed from its path under the old parent,
                // before _parent changes.
                IVenueElementKey oldParentKey = this.Key;
                _parent = tmpParent;

                if (ParentChanged != null)
                    ParentChanged(this, oldParentKey);
            }
        }
        /// <summary>
        /// Set _parent to NULL without raising a ParentChanged event
        /// </summary>
        public void SetParentBackDoor(IVenueItem parent)
        {
            _parent = parent as NodeCollection;
        }

        [System.ComponentModel.Browsable(false)]
        public IVenueElementKey Key
        {
            // A new key is built from Path on each call, so the key changes whenever this
            // collection or any ancestor is renamed or moved.
            get { return new VenueCollectionKey(Path); }
        }

        public delegate void VenueItemsMovedDelegate();

        public enum PopulateView : int { CurrentView = 0, TopLeftQuadrant, BottomLeftQuadrant, TopRightQuadrant, BottomRightQuadrant, ExpandedView, NeedExpansion };

        [System.ComponentModel.Browsable(false)]
        public bool CanBeExported
        {
            get
            {
                // Checks direct children only; nested collections answer through their own
                // CanBeExported. The cast throws InvalidCastException for a child that is not
                // ICanBeExported, and an empty list gives true.
                return _list.TrueForAll(new System.Predicate<IVenueItem>(delegate(IVenueItem item) // System.Predicate: List.TrueForAll's
                                                                 {
                                                                     return ((ICanBeExported) item).CanBeExported;
                                                                 }));
            }
        }


        #region IVenueMember Members

        public void ToXml(XmlTextWriter w)
        {
            XElement element = ToXml();
            element.WriteTo(w);
        }

        public XElement ToXml()
        {
            // AddUniqueXmlData runs first so subclasses can set Type and extra attributes.
            // Children are not written, and Name holds the full Path rather than the short name.
            XElement innerElement = new XElement("Group");
            this.AddUniqueXmlData(innerElement);
            innerElement.SetAttributeValue("Name", this.Path);
            innerElement.SetAttributeValue("LocationX", this.LocationHint.X.ToString());
            innerElement.SetAttributeValue("LocationY", this.LocationHint.Y.ToString());
            innerElement.SetAttributeValue("SizeW", this.Size.Width.ToString());
            innerElement.SetAttributeValue("SizeH", this.Size.Height.ToString());
            innerElement.SetAttributeValue("ScrollPosX", this.ScrollPos.X.ToString());
            innerElement.SetAttributeValue("ScrollPosY", this.ScrollPos.Y.ToString());
            // Double.ToString uses the current culture, so the decimal separator in Scale follows
            // the machine's settings.
            innerElement.SetAttributeValue("Scale", this.Scale.ToString());

            return innerElement;
        }

        /// <summary>
        /// Empty in the base class. The static FromXml calls it on a newly created group so
        /// subclasses can read their own attributes.
        /// </summary>
        public virtual void FromXml(System.Xml.Linq.XElement element)
        {

        }

        public static NodeCollection FromXml( System.Xml.Linq.XElement element, string name, int scaleFactor, double scale )
        {
            string groupType = null;
            XAttribute typeAttribute = element.Attribute("Type");
            if (typeAttribute != null)
            {
                groupType = typeAttribute.Value;
            }

            if (groupType != null)
            {
                // Folder and Room entries are skipped when the tour manager is running, and the
                // method returns null.
                if( groupType.Equals("Folder") || groupType.Equals("Room") )
                {
                    if ( TeltaNexApplication.RunningTourManager )
                    {
                        return null;
                    }
                }
            }
            
            // Only the location is multiplied by scaleFactor; size and scroll position are used as
            // stored. For example, LocationX 100 with scaleFactor 2 gives X = 200. A missing
            // layout attribute throws when .Value is read.
            Point loc = new Point(Convert.ToInt32(element.Attribute("LocationX").Value) * scaleFactor,
                    Convert.ToInt32(element.Attribute("LocationY").Value) * scaleFactor);

            string parentPath = name;
            // A folder's name is its own full path, so the whole path is created. For typed
            // groups, only the parent path is created here and the group is added under it below.
            if (groupType != null && groupType != "Folder")
            {
                parentPath = NodeCollectionManager.GetParentPath( name );
            }

            NodeCollectionManager.Instance.CreateAllNodeCollectionsForPath(parentPath, 
                loc,
                new Size(Convert.ToInt32(element.Attribute("SizeW").Value),
                Convert.ToInt32(element.Attribute("SizeH").Value)),
                new Point(Convert.ToInt32(element.Attribute("ScrollPosX").Value),
                Convert.ToInt32(element.Attribute("ScrollPosY").Value)), scale);


            // The parent collection is looked up from the root after the path has been created; if
            // it still cannot be found, nothing more is done.
            NodeCollection parentFolder = NodeCollectionManager.Instance.RootNodeCollection.FindCollection( parentPath );
            if (parentFolder == null)
            {
                return null;
            }

            // A missing Type leaves groupType null, which also takes this branch.
            // CreateCollectionFromGroupType then returns null, so null is returned.
            if (groupType != "Folder")
            {
                NodeCollection group = NodeCollection.CreateCollectionFromGroupType( groupType, NodeCollectionManager.GetName(name) );

                if( group != null )
                {
                    group.FromXml( element );
                    group.LocationHint = loc;
                    NodeCollectionManager.Instance.AddNodeCollectionAtPath(group, NodeCollectionManager.GetParentPath(name));
                }

                return group;
            }
            return parentFolder;
        }

        /// <summary>
        /// Maps the four type strings to subclasses. Folder, null and any other string return null.
        /// </summary>
        public static NodeCollection CreateCollectionFromGroupType( string groupType, string name )
        {
            NodeCollection group = null;

            switch( groupType )
            {
                case "LineArray":
                    group = new SpeakerArray(name);
                    break;
                case "Rack":
                    group = new Rack(name);
                    break;
                case "GroundStack":
                    group = new GroundStack(name);
                    break;
                case "Room":
                    group = new Room(name);
                    break;
            }
            return group;
        }
        /// <summary>
        /// The base class marks itself as a Folder. Subclasses override this to write their own
        /// Type and data, which FromXml later reads back.
        /// </summary>
        protected virtual void AddUniqueXmlData(System.Xml.Linq.XElement element )
        {
            element.SetAttributeValue("Type", "Folder");
        }
        #endregion

        #region Nested Types
        private enum SortOrder : byte
        {
            Name = 0,
            ID = 1,
            Insertion = 2,
            ReverseId = 3
        }
        public static readonly ushort ACTIVE_DEVICE_ADDRESS_START = 1;
        public static readonly ushort PASSIVE_DEVICE_ADDRESS_START = (ushort)(ushort.MaxValue-1);
        public static readonly int VENUE_SIZE_DEFAULT = MAX_ICON_WIDTH * 9;


        public delegate void VenueSizeChangedHandler(Size venueSize);
        #endregion

    }
}
