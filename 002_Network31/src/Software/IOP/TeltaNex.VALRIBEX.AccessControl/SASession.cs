using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;

namespace TELTANEX.VALRIBEX.AccessControl
{
  /// <summary>
  /// When modifying a session it has to be initialized with a valid one.
  /// If you do not pass one of the SASession constructors a session will be
  /// created with an admin user with no password.  This should not happen
  /// through normal operation of the application.  
  /// 
  /// </summary>
  [Serializable]
  public class SASession
  {
    #region Member Data
    private SAUser _currentUser;
    private List<SAUser> _userList;
    private List<SARole> _roleList;
    private bool _autoLogoutEnabled;
    private int _autoLogoutMinutes;
    private bool _accessControlEnabled;
    private IAccessControlManager _accessControlManagerInterface;
    private string _defaultUserName;
    private acConfigMode _currentMode;
    // this is used to serialize the simple user load  - username, password, accesslevel
    private UserRoleTuple[] _userRoleTemplate;
    /// <summary>
    /// The length is 16 bytes, the size of an MD5 digest.
    /// </summary>
    protected byte[] emptyPassword = new byte[16];

    #endregion Member Data
    #region Constructors
    /// <summary>
    /// Takes nothing as a paremeter.  This
    /// Constructor should be used by the application side
    /// of CascadeEX.
    /// 
    /// This constructor will create an Admin user account
    /// with an empty password and add that user to the list of users.
    /// 
    /// It will also add 5 default roles Role1, Role2, Role3, Role4,
    /// and RoleAdmin to the current session.
    /// 
    /// When modifying a session it has to be initialized with a valid one.
    /// If you do not pass one of the SASession constructors a session will be
    /// created with an admin user with no password.  This should not happen
    /// through normal operation of the application.
    /// </summary>
    public SASession()
    {
      _accessControlManagerInterface = null;
      BaseSessionInit();
    }

    /// <summary>
    /// Takes a valid IAccessControlManager instance.  This
    /// is nesessary for embedded side implementation.
    /// </summary>
    /// <param name="acmInterface"> IAccessControlManager </param>
    public SASession(IAccessControlManager acmInterface)
    {
      _accessControlManagerInterface = acmInterface;
      BaseSessionInit();
    }

    /// <summary>
    /// Takes a valid SASession.  This constructoris only used if
    /// a CascadeEX session has already been created.  It will copy all
    /// data for that session to the new Session.  This constructor is mainly
    /// used on the embedded side of CascadeEX
    /// </summary>
    /// <param name="inSession"> SASession</param>
    public SASession(SASession inSession)
    {
      // This does not run BaseSessionInit, so the admin user and the default roles come only from
      // the source session.
      copySession(this, inSession);
    }

    /// <summary>
    /// Takes a valid SASession and an IAccessControlManager. This constructor
    /// is nesessary for embedded side implementation.
    /// </summary>
    /// <param name="inSession"> SASession</param>
    /// <param name="acmInterface"> IAccessControlManager </param>
    public SASession(SASession inSession, IAccessControlManager acmInterface)
    {
      copySession(this, inSession);
      _accessControlManagerInterface = acmInterface;
    }

    /// <summary>
    /// If the SASession instance is created with an invalid session then
    /// this function is called to initialize it.
    /// </summary>
    private void BaseSessionInit()
    {
      // The lists must exist before AddUser, because AddUser searches _userList.
      _userList = new List<SAUser>();
      _roleList = new List<SARole>();
      _accessControlEnabled = false;

      // The new session starts logged in as the admin user.
      CurrentUser = AddUser(SAUser.ADMIN_USER_NAME, emptyPassword);
      AddDefaultRoles();
      _currentMode = acConfigMode.None;
    }

