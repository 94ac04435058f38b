/*
 * Keeps the system's user, role and password state in one SASession and keeps it in step with the
 * node collection. CreateInstance subscribes static handlers to node added, removed, readdressed,
 * password, role and online events, and each handler recomputes the current user's authenticated
 * role on that node through SetNodeAccess and ValidatePassword, then fires FireNodeAccessChanged.
 * Login, activation and admin password changes write the same hashed password to the session's
 * admin user, to each node's NodeManager and to the discovery manager. ToXml and FromXml move the
 * session to and from XML as a binary-formatted AccessControlInfo blob followed by a base64
 * user-role template. CreateInstance has to run before any member that dereferences
 * CurrentSession.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;


using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.Utils.ImportExport;
using TELTANEX.VALRIBEX.Storage.Interfaces;// for ILockFrontPanel;
using TELTANEX.VALRIBEX.AccessControl;
using Infragistics.Win.UltraWinGrid;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using System.Xml.Linq;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Nearly all of the work is done in static members. The single instance holds _currentSession
    /// and provides the two instance methods, IsAllowedDeviceFunction and NodeBusyStatusChanged.
    /// The busy-status and role-information events are bound to those instance methods.
    /// </summary>
    [Serializable]
	/// <summary>
	/// Access Control Manager is a singleton class.  It is responsible for keeping track of all
	/// user credentials and roles in the system.
	/// </summary>
	public sealed class AccessControlManager : IAccessControlManager
	{
        /// <summary>
        /// CreateInstance assigns this field and DestroyInstance clears it. The Instance getter
        /// reads it without taking _syncRoot.
        /// </summary>
        private static AccessControlManager _instance = null;
        /// <summary>
        /// Only CreateInstance and DestroyInstance take this lock. Every other member reads and
        /// writes state without it.
        /// </summary>
        private static readonly object _syncRoot = new object();

        /// <summary>
        /// ToXml writes this string as the Version attribute, and FromXml compares it exactly. A
        /// file whose Version differs, or that has no Version, is read with the older
        /// single-element layout.
        /// </summary>
        public static string _acmVersion = "1.0.0.1";

        /// <summary>
        /// CreateNewSession replaces this session as a whole. All other code reaches it through
        /// CurrentSession.
        /// </summary>
        private SASession _currentSession;

		/// <summary>
		/// The NodeAdded handler runs SetNodeAccess once a node is not busy. Each call adds one
		/// more subscription of every handler, so pair each call with one DestroyInstance.
		/// </summary>
		public static void  CreateInstance()
		{
            NodeCollectionManager nodeCollection = NodeCollectionManager.Instance;
            
            lock(_syncRoot)
            {
                // The instance has to exist before the role-information handler is bound, because
                // Instance.NodeBusyStatusChanged binds to whatever _instance holds at that moment.
                _instance = new AccessControlManager();
                nodeCollection.NodeAdded                 += new NodeEventDelegate(AddDeviceNodeHandler);
                nodeCollection.NodeRemoving              += new NodeEventDelegate(RemoveDeviceNodeHandler);
                nodeCollection.NodeAddressChanged        += new NodeAddressChangedHandler(DeviceAddressChangedHandler);

                nodeCollection.NodeAdminPasswordChanged  += new AdminPassordChangedHandler(AdminPasswordChangedHandler);
                // Role-information changes go to the same handler as busy-status changes. A role
                // change therefore reruns SetNodeAccess as soon as the node is not busy.
                nodeCollection.NodeRoleInformationChanged+= new NodeEventDelegate(Instance.NodeBusyStatusChanged);
                nodeCollection.NodeOnline                += new NodeOnlineOfflineHandler(SetOnlineNodeAccessForCurrentUser);
                nodeCollection.DiscoveryManager.AddressChanged += new NodeAddressChangedHandler(DiscoveryManager_AddressChanged);
                // This runs last because CreateNewSession dereferences _instance. The first
                // session is therefore built while the lock is still held.
                CreateNewSession();
            }
		}
        /// <summary>
        /// Each handler is removed through a newly built delegate. Delegate equality matches on
        /// target and method, so the static handlers match their earlier subscriptions. The
        /// instance-bound handler matches only if _instance is the same object it was at
        /// subscription time.
        /// </summary>
        public static void DestroyInstance()
        {
            lock(_syncRoot)
            {
                NodeCollectionManager nodeCollection = NodeCollectionManager.Instance;
                nodeCollection.NodeAdded                -= new NodeEventDelegate(AddDeviceNodeHandler);
                nodeCollection.NodeRemoving             -= new NodeEventDelegate(RemoveDeviceNodeHandler);
                nodeCollection.NodeAddressChanged       -= new NodeAddressChangedHandler(DeviceAddressChangedHandler);
                nodeCollection.NodeAdminPasswordChanged -= new AdminPassordChangedHandler(AdminPasswordChangedHandler);
                nodeCollection.NodeRoleInformationChanged-= new NodeEventDelegate(Instance.NodeBusyStatusChanged);
                nodeCollection.NodeOnline               -= new NodeOnlineOfflineHandler(SetOnlineNodeAccessForCurrentUser);
                nodeCollection.DiscoveryManager.AddressChanged -= new NodeAddressChangedHandler(DiscoveryManager_AddressChanged);
                // After this, Instance and CurrentSession both return null. Members that
                // dereference CurrentSession without checking it will throw.
                _instance = null;
            }
        }

        public static AccessControlManager Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Returns null instead of throwing when no instance exists. IsControlled relies on this to
        /// report an uncontrolled device.
        /// </summary>
        public static SASession CurrentSession
		{
			get 
            {
                if(_instance == null)
                    return null;
                return _instance._currentSession; 
            }
		}
        /// <summary>
        /// Builds a new session around the existing instance and publishes it to CheckPoint. It
        /// then recomputes the new session's current user's access on every root node and raises
        /// ACSessionChanged. The session is assigned to CheckPoint before SetAccess runs, so
        /// CheckPoint and this class see the same session from that point on. It requires _instance
        /// to be non-null.
        /// </summary>
        public static void CreateNewSession()
        {
            _instance._currentSession = new SASession(_instance);
            CheckPoint.CurrentSession = CurrentSession;
            SetAccess(CurrentSession.CurrentUser);
            // The event fires only when there is at least one subscriber. CreateNewSession,
            // Activiate and Deactivate all raise it through this same check.
            if (_sessionChangedEvent != null)
            {
                _sessionChangedEvent();
            }
        }
        /// <summary>
        /// Logs in a user for the current session.  The current session must be the current
        /// active session in the system.
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        public static bool LoginUser(string userName, byte[] password)
        {
            SAUser userToLogin = CurrentSession.FindUserByName(userName);
            if (userToLogin == null)
                return false;

            if (CheckPoint.AuthenticateVenueUser(userToLogin, password))
            {
                CurrentSession.CurrentUser = userToLogin;
                SetAccess(userToLogin);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Logs in a user.  Sets the current use of the associated session. 
        /// </summary>
        /// <param name="userName">Name of the user to login.</param>
        /// <param name="password">Password for the user.</param>
        /// <returns>true when user has been logged in successfully.</returns>
        public static bool LoginUser(string userName, string password)
       {
            return LoginUser(userName, MD5HashPassword.hashPassword(password));
        }

        /// <summary>
        /// Adds a user to the collection of defined users.  
        /// A user must have permissions in the current session to do so.
        /// </summary>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">Password.</param>
        public static void AddUser(string userName, string password)
        {
            if (CurrentSession.CurrentUser.CanUserDoGuiFunction(GuiFunctionIndexes.IsAdmin))
            {

                SAUser newUser = CurrentSession.AddUser(userName, password);

                foreach (Node aNode in NodeCollectionManager.Instance.RootNodeCollection)
                {

                    // SetRoleIndex records the assigned role on each root node. This is separate
                    // from the authenticated role that ValidatePassword sets, so the new user
                    // still has to authenticate against each device.
                    newUser.SetRoleIndex(aNode.Address, AccessControlInfo.RoleIndex.Admin);
                }


            }
            else System.Console.WriteLine("User attempted to add user without proper rights");
           
        }

        /// <summary>
        /// Deletes a userfrom the list of defined users.
        /// A user must have permissions in the current session to do so.
        /// </summary>
        /// <param name="userName">Name of user to be deleted.</param>
        public static void DeleteUser(string userName)
        {

            if (CurrentSession.CurrentUser.CanUserDoGuiFunction(GuiFunctionIndexes.IsAdmin))

                CurrentSession.DeleteUser(userName);

            else System.Console.WriteLine("User attempted to delete user without proper rights");

        }

        /// <summary>
        /// Fills out a ReplacePassword struct with the four hashed user passwords and the admin password.
        /// The UI has control of the contents of the structure.
        /// </summary>
        /// <returns>Structure containing the users' hashed passwords.</returns>
        public static ReplacePassword GetUserPasswords()
        {
            ReplacePassword acInfo = new ReplacePassword();
            acInfo.roleA = MD5HashPassword.hashPassword(MD5HashPassword.EMPTY_PASSWORD);
            // roleB, roleC and roleD refer to the same array as roleA. Changing the bytes of one
            // slot changes all four.
            acInfo.roleB = acInfo.roleA;
            acInfo.roleC = acInfo.roleA;
            acInfo.roleD = acInfo.roleA;

            SAUser user = null;
            // With access control enabled, the admin hash comes from the named admin user.
            // Otherwise it comes from whoever is current.
            if(CheckPoint.IsAccessControlEnabled())
                user = CurrentSession.FindUserByName(SAUser.ADMIN_USER_NAME);
            else user = CurrentSession.CurrentUser;
            acInfo.admin = user.UserPassword.PasswordHash;
            return acInfo;
        }
        /// <summary>
        /// Returns true when the current session has a user that has 
        /// auto login authority.
        /// </summary>
        public static bool HasDefaultUser
        {
            get { return CurrentSession.HaveDefaultUser; }
        }
        /// <summary>
        /// Returns the user name for the current session default user.
        /// </summary>
        public static string DefaultUserName
        {
            // Reads and writes the current session's default-user name directly. The getter and
            // setter throw if no instance exists.
            get { return CurrentSession.DefautlUserName; }
            set { CurrentSession.DefautlUserName = value; }
        }

        /// <summary>
        /// Validates the password for a device and logs in to that device for the current user.
        /// Called if the grid has been modified for a node.
        /// Only the node CURRENT information.
        /// </summary>
        /// <param name="deviceAddress">Address of the device.</param>
        /// <param name="inputPassword">Password to be validated.</param>
        /// <returns>true if device password is valided, false at all other times.</returns>
        public static bool ValidatePassword(ushort deviceAddress, MD5HashPassword inputPassword)
        {
            Node storageNode = NodeCollectionManager.Instance.GetNodeByAddress(deviceAddress);
            // For an unknown address or a node whose NodeManager is not yet present, the method
            // returns false and leaves the user's authenticated role untouched.
            if (storageNode == null || storageNode.NodeManager == null)
                return false;
            // An empty node admin password grants Admin whatever the input is, so unsecured nodes
            // always authenticate as Admin.
            if (MD5HashPassword.IsEmpty(storageNode.NodeManager.AdminPassword) || inputPassword.CompareHash(storageNode.NodeManager.AdminPassword))
            {
                    if (CurrentSession.CurrentUser.SetAuthenticatedRoleIndex(deviceAddress, AccessControlInfo.RoleIndex.Admin))
                    {
                        NodeCollectionManager.Instance.FireNodeAccessChanged(storageNode);
                    }
                    return true;
            }
            // Role slots with an empty password are skipped. An input therefore cannot match an
            // unused role slot.
            if (!MD5HashPassword.IsEmpty(storageNode.NodeManager.UserPasswordA) && inputPassword.CompareHash(storageNode.NodeManager.UserPasswordA))
            {
                if (CurrentSession.CurrentUser.SetAuthenticatedRoleIndex(deviceAddress, AccessControlInfo.RoleIndex.RoleA))
                {
                    NodeCollectionManager.Instance.FireNodeAccessChanged(storageNode);
                }
                return true;
            }
            if (!MD5HashPassword.IsEmpty(storageNode.NodeManager.UserPasswordB) && inputPassword.CompareHash(storageNode.NodeManager.UserPasswordB))
            {
                if (CurrentSession.CurrentUser.SetAuthenticatedRoleIndex(deviceAddress, AccessControlInfo.RoleIndex.RoleB))
                {
                    NodeCollectionManager.Instance.FireNodeAccessChanged(storageNode);
                }
                return true;
            }
            if (!MD5HashPassword.IsEmpty(storageNode.NodeManager.UserPasswordC) && inputPassword.CompareHash(storageNode.NodeManager.UserPasswordC))
            {
                if(CurrentSession.CurrentUser.SetAuthenticatedRoleIndex(deviceAddress, AccessControlInfo.RoleIndex.RoleC))
                {
                    NodeCollectionManager.Instance.FireNodeAccessChanged(storageNode);
                }
                return true;
            }
            if (!MD5HashPassword.IsEmpty(storageNode.NodeManager.UserPasswordD) && inputPassword.CompareHash(storageNode.NodeManager.UserPasswordD))
            {
                if (CurrentSession.CurrentUser.SetAuthenticatedRoleIndex(deviceAddress, AccessControlInfo.RoleIndex.RoleD))
                {
                    NodeCollectionManager.Instance.FireNodeAccessChanged(storageNode);
                }
                return true;
            }
            // This point is reached only when no non-empty password matched. Any earlier
            // authenticated role on this node is replaced by Unauthorized.
            if (CurrentSession.CurrentUser.SetAuthenticatedRoleIndex(deviceAddress, AccessControlInfo.RoleIndex.Unauthorized))
            {
                NodeCollectionManager.Instance.FireNodeAccessChanged(storageNode);
            }
            
            return false;
        }
        /// <summary>
        /// Gets the name of the current user.
        /// </summary>
        /// <returns>Name of current user or empty string when the current user is not set or is invalid.</returns>
        public static string GetCurrentUserName()
        {
            // When access control is disabled, the result is GUEST_USER_NAME whatever user the
            // session holds.
            string userName = "";
            if (CheckPoint.IsAccessControlEnabled())
            userName = CurrentSession.CurrentUser.UserName;
            else userName = SAUser.GUEST_USER_NAME;
            return userName;
        }

        /// <summary>
        /// Called from the UI manager when a password is entered in the activate dialog.
        /// </summary>
        /// <param name="password">Password to use with the 'admin' user.</param>
        public static void Activiate(byte[] password)
        {
            SetAdminPassword(password);
            ChangeAllNodesAdminPassword(password);
            AccessControlManager.LoginUser(SAUser.ADMIN_USER_NAME, password);
            
            if (_sessionChangedEvent != null)
            {
                _sessionChangedEvent();
            }
            
        }

        /// <summary>
        /// Called from the UI Managed to Dactivate the whole Access control.
        /// </summary>
        public static void Deactivate()
        {
           
            // This has to run before the admin user becomes current. The IsAdmin filter inside
            // ClearAllNodesAdminPassword uses the current user's authenticated roles from before
            // deactivation.
            ClearAllNodesAdminPassword();

            if(CurrentSession != null && CurrentSession.AdminUser != null )
            {
                //clear any hashed passwords associated with failed to login attempts.
                CurrentSession.AdminUser.ClearPassword();
                CurrentSession.SetAdminCurrentUser();
            }
            
            if (_sessionChangedEvent != null)
            {
                _sessionChangedEvent();
            }
            
        }
        /// <summary>
        /// ACSessionChanged fires twice here, once from Deactivate and once from CreateNewSession.
        /// </summary>
        public static void DeactivateCreateNewSession()
        {
            Deactivate();
            CreateNewSession();
        }
        /// <summary>
        /// Called to modify the admin password for the 'admin' user.  Allows the user to change the password
        /// after activation succeeds.
        /// </summary>
        /// <param name="password">Password for the 'admin' user.</param>
        private static void  SetAdminPassword(byte[] password)
        {
            if (CurrentSession.AdminUser == null)
            {//need to add
                CurrentSession.AddUser(SAUser.ADMIN_USER_NAME, password);
            }
            else
            {
                CurrentSession.AdminUser.UserPassword.PasswordHash = password;
            }
        }

        /// <summary>
        /// Called from the UI manager when an admin password has been changed.  Results in changes to the 'admin' user password and any Node admin passwords that
        /// are not ghost or tools nodes.
        /// </summary>
        /// <param name="password">New admin password.</param>
        public static void ChangeAdminPassword(byte[] password)
        {
            ChangeAllNodesAdminPassword(password);
            SetAdminPassword(password);
            LoginUser(SAUser.ADMIN_USER_NAME, password);
            
        }
        /// <summary>
        /// Reset all of the node level admin passwords.  Used to enable/disable access control for all nodes.
        /// </summary>
        /// <param name="newPassword">Hashed password to be used to initialize device level accounts.</param>
        public static void ChangeAllNodesAdminPassword(byte[] newPassword)
        {
            foreach (Node storageNode in NodeCollectionManager.Instance.RootNodeCollection)
            {
                if (!TeltaNexCommon.IsPCMDevice(storageNode.ClassName))
                {
                    SetNodePassword(storageNode, newPassword);
                }
            }        
        }

        /// <summary>
        /// Applies only when IsAdmin passes, meaning the node is unsecured or the current user is
        /// authenticated as Admin there. The local NodeManager copy is written first, then the
        /// discovery manager copy, then the NodeManager change notification is raised.
        /// </summary>
        private static void SetNodePassword(Node n, byte[] password)
        {
            if (IsAdmin(n.Address))
            {
                n.NodeManager.AdminPassword = password;
                NodeCollectionManager.Instance.DiscoveryManager.ChangeAdminPassword(n.Address, password);
                n.NodeManager.FireChangeNotification(null,400+2);
            }
        }


        /// <summary>
        /// This is part of the interface for enabling or disabling the security of and individual device.
        /// </summary>
        /// <param name="deviceAddress">Netword Address of the device.</param>
        /// <param name="password"> Admin password encrypted.</param>
        public static void EnableAccessControlForDevice(ushort deviceAddress, byte[] password)
        {
            if(CheckPoint.IsAccessControlEnabled())
            {
                Node aNode = NodeCollectionManager.Instance.GetNodeByAddress(deviceAddress);
                SetNodePassword(aNode, password);
            }
        }

        /// <summary>
        /// Sets all of the pass words in the currently known device back to empty. All device become unsecure.
        /// </summary>
        private static void ClearAllNodePasswords()
        {
            NodeCollectionManager nodeCollection = NodeCollectionManager.Instance;
            foreach (Node node in nodeCollection.RootNodeCollection)
            {
                if (IsAdmin(node.Address))
                {
                    ResetAccessControlForNode(node, false, true);
                }
            }
        }
        /// <summary>
        /// Same node filter as ClearAllNodePasswords, but roles are kept, so only the admin
        /// password is cleared.
        /// </summary>
        private static void ClearAllNodesAdminPassword()
        {
            NodeCollectionManager nodeCollection = NodeCollectionManager.Instance;
            foreach (Node node in nodeCollection.RootNodeCollection)
            {
                if (IsAdmin(node.Address))
                {
                    ResetAccessControlForNode(node, false, false);
                }
            }
        }

        /// <summary>
        /// Test to determine if a device is security enables.
        /// </summary>
        /// <param name="deviceAddress">Network Address of the device.</param>
        /// <returns>true when the device admin password is not empty.</returns>
        public static bool IsControlled(ushort deviceAddress)
        {
            if (CurrentSession == null)
                return false;
            byte[] devicePassword = GetDevicePassword(deviceAddress);
            return !MD5HashPassword.IsEmpty(devicePassword);
        }

        /// <summary>
        /// Test to see if the current user is an administrator for the device.
        /// </summary>
        /// <param name="deviceAddress">Network address of the device.</param>
        /// <returns></returns>
        private static bool IsAdmin(ushort deviceAddress)
        {
            //is the device security enabled?
            if(DeviceAdminPasswordIsEmpty(deviceAddress))
                return true;
            SAUser currentUser = CurrentSession.CurrentUser;
            if (currentUser == null)
                return false;
            return currentUser.GetAuthenticatedRoleIndex(deviceAddress) ==  AccessControlInfo.RoleIndex.Admin;
        }
        /// <summary>
        /// Test to see if the current user has access to a device.
        /// </summary>
        /// <param name="deviceAddress">Network address of the device.</param>
        /// <returns>True when the device is not security enabled or the device is accessed,
        /// when the device is security enable and the user is authenticated.
        /// If device is security enabled and the user isn't authenticated.</returns>
        public static bool HasAccess(ushort deviceAddress)
        {
            if (!IsControlled(deviceAddress))
                return true;
            byte[] myDevPassword = GetDevicePassword(deviceAddress);
            return (CurrentSession.CurrentUser.UserPassword.CompareHash(myDevPassword) ||
                   CurrentSession.CurrentUser.GetAuthenticatedRoleIndex(deviceAddress) != AccessControlInfo.RoleIndex.Unauthorized);
        }

        /// <summary>
        /// Finds a Device in the Node Collection or the discovered node collections and 
        /// extracts the device admin password.
        /// </summary>
        /// <param name="deviceAddress">Address of the device to extract password.</param>
        /// <returns></returns>
        private static byte[] GetDevicePassword(ushort deviceAddress)
        {
            if (NodeCollectionManager.Instance != null)
            {
                Node storageNode = NodeCollectionManager.Instance.GetNodeByAddress(deviceAddress);
                if (storageNode != null && storageNode.NodeManager != null)
                    return storageNode.NodeManager.AdminPassword;
                OnlineNode onlineNode = NodeCollectionManager.Instance.DiscoveryManager.GetOnlineNode(deviceAddress);
                if(onlineNode != null)
                    return onlineNode.AdminPassword;
            }
            return MD5HashPassword.EmptyPassword;
        }
        /// <summary>
        /// Only configured nodes are checked here. A device known only to the discovery manager
        /// counts as empty here even when IsControlled reports it as controlled.
        /// </summary>
        private static bool DeviceAdminPasswordIsEmpty(ushort deviceAddress)
        {
            Node storageNode = NodeCollectionManager.Instance.GetNodeByAddress(deviceAddress);
            return storageNode == null ||storageNode.NodeManager == null || MD5HashPassword.IsEmpty(storageNode.NodeManager.AdminPassword);
        }
        /// <summary>
        /// Opposite of DeviceAdminPasswordIsEmpty on a missing NodeManager: this returns false in
        /// that case rather than true.
        /// </summary>
        private static bool PasswordIsEmpty(Node storageNode)
        {
            if (storageNode.NodeManager == null)
                return false;
            return MD5HashPassword.IsEmpty(storageNode.NodeManager.AdminPassword);
        }
        private static void SetOnlineNodeAccess(SAUser user, OnlineNode oNode)
        {
        }

        /// <summary>
        /// Runs from the NodeOnline event. It acts only when the online address matches a
        /// configured root node and a user is logged in.
        /// </summary>
        private static void SetOnlineNodeAccessForCurrentUser(OnlineNode oNode)
        {
            Node storageNode = NodeCollectionManager.Instance.GetNodeByAddress(oNode.NodeAddress);

            if (storageNode != null && CurrentSession.CurrentUser != null)
                SetNodeAccess(CurrentSession.CurrentUser, storageNode);
        }
        /// <summary>
        /// Secures the nodes in the current session for the current user.
        /// </summary>
        public static void SetAccessForCurrentUser()
        {
            if (CurrentSession.CurrentUser != null)
                SetAccess(CurrentSession.CurrentUser);
        }
        /// <summary>
        /// Every root node ends up firing at least one FireNodeAccessChanged through SetNodeAccess.
        /// </summary>
        private static void SetAccess(SAUser user)
        {
            foreach (Node node in NodeCollectionManager.Instance.RootNodeCollection)
            {
                SetNodeAccess(user, node);
            }
        }

        /// <summary>
        /// An admin user is checked through ValidatePassword with the admin user's own hash, so the
        /// node's matching role is computed. Any other user gets Authenticate on the node only when
        /// the session's admin user would open it. NodeAccessChanged is always fired at the end, so
        /// a node whose role also changed inside ValidatePassword fires twice.
        /// </summary>
        private static void SetNodeAccess(SAUser user, Node node)
        {
            //is attempting to log in as administrator.  Who knows if its correct.
            if (user.IsAdmin())
                ValidatePassword(node.Address, user.UserPassword);
            else if (AuthenticateAdmin(node))
                user.Authenticate(node.Address);
            NodeCollectionManager.Instance.FireNodeAccessChanged(node);
        }

        /// <summary>
        /// Returns false when the session has no admin user and true when the node is unsecured.
        /// Otherwise it compares the admin user's hash with the node's admin hash.
        /// </summary>
        private static bool AuthenticateAdmin(Node node)
        {
            if (CurrentSession.AdminUser == null)
                return false;
            if (MD5HashPassword.IsEmpty(node.NodeManager.AdminPassword))
                return true;
            return CurrentSession.AdminUser.UserPassword.CompareHash(node.NodeManager.AdminPassword);
        }
        /// <summary>
        /// A node that is already ready is handled at once. A busy node is handled later when its
        /// busy status clears. In both cases the node also reapplies access each time its devices
        /// finish loading.
        /// </summary>
        private static void AddDeviceNodeHandler(Node node)
        {
            if (!node.Busy)
            {
                Instance.NodeBusyStatusChanged(node);
            }
            else
            {
                node.NodeBusyStatusChanged += new Node.NodeBusyStatusChangedHandler(Instance.NodeBusyStatusChanged);
            }
            node.NodeDeviceLoadedEvent += new Node.NodeDeviceLoadedHandler(node_NodeDeviceLoadedEvent);
        }

        /// <summary>
        /// acutally process the ready notification.
        /// </summary>
        /// <param name="node">The device node ready to use.</param>
        void NodeBusyStatusChanged(Node node)
        {
            if (!node.Busy)
            {

                    SetNodeAccess(CurrentSession.CurrentUser, node);
                    node.NodeBusyStatusChanged -= new Node.NodeBusyStatusChangedHandler(Instance.NodeBusyStatusChanged);
                

            }
        }

        /// <summary>
        /// Copies the node's four role slots into the session: permission word, password hash and
        /// name for roles A to D, one AddRole call each. A node whose NodeManager is not yet
        /// present contributes nothing.
        /// </summary>
        public static void CollectDeviceRolesForSession(SASession session, Node node)
        {
            if (node.NodeManager == null)
                return;
            SARole              myRole = session.AddRole(node.Address, AccessControlInfo.RoleIndex.RoleA);
            DeviceRole          myDeviceRole = myRole.GetDeviceRoleForDevice(node.Address);
            myDeviceRole.Permissions = node.NodeManager.DevFuncPermsA;
            myDeviceRole.RolePassword.SetPassword(node.NodeManager.UserPasswordA);
            myDeviceRole.RoleName = node.NodeManager.UserNameA;
            
            myRole       = session.AddRole(node.Address, AccessControlInfo.RoleIndex.RoleB);
            myDeviceRole = myRole.GetDeviceRoleForDevice(node.Address);
            myDeviceRole.Permissions = node.NodeManager.DevFuncPermsB;
            myDeviceRole.RolePassword.SetPassword(node.NodeManager.UserPasswordB);
            myDeviceRole.RoleName = node.NodeManager.UserNameB;
            
            myRole       = session.AddRole(node.Address, AccessControlInfo.RoleIndex.RoleC);
            myDeviceRole = myRole.GetDeviceRoleForDevice(node.Address);
            myDeviceRole.Permissions = node.NodeManager.DevFuncPermsC;
            myDeviceRole.RolePassword.SetPassword(node.NodeManager.UserPasswordC);
            myDeviceRole.RoleName = node.NodeManager.UserNameC;
            
            myRole       = session.AddRole(node.Address, AccessControlInfo.RoleIndex.RoleD);
            myDeviceRole = myRole.GetDeviceRoleForDevice(node.Address);
            myDeviceRole.Permissions = node.NodeManager.DevFuncPermsD;
            myDeviceRole.RolePassword.SetPassword(node.NodeManager.UserPasswordD);
            myDeviceRole.RoleName = node.NodeManager.UserNameD;
        }
        /// <summary>
        /// Applies the current user's access to a node once its devices have been loaded.
        /// </summary>
        /// <param name="node">The configured device node. Includes a RootDevice with configured children..</param>
        static bool node_NodeDeviceLoadedEvent(Node node)
        {
            SetNodeAccess(CurrentSession.CurrentUser, node);
            return true;
        }

        /// <summary>
        /// Only registers the four role entries in the session for this address. Unlike
        /// CollectDeviceRolesForSession, it copies none of the node's names, passwords or
        /// permissions.
        /// </summary>
        public static void CollectAndClearDeviceRolesForSession(SASession session, Node node)
        {
            if (node.NodeManager == null)
                return;
            session.AddRole(node.Address, AccessControlInfo.RoleIndex.RoleA);
            session.AddRole(node.Address, AccessControlInfo.RoleIndex.RoleB);
            session.AddRole(node.Address, AccessControlInfo.RoleIndex.RoleC);
            session.AddRole(node.Address, AccessControlInfo.RoleIndex.RoleD);
 
        }
        /// <summary>
        /// The current user's authenticated role on the removed node drops to Unauthorized, and a
        /// notification fires only if that changes something. The device-loaded subscription made
        /// in AddDeviceNodeHandler is then removed.
        /// </summary>
        private static void RemoveDeviceNodeHandler(Node node)
        {
            NodeCollectionManager nodeCollection = NodeCollectionManager.Instance;
            if(CurrentSession.CurrentUser.SetAuthenticatedRoleIndex( node.Address, AccessControlInfo.RoleIndex.Unauthorized))
            {
                nodeCollection.FireNodeAccessChanged(node);
            }
            AccessControlInfo.RoleIndex removedRole = CurrentSession.CurrentUser.GetRoleIndex(node.Address);
            
            node.NodeDeviceLoadedEvent -= new Node.NodeDeviceLoadedHandler(node_NodeDeviceLoadedEvent);
        }

        /// <summary>
        /// Moves every user's role entries from the old address to the new one before notifying, so
        /// listeners see roles under the new address.
        /// </summary>
        private static void DeviceAddressChangedHandler(ushort nodeAddressOld, ushort nodeAddressNew)
        {
            CurrentSession.ReaddressUserRoles(nodeAddressOld, nodeAddressNew);
            SendNodeAccessChanged(nodeAddressNew);
        }

        /// <summary>
        /// Nothing is fired when no configured node exists at the new address, for example a device
        /// known only to the discovery manager.
        /// </summary>
        private static void SendNodeAccessChanged(ushort nodeAddressNew)
        {
            Node n = NodeCollectionManager.Instance.GetNodeByAddress(nodeAddressNew);
            if(n != null)
            {
                NodeCollectionManager.Instance.FireNodeAccessChanged(n);
            }
        }


        /// <summary>
        /// Handles discovery-side readdressing exactly like node readdressing.
        /// </summary>
        private static void DiscoveryManager_AddressChanged(ushort nodeAddressOld, ushort nodeAddressNew)
        {
            CurrentSession.ReaddressUserRoles(nodeAddressOld, nodeAddressNew);
            SendNodeAccessChanged(nodeAddressNew);
        }
        /// <summary>
        /// Some node has had its password changed, presuming the change is not through the
        /// access control UI, change the user
        /// </summary>
        /// <param name="nodeAddress"></param>
        /// <param name="adminPassword"></param>
        private static void AdminPasswordChangedHandler(ushort nodeAddress, byte[] adminPassword)
        {
            Node storageNode = NodeCollectionManager.Instance.GetNodeByAddress(nodeAddress);
            if (storageNode == null ||storageNode.Busy)
                return;
            if (CurrentSession.CurrentUser == null)
                return;
            SetNodeAccess(CurrentSession.CurrentUser, storageNode);
            
        }
        /// <summary>
        /// Reset all the device level Access control
        /// </summary>
        /// <param name="allAttributes">Tells caller to reset all ACAttributes, when false, roles and passwords are left alone.</param>
        public static void ResetACForAllDevices(Boolean allAttributes)
        {
            foreach (Node node in NodeCollectionManager.Instance.RootNodeCollection)
            {
                if (node != null)
                {
                    ResetAccessControlForNode(node, allAttributes, allAttributes);
                }
            }
        }

        /// <summary>
        /// Reset the access control information for a device.
        /// </summary>
        /// <param name="devNode">Node administrating the device to be modified.</param>
        /// <param name="clearAllACAttributes">Signals caller to remove all of the AC attributes when true.</param>
        /// <param name="clearRoles">Switch to clear device names and role attributes.</param>
        private static void ResetAccessControlForNode(Node devNode, Boolean clearAllACAttributes, Boolean clearRoles)
        {
            if (devNode != null && devNode.VirtualDevices.Count > 0)
            {
                if (devNode.NodeManager != null)
                {
                    // A single 16-byte array is assigned to the admin field and, when clearRoles
                    // is set, to all four role-password fields. They therefore share one instance.
                    byte[] zeroPassword = new byte[16];
                    // The discovery manager is updated before the local NodeManager, so both
                    // copies hold the same cleared value once this block ends.
                    NodeCollectionManager.Instance.DiscoveryManager.ChangeAdminPassword(devNode.Address, zeroPassword);
                    devNode.NodeManager.AdminPassword = zeroPassword;
                    if(clearRoles)
                    {
                        devNode.NodeManager.UserNameA = string.Empty;
                        devNode.NodeManager.UserNameB = string.Empty;
                        devNode.NodeManager.UserNameC = string.Empty;
                        devNode.NodeManager.UserNameD = string.Empty;
                        // The names notification fires before the password and permission fields
                        // are written. The passwords and functions notifications come after all
                        // eight fields are set.
                        devNode.NodeManager.FireChangeNotification(null, (ulong)eNodeManagerChangeType.AccessRightsNames);
                        devNode.NodeManager.UserPasswordA = zeroPassword;
                        devNode.NodeManager.UserPasswordB = zeroPassword;
                        devNode.NodeManager.UserPasswordC = zeroPassword;
                        devNode.NodeManager.UserPasswordD = zeroPassword;
                        devNode.NodeManager.DevFuncPermsA = 0;
                        devNode.NodeManager.DevFuncPermsB = 0;
                        devNode.NodeManager.DevFuncPermsC = 0;
                        devNode.NodeManager.DevFuncPermsD = 0;
                        devNode.NodeManager.FireChangeNotification(null, (ulong)eNodeManagerChangeType.AccessRightsPasswords);
                        devNode.NodeManager.FireChangeNotification(null, (ulong)eNodeManagerChangeType.AccessRightsFunctions);
                    }

                    if (CurrentSession.CurrentUser.SetAuthenticatedRoleIndex(devNode.Address, AccessControlInfo.RoleIndex.Unauthorized))
                    {
                        NodeCollectionManager.Instance.FireNodeAccessChanged(devNode);
                    }
                }
                foreach (VirtualDevice dev in devNode.VirtualDevices)
                {
                    if (clearAllACAttributes)
                    {
                        if (dev.Objects.Count > 0)
                        {
                            // Nested objects are walked with an explicit stack rather than
                            // recursion. For example, for object X holding Y: the top collection
                            // is popped and X's variables are zeroed, X's children are pushed,
                            // then Y's variables are zeroed. Order does not matter because every
                            // value becomes 0.
                            Stack<IEnumerable> objectStack = new Stack<IEnumerable>();
                            objectStack.Push(dev.Objects.AddressOrderedCollection);
                            while (objectStack.Count > 0)
                            {
                                IEnumerable addrObjCollection = objectStack.Pop();

                                foreach (Object teltanexObj in addrObjCollection)
                                {
                                    foreach (StateVariable sv in teltanexObj.StateVariables.IDOrderedCollection)
                                    {
                                        sv.AccessRights = 0;
                                    }
                                    if (teltanexObj.Objects.Count > 0)
                                        objectStack.Push(teltanexObj.Objects.NameOrderedCollection);
                                }
                            }
                        }
                        foreach (StateVariable sv in dev.StateVariables.IDOrderedCollection)
                        {
                            sv.AccessRights = 0;
                        }
                    }
                    // This fires once per virtual device, so a node with three virtual devices
                    // raises three password notifications, even when no attributes were cleared.
                    if (devNode.NodeManager != null)
                        devNode.NodeManager.FireChangeNotification(null, (ulong)eNodeManagerChangeType.AccessRightsPasswords);
                }    
            }
        }
        /// <summary>
        /// Writes the admin password subject to the IsAdmin check. It then blocks the calling
        /// thread, retrying ChangeNodeRoleInformation every 100 ms until it returns true.
        /// </summary>
        private static void SetAccessControlForNode(Node devNode, MD5HashPassword adminPassword, List<DeviceRole> roleInfo)
        {
            if (devNode != null && devNode.NodeManager != null)
            {
                SetNodePassword(devNode, adminPassword.PasswordHash);
                while (!NodeCollectionManager.Instance.ChangeNodeRoleInformation(devNode.Address, roleInfo ))
                {
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// Tells if the requested action on a device is permitted. Should be called before any GUI stuff is done.
        /// </summary>
        /// <param name="deviceAddress">The device (actually the node) owning the device/object's SV</param>
        /// <param name="requestedPermission">The permission requested.</param>
        /// <returns></returns>
		public bool IsAllowedDeviceFunction( ushort deviceAddress, eNmPermissions requestedPermission)
		{
            NodeCollectionManager nodeCollection = NodeCollectionManager.Instance;
            AccessControlInfo.RoleIndex deviceRole = CurrentSession.CurrentUser.GetAuthenticatedRoleIndex(deviceAddress);
            //nodeManager is not present until the device has been entirely configured
            // during startup and other advanced operations
            if (deviceRole == AccessControlInfo.RoleIndex.Unauthorized && !nodeCollection.IsDeviceLocked(deviceAddress))
                return true; 
            Node devNode = nodeCollection.GetNodeByAddress(deviceAddress);
            return devNode != null && CheckPoint.IsDoable(deviceAddress, requestedPermission, devNode.NodeManager != null ? devNode.NodeManager.DevFuncPerms : new eNmPermissions[4]);
            
		}
        /// <summary>
        /// Finds a discovered device using it address and updates its password when it is out of 
        /// synch with the corresponding Node.
        /// </summary>
        /// <param name="device">Node collection root Node representing the device.</param>
        public static void UpdateOnlinePasswordFromOfflinePassword(Node device)
        {
            OnlineNode onlineNode = NodeCollectionManager.Instance.DiscoveryManager.GetOnlineNode(device.Address);
            if (onlineNode != null && device.NodeManager != null)
            {
                MD5HashPassword offlinePassword = new MD5HashPassword(device.NodeManager.AdminPassword);
                if (!offlinePassword.CompareHash(onlineNode.AdminPassword))
                {
                    NodeCollectionManager.Instance.DiscoveryManager.ChangeAdminPassword(onlineNode.NodeAddress, offlinePassword.PasswordHash);
                }
            }
        }
        #region Data Serialization
        /// <summary>
        /// Save access control information to XML document writer.
        /// </summary>
        /// <param name="w">XMLWriter used to store AccessControl informatin in XML form.</param>
        /// <returns>True when successfull, false otherwise.</returns>
        public static bool ToXml(XmlTextWriter w)
        {
            try
            {
                // The blob is built before any element is started. A serialization failure
                // therefore leaves nothing written to the writer.
                byte[] accessControlData = SerializeACIData();

                w.WriteStartElement("DataAccessControl");
                w.WriteAttributeString("Version", _acmVersion.ToString());
                w.WriteStartElement("ACIData");
                // Len is the byte count of the decoded blob, not the length of the base64 text.
                w.WriteAttributeString("Len", accessControlData.Length.ToString());
                w.WriteBase64(accessControlData, 0, accessControlData.Length);
                w.WriteEndElement();

                WriteUserRoleTemplate(w);
                w.WriteEndElement();
            }
            catch (Exception exc)
            {
                throw new Exception(string.Format("Unable to write access control information to xml document.  Error was:  {0}", RenriRa.dumpException(exc)));
            }
            return false;
        }

        /// <summary>
        /// The session is converted to AccessControlInfo and binary-formatted into a memory buffer.
        /// A 20-byte HMAC-SHA1 code from ComputeHash on that buffer is appended after the
        /// serialized object. DeserializeACIData reads the object first and then the 20 bytes that
        /// follow it.
        /// </summary>
        private static byte[] SerializeACIData()
        {
            byte[] dataBlock = null;
            BinaryFormatter serializer = new BinaryFormatter();
            MemoryStream serializationBuffer = new MemoryStream();
            AccessControlInfo serializationInfo = ConvertACMToACI();

            serializer.Serialize(serializationBuffer, serializationInfo);

            byte[] key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
            HMACSHA1 sha1 = new HMACSHA1(key);
            byte[] hashCode = sha1.ComputeHash(serializationBuffer);
            serializationBuffer.Write(hashCode, 0, hashCode.Length);
            dataBlock = serializationBuffer.ToArray();
            return dataBlock;
        }

        /// <summary>
        /// Writes user role template to xml data file.
        /// </summary>
        /// <param name="w">XMLWriter used to store AccessControl informatin in XML form.</param>
        private static void WriteUserRoleTemplate(XmlTextWriter w)
        {
            //Copy template to Byte array
            byte[] rawBinaryFile = CurrentSession.SerializeSessionTemplate();

            //Designate values for SessionTemplate attributes
            int lengthOfArray = 0;
            // NumRoles counts entries in the session's template array, not users in the session.
            int numOfUsers = 0;

            //Assign actual values assuming that rawBinaryFile is not null
            if (rawBinaryFile != null)
            {
                lengthOfArray = rawBinaryFile.Length;
                numOfUsers = CurrentSession.userRoleTemplate.Length;
            }

            //write out session template to xml file.
            w.WriteStartElement("UserRoleTemplate");
            w.WriteAttributeString("Mode", CurrentSession.CurrentMode.ToString());
            w.WriteAttributeString("NumRoles", numOfUsers.ToString() );
            w.WriteAttributeString("Len", lengthOfArray.ToString());
            if (lengthOfArray > 0)
            {
                w.WriteBase64(rawBinaryFile, 0, rawBinaryFile.Length);
            }
            w.WriteEndElement();
        }

        /// <summary>
        /// Loads the device data for the venue. Includes deserialization.
        /// </summary>
        /// <param name="venueReader">XMLReader that holds accessControl xml node.</param>
        /// <returns>True when successfull, false otherwise.</returns>
        public static bool FromXml(XmlTextReader venueReader)
        {
            bool accessControlLoaded = false;
            byte[] rawInDataBuffer = null;
            string version = "";
            // This stays at its zero value in the older layout and whenever no Mode attribute is
            // read.
            acConfigMode importMode = 0;
            //needed to support simulation.  
            while (venueReader.Name != "DataAccessControl")
            {
                venueReader.Read();
            }
            if (venueReader.NodeType == XmlNodeType.Element && venueReader.Name == "DataAccessControl" && !venueReader.IsEmptyElement)
            {
                try
                {
                    version = venueReader.GetAttribute("Version");
                    if (!string.IsNullOrEmpty(version) && (version == _acmVersion))
                    {
                        venueReader.ReadStartElement("DataAccessControl");
                        int rawEncodedSize = 0;
                        // Read after moving past the DataAccessControl start tag, so Len comes
                        // from the ACIData element.
                        string sizeAttribute = venueReader.GetAttribute("Len");
                        if (!string.IsNullOrEmpty(sizeAttribute))
                            rawEncodedSize = Convert.ToInt32(sizeAttribute);

                        venueReader.ReadStartElement("ACIData");
                        rawInDataBuffer = new byte[rawEncodedSize];
                        string base64Text = venueReader.ReadString();
                        // The array sized from Len is replaced by the decoded bytes, so the result
                        // length always comes from the base64 text.
                        rawInDataBuffer = Convert.FromBase64String(base64Text);
                        venueReader.ReadEndElement();
                        importMode = ReadUserRoleTempate(venueReader);
                        venueReader.ReadEndElement();
                    }
                    else
                    {
                        // In the older layout, Len is read from DataAccessControl itself before
                        // the reader moves inside it.
                        int rawEncodedSize = 0;
                        string sizeAttribute = venueReader.GetAttribute("Len");
                        if (!string.IsNullOrEmpty(sizeAttribute))
                            rawEncodedSize = Convert.ToInt32(sizeAttribute);

                        venueReader.ReadStartElement("DataAccessControl");
                        rawInDataBuffer = new byte[rawEncodedSize];
                        string base64Text = venueReader.ReadString();
                        rawInDataBuffer = Convert.FromBase64String(base64Text);
                    }
                }
                catch (Exception exc)
                {   //console outputs
                    // If the blob was already decoded when a later step threw, the blob still
                    // reaches DeserializeACIData, along with whatever importMode had been read by
                    // then.
                    Console.WriteLine(exc.ToString());
                }

                if (rawInDataBuffer != null)
                {
                    DeserializeACIData(rawInDataBuffer,importMode);
                    accessControlLoaded = true;
                }
            }

            
            return accessControlLoaded;
        }

        /// <summary>
        /// Reads Mode (parsed as an enum name, ignoring case), NumRoles and Len, then decodes the
        /// base64 content. XmlException and SystemException are written to the console and
        /// swallowed. The session template is replaced only when bytes were decoded and NumRoles is
        /// positive. For example, NumRoles="0" leaves the template untouched even when content is
        /// present.
        /// </summary>
        private static acConfigMode ReadUserRoleTempate(XmlTextReader venueReader)
        {
            acConfigMode newMode = 0;
            byte[] tempArray = null;
            int tempArrayLength = 0;
            int numUserRoles = 0;

            try
            {
                //get attribute information from template header
                string ModeAttribute = venueReader.GetAttribute("Mode");
                if (!string.IsNullOrEmpty(ModeAttribute))
                {
                    newMode = (acConfigMode)Enum.Parse(typeof(acConfigMode), ModeAttribute, true);
                }

                ModeAttribute = venueReader.GetAttribute("NumRoles");
                if (!string.IsNullOrEmpty(ModeAttribute))
                {
                    numUserRoles = System.Convert.ToInt32(ModeAttribute);
                }

                ModeAttribute = venueReader.GetAttribute("Len");
                if (!string.IsNullOrEmpty(ModeAttribute))
                {
                    tempArrayLength = Convert.ToInt32(ModeAttribute);
                }

                //move reader onto data value
                venueReader.ReadStartElement("UserRoleTemplate");
                // Replaced two lines later by the decoded bytes, so Len does not bound the result.
                tempArray = new byte[tempArrayLength];

                //read data contents
                string base64Text = venueReader.ReadString();
                tempArray = Convert.FromBase64String(base64Text);
            }
            catch (XmlException exc)
            {   //console outputs
                Console.WriteLine(exc.ToString());
            }
            catch (SystemException exc)
            {   //console outputs
                Console.WriteLine(exc.ToString());
            }

            //if rawInDataBuffer is null or numUserRoles is zero no inner data is present to process.
            if (tempArray != null && numUserRoles > 0)
            {
                //update session template for current session
                CurrentSession.userRoleTemplate = new UserRoleTuple[numUserRoles];

                BinaryFormatter deserializer = new BinaryFormatter();
                // UserRoleTemplateBinder decides which types the formatter may resolve while
                // reading the template.
                deserializer.Binder = new UserRoleTemplateBinder();
                MemoryStream deserializationBuffer = new MemoryStream(tempArray);

                CurrentSession.userRoleTemplate = (UserRoleTuple[])deserializer.Deserialize(deserializationBuffer);
            }

            return newMode;

        }

        /// <summary>
        /// Deserializes the AccessControlInfo through AccessControlInfoBinder and reads the 20
        /// stored bytes that follow it. It then re-serializes the object into a fresh stream and
        /// compares a newly computed code with the stored one through MD5HashPassword.AreEqual. A
        /// mismatch throws. A match rebuilds the session through ConvertACItoACM. Every exception
        /// is rethrown with a wrapped message, and false is returned only for null input.
        /// </summary>
        private static bool DeserializeACIData(byte[] inputData, acConfigMode acMode)
        {
            try
            {
                if (inputData != null)
                {
                    MemoryStream backingBuffer = new MemoryStream(inputData);
                    backingBuffer.Seek(0, SeekOrigin.Begin);
                    BinaryFormatter deserializer = new BinaryFormatter();
                    deserializer.Binder = new AccessControlInfoBinder();

                    AccessControlInfo deserializedData = (AccessControlInfo)deserializer.Deserialize(backingBuffer);
                    // HMAC-SHA1 produces 20 bytes, which is the size of the trailer that
                    // SerializeACIData appends.
                    byte[] streamHash = new byte[20];
                    backingBuffer.Read(streamHash, 0, 20);
                    // The check is computed from a fresh serialization of the decoded object, not
                    // from the input bytes. It therefore relies on the formatter producing the
                    // same bytes for the same object.
                    backingBuffer = new MemoryStream();
                    deserializer.Serialize(backingBuffer, deserializedData);

                    byte[] key = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                    HMACSHA1 sha1 = new HMACSHA1(key);
                    byte[] hashCode = sha1.ComputeHash(backingBuffer);
                    if(!MD5HashPassword.AreEqual(hashCode, streamHash, 19))
                    {
                        deserializedData.loadFailed = true;
                        throw new Exception("Unable to read in access control information from xml document.  Document has been modified");
                    }
                    //create the new current session.
                    ConvertACItoACM(deserializedData, acMode);

                    return true;
                }
            }
            catch (Exception exc)
            {
                string s = string.Format("Unable to read in access control information from xml document.  Error was:  {0}", RenriRa.dumpException(exc));
                throw new Exception(s);
            }
            return false;
        }

        /// <summary>
        /// The admin user is not stored in the user list. Only its hash is stored, in
        /// venuePasswordHash0, which ConvertACItoACM later uses to decide whether to activate. When
        /// the current user is not an admin, currentUser is set to the first stored user.
        /// </summary>
        private static AccessControlInfo ConvertACMToACI()
        {
            AccessControlInfo outputInstance = new AccessControlInfo();
            outputInstance.loaded = true;
            outputInstance.saved = true;
            outputInstance.loadFailed = false;
            outputInstance.accessControlEnabled = CheckPoint.IsAccessControlEnabled();
            SAUser adminUser = CurrentSession.FindUserByName(SAUser.ADMIN_USER_NAME);
            if(adminUser != null)
                outputInstance.venuePasswordHash0 = adminUser.UserPassword.PasswordHash;
            outputInstance.LoginSuccessful = false;
            ConvertACMUsersToACIUsers( outputInstance);
            if (!CurrentSession.CurrentUser.IsAdmin())
                outputInstance.currentUser = (AccessControlUserInfo)outputInstance.users[0];
            return outputInstance;
         }

        /// <summary>
        /// The admin user is skipped. Each other user's name, hash, panel settings and GUI-function
        /// flags are copied, along with each root node where the user's assigned role is not
        /// Unauthorized. As a side effect the user's role table is cleared and rewritten from the
        /// collected list. If that user is current, SetAccess reruns, so saving can fire
        /// node-access notifications.
        /// </summary>
        private static void ConvertACMUsersToACIUsers(AccessControlInfo outputInstance)
        {
            foreach (SAUser user in CurrentSession.UserList)
            {
                AccessControlUserInfo tempUser = new AccessControlUserInfo();
                if (tempUser != null && user.UserName != SAUser.ADMIN_USER_NAME)//already handled.
                {
                    tempUser.userName = user.UserName;
                    tempUser.passwordHash = user.UserPassword.PasswordHash;
                    tempUser.customPanelStartup = user.StartupPanel;
                    tempUser.isStartupPanelHome = user.IsStartUpPanelHome;
                    SAUser.CopyHashTable(user.AllowedCustomPanels, tempUser.CustomPanelAllowedList);
                    SAUser.CopyHashTable(user.ModifiableCustomPanels, tempUser.CustomPanelModifyList);

                    // guiFunctions is filled by position, one flag per GuiFunctionNames entry,
                    // with each index cast to GuiFunctionIndexes.
                    for (int i = 0; i < AccessControlInfo.GuiFunctionNames.Length; i++)
                    {
                        tempUser.guiFunctions[i] = user.CanUserDoGuiFunction((GuiFunctionIndexes)i);
                    }
                    ArrayList usersRoleCollections = new ArrayList();
                    foreach (SAUser roleUser in CurrentSession.UserList)
                    {
                        if (roleUser.UserName != SAUser.GUEST_USER_NAME)
                        {
                            foreach (Node n in NodeCollectionManager.Instance.RootNodeCollection)
                        {
                                if (user.GetRoleIndex(n.Address) != AccessControlInfo.RoleIndex.Unauthorized)
                        {
                                    RoleNodeInfo aTuple = new RoleNodeInfo(n.Address, user.GetRoleIndex(n.Address));
                        usersRoleCollections.Add(aTuple);
                    }
                }
                user.ClearRoles();
                            foreach (RoleNodeInfo aNodeRoleTuple in usersRoleCollections)
                {
                                user.SetRoleIndex(aNodeRoleTuple.node, aNodeRoleTuple.role);
                }
                            if (CurrentSession.CurrentUser == user)
                                SetAccess(user);
            }
        }

                    tempUser.deviceRoles = new RoleNodeInfo[usersRoleCollections.Count];
                    usersRoleCollections.CopyTo(tempUser.deviceRoles);

                    // A user that AccessControlInfo refuses is skipped, and the loop continues
                    // with the next user.
                    try
                    {
                        outputInstance.AddUser(tempUser);
                    }
                    catch (Exception exc)
                    {
                        string.Format("Add User exception {0}", RenriRa.dumpException(exc));
                    }
                }

            }//add users end for each
        }

        /// <summary>
        /// A non-empty stored admin hash triggers Activiate, which writes node passwords and logs
        /// in the admin. In that case a mode of none is raised to venue, so for example none plus a
        /// stored hash gives venue. Stored users are then added to the existing session, and only
        /// non-guest users get their saved device roles back.
        /// </summary>
        private static void ConvertACItoACM(AccessControlInfo accessData, acConfigMode acMode)
        {
            //we need to set the appropriate mode.
            if (!MD5HashPassword.IsEmpty(accessData.venuePasswordHash0))
            {
                if (acMode == acConfigMode.none)
                    acMode = acConfigMode.venue;
                Activiate(accessData.venuePasswordHash0);//create the session with venue mode
            }
            CurrentSession.CurrentMode = acMode;
            foreach (AccessControlUserInfo user in accessData.users)
            {
                SAUser acmUser = CurrentSession.AddUser(user);
                if (acmUser.UserName != SAUser.GUEST_USER_NAME)
                {
                    foreach (RoleNodeInfo tuple in user.deviceRoles)
                    {
                        acmUser.SetRoleIndex(tuple.node, tuple.role);
                    }
                }
            }
        }
        /// <summary>
        /// Support for UI. This event is ganerated when the current Session is changed 
        /// the current User is not changed by the session change event
        /// </summary>
        public static event SessionChangedEvent ACSessionChanged
        {
            add
            {
                SessionChangedEvent localevent_InvocationList = _sessionChangedEvent;
                SessionChangedEvent localevent;
                do
                {
                    localevent = localevent_InvocationList;
                    SessionChangedEvent newevent = (SessionChangedEvent)Delegate.Combine(localevent, value);
                    // CompareExchange returns the value the field actually held. The loop ends
                    // only when that equals the value the new delegate was built from.
                    localevent_InvocationList = Interlocked.CompareExchange<SessionChangedEvent>(ref _sessionChangedEvent, newevent, localevent);
                }
                while (localevent_InvocationList != localevent);

            }
            remove
            {
                SessionChangedEvent localevent_InvocationList = _sessionChangedEvent;
                SessionChangedEvent localevent;
                do
                {
                    localevent = localevent_InvocationList;
                    SessionChangedEvent newevent = (SessionChangedEvent)Delegate.Remove(localevent, value);
                    localevent_InvocationList = Interlocked.CompareExchange<SessionChangedEvent>(ref _sessionChangedEvent, newevent, localevent);
                }
                while (localevent_InvocationList != localevent);
            }
        }
        /// <summary>
        /// Backing field for ACSessionChanged, raised by CreateNewSession, Activiate and
        /// Deactivate.
        /// </summary>
        private static SessionChangedEvent _sessionChangedEvent = null;
       
        

        #region Front Panel locking - ACM to NodeColl

        /// <summary>
        /// Applies the same lock state to every node in the list. A null list throws when the
        /// foreach starts.
        /// </summary>
        public static void LockUnlockFrontPanels(List<Node> _selectedDevices, bool lockFP)
        {
            foreach (Node selectedNode in _selectedDevices)
            {
                SetLockFPConfig(selectedNode, lockFP);
            }
        }

        /// <summary>
        /// The panel is locked or unlocked only when its current state differs from the request.
        /// All four role permission words are then overwritten as a whole, becoming 0x1000 when
        /// locking and 0 when unlocking. For example, a DevFuncPermsA with other bits set becomes
        /// exactly 0x1000 after a lock.
        /// </summary>
        private static void SetLockFPConfig(Node device, bool lockFP)
        {
            ILockFrontPanel lockFrontPanelInterface = device.LockFrontPanelInterface;
            if (lockFrontPanelInterface != null)
            {
                // lockFP != false is the same test as lockFP.
                if (!lockFrontPanelInterface.FrontPanelIsLocked && lockFP != false)
                {
                    lockFrontPanelInterface.LockFrontPanel();
                }
                else if (lockFrontPanelInterface.FrontPanelIsLocked && !lockFP)
                {
                    lockFrontPanelInterface.UnlockFrontPanel();
                }
            }
            if (device.NodeManager != null)
            {
                uint perm = (uint)(lockFP ? 0x1000 : 0x0000);
                device.NodeManager.DevFuncPermsA = perm;
                device.NodeManager.DevFuncPermsB = perm;
                device.NodeManager.DevFuncPermsC = perm;
                device.NodeManager.DevFuncPermsD = perm;
                
                device.NodeManager.FireChangeNotification(null, (ulong)eNodeManagerChangeType.AccessRightsFunctions);
            }
        }
        #endregion


        #region Access Control StateVariable.AccessRights - ACM to NodeColl

        /// <summary>
        /// Unknown addresses are skipped. For a known node, the calling thread blocks and retries
        /// every 100 ms until the node collection accepts the role list, which is rebuilt from the
        /// session on each attempt.
        /// </summary>
        private static void SetACRoleInformation(ushort node2Change, SASession dataSession)
        {
            Node myNode = NodeCollectionManager.Instance.GetNodeByAddress(node2Change);
            if (myNode != null)
            {
                while (!NodeCollectionManager.Instance.ChangeNodeRoleInformation(node2Change, GetDeviceRolesFromSession(dataSession, node2Change)))
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Returns roles in the fixed order A, B, C, D, each passed through the DeviceRole
        /// constructor. A null session gives an empty list.
        /// </summary>
        private static List<DeviceRole> GetDeviceRolesFromSession(SASession dataSession, ushort node2Change)
        {
            List<DeviceRole> retVal = new List<DeviceRole>();
            if (dataSession != null)
            {
                DeviceRole roleA = new DeviceRole(dataSession.GetDeviceRoleByDeviceAndRole(node2Change, AccessControlInfo.RoleIndex.RoleA));
                DeviceRole roleB = new DeviceRole(dataSession.GetDeviceRoleByDeviceAndRole(node2Change, AccessControlInfo.RoleIndex.RoleB));
                DeviceRole roleC = new DeviceRole(dataSession.GetDeviceRoleByDeviceAndRole(node2Change, AccessControlInfo.RoleIndex.RoleC));
                DeviceRole roleD = new DeviceRole(dataSession.GetDeviceRoleByDeviceAndRole(node2Change, AccessControlInfo.RoleIndex.RoleD));
                retVal.Add(roleA);
                retVal.Add(roleB);
                retVal.Add(roleC);
                retVal.Add(roleD);
            }
            return retVal;
        }

        #endregion

        #region Access Control StateVariable.AccessRights - ACM to all VirtDevices - Also part of SetAccessControlForNodeMgr

        /// <summary>
        /// Also part of SetAccessControlForNodeMgr
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="grpPrivileges"></param>
        public static void SetSVPrivileges(object sender, Dictionary<ulong, uint> grpPrivileges)
        {
            if (grpPrivileges != null)
            {
                foreach (KeyValuePair<ulong, uint> kv in grpPrivileges)
                {
                    SVAddress svAddr = new SVAddress(kv.Key);
                    StateVariable destSV = GetRealSVFromAddress(svAddr);
                    if (destSV != null)
                    {
                        destSV.AccessRights = (byte)kv.Value;
                        destSV.FireChangeNotification(sender, eSvChangeType.AccessRights);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves the object from the node id and object part, then looks up the state variable
        /// by id. A miss at either step returns null.
        /// </summary>
        public static StateVariable GetRealSVFromAddress(SVAddress svAddr)
        {
            IQNetAddress objAddr = new IQNetAddress(svAddr.NodeId, svAddr.Obj);
            Object tObj = GetObjectFromAddress(objAddr);
            StateVariable retSV = null;
            if (tObj != null && tObj.StateVariables.Contains(svAddr.SVId))
                retSV = tObj.StateVariables[svAddr.SVId];
            return retSV;
        }
        /// <summary>
        /// Searches only configured root nodes. A null address or an unknown node returns null.
        /// </summary>
        private static Object GetObjectFromAddress(IQNetAddress addr)
        {
            if (addr != null)
            {
                Node tn = NodeCollectionManager.Instance.GetNodeByAddress(addr.node);
                if (tn != null)
                {
                    return tn.FindObjectByAddress(addr);
                }
            }
            return null;
        }

        #endregion

        #region Access Control - ACM to NodeColl and all devices. Internally LiGHT - RA, Front Panel Lock, Dev Names, and Roles

        /// <summary>
        /// Session-side data is updated before any device. The template array reference is shared
        /// with inputSession, so both hold the same array, and device roles are copied into the
        /// current session. Each listed device then receives inputSession's roles, blocking until
        /// accepted, and finally the state-variable privileges are applied with Instance as the
        /// sender.
        /// </summary>
        public static void ConfigureAccessControlWithSession(MD5HashPassword admPassword, 
                                                             SASession inputSession, 
                                                             List<Node> deviceList,
                                                             Dictionary<ulong, uint> groupPrivileges)
        {
            //update device role template
            CurrentSession.userRoleTemplate = inputSession.userRoleTemplate;
            CurrentSession.SetDeviceRoleFromSession(inputSession);

            foreach (Node device in deviceList)
            {
                SetACRoleInformation(device.Address, inputSession);
            }
            SetSVPrivileges(Instance, groupPrivileges);
        }
        #endregion

        #region Set User Roles from Template

        /// <summary>
        /// Each template entry writes its name, a hash of its plain-text password and a zero
        /// permission word into the matching role slot. A later entry for the same role overwrites
        /// an earlier one. Role indexes other than A to D change no slot but are still added to the
        /// session. No NodeManager change notification is raised here.
        /// </summary>
        public static void ConfigureUserRolesFromTemplate(Node device, SASession acSession)
        {
            foreach(UserRoleTuple newUserRole in acSession.userRoleTemplate)
            {
                switch (newUserRole.roleIndex)
                {
                    case AccessControlInfo.RoleIndex.RoleA:
                        {
                            device.NodeManager.UserNameA = newUserRole.Name;
                            device.NodeManager.UserPasswordA = MD5HashPassword.hashPassword(newUserRole.Password);
                            device.NodeManager.DevFuncPermsA = 0;
                            break;
                        }
                    case AccessControlInfo.RoleIndex.RoleB:
                        {
                            device.NodeManager.UserNameB = newUserRole.Name;
                            device.NodeManager.UserPasswordB = MD5HashPassword.hashPassword(newUserRole.Password);
                            device.NodeManager.DevFuncPermsB = 0;
                            break;
                        }
                    case AccessControlInfo.RoleIndex.RoleC:
                        {
                            device.NodeManager.UserNameC = newUserRole.Name;
                            device.NodeManager.UserPasswordC = MD5HashPassword.hashPassword(newUserRole.Password);
                            device.NodeManager.DevFuncPermsC = 0;
                            break;
                        }
                    case AccessControlInfo.RoleIndex.RoleD:
                        {
                            device.NodeManager.UserNameD = newUserRole.Name;
                            device.NodeManager.UserPasswordD = MD5HashPassword.hashPassword(newUserRole.Password);
                            device.NodeManager.DevFuncPermsD = 0;
                            break;
                        }                   
                }
                
                //add user to role through session
                acSession.AddUserToRole(device.Address, newUserRole.roleIndex, acSession.FindUserByName(newUserRole.Name));
            }
        }

        /// <summary>
        /// Changes only the session, never the device's NodeManager. An entry whose user AddUser
        /// does not return is skipped, so it gets neither the role nor the membership.
        /// </summary>
        public static void ConfigureSessionUserRolesFromTemplate(Node device, SASession acSession)
        {
            SAUser sessUser;
            foreach (UserRoleTuple newUserRole in acSession.userRoleTemplate)
            {
                sessUser = acSession.AddUser(newUserRole.Name, newUserRole.Password);
                if (sessUser != null)
                {
                    acSession.AddRole(device.Address, newUserRole.roleIndex, newUserRole.Name, newUserRole.Password);
                    acSession.AddUserToRole(device.Address, newUserRole.roleIndex, sessUser);
                }
            }
        }

        #endregion


		#endregion
        
	}//class
}//namespace
