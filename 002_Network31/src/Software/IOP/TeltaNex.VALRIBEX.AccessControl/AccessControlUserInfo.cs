/*
 * Describes one user: name, MD5 password hash, per-node roles, per-GUI-function flags and
 * custom-panel rights. AccessControlInfo keeps these in its users list and reads them through
 * GetRoleForNode, CheckGuiFunction and the custom-panel getters. Every constructor allocates
 * guiFunctions from GuiFunctionNames.Length before SetUserToDefaultGuiRights fills it. A custom
 * panel that was never set is denied.
 */
namespace TELTANEX.VALRIBEX.AccessControl
{
	using System;
	using System.Collections;

	[Serializable]
	public class AccessControlUserInfo
	{
		public string userName;
		public byte[] passwordHash;
		public RoleNodeInfo[] deviceRoles;

		// 3.5.0.0+ Information
		public bool[] guiFunctions;
		private Hashtable customPanelAllowedList;
		public string customPanelStartup;
		public bool isStartupPanelHome;
		private Hashtable customPanelModifyList;

		/// <summary>
		/// customPanelStartup stays null here, while the other constructors set it to "None".
		/// </summary>
		public AccessControlUserInfo()
		{
			userName = "";
			passwordHash = new byte[16];
			deviceRoles = new RoleNodeInfo[0];

			// 3.5.0.0+ Information
			customPanelAllowedList = new Hashtable();
			customPanelModifyList = new Hashtable();
			guiFunctions = new bool[AccessControlInfo.GuiFunctionNames.Length];
			isStartupPanelHome = false;
			SetUserToDefaultGuiRights();
		}

		public AccessControlUserInfo(string userName, string password, RoleNodeInfo[] roles)
		{
			// Must run before SetUserToDefaultGuiRights, which writes into this array.
			guiFunctions = new bool[AccessControlInfo.GuiFunctionNames.Length];
			SetUserToDefaultGuiRights();
			customPanelAllowedList = new Hashtable();
			customPanelModifyList = new Hashtable();
			isStartupPanelHome = false;

			this.userName = userName;
			customPanelStartup = "None";
			SetPassword(password);
			if(roles != null)
				deviceRoles = roles;
			else
			{
				RoleNodeInfo[] newRoles = new RoleNodeInfo[0];
				deviceRoles = newRoles;
			}
		}
		public AccessControlUserInfo(string userName, byte[] password, RoleNodeInfo[] roles)
		{
			guiFunctions = new bool[AccessControlInfo.GuiFunctionNames.Length];
			SetUserToDefaultGuiRights();
			customPanelAllowedList = new Hashtable();
			customPanelModifyList = new Hashtable();

			this.userName = userName;
			customPanelStartup = "None";
			// Stores the given array reference directly, without hashing it.
			passwordHash = password;
			if(roles != null)
				deviceRoles = roles;
			else
			{
				RoleNodeInfo[] newRoles = new RoleNodeInfo[0];
				deviceRoles = newRoles;
			}
		}

		// 3.5.0.0+ Information
		public Hashtable CustomPanelAllowedList
		{
			get
			{
				return customPanelAllowedList;
			}
		}
		public Hashtable CustomPanelModifyList
		{
			get
			{
				return customPanelModifyList;
			}
		}

		public void SetPassword(string password)
		{
			passwordHash = AccessControlInfo.hashPassword(password);
		}

		/// <summary>
		/// The first entry for the node wins. A node with no entry gets RoleInvalid.
		/// </summary>
		public AccessControlInfo.RoleIndex GetRoleForNode(ushort node)
		{
			foreach(RoleNodeInfo r in deviceRoles)
			{
				if(r.node == node)
				{
					return r.role;
				}
			}

			return AccessControlInfo.RoleIndex.RoleInvalid;
		}

		public override string ToString()
		{
			return userName;
		}

		public void SetCustomPanelAccess(string formId, bool access)
		{
			// Hashtable returns null for a missing key. A null formId makes the Hashtable throw.
			if(customPanelAllowedList[formId] == null)
			{
				customPanelAllowedList.Add(formId, access);
			}
			else
			{
				customPanelAllowedList[formId] = access;
			}
		}
		public bool GetCustomPanelAccess(string formId)
		{
			// A panel that was never set returns false, so access is denied by default.
			if(customPanelAllowedList[formId] == null)
			{
				return false;
			}
			else
			{
				return (bool)customPanelAllowedList[formId];
			}
		}
		public void SetCustomPanelIsStartup(string formId)
		{
			// A null formId keeps the current startup panel.
			if(formId != null)
				customPanelStartup = formId;
		}
		public bool GetCustomPanelIsStartup(string formId)
		{
			if(formId == customPanelStartup)
				return true;
			else
				return false;
		}
		public void SetCustomPanelModify(string formId, bool access)
		{
			if(customPanelModifyList[formId] == null)
			{
				customPanelModifyList.Add(formId, access);
			}
			else
			{
				customPanelModifyList[formId] = access;
			}
		}
		public bool GetCustomPanelModify(string formId)
		{
			if(customPanelModifyList[formId] == null)
			{
				return false;
			}
			else
			{
				return (bool)customPanelModifyList[formId];
			}
		}

		/// <summary>
		/// Throws if index is outside guiFunctions.
		/// </summary>
		public bool CheckGuiFunction(int index)
		{
			return guiFunctions[index];
		}

		/// <summary>
		/// Every GUI function starts allowed.
		/// </summary>
		private void SetUserToDefaultGuiRights()
		{
			for(int i = 0; i < guiFunctions.Length; i++)
			{
				guiFunctions[i] = true;
			}
		}
	}
}
