#region

using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Networking;
using System.Windows.Forms;
using System;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.ComponentModel;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

#endregion

namespace TELTANEX.VALRIBEX.Storage
{
    public class Room : NodeCollection
    {
        private Guid _guid;

        #region Constructors

        public Room()
            : this("")
        {
        }

        public Room(string name)
            : base(name)
        {
            // Each Room gets a fresh Guid at construction.
            _guid = Guid.NewGuid();
        }

        #endregion

        #region Properties

        [Browsable(false)]
        public Guid Guid
        {
            get { return _guid; }
        }

        [Browsable(false)]
        public override string FolderPath
        {
            get
            {
                // A room adds no folder segment of its own and reports its parent's path, or empty
                // without a parent.
                if (_parent == null)
                {
                    return string.Empty;
                }
                return _parent.FolderPath;
            }
        }

        #endregion

        #region Member Functions

        /// <summary>
        /// Devices and containers are added and given this room as parent. Rooms and folders are
        /// refused with a message box rather than an exception, and any other item type is ignored
        /// silently.
        /// </summary>
        internal override void Add(IVenueItem item)
        {
            IVenueDevice vd = item as IVenueDevice;
            if (vd != null)
            {
                // Only devices are checked for duplicates.
                if (Contains(vd))
                {
                    throw new Exception("Can't add duplicate Node");
                }
                _list.Add(item);
                vd.Parent = this;
            }
            else
            {
                ContainerCollection container = item as ContainerCollection;
                if (container != null)
                {
                    _list.Add(container);
                    container.Parent = this;
                    container.DisplayName = NodeCollectionManager.FindUniqueNameForGroup(container.DisplayName, container);
                    // Nodes are notified only after the parent and unique name are set.
                    foreach (Node n in container.AllNodes)
                    {
                        n.VenueDataChanged();
                    }
                }
                else if (item is Room)
                {
                    MessageBox.Show("A room cannot be added to another room.", "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else if (item is NodeCollection)
                {
                    MessageBox.Show("A folder cannot be added to a room.", "Import Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
        }

        protected override void NotifyNodesOfNameChange()
        {
            // Only devices held directly are notified, not those inside containers.
            foreach (IVenueItem node in _list)
            {
                var nd = node as IVenueDevice;
                if (nd != null)
                {
                    nd.VenueDataChanged();
                }
            }
        }

        protected override void AddUniqueXmlData(XElement element)
        {
            element.SetAttributeValue("Type", "Room");
        }

        #endregion
    }
}
