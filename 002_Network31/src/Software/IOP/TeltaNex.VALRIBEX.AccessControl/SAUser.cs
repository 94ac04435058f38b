using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;

namespace TELTANEX.VALRIBEX.AccessControl
{
  /// <summary>
  /// A session user: name, password hash, a right for each GUI function, custom panel rights,
  /// startup panel, and per-node roles, both assigned and authenticated. Being serializable,
  /// renaming or retyping fields changes the stored form.
  /// </summary>
  [Serializable]
  public class SAUser
  {
    /// <summary>
    /// IsAdmin compares with this name case-sensitively, unlike DeviceRole's name match.
    /// </summary>
    public static string ADMIN_USER_NAME = "Admin";
    public static string GUEST_USER_NAME = "guest";
    public static string NONE_FORMID = "None";

    #region Member Data
    // Every user needs a username to add a new user call SASession.AddUser(newUserName)
    // needs to be changed to have a username
    private string _userName;

    // UserPassword are the credentials to open this user in the session.
    // must be set to a valid password.  if set to an empty password on configuration
    // start it will try to authenticate this use on configuration based on the user name.
    // UserPassword must have a valid value to access controls.
    private MD5HashPassword _userPassword;

    // UserGUI determins what can show and what cannot be modified for the current user.
    // this has to be implimented by the app.
    private bool[] _userGuiFunctions;

    // defines which custom panels the user may or may not access
    private Hashtable _allowedCustomPanels;

    // defines which custom panels a user may or may not save changes to
    private Hashtable _modifiableCustomPanels;

    // defines if the startup panel is home.
    private bool _isStartupPanelHome;

    // defines what startup panel should be loaded on startup
    private string _startupPanel;

    // defines the current setup  of roles by node
    private Dictionary<ushort, AccessControlInfo.RoleIndex> _roles = new Dictionary<ushort, AccessControlInfo.RoleIndex>();

    // defines the roles that are authentiated for embedded side
    private Dictionary<ushort, AccessControlInfo.RoleIndex> _authenticatedRoles = new Dictionary<ushort, AccessControlInfo.RoleIndex>();
 
    #endregion Member Data
    #region Public Properties
    /// <summary>
    /// Contructs a guest user with an empty password.
    /// This will not add the user too the session.
    /// </summary>
    public SAUser()
    {
      // Same text as GUEST_USER_NAME; GetCustomPanelAccess grants every panel to this name.
      _userName = "guest";
      _userPassword = new MD5HashPassword();
      InitGuiFunctions();
      _modifiableCustomPanels = new Hashtable();
      _allowedCustomPanels = new Hashtable();

      _startupPanel = SAUser.NONE_FORMID;

    }

    public SAUser(string name, string password)
    {
      _userName = name;
      _userPassword = new MD5HashPassword(password);
      _userPassword.SetPassword(password);
      InitGuiFunctions();
      _modifiableCustomPanels = new Hashtable();
      _allowedCustomPanels = new Hashtable();
      _startupPanel = SAUser.NONE_FORMID;
    }

    /// <summary>
    /// Builds new tables, arrays and dictionaries, so later edits to either user's panels, GUI
    /// rights or roles stay apart.
    /// </summary>
    public SAUser(SAUser inUser)
    {
      _userName = inUser._userName;
      _userPassword = new MD5HashPassword(inUser._userPassword.PasswordHash);
      _startupPanel = inUser._startupPanel;
      _isStartupPanelHome = inUser._isStartupPanelHome;
      _modifiableCustomPanels = new Hashtable();
      _allowedCustomPanels = new Hashtable();

      foreach (DictionaryEntry customModify in inUser._modifiableCustomPanels)
      {
        _modifiableCustomPanels.Add(customModify.Key, customModify.Value);
      }
      foreach (DictionaryEntry customAccess in inUser._allowedCustomPanels)
      {
        _allowedCustomPanels.Add(customAccess.Key, customAccess.Value);
      }
      // Sized to the current function list; the source's array must be at least that long.
      _userGuiFunctions = new bool[AccessControlInfo.GuiFunctionNames.Length];

      for (int i = 0; i < AccessControlInfo.GuiFunctionNames.Length; i++)
      {
        _userGuiFunctions[i] = inUser._userGuiFunctions[i];
      }
      // Copied into new dictionaries, so later role changes on either user stay apart.
      _roles = new Dictionary<ushort, AccessControlInfo.RoleIndex>(inUser._roles);

      _authenticatedRoles = new Dictionary<ushort, AccessControlInfo.RoleIndex>(inUser._authenticatedRoles);
    }