    #endregion Constructors
    #region Private Methods
    /// <summary>
    ///  This function will copy a session from the right param and create a new session
    /// for the object on the left.
    /// </summary>
    /// <param name="leftInstance"> SASession </param>
    /// <param name="rightInstance"> SASession </param>
    /// <returns> SASession </returns>
    private SASession copySession(SASession leftInstance, SASession rightInstance)
    {
      leftInstance._currentMode = rightInstance._currentMode;
      leftInstance._userList = new List<SAUser>();
      leftInstance._roleList = new List<SARole>();

      if (rightInstance != null)
      {
        leftInstance._accessControlEnabled = rightInstance._accessControlEnabled;
        leftInstance._autoLogoutEnabled = rightInstance._autoLogoutEnabled;
        leftInstance._autoLogoutMinutes = rightInstance._autoLogoutMinutes;

        // Each user becomes a new SAUser object, so adding or removing users in one session's list
        // leaves the other list alone.
        foreach (SAUser user in rightInstance._userList)
        {
          SAUser newUser = new SAUser(user);
          leftInstance._userList.Add(newUser);
        }
        leftInstance.DefautlUserName = rightInstance.DefautlUserName;
        // The manager is shared by reference, not copied. The two-argument constructor overwrites
        // it afterwards.
        leftInstance._accessControlManagerInterface = rightInstance._accessControlManagerInterface;
        // The default user takes precedence over the source's current user. Either one is looked
        // up by name in the copied list, so the new session's current user is its own copy, or
        // null if that name is missing.
        if ((rightInstance._currentUser != null) || (rightInstance.HaveDefaultUser))
        {
          if (rightInstance.HaveDefaultUser)
          {
            // This lookup must come after the user copy loop above, or it will always find
            // nothing.
            leftInstance._currentUser = leftInstance.FindUserByName(rightInstance.DefautlUserName);
          }
          else
          {
            leftInstance._currentUser = leftInstance.FindUserByName(rightInstance._currentUser.UserName);
          }

        }
        foreach (SARole role in rightInstance._roleList)
        {
          SARole newRole = new SARole(role);
          leftInstance._roleList.Add(newRole);
        }
        leftInstance.userRoleTemplate = rightInstance.userRoleTemplate;
      }
      else
      {
        leftInstance._accessControlEnabled = false;
      }
      return leftInstance;
    }


    #endregion Private Methods
    #region Public Properties
    public SAUser CurrentUser
    {
      get { return _currentUser; }
      set { _currentUser = value; }
    }

    public SAUser AdminUser
    {
      get { return FindUserByName(SAUser.ADMIN_USER_NAME); }
    }


    public bool AccessControlEnabled
    {
      get
      {
        SAUser admin = AdminUser;
        if (null == admin)
          return false;
        // Only a non-empty admin password hash decides this. Without an admin user it reports
        // false.
        return !MD5HashPassword.IsEmpty(admin.UserPassword.PasswordHash);
      }
    }

    /// <summary>
    /// This is the live list, so callers adding to it bypass the name de-duplication in
    /// AddUserToList.
    /// </summary>
    public List<SAUser> UserList
    {
      get { return _userList; }
    }

    public List<SARole> RoleList
    {
      get { return _roleList; }
    }

    public int UserCount
    {
      get { return _userList.Count; }
    }

    public acConfigMode CurrentMode
    {
      get { return _currentMode; }
      set { _currentMode = value; }
    }

    public UserRoleTuple[] userRoleTemplate
    {
      get { return _userRoleTemplate; }
      set
      {
        // A null value is ignored and keeps the previous template. Otherwise the elements are
        // copied into a new array, so the caller's array can change without affecting the session.
        if (null != value)
        {
          _userRoleTemplate = new UserRoleTuple[value.Length];
          value.CopyTo(_userRoleTemplate, 0);
        }
      }
    }

    #endregion Public Properties
    #region User Functions
    /// <summary>
    /// Adds a user to the session.  If the name already exists
    /// then it will modify the user with the passed pasword and name.
    /// </summary>
    /// <param name="name"> String </param>
    /// <param name="password"> string </param>
    /// <returns> SAUser </returns>
    public SAUser AddUser(string name, string password)
    {
      return AddUser(name, MD5HashPassword.hashPassword(password));
    }

    /// <summary>
    /// Adds a user to the session.  If the name already exists
    /// then it will modify the user with the passed pasword and name.
    /// </summary>
    /// <param name="name"> string </param>
    /// <param name="password"> Byte[] </param>
    /// <returns> SAUser </returns>
    public SAUser AddUser(string name, byte[] password)
    {
      // The name match is case-insensitive. For example, an existing "Admin" passed as "ADMIN"
      // keeps the same object, gets its name recased to "ADMIN" and gets the new password.
      SAUser tempUser = FindUserByName(name);
      if (null == tempUser)
      {
        tempUser = new SAUser();
        tempUser.UserName = name;
        tempUser.UserPassword.SetPassword(password);
        AddUserToList(tempUser);
      }
      else
      {
        tempUser.UserName = name;
        tempUser.UserPassword.SetPassword(password);
      }
      return tempUser;
    }

