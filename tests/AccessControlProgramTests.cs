using System.IO;
using NUnit.Framework;
using TELTANEX.VALRIBEX.AccessControl;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexApp;
using Role = TELTANEX.VALRIBEX.AccessControl.AccessControlInfo.RoleIndex;

namespace TELTANEX.VALRIBEX.Tests
{
    /// <summary>
    /// Access control in the program: the main window configures AccessControlManager, logs users in and out,
    /// CheckPoint answers the device's questions and SAEngine decides its lock; venue files carry it all.
    /// </summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA), NonParallelizable]
    public class AccessControlProgramTests
    {
        private MainWindow _window;
        private Node _amp;
        private string _file;

        [SetUp]
        public void SetUp()
        {
            _window = new MainWindow();
            // The window is shown before devices are added, and stays shown for every test;
            // TearDown closes and disposes it.
            _window.Show();
            NodeCollectionManager.Instance.AddRoom(@"\Stage", System.Drawing.Point.Empty);
            _amp = (Node)_window.AddDevice("StubAmp", @"\Stage");
            StorageVenueTests.WhileBusy(_amp);
            // the manager gives the user its access to the device once the device is no longer busy, on the thread that ended it
            for (int i = 0; i < 250 && AccessControlManager.CurrentSession.CurrentUser.GetAuthenticatedRoleIndex(_amp.Address) == Role.RoleInvalid; i++)
                System.Threading.Thread.Sleep(20);
            // GetTempFileName creates an empty file, and the tests overwrite it with a device or
            // venue file; TearDown deletes it.
            _file = Path.GetTempFileName();
        }

        [TearDown]
        public void TearDown()
        {
            _window.Close();
            _window.Dispose();
            File.Delete(_file);
        }

        /// <summary>
        /// Admin "boss"; op in role B may recall presets, ed in role C may recall and store them.
        /// </summary>
        private void Configure()
        {
            // The permission array pairs with the users in order: op (RoleB) gets LoadPreset, and
            // ed (RoleC) gets LoadPreset and StorePreset.
            _window.ConfigureAccessControl("boss",
                new[] { new UserRoleTuple("op", "pw", Role.RoleB), new UserRoleTuple("ed", "pw2", Role.RoleC) },
                new[] { eNmPermissions.LoadPreset, eNmPermissions.LoadPreset | eNmPermissions.StorePreset });
        }

        [Test]
        public void AccessControlTurnsOnAndUsersLogInWithTheirPasswordOnly()
        {
            Configure();
            SASession session = AccessControlManager.CurrentSession;
            Assert.IsTrue(CheckPoint.IsAccessControlEnabled());
            Assert.AreEqual(Role.RoleB, session.FindUserByName("op").GetRoleIndex(_amp.Address));
            Assert.AreEqual("op", _amp.NodeManager.UserNameB);
            Assert.AreEqual((uint)eNmPermissions.LoadPreset, _amp.NodeManager.DevFuncPermsB);
            Assert.IsTrue(new MD5HashPassword("boss").CompareHash(_amp.NodeManager.AdminPassword));

            // Configuring leaves the administrator logged in, so a refused login keeps the admin
            // as the current user.
            Assert.IsFalse(_window.LogIn("op", "boss"));
            Assert.AreEqual(SAUser.ADMIN_USER_NAME, session.CurrentUser.UserName);
            Assert.IsTrue(_window.LogIn("op", "pw"));
            Assert.AreEqual("op", session.CurrentUser.UserName);

            // adding users and configuring are the administrator's (GuiFunctionIndexes.IsAdmin)
            AccessControlManager.AddUser("x", "y");
            Assert.IsNull(session.FindUserByName("x"));
            // As the administrator, an empty admin password turns access control off (see the
            // locked-device test); as op, the call changes nothing.
            _window.ConfigureAccessControl("", null, null);
            Assert.IsTrue(CheckPoint.IsAccessControlEnabled());
            // Logging out falls back to the guest user, not the administrator.
            _window.LogOut();
            Assert.AreEqual(SAUser.GUEST_USER_NAME, session.CurrentUser.UserName);
            Assert.IsTrue(_window.LogIn("Admin", "boss"));
            AccessControlManager.AddUser("x", "y");
            Assert.IsNotNull(session.FindUserByName("x"));
        }