    /// <summary>
    /// Built from stored user info. Functions past the end of the stored flags default to allowed,
    /// as for a new user.
    /// </summary>
    public SAUser(AccessControlUserInfo inUser)
    {
      _userName = inUser.userName;
      _userPassword = new MD5HashPassword(inUser.passwordHash);
      _startupPanel = inUser.customPanelStartup;
      _isStartupPanelHome = inUser.isStartupPanelHome;
      _modifiableCustomPanels = new Hashtable();
      _allowedCustomPanels = new Hashtable();

      CopyHashTable(inUser.CustomPanelAllowedList, _allowedCustomPanels);
      CopyHashTable(inUser.CustomPanelModifyList, _modifiableCustomPanels);

      _userGuiFunctions = new bool[AccessControlInfo.GuiFunctionNames.Length];
      for (int i = 0; i < inUser.guiFunctions.Length; ++i)
      {
        _userGuiFunctions[i] = inUser.guiFunctions[i];
      }

      // For example, with 20 stored flags and 23 function names, indexes 20 to 22 become true.
      for (int i = inUser.guiFunctions.Length; i < AccessControlInfo.GuiFunctionNames.Length; ++i)
      {
        _userGuiFunctions[i] = true;
      }

      // Goes through SetRoleIndex, so RoleInvalid entries are not kept.
      foreach (RoleNodeInfo roleInfo in inUser.deviceRoles)
      {
        SetRoleIndex(roleInfo.node, roleInfo.role);
      }
    }
    public string UserName
    {
      get { return _userName; }
      set { _userName = value; }
    }

    public MD5HashPassword UserPassword
    {
      get { return _userPassword; }
    }

    public string StartupPanel
    {

      get { return _startupPanel; }
      set
      {
        // Null or empty resets to NONE_FORMID, so after a set the panel is never null or empty.
        if ((null != value) && (value.Length > 0))
        {
          _startupPanel = value;
        }
        else
        {
          _startupPanel = SAUser.NONE_FORMID;
        }
      }
    }
    /// <summary>
    /// Allowed Or Non-Allowed Custom Panles
    /// </summary>
    public Hashtable AllowedCustomPanels
    {
      get { return _allowedCustomPanels; }
    }

    /// <summary>
    /// Modify Or Non-Modify Custom Panels
    /// </summary>
    public Hashtable ModifiableCustomPanels
    {
      get { return _modifiableCustomPanels; }
    }

    /// <summary>
    /// Is The Startup Panel Home
    /// </summary>
    public bool IsStartUpPanelHome
    {
      get { return _isStartupPanelHome; }
      set { _isStartupPanelHome = value; }
    }

    #endregion Public Properties

    #region GUI Functions
    /// <summary>
    /// Sets whether the user may use the given GUI function.  Indexes outside
    /// the known functions are ignored.
    /// </summary>
    /// <param name="allowedFunction"></param>
    /// <param name="value"></param>
    public void SetGuiFunction(GuiFunctionIndexes allowedFunction, bool value)
    {
      // Negative enum values also throw IndexOutOfRangeException and are ignored.
      try
      {
        _userGuiFunctions[(int)allowedFunction] = value;
      }
      catch (IndexOutOfRangeException)
      {
        
      }

    }

    /// <summary>
    /// This function tells a UI element if the user can do a certain function.  All function indexes
    /// are located in the GuiFunctionIndexes enum.
    /// </summary>
    /// <param name="allowedFunction"></param>
    /// <returns></returns>
    public bool CanUserDoGuiFunction(GuiFunctionIndexes allowedFunction)
    {
      // Defaults to denied: no array, or an index outside it, gives false.
      bool result = false;
      if (null != _userGuiFunctions)
      {
        try
        {
          result = _userGuiFunctions[(int)allowedFunction];
        }
        catch (IndexOutOfRangeException)
        {
        }
      }
        
      return result;
    }

    /// <summary>
    ///  Set Custom Panel Access
    /// </summary>
    /// <param name="formId"></param>
    /// <param name="access"></param>
    public void SetCustomPanelAccess(string formId, bool access)
    {
      // Hashtable's indexer returns null for a missing key, so Add is reached only for a formId
      // not yet stored.
      if (null == _allowedCustomPanels[formId])
      {
        _allowedCustomPanels.Add(formId, access);
      }
      else
      {
        _allowedCustomPanels[formId] = access;
      }
    }

