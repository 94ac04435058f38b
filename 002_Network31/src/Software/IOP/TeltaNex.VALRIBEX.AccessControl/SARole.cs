/*
 * Keeps one role's per-device entries, mapping a ushort device address to a DeviceRole that holds
 * that device's users and an Enabled flag. Lookups check whether a user belongs to the role on any
 * device or on one given device. Adding a user to an unknown address first creates an entry
 * stamped with the role's current index. Readdressing moves the same DeviceRole object to a new
 * key.
 */
namespace TELTANEX.VALRIBEX.AccessControl
{
	using System;
	using System.Collections.Generic;

	[Serializable]
	public class SARole
	{
		private const string roleInvalid = "Invalid Role";
		private const string roleAdminName = "Admin";

		private AccessControlInfo.RoleIndex _roleIndex;
		private Dictionary<ushort, DeviceRole> _deviceList;

		public SARole()
		{
			_roleIndex = AccessControlInfo.RoleIndex.RoleInvalid;
			_deviceList = new Dictionary<ushort, DeviceRole>();
		}
		public SARole(AccessControlInfo.RoleIndex index, ushort deviceAddress)
		{
			_roleIndex	= index;
			_deviceList = new Dictionary<ushort, DeviceRole>();
			DeviceRole devRole = new DeviceRole();
			_deviceList.Add(deviceAddress, devRole);
		}
		/// <summary>
		/// Each entry is rebuilt through DeviceRole's copy constructor, so the new dictionary holds
		/// its own DeviceRole objects rather than those of inRole.
		/// </summary>
		public SARole(SARole inRole)
		{
			_roleIndex = inRole.DeviceIndex;
			_deviceList = new Dictionary<ushort, DeviceRole>();
			foreach(KeyValuePair<ushort, DeviceRole> kvp in inRole._deviceList)
			{
				DeviceRole newRole = new DeviceRole(kvp.Value);
				_deviceList.Add(kvp.Key, newRole);
			}
		}
		public AccessControlInfo.RoleIndex DeviceIndex
		{
			get
			{
				return _roleIndex;
			}
			set
			{
				_roleIndex	= value;
			}
		}
		/// <summary>
		/// Returns the live dictionary, so callers can change entries without going through the
		/// duplicate checks in AddDevice.
		/// </summary>
		public Dictionary<ushort,DeviceRole> DeviceList
		{
			get
			{
				return _deviceList;
			}
		}


		public bool RoleHasDevice(ushort deviceAddress)
		{
			if(_deviceList.ContainsKey(deviceAddress))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		public bool RoleHasUser(string userName)
		{
			bool retVal = false;

			foreach(KeyValuePair<ushort, DeviceRole> kvp in _deviceList)
			{
				DeviceRole devRole = kvp.Value;
				if(devRole != null)
				{
					if(devRole.HasUserName(userName))
					{
						retVal = true;
						break;
					}
				}
			}

			return retVal;
		}

		public bool RoleHasDeviceAndUser(ushort deviceAddress, string userName)
		{
			bool retVal = false;

			if(_deviceList.ContainsKey(deviceAddress))
			{
				DeviceRole devRole = _deviceList[deviceAddress];
				if(devRole != null)
				{
					if(devRole.HasUserName(userName))
					{
						retVal = true;
					}
				}
			}

			return retVal;
		}
		public bool RoleEnabled(ushort deviceAddress, string userName)
		{
			bool retVal = false;

			if(_deviceList.ContainsKey(deviceAddress))
			{
				DeviceRole devRole = _deviceList[deviceAddress];
				if(devRole != null)
				{
					if(devRole.HasUserName(userName))
					{
						// The result is false for a missing address, a null entry or an absent
						// user; otherwise it is the entry's Enabled value.
						retVal = devRole.Enabled;
					}
				}
			}

			return retVal;
		}

		public void AddDevice(ushort deviceAddress)
		{
			if(!_deviceList.ContainsKey(deviceAddress))
			{
				DeviceRole devRole = new DeviceRole();
				// The entry copies the index as it is now; setting DeviceIndex later does not
				// update entries that already exist.
				devRole.Index = DeviceIndex;
				_deviceList.Add(deviceAddress, devRole);
			}
		}
		public void AddDevice(ushort deviceAddress, DeviceRole devRole)
		{
			// A duplicate address is ignored and the existing entry is kept; a null devRole is
			// stored as given.
			if(!_deviceList.ContainsKey(deviceAddress))
				_deviceList.Add(deviceAddress, devRole);
		}

		public void AddUserToDeviceRole(ushort deviceAddress, SAUser user)
		{
			if(!_deviceList.ContainsKey(deviceAddress))
			{
				// Not in device list, so add it
				AddDevice(deviceAddress);
			}
			// The guard above ensures the key exists here, so this indexer does not throw for a
			// missing key.
			DeviceRole devRole = _deviceList[deviceAddress];
			devRole.AddUser(user);
		}

		public DeviceRole GetDeviceRoleForDevice(ushort deviceAddress)
		{
			DeviceRole retVal = null;
			if(_deviceList.ContainsKey(deviceAddress))
			{
				retVal = _deviceList[deviceAddress];
			}
			return retVal;
		}

		public void RemoveUserFromAllDeviceRoles(string userName)
		{
			foreach(KeyValuePair<ushort, DeviceRole> kvp in _deviceList)
			{
				DeviceRole devRole = kvp.Value;
				devRole.RemoveUserByName(userName);
			}
		}
		public void RemoveDevice(ushort deviceAddress)
		{
			if(_deviceList.ContainsKey(deviceAddress))
			{
				if(_deviceList[deviceAddress] != null)
				{
					// Clearing users also empties any other reference to this DeviceRole, such as
					// one returned earlier by GetDeviceRoleForDevice.
					_deviceList[deviceAddress].RemoveAllUsers();
				}
				_deviceList[deviceAddress] = null;

				_deviceList.Remove(deviceAddress);
			}
		}

		public void ReaddressDevice(ushort oldAddress, ushort newAddress)
		{
			if(_deviceList.ContainsKey(oldAddress))
			{
				if(_deviceList[oldAddress] != null)
				{
					try
					{
						// Add throws when newAddress already has an entry, and the early return
						// then leaves both keys untouched; with entries at 5 and 9,
						// ReaddressDevice(5, 9) changes nothing. A null entry at oldAddress is
						// removed without being moved.
						_deviceList.Add(newAddress, _deviceList[oldAddress]);
					}
					catch(ArgumentException)
					{
						// Must be there already
						return;
					}
				}
				_deviceList.Remove(oldAddress);
			}
		}
   }
}