    /// <summary>
    /// Adds a Venue User To a Session
    /// </summary>
    /// <param name="aciUser"> AccessControlUserInfo </param>
    /// <returns> SAUser </returns>
    public SAUser AddUser(AccessControlUserInfo aciUser)
    {
      SAUser newUser = new SAUser(aciUser);
      if (null != newUser)
      {
        // An existing user with the same name is replaced by a different object. Anything still
        // holding the old object, such as CurrentUser, keeps pointing at the removed user.
        return AddUserToList(newUser);
      }
      return null;
    }

    /// <summary>
    /// Private function that adds a user to a SASession if it
    /// does not already exsit else it removes that user and
    /// readds the parameter user to the session.
    /// </summary>
    /// <param name="newUser"> SAUser </param>
    /// <returns> SAUser </returns>
    private SAUser AddUserToList(SAUser newUser)
    {
      // A replaced user is appended at the end, so list order changes.
      SAUser oldUser = FindUserByName(newUser.UserName);
      if (null != oldUser)
        _userList.Remove(oldUser);
      _userList.Add(newUser);
      return newUser;
    }

    /// <summary>
    /// Removes a user from the session and removes that user
    /// from any existing device roles.
    /// </summary>
    /// <param name="name"></param>
    public void DeleteUser(string name)
    {
      // Device roles are cleared by name before the user is removed. An unknown name only does the
      // role cleanup.
      foreach (SARole role in _roleList)
      {
        role.RemoveUserFromAllDeviceRoles(name);
      }
      SAUser newUser = FindUserByName(name);
      if (null != newUser)
        _userList.Remove(newUser);
    }

    /// <summary>
    /// Returns the valid user if the credentials exist in the current session.  Returns null
    /// is not match is found.
    /// </summary>
    /// <param name="userName"> String </param>
    /// <param name="inputPasswordHash"> MD5HashPassword </param>
    /// <returns> SAUser </returns>
    public SAUser FindUserWithCredentailsOf(string userName, MD5HashPassword inputPasswordHash)
    {
      SAUser result = FindUserByName(userName);
      // Unknown name and wrong password both give null, so callers cannot tell them apart.
      if ((null != result) && (result.UserPassword != inputPasswordHash))
      {
        result = null;
      }
      return result;
    }

    /// <summary>
    /// Returns a user based on thier userName Returns null
    /// if the user does not exist.
    /// </summary>
    /// <param name="userName"></param>
    /// <returns></returns>
    public SAUser FindUserByName(string userName)
    {
      SAUser result = null;
      foreach (SAUser user in _userList)
      {
        // The first case-insensitive match wins. A null userName throws NullReferenceException.
        if (user.UserName.ToUpper() == userName.ToUpper())
        {
          result = user;
          break;
        }
      }

      return result;
    }

    public bool HaveDefaultUser
    {
      get { return !string.IsNullOrEmpty(_defaultUserName); }
    }

    public string DefautlUserName
    {
      get { return _defaultUserName; }
      set
      {
        // Null is normalized to empty, so HaveDefaultUser is true only for a non-empty name.
        if (!(string.IsNullOrEmpty(value)))
        {
          _defaultUserName = value;
        }
        else
        {
          _defaultUserName = string.Empty;
		}
      }
     }

    /// <summary>
    /// Sets the guest user as the current user of the session
    /// </summary>
    public void SetGuestAsCurrentUser()
    {
      // CurrentUser becomes null when no guest user exists.
      CurrentUser = FindUserByName(SAUser.GUEST_USER_NAME);
    }
    #endregion User Functions
    #region Device Role Functions
    /// <summary>
    /// Gets the Specified DeviceRole For Device And Specified Role
    /// </summary>
    /// <param name="deviceAddress"></param>
    /// <param name="roleIndex"></param>
    /// <returns>DeviceRole</returns>
    public DeviceRole GetDeviceRoleByDeviceAndRole(ushort deviceAddress, AccessControlInfo.RoleIndex roleIndex)
    {
      // The role must exist, otherwise this throws NullReferenceException.
      SARole inRole = FindRoleByIndex(roleIndex);
      return inRole.GetDeviceRoleForDevice(deviceAddress);
    }