        [Test]
        public void CheckPointAllowsTheDeviceFunctionsOfTheUsersRoleOnly()
        {
            Configure();
            NodeManager nm = _amp.NodeManager;
            _window.LogIn("op", "pw");
            Assert.IsTrue(nm.IsDoable(eNmPermissions.LoadPreset));
            Assert.IsFalse(nm.IsDoable(eNmPermissions.StorePreset));
            _window.LogIn("ed", "pw2");
            Assert.IsTrue(nm.IsDoable(eNmPermissions.StorePreset));
            // The guest has no device function, not even LoadPreset.
            _window.LogOut();
            Assert.IsFalse(nm.IsDoable(eNmPermissions.LoadPreset));
        }

        [Test]
        public void DeviceWithAnAdminPasswordTheSessionDoesNotKnowIsLockedUntilItsAdminLogsIn()
        {
            Configure();
            // The device file is saved while the device holds the admin password hash, so the file
            // carries it.
            Assert.IsTrue(_window.SaveDeviceFile(_amp.Address, _file));
            // Turning access control off also clears the device's admin password, so the device is
            // unlocked until the file restores the hash.
            _window.ConfigureAccessControl("", null, null);
            Assert.IsFalse(CheckPoint.IsAccessControlEnabled());
            Assert.IsTrue(MD5HashPassword.IsEmpty(_amp.NodeManager.AdminPassword));
            NodeCollectionManager ncm = NodeCollectionManager.Instance;
            Assert.IsFalse(ncm.IsDeviceLocked(_amp.Address));

            Assert.IsTrue(_window.OpenDeviceFile(_amp.Address, _file));
            Assert.IsTrue(ncm.IsDeviceLocked(_amp.Address));
            // A wrong password leaves the device locked.
            Assert.IsFalse(_window.LogInToDevice(_amp.Address, "pw3"));
            Assert.IsTrue(ncm.IsDeviceLocked(_amp.Address));
            Assert.IsTrue(_window.LogInToDevice(_amp.Address, "boss"));
            Assert.IsFalse(ncm.IsDeviceLocked(_amp.Address));
        }

        [Test]
        public void VenueKeepsItsUsersRolesAndPasswords()
        {
            Configure();
            // The address is kept because clearing the collection drops _amp; the device is looked
            // up again after the import.
            ushort address = _amp.Address;
            // op is logged in before the export, yet after the import the administrator is
            // current, so the logged-in user is not carried over.
            _window.LogIn("op", "pw");
            _window.ExportVenueFile(_file);
            NodeCollectionManager.Instance.ClearRootNodeCollection();
            _window.ImportVenueFile(_file);

            SASession session = AccessControlManager.CurrentSession;
            Assert.IsTrue(CheckPoint.IsAccessControlEnabled());
            Assert.AreEqual(SAUser.ADMIN_USER_NAME, session.CurrentUser.UserName);
            Assert.AreEqual(Role.RoleC, session.FindUserByName("ed").GetRoleIndex(address));
            DeviceRole roleB = session.GetDeviceRoleByDeviceAndRole(address, Role.RoleB);
            Assert.AreEqual("op", roleB.RoleName);
            Assert.IsTrue(roleB.RolePassword.CompareHash(MD5HashPassword.hashPassword("pw")));
            Assert.AreEqual(eNmPermissions.LoadPreset, roleB.DevicePermissions);
            Assert.AreEqual(acConfigMode.FiveUserMode, session.CurrentMode);
            // The role template keeps the configured users in order, so index 1 is ed.
            Assert.AreEqual("ed", session.userRoleTemplate[1].Name);

            // op with ed's password is refused, so passwords stay bound to their user.
            Assert.IsFalse(_window.LogIn("op", "pw2"));
            Assert.IsTrue(_window.LogIn("op", "pw"));
            Assert.IsFalse(NodeCollectionManager.Instance.GetNodeByAddress(address).NodeManager.IsDoable(eNmPermissions.StorePreset));
        }
    }
}