    /// <summary>
    /// Get Custom Panel Access
    /// </summary>
    /// <param name="formId"></param>
    /// <returns>bool</returns>
    public bool GetCustomPanelAccess(string formId)
    {

      //Guest and Admin users always get full rights
      if ((UserName == "guest") || (UserName == "Admin"))
      {
        return true;
      }

      // A panel never set is denied to everyone except "guest" and "Admin", which are matched
      // case-sensitively above.
      if (null == _allowedCustomPanels[formId])
      {
				return false;
      }
			bool answer = (bool)_allowedCustomPanels[formId];
			return answer;
    }

    /// <summary>
    /// is Startup Custom Panel for logged In User
    /// </summary>
    /// <param name="formId"></param>
    /// <returns>bool</returns>
    public bool IsCustomPanelStartup(string formId)
    {

      // Ordinal string compare; with no startup panel set, this matches only NONE_FORMID.
      if (formId == _startupPanel)
      {

        return true;
      }

      return false;
    }

    /// <summary>
    /// Set Custom Panel Modify
    /// </summary>
    /// <param name="formId"></param>
    /// <param name="access"></param>
    public void SetCustomPanelModify(string formId, bool access)
    {
      if (null == _modifiableCustomPanels[formId])
      {
        _modifiableCustomPanels.Add(formId, access);
      }
      else
      {
        _modifiableCustomPanels[formId] = access;
      }

    }

    /// <summary>
    ///  Get Custom Panel Modify
    /// </summary>
    /// <param name="formId"></param>
    /// <returns>bool</returns>
    public bool GetCustomPanelModify(string formId)
    {
      // No guest or Admin exception here: an unset panel is not modifiable for any user.
      if (null == _modifiableCustomPanels[formId])
      {
        return false;
      }
      bool answer = (bool)_modifiableCustomPanels[formId];
      return answer;
    }

    /// <summary>
    ///  Copy Hash Table
    /// </summary>
    /// <param name="inHash"></param>
    /// <param name="outHash"></param>
    public static void CopyHashTable(Hashtable inHash, Hashtable outHash)
    {
      // Add throws ArgumentException for a key already in outHash, so the target should start
      // empty, as the constructors give it.
      if ((null != inHash) && (inHash.Count > 0))
      {
        foreach (DictionaryEntry inPanel in inHash)
        {
          outHash.Add(inPanel.Key, inPanel.Value);
        }
      }
    }

    /// <summary>
    /// Says if user is admin or not
    /// </summary>
    /// <returns></returns>
    public bool IsAdmin()
    {
      // Case-sensitive: a user named "admin" is not admin.
      return (UserName == SAUser.ADMIN_USER_NAME);
    }

    /// <summary>
    /// Clears The Password For This User.  
    /// </summary>
    public void ClearPassword()
    {
      // Sets sixteen zero bytes on the existing password object, so anyone holding UserPassword
      // sees the change.
      _userPassword.PasswordHash = MD5HashPassword.EmptyPassword;
    }
    #endregion GUI Functions
    #region Device Role Control
    /// <summary>
    /// This function takes a Node ID and says what it is in respect to the current
    /// user.  If the device has not be specified it will return RoleIndex.RoleInvalid.
    /// </summary>
    /// <param name="nodeId"></param>
    /// <returns>Role index, Returns RoleInvalid if the node hasn't been set.</returns>
    public AccessControlInfo.RoleIndex GetRoleIndex(ushort nodeId)
    {
      if (_roles.ContainsKey(nodeId))
      {
        return _roles[nodeId];
      }

      return AccessControlInfo.RoleIndex.RoleInvalid;
    }

    /// <summary>
    /// if the nodeID already exists with the role set and the role 
    /// dosen't match the one passed in it will change to match.  If the
    /// node exists and the index passed in is the same it will not do anything
    /// and return false.  If the nodeId doesn't exist in the dictionairy it will
    /// add it.  If the RoleIndex passed in Is RoleInvalid it will not add this 
    /// to the list.
    /// </summary>
    /// <param name="nodeId"></param>
    /// <param name="roleIndex"></param>
    /// <returns>False if no change was made</returns>
    public bool SetRoleIndex(ushort nodeId, AccessControlInfo.RoleIndex roleIndex)
    {
      // RoleInvalid on a node already mapped overwrites the entry rather than removing it;
      // GetRoleIndex then still returns RoleInvalid.
      if (_roles.ContainsKey(nodeId))
      {
        if (_roles[nodeId] == roleIndex)
        {
          return false;
        }

        _roles[nodeId] = roleIndex;

      }
      else
      {
        if (roleIndex == AccessControlInfo.RoleIndex.RoleInvalid)
        {
          return false;
        }

        _roles.Add(nodeId, roleIndex);
      }
      return true;
    }