    /// <summary>
    /// Returns a list of all Device Roles For a Specific Device
    /// </summary>
    /// <param name="deviceAddress"></param>
    /// <returns>List</returns>
    public List<DeviceRole> GetDeviceRolesForDevice(ushort deviceAddress)
    {
      // This needs all five default roles present. Results come in the fixed order Role1 to Role4
      // and then RoleAdmin, whatever the order of _roleList.
      List<DeviceRole> result = new List<DeviceRole>();
      SARole role = FindRoleByIndex(AccessControlInfo.RoleIndex.Role1);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(role.GetDeviceRoleForDevice(deviceAddress));
      }
      role = FindRoleByIndex(AccessControlInfo.RoleIndex.Role2);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(role.GetDeviceRoleForDevice(deviceAddress));
      }
      role = FindRoleByIndex(AccessControlInfo.RoleIndex.Role3);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(role.GetDeviceRoleForDevice(deviceAddress));
      }
      role = FindRoleByIndex(AccessControlInfo.RoleIndex.Role4);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(role.GetDeviceRoleForDevice(deviceAddress));
      }
      role = FindRoleByIndex(AccessControlInfo.RoleIndex.RoleAdmin);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(role.GetDeviceRoleForDevice(deviceAddress));
      }

      return result;
    }

    /// <summary>
    ///  Returns a Dictionary Of Device Roles For a Specific Device
    /// </summary>
    /// <param name="deviceAddress"></param>
    /// <returns>Dictionary<AccessControlInfo.RoleIndex,DeviceRole></returns>
    public Dictionary<AccessControlInfo.RoleIndex, DeviceRole> GetDictionaryOfDeviceRoles(ushort deviceAddress)
    {
      // This needs all five default roles present. Each key appears at most once.
      Dictionary<AccessControlInfo.RoleIndex, DeviceRole> result = new Dictionary<AccessControlInfo.RoleIndex, DeviceRole>();
      SARole role = FindRoleByIndex(AccessControlInfo.RoleIndex.Role1);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(AccessControlInfo.RoleIndex.Role1, role.GetDeviceRoleForDevice(deviceAddress));
      }
      role = FindRoleByIndex(AccessControlInfo.RoleIndex.Role2);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(AccessControlInfo.RoleIndex.Role2, role.GetDeviceRoleForDevice(deviceAddress));
      }
      role = FindRoleByIndex(AccessControlInfo.RoleIndex.Role3);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(AccessControlInfo.RoleIndex.Role3, role.GetDeviceRoleForDevice(deviceAddress));
      }
      role = FindRoleByIndex(AccessControlInfo.RoleIndex.Role4);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(AccessControlInfo.RoleIndex.Role4, role.GetDeviceRoleForDevice(deviceAddress));
      }
      role = FindRoleByIndex(AccessControlInfo.RoleIndex.RoleAdmin);
      if (role.RoleHasDevice(deviceAddress))
      {
        result.Add(AccessControlInfo.RoleIndex.RoleAdmin, role.GetDeviceRoleForDevice(deviceAddress));
      }

      return result;
    }

    /// <summary>
    /// Gets the Role index by specific device and users name
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="deviceAddress"></param>
    /// <returns>AccessControlInfo.RoleIndex</returns>
    public AccessControlInfo.RoleIndex GetRoleIndexByDeviceUserName(string userName, ushort deviceAddress)
    {
      SARole role = null;
      // Roles are chosen by user alone and the last match wins. The device is checked only in that
      // role, so a user in two roles is looked up only in the later one.
      foreach (SARole existingRole in _roleList)
      {
        if (existingRole.RoleHasUser(userName))
        {
          role = existingRole;
        }
      }

      if (null != role)
      {
        DeviceRole devRole = role.GetDeviceRoleForDevice(deviceAddress);
        if (null != devRole)
        {
          return devRole.Index;
        }
      }

      // This is returned when the user is in no role or that role lacks the device.
      return AccessControlInfo.RoleIndex.RoleInvalid;
    }

    /// <summary>
    /// Return a Specific Role Based on the Device and Users Name
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="deviceAddress"></param>
    /// <returns>SARole</returns>
    public SARole GetRoleByUserAndDevice(string userName, ushort deviceAddress)
    {
      SARole result = null;

      // The last matching role wins.
      foreach (SARole role in _roleList)
      {
        if (role.RoleHasDeviceAndUser(deviceAddress, userName))
        {
          result = role;
        }
      }

      return result;
    }

    /// <summary>
    /// Find role by RoleIndex
    /// </summary>
    /// <since> 1.0.10 </since>
    /// <param name="index">RoleIndex</param>
    /// <returns>SARole</returns>
    public SARole FindRoleByIndex(AccessControlInfo.RoleIndex index)
    {
      SARole result = null;
      // The first role with the index wins. Null means there is none.
      foreach (SARole role in _roleList)
      {
        if (index == role.DeviceIndex)
        {

          result = role;
          break;
        }

      }

      return result;
    }

    public void AddRole(ushort deviceAddress, AccessControlInfo.RoleIndex index, string roleName, string password)
    {
      SARole temp = AddRole(deviceAddress, index);
      DeviceRole tempRole = temp.GetDeviceRoleForDevice(deviceAddress);
      if (null != tempRole)
      {
        tempRole.RoleName = roleName;
        // An empty password keeps the existing one. A null password throws. The name is always
        // overwritten.
        if (password.Length > 0)
        {
          tempRole.RolePassword.SetPassword(password);
        }
      }

    }

    /// <summary>
    /// Sets up a ne Role in the Session.  If the Role
    /// already contains the Device it will not add that
    /// device to the role.  If the function is seccessful it
    /// will return the new role or the already existing one
    /// </summary>
    /// <param name="index"></param>
    /// <returns></returns>
    public SARole AddRole(ushort deviceAddress, AccessControlInfo.RoleIndex index)
    {
      SARole result = FindRoleByIndex(index);
      if (null == result)
      {
        result = new SARole(index, deviceAddress);
        _roleList.Add(result);
      }

      DeviceRole device = result.GetDeviceRoleForDevice(deviceAddress);
      // A device already in the role keeps its name. A newly added device gets an empty name.
      if (null == device)
      {
        result.AddDevice(deviceAddress);
        device = result.GetDeviceRoleForDevice(deviceAddress);
        device.RoleName = string.Empty;
      }

      return result;
    }

    /// <summary>
    /// This function adds a user to a role it also links it to a specific
    /// device.  This user data will be written to the the node for authentication.
    /// </summary>
    /// <param name="deviceAddress"></param>
    /// <param name="roleIndex"></param>
    /// <param name="user"></param>
    public void AddUserToRole(ushort deviceAddress, AccessControlInfo.RoleIndex roleIndex, SAUser user)
    {
      // Only the first role with this index is used. With no such role nothing happens.
      foreach (SARole role in _roleList)
      {
        if (role.DeviceIndex == roleIndex)
        {
          role.AddUserToDeviceRole(deviceAddress, user);
          break;
        }
      }

    }
    /// <summary>
    /// Removes the existing specified role from the Session.  If
    /// more than one role exist in the session then the role is removed
    /// that was added first.
    /// </summary>
    /// <param name="index"></param>
    public void DeleteRole(AccessControlInfo.RoleIndex index)
    {
      // Only the first role with the index is removed.
      for (int i = 0; i < _roleList.Count; ++i)
      {
        if (_roleList[i].DeviceIndex == index)
        {
          _roleList.RemoveAt(i);
          return;
        }

      }

    }

    /// <summary>
    /// Removes a Specific Device From All Roles
    /// </summary>
    /// <since> 1.0.10 </since>
    /// <param name="deviceAddress"></param>
    public void RemoveDeviceFromAllRoles(ushort deviceAddress)
    {
      foreach (SARole role in _roleList)
      {
        RemoveDeviceFromRole(deviceAddress, role.DeviceIndex);
      }

    }

    /// <summary>
    /// Removes a Specific Device From A Device Admin Role
    /// </summary>
    /// <since> 1.0.10 </since>
    /// <param name="deviceAddress"></param>
    public void RemoveDeviceAdminRole(ushort deviceAddress)
    {
      RemoveDeviceFromRole(deviceAddress, AccessControlInfo.RoleIndex.RoleAdmin);
    }

    /// <summary>
    /// Removes a specific device from a specified role
    /// </summary>
    /// <since> 1.0.10 </since>
    /// <param name="deviceAddress"></param>
    /// <param name="index"></param>
    public void RemoveDeviceFromRole(ushort deviceAddress, AccessControlInfo.RoleIndex index)
    {
      foreach (SARole role in _roleList)
      {
        if (role.DeviceIndex == index)
        {
          role.RemoveDevice(deviceAddress);
          break;
        }
      }

    }

    /// <summary>
    /// Removes a User from a role by a specific device
    /// </summary>
    /// <param name="userName"></param>
    /// <param name="deviceAddress"></param>
    public void RemoveUserFromRolesbyDevice(string userName, ushort deviceAddress)
    {

      foreach (SARole role in _roleList)
      {
        // Only this device's entry is changed. The user stays in the role for other devices.
        if (role.RoleHasDeviceAndUser(deviceAddress, userName))
        {
          DeviceRole device = role.GetDeviceRoleForDevice(deviceAddress);
          if (null != device)
          {
            device.RemoveUserByName(userName);
          }
        }
      }
    }

    /// <summary>
    /// Takes the device address and the requested permissions
    /// </summary>
    /// <since>1.0.10 </since>
    /// <param name="deviceAddress"></param>
    /// <param name="requestedPerms"></param>
    /// <returns>bool</returns>
    public bool IsAllowedDeviceFunction(ushort deviceAddress, eNmPermissions requestedPerms)
    {
      // Without a manager every request is denied, which is always the case for sessions built by
      // the parameterless constructor.
      if (_accessControlManagerInterface != null)
        return _accessControlManagerInterface.IsAllowedDeviceFunction(deviceAddress, requestedPerms);

      return false;
    }
    #endregion Device Role Functions
    #region Serialization
    public void SetDeviceRoleFromSession(SASession inputSession)
    {
      // Admin users are skipped so the local admin keeps its password. Other users are merged by
      // name.
      foreach (SAUser user in inputSession.UserList)
      {
        if (user.IsAdmin())
          continue;
        AddUser(user.UserName, user.UserPassword.PasswordHash);
      }
      foreach (SARole role in inputSession.RoleList)
      {
        SARole r = FindRoleByIndex(role.DeviceIndex);
        // RoleAdmin and roles missing locally are never taken from the input session.
        if ((null == r) || (r.DeviceIndex == AccessControlInfo.RoleIndex.RoleAdmin))
          continue;
        foreach (KeyValuePair<ushort, DeviceRole> kvp in role.DeviceList)
        {
          // An existing entry is removed first so the incoming device role replaces it.
          if (r.RoleHasDevice(kvp.Key))
          {
            r.RemoveDevice(kvp.Key);
          }
          r.AddDevice(kvp.Key, kvp.Value);
        }

      }
    }

    public byte[] SerializeSessionTemplate()
    {
      byte[] result = null;
      // The result is null outside FiveUserMode and on any serialization failure.
      if (CurrentMode == acConfigMode.FiveUserMode)
      {
        try
        {
          BinaryFormatter bf = new BinaryFormatter();
          using (MemoryStream ms = new MemoryStream())
          {
            bf.Serialize(ms, _userRoleTemplate);
            result = ms.ToArray();
          }
        }
        catch (Exception)
        {
        }
      }
      return result;

    }

    /// <summary>
    /// Desirializes A Template File for ACM
    /// </summary>
    /// <param name="sessionData"></param>
    /// <returns></returns>
    public UserRoleTuple[] DeSerializeSessionTemplate(byte[] sessionData)
    {

      // This four-element array is always replaced by the deserialized one, so the result length
      // comes from the data. A null sessionData makes the MemoryStream constructor throw.
      UserRoleTuple[] result = new UserRoleTuple[4];
      BinaryFormatter bf = new BinaryFormatter();
      // The binder limits the stream to the template array, its tuples, the role index enum and
      // strings.
      bf.Binder = new UserRoleTemplateBinder();
      using (MemoryStream ms = new MemoryStream(sessionData))
      {
        result = (UserRoleTuple[])bf.Deserialize(ms);

      }
      return result;

    }
    #endregion Serialization

    #region AutoLogout
    public bool IsAutoLogoutEnabled
    {
      get { return _autoLogoutEnabled; }
    }

    public int GetAutoLogoutMinutes
    {
      get { return _autoLogoutMinutes; }
    }

    public void EnableAutoLogout(bool enabled, int minutes)
    {
      _autoLogoutEnabled = true;
      // Minutes are stored as passed, with no range check, so zero or negative values reach
      // readers of GetAutoLogoutMinutes.
      _autoLogoutMinutes = minutes;
    }

    public void DisableAutoLogout()
    {
      // The stored minutes are left as they were.
      _autoLogoutEnabled = false;
    }
    #endregion AutoLogout

    /// <summary>
    /// RoleAdmin comes first in the list. The device role lookups above expect all five indices to
    /// exist.
    /// </summary>
    private void AddDefaultRoles()
    {
      SARole adminRole = new SARole();
      adminRole.DeviceIndex = AccessControlInfo.RoleIndex.RoleAdmin;
      _roleList.Add(adminRole);

      SARole role1 = new SARole();
      role1.DeviceIndex = AccessControlInfo.RoleIndex.Role1;
      _roleList.Add(role1);

      SARole role2 = new SARole();
      role2.DeviceIndex = AccessControlInfo.RoleIndex.Role2;
      _roleList.Add(role2);

      SARole role3 = new SARole();
      role3.DeviceIndex = AccessControlInfo.RoleIndex.Role3;
      _roleList.Add(role3);

      SARole role4 = new SARole();
      role4.DeviceIndex = AccessControlInfo.RoleIndex.Role4;
      _roleList.Add(role4);

    }

    /// <summary>
    /// The order of the permissions passed to the method will be Role1, Role2,
    /// Role3, then Role4.  The session must be correctly set up so there
    /// are role entries for the device address passed in.
    /// </summary>
    /// <param name="devAddr"></param>
    /// <param name="devicePerms">Permission bits for Role1-Role4</param>
    internal void SetPermissionsForDevice(ushort devAddr, eNmPermissions[] devicePerms)
    {
      // devicePerms needs at least four entries: [0] goes to Role1 and [3] goes to Role4.
      // RoleAdmin is never set. A shorter array throws IndexOutOfRangeException when a later role
      // has the device, for example length 3 when Role4 holds it.
      Dictionary<AccessControlInfo.RoleIndex, DeviceRole> deviceRoles = GetDictionaryOfDeviceRoles(devAddr);
      if (deviceRoles.ContainsKey(AccessControlInfo.RoleIndex.Role1))
      {
        DeviceRole devRole = deviceRoles[AccessControlInfo.RoleIndex.Role1];
        devRole.DevicePermissions = devicePerms[0];
      }
      if (deviceRoles.ContainsKey(AccessControlInfo.RoleIndex.Role2))
      {
        DeviceRole devRole = deviceRoles[AccessControlInfo.RoleIndex.Role2];
        devRole.DevicePermissions = devicePerms[1];
      }
      if (deviceRoles.ContainsKey(AccessControlInfo.RoleIndex.Role3))
      {
        DeviceRole devRole = deviceRoles[AccessControlInfo.RoleIndex.Role3];
        devRole.DevicePermissions = devicePerms[2];
      }
      if (deviceRoles.ContainsKey(AccessControlInfo.RoleIndex.Role4))
      {
        DeviceRole devRole = deviceRoles[AccessControlInfo.RoleIndex.Role4];
        devRole.DevicePermissions = devicePerms[3];
      }
    }

    public void ReaddressUserRoles(ushort nodeAddressOld, ushort nodeAddressNew)
    {
      foreach (SAUser user in _userList)
      {
        // Only user records are readdressed. Role device lists keep the old address.
        user.ReaddressRole(nodeAddressOld, nodeAddressNew);
      }
    }

    public void SetAdminCurrentUser()
    {
      _currentUser = AdminUser;
    }

    public void RemoveUsers()
    {
      // An admin user is expected to exist. Afterwards the list holds only that object, and
      // CurrentUser is not changed.
      SAUser adminUser = AdminUser;
      _userList.Clear();
      _userList.Add(adminUser);
    }
  }

  [Serializable]
  public struct UserRoleTuple
  {
    public string Name;
    public string Password;
    public AccessControlInfo.RoleIndex roleIndex;

    public UserRoleTuple(string name, string passwd, AccessControlInfo.RoleIndex index)
    {
      Name = name;
      Password = passwd;
      roleIndex = index;
    }
  }

  /// <summary>
  /// Restricts template deserialization to the types a user role template holds.
  /// </summary>
  internal sealed class UserRoleTemplateBinder : SerializationBinder
  {
    private static readonly Type[] _allowedTypes = new Type[]
    {
      typeof(UserRoleTuple[]),
      typeof(UserRoleTuple),
      typeof(AccessControlInfo.RoleIndex),
      typeof(string)
    };

    public override Type BindToType(string assemblyName, string typeName)
    {
      foreach (Type allowed in _allowedTypes)
      {
        if (allowed.FullName == typeName)
        {
          return allowed;
        }
      }
      throw new SerializationException("Unexpected type in session template: " + typeName);
    }
  }

}
