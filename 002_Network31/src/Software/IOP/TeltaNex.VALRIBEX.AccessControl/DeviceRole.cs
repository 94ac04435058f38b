namespace TELTANEX.VALRIBEX.AccessControl
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// One role slot of one device: its name, password, permission bits and the users given it.
	/// </summary>
	[Serializable]
	public class DeviceRole
	{
		private AccessControlInfo.RoleIndex _index;
		private string _roleName;
		private MD5HashPassword _rolePassword;
		private eNmPermissions _devicePermissions;
		private List<SAUser> _users;

		public DeviceRole()
		{
			_index = AccessControlInfo.RoleIndex.RoleInvalid;
			_roleName = string.Empty;
			_rolePassword = new MD5HashPassword();
			_devicePermissions = eNmPermissions.No_Permssion;
			_users = new List<SAUser>();
		}

		/// <summary>
		/// A null source gives a default role. The password hash is cloned, but the user list holds
		/// the same SAUser objects as the source.
		/// </summary>
		public DeviceRole(DeviceRole inRole) : this()
		{
			if(inRole == null)
				return;
			_index = inRole._index;
			_roleName = inRole._roleName;
			_rolePassword = new MD5HashPassword(inRole._rolePassword.PasswordHash);
			_devicePermissions = inRole._devicePermissions;
			_users.AddRange(inRole._users);
		}

		public AccessControlInfo.RoleIndex Index
		{
			get { return _index; }
			set { _index = value; }
		}

		public string RoleName
		{
			get { return _roleName; }
			set { _roleName = value; }
		}

		public MD5HashPassword RolePassword
		{
			get { return _rolePassword; }
		}

		public eNmPermissions DevicePermissions
		{
			get { return _devicePermissions; }
			set { _devicePermissions = value; }
		}

		/// <summary>
		/// The permission bits as the device's DevFuncPerms attribute carries them.
		/// </summary>
		public uint Permissions
		{
			// A plain cast both ways, so bits with no enum name pass through unchanged.
			get { return (uint)_devicePermissions; }
			set { _devicePermissions = (eNmPermissions)value; }
		}

		/// <summary>
		/// A role is enabled unless its device has all access disabled for it.
		/// </summary>
		public bool Enabled
		{
			get { return !AccessControlInfo.isEnmPermissionsSet(_devicePermissions, eNmPermissions.DisableAllAccess); }
		}

		public bool HasUserName(string userName)
		{
			// Names match case-insensitively, so "Admin" and "admin" count as one user.
			return _users.Exists(delegate(SAUser user) { return string.Compare(user.UserName, userName, true) == 0; });
		}

		public void AddUser(SAUser user)
		{
			// A second user with a name already present is dropped without notice; the first one
			// keeps the slot.
			if(!HasUserName(user.UserName))
				_users.Add(user);
		}

		public void RemoveUserByName(string userName)
		{
			_users.RemoveAll(delegate(SAUser user) { return string.Compare(user.UserName, userName, true) == 0; });
		}

		public void RemoveAllUsers()
		{
			_users.Clear();
		}
	}
}
