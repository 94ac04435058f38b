using System;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.AccessControl;
namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// This class is a temporary replacement for Storage
	/// Some functionality that used to be located in DMA has been moved here
	/// </summary>
    internal class SAEngine
    {
		private DiscoveryManager _discoveryManager;

        internal SAEngine(DiscoveryManager dm)
        {
			_discoveryManager = dm;
        }

		public event NodeAddressChangedHandler NodeAddressChanged;
		public event NodeCollectionNameChangedDelegate NodeCollectionNameChanged;

		internal void FireNodeAddressChanged(UInt16 addressOld, UInt16 addressNew)
		{
			// Stored nodes at the old address are marked offline before subscribers hear of the
			// change.
			foreach (Node n in _venueNodes.AllNodes)
			{
				if (n.Address == addressOld)
					SetNodeConnectionInactive(addressOld);
			}
			if (NodeAddressChanged != null)
				NodeAddressChanged(addressOld, addressNew);
		}

        private RootNodeCollection _venueNodes = new RootNodeCollection();
        internal NodeCollection VenueNodes
        {
            get { return _venueNodes; }
        }

        internal NodeCollection FindNodeCollectionByPath(String path)
        {
            return FindNodeCollectionByPath((NodeCollection)_venueNodes, path);
        }

        internal NodeCollection FindNodeCollectionByPath(NodeCollection nc, String path)
        {
            // Trailing backslashes are ignored, so "A\B\" matches "A\B". The match is
            // case-sensitive, and the search is depth-first, returning the first hit.
            string p1 = nc.Path.TrimEnd('\\');
            string p2 = path.TrimEnd('\\');

            if (p1 == p2)
                return nc;
            foreach (object item in nc.Collection)
            {
                if (item is NodeCollection)
                {
                    NodeCollection x = FindNodeCollectionByPath(item as NodeCollection, path);
                    if (x != null)
                        return x;
                }
            }
            return null;
        }

        internal Node GetNodeByAddress(ushort nodeID)
        {
            return NodeCollectionManager.Instance.GetNodeByAddress(nodeID);
        }

        /// <summary>
        /// An address is available only if no stored node and no online node uses it.
        /// </summary>
        internal bool IsHiQnetAddressAvailable(ushort address)
        {
			// Cannot create new nodes with this address if already a node
            Node n = GetNodeByAddress(address);
            if (n != null)
                return false;

			// Cannot create new nodes with this address if online
			OnlineNode on = _discoveryManager.GetOnlineNode(address);
			if (on != null)
				return false;

            return true;
        }

		/// <summary>
		/// Returns true when the device is locked. An online device is judged by its own admin
		/// password, an offline one by the password kept in storage.
		/// </summary>
		internal bool IsDeviceLocked(ushort nodeAddress, bool loadingVenueView)
		{
			// --- ONLINE NODE CASE ---
			// ---------------------------------------
			OnlineNode on = _discoveryManager.GetOnlineNode(nodeAddress);
			if (on != null)
			{
				// Either it's open or it's unlocked because it is password protected
				if (!MD5HashPassword.IsEmpty(on.AdminPassword))
				{
					Node n = GetNodeByAddress(nodeAddress);
					if (n != null && n.NodeManager != null)
					{
						// Use the stored SA admin password in the node to see if the device is locked using the built in SA Admin account.
						MD5HashPassword passMine = new MD5HashPassword(n.NodeManager.AdminPassword);
						// A stored SA admin password that differs from the device's makes it
						// locked before any user is checked.
						if (!passMine.CompareHash(on.AdminPassword))
						{
							// Device is locked. SA doesn't have compatible admin password
							return true;
						}
					}
					
					// Cannot be locked if we're not logged in.
					if (CheckPoint.IsAccessControlEnabled())
					{
						
						SAUser u = AccessControlManager.CurrentSession.CurrentUser;
						if (u != null && u.UserPassword.CompareHash(on.AdminPassword))
						{
							// User is an admin on this system. For now, this will unlock nodes. Hmmm.
							return false;
						}
					}

					// Username isn't enabled;
					// Password isn't the admin password on the node
					// Must the the venue password, did someone change it before getting to SAClientDisplay?
					if (loadingVenueView)
					{
						SAUser storedAdminUser = AccessControlManager.CurrentSession.FindUserByName(SAUser.ADMIN_USER_NAME);
						if (storedAdminUser != null)
						{
							// Do we have a window role? We may have closed the admin or logged objects without logging them in/out
							if (storedAdminUser.UserPassword.CompareHash(on.AdminPassword))
							{
								// User is an admin on this system. For now, this will unlock nodes. Hmmm.
								return false;
							}
						}
					}

					// Any authenticated role on this node counts as unlocked.
					AccessControlInfo.RoleIndex keyIndex = AccessControlManager.CurrentSession.CurrentUser.GetAuthenticatedRoleIndex(nodeAddress);
					if (keyIndex != AccessControlInfo.RoleIndex.Unknown)
					{
						// We're logged in to something on this device, We should know more detail about what. Did we close the admin/logged objects?
						return false;
					}

					// We're locked, but DMA doesn't know our password. Why? PROG_ALL processes don't login or use the password user.
					return true;
				}
				else
				{
					// Does matter if we're logged in or not. No admin password set. Not locked.
					return false;
				}
			}

			// --- OFFLINE NODE CASE ---
			// ---------------------------------------
			else
			{
				// It's offline 	
				Node n = GetNodeByAddress(nodeAddress);
				if (n != null && n.NodeManager != null)
				{
					if (!MD5HashPassword.IsEmpty(n.NodeManager.AdminPassword))
					{
						// Cannot be locked if we're not logged in.
						if (CheckPoint.IsAccessControlEnabled())
						{
							// Special case compare with venue password to see if password was unlocked previously by old storage.
							SAUser u = AccessControlManager.CurrentSession.CurrentUser;
							if (u.IsAdmin() && u.UserPassword.CompareHash(n.NodeManager.AdminPassword))
								return false;

							if (loadingVenueView)
							{
								SAUser storedAdminUser = AccessControlManager.CurrentSession.FindUserByName(SAUser.ADMIN_USER_NAME);
								if (storedAdminUser != null && storedAdminUser.UserPassword.CompareHash(n.NodeManager.AdminPassword))
								{
									return false;
								}
							}
						}

						// Locked exactly when the current user holds no authenticated role on the
						// node.
						return (AccessControlManager.CurrentSession.CurrentUser.GetAuthenticatedRoleIndex(nodeAddress) == AccessControlInfo.RoleIndex.Unknown);
					}
					else
					{
						// Does matter if we're logged in or not. No admin password set at device storage. Not locked.
						return false;
					}
				}
			}

			// Node doesn't exist anywhere. Should never happen.
			return false;
		}

        /// <summary>
        /// When Discovery declares that a node is offline, de-activate that node from storage.
        /// </summary>
        /// <param name="ConnectionNum"></param>
        internal void SetNodeConnectionInactive(UInt16 ConnectionNum)
        {
            Node n = GetNodeByAddress(ConnectionNum);
            if (n != null)
                n.Online = false;
        }

		internal void AddNodeCollectionAtPath(NodeCollection nc, String parentPath)
		{
			NodeCollection parent = FindNodeCollectionByPath(parentPath);
            if (parent != null)
                parent.Add(nc);
		}

		internal void AddNodeCollectionAtPathNoEvent(NodeCollection nc, String parentPath)
		{
			NodeCollection parent = FindNodeCollectionByPath(parentPath);
			if (parent != null)
				parent.AddNoEvent(nc);
		}

         /// <summary>
		/// This method is invoked by the RestorePersistedLogic method. 
		/// It assigns a unique display name to a custom group. 
		/// </summary>
		/// <param name="nameRoot"></param>
		/// <returns></returns>
		internal static string FindUniqueNameForGroup(string nameRoot, NodeCollection nc, NodeCollection excludeNC)
		{
			if (nc == null)
				return nameRoot;

			// Only sibling NodeCollections are compared, by DisplayName. Example: with "Group" and
			// "Group [1]" taken, the result is "Group [2]". excludeNC lets a group being renamed
			// keep its own name.
			int v = 1;
			string name = nameRoot;

			while (true)
			{
				bool looksGood = true;
				foreach (IVenueItem item in nc.Collection)
				{
					if (item is NodeCollection)
					{
						if (item != excludeNC && name == (item as NodeCollection).DisplayName)
						{
							looksGood = false;
							break;
						}
					}
				}

				if (looksGood)
					return name;

				name = nameRoot + " [" + v++ + "]";
			}

		}

		internal static string FindUniqueNameForGroup(string nameRoot, NodeCollection nc)
		{
			return SAEngine.FindUniqueNameForGroup(nameRoot, nc, null);
		}

		internal void ChangeNodeCollectionDisplayName(NodeCollection nc, string newDisplayName)
		{
			// emulate friend class
			if (string.IsNullOrEmpty(newDisplayName))
				return;
			if (nc.DisplayName.Equals(newDisplayName))
				return;
			// The old path is captured before the rename, so handlers get both the old and the new
			// path.
			String nameOld = nc.Path;
			nc.Name = newDisplayName;
            if (NodeCollectionNameChanged != null)
                NodeCollectionNameChanged(nameOld, nc.Path);

			// Force all children nodes to update their HiQnet parent object
			foreach (IVenueDevice d in nc.AllVenueDevices)
			{
				// Online nodes get a change notification, while other devices have Parent set to
				// nc directly.
				if (d is Node)
				{
					Node node = d as Node;
					if (node.Online)
					{
						node.NodeManager.FireChangeNotification(this, 1UL);
					}
				}
				else
					d.Parent = nc;
			}
		}

		internal IVenueItem GetByElementKey(IVenueElementKey key)
		{
				return _venueNodes.GetByElementKey(key);
		}

    }
}