    /// <summary>
    /// This function takes a Node ID and says what it is in respect to the current
    /// user.  If the device has not be authenticated it will return RoleIndex.RoleInvalid.
    /// This is for embeded use where users only have on role. SetAuthenticatedRoleIndex
    /// to set the authentication for each node.
    /// </summary>
    /// <since> 1.0.10 </since>
    /// <param name="nodeId"></param>
    /// <returns>AccessControlInfo.RoleIndex</returns>
    public AccessControlInfo.RoleIndex GetAuthenticatedRoleIndex(ushort nodeId)
    {
      if (_authenticatedRoles.ContainsKey(nodeId))
      {
        return _authenticatedRoles[nodeId];
      }

      return AccessControlInfo.RoleIndex.RoleInvalid;
    }

    /// <summary>
    /// if the nodeID already exists with the role set and the role 
    /// doesn't match the one passed in it will change to match.  If the
    /// node exists and the index passed in is the same it will not do anything
    /// and return false.  If the nodeId doesn't exist in the dictionairy it will
    /// add it.  If the RoleIndex passed in Is RoleInvalid it will not add this 
    /// to the list.  
    /// Embedded side only here to allow users to authenticate on more then one device
    /// or not at all.
    /// </summary>
    /// <since> 1.0.10 </since>
    /// <param name="nodeId"></param>
    /// <param name="roleIndex"></param>
    /// <returns>bool</returns>
    public bool SetAuthenticatedRoleIndex(ushort nodeId, AccessControlInfo.RoleIndex roleIndex)
    {
      // Same rules as SetRoleIndex, on the separate map that CheckPoint reads for non-admin users.
      if (_authenticatedRoles.ContainsKey(nodeId))
      {
        if (_authenticatedRoles[nodeId] == roleIndex)
        {
          return false;
        }

        _authenticatedRoles[nodeId] = roleIndex;

      }
      else
      {
        if (roleIndex == AccessControlInfo.RoleIndex.RoleInvalid)
        {
          return false;
        }

        _authenticatedRoles.Add(nodeId, roleIndex);
      }
      return true;
    }

    /// <summary>
    /// Authenticates This User On Specified Node
    /// </summary>
    /// <param name="nodeAddress"></param>
    public void Authenticate(ushort nodeAddress)
    {
      // Copies the assigned role into the authenticated map. An unassigned node gives RoleInvalid,
      // which is not added if the node is new and overwrites an earlier authentication if it is
      // not.
      SetAuthenticatedRoleIndex(nodeAddress, GetRoleIndex(nodeAddress));

    }

    /// <summary>
    /// Sets all user GUI Functions to True - To Match Original Behaviour
    /// USed In Constructors
    /// </summary>
    private void InitGuiFunctions()
    {
          // Every function starts allowed; a new user is restricted only by later SetGuiFunction
          // calls.
          _userGuiFunctions = new bool[AccessControlInfo.GuiFunctionNames.Length];
          for (int i = 0; i < _userGuiFunctions.Length; i++)
          {
            _userGuiFunctions[i] = true;
          }

    }

    /// <summary>
    /// Preserve the role when the node address changes.
    /// There may be embedded implications on this function as we have changed access control
    /// to removed role mismatch when writing to a node
    /// </summary>
    /// <since> 1.1.13 </since>
    /// <param name="nodeAddressOld">Node Address previously in use</param>
    /// <param name="nodeAddressNew">Node Address to be used</param>
    internal void ReaddressRole(ushort nodeAddressOld, ushort nodeAddressNew)
    {
      // Moves each role to the new address. An entry already there is overwritten, and a
      // RoleInvalid entry moved to a free address is dropped.
      if (_roles.ContainsKey(nodeAddressOld))
      {
        AccessControlInfo.RoleIndex roleIndex = _roles[nodeAddressOld];
        _roles.Remove(nodeAddressOld);
        SetRoleIndex(nodeAddressNew, roleIndex);
      }

      if (_authenticatedRoles.ContainsKey(nodeAddressOld))
      {
        AccessControlInfo.RoleIndex roleIndex = _authenticatedRoles[nodeAddressOld];
        _authenticatedRoles.Remove(nodeAddressOld);
        SetAuthenticatedRoleIndex(nodeAddressNew, roleIndex);
      }
    }

    /// <summary>
    /// emebeded use remove all roles from a user.  This also resets the authenticated roles.
    /// </summary>
    /// <since> 1.2.0.28 </since>
    public void ClearRoles()
    {
      // With both maps empty, every node reads RoleInvalid for this user, both assigned and
      // authenticated.
      _authenticatedRoles.Clear();
      _roles.Clear();
    }

    #endregion Device Role Control
  }

}
