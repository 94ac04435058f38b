using System;
using System.IO;
using System.Xml;
using NUnit.Framework;
using TELTANEX.VALRIBEX.AccessControl;

namespace TELTANEX.VALRIBEX.Tests
{
    [TestFixture]
    public class AccessControlTests
    {
        /// <summary>
        /// The only device given roles here; 0x11 is a device the user has no role on.
        /// </summary>
        const ushort Device = 0x10;

        [Test]
        public void SessionKeepsUsersRolesAndDeviceRoles()
        {
            SASession session = new SASession();
            Assert.AreEqual(SAUser.ADMIN_USER_NAME, session.CurrentUser.UserName);
            Assert.AreEqual(5, session.RoleList.Count);
            Assert.IsFalse(session.AccessControlEnabled);

            SAUser op = session.AddUser("op", "pw");
            session.AddRole(Device, AccessControlInfo.RoleIndex.Role2, "Operator", "rolepw");
            session.AddUserToRole(Device, AccessControlInfo.RoleIndex.Role2, op);

            // User names are matched without regard to case.
            Assert.AreEqual(AccessControlInfo.RoleIndex.Role2, session.GetRoleIndexByDeviceUserName("OP", Device));
            DeviceRole role = session.GetDeviceRoleByDeviceAndRole(Device, AccessControlInfo.RoleIndex.Role2);
            Assert.AreEqual("Operator", role.RoleName);
            Assert.IsTrue(role.RolePassword.CompareHash(MD5HashPassword.hashPassword("rolepw")));

            // The copy does not share users or roles with the original, so deleting op later
            // leaves the copy's role intact.
            SASession copy = new SASession(session);
            Assert.AreEqual(AccessControlInfo.RoleIndex.Role2, copy.GetRoleIndexByDeviceUserName("op", Device));

            session.DeleteUser("op");
            Assert.IsNull(session.FindUserByName("op"));
            // Deleting a user also takes its name out of the device role.
            Assert.IsFalse(role.HasUserName("op"));
            Assert.AreEqual(AccessControlInfo.RoleIndex.Role2, copy.GetRoleIndexByDeviceUserName("op", Device));

            // Giving the administrator a password is what turns access control on.
            session.AddUser(SAUser.ADMIN_USER_NAME, "secret");
            Assert.IsTrue(session.AccessControlEnabled);
        }

        [Test]
        public void LoginTakesTheRightPasswordAndRefusesAWrongOne()
        {
            SASession session = new SASession();
            session.AddUser("op", "pw");
            Assert.IsNotNull(session.FindUserWithCredentailsOf("op", new MD5HashPassword("pw")));
            Assert.IsNull(session.FindUserWithCredentailsOf("op", new MD5HashPassword("nope")));

            AccessControlInfo aci = new AccessControlInfo();
            aci.AddUser(new AccessControlUserInfo("op", "pw", null));
            aci.SetVenuePassword("venue", AccessControlInfo.RoleIndex.RoleAdmin);
            Assert.IsFalse(aci.Login("op", "nope"));
            Assert.IsFalse(aci.LoginSuccessful);
            Assert.IsTrue(aci.Login("op", "pw"));
            Assert.AreEqual("op", aci.currentUser.userName);
            // The administrator logs in with the venue password, not with another user's.
            Assert.IsFalse(aci.Login("Admin", "pw"));
            Assert.IsTrue(aci.Login("Admin", "venue"));
        }

        [Test]
        public void PermissionsFollowTheUsersRoleOnEachDevice()
        {
            AccessControlInfo aci = new AccessControlInfo();
            aci.accessControlEnabled = true;
            aci.currentUser = new AccessControlUserInfo("op", "pw",
                new RoleNodeInfo[] { new RoleNodeInfo(Device, AccessControlInfo.RoleIndex.Role2) });
            // Role2's permissions are taken from index 1 of this array.
            eNmPermissions[] perms = { eNmPermissions.No_Permssion, eNmPermissions.EditConfig, 0, 0 };

            Assert.IsTrue(aci.IsDoable(Device, eNmPermissions.EditConfig, perms));
            Assert.IsFalse(aci.IsDoable(Device, eNmPermissions.StorePreset, perms));
            // DisableAllAccess closes the role even though EditConfig is still set.
            perms[1] |= eNmPermissions.DisableAllAccess;
            Assert.IsTrue(aci.IsDisabled(Device, perms));
            Assert.IsFalse(aci.IsDoable(Device, eNmPermissions.EditConfig, perms));

            // Role2's read bit is 0x02, its write bit 0x20; a device the user has no role on is closed.
            Assert.IsTrue(aci.IsReadable(Device, 0x00));
            Assert.IsFalse(aci.IsReadable(Device, 0x02));
            Assert.IsFalse(aci.IsWritable(Device, 0x20));
            Assert.IsFalse(aci.IsReadable(0x11, 0x00));
            Assert.IsTrue(aci.IsDisabled((ushort)0x11, perms));

            aci.accessControlEnabled = false;
            // With access control off, even a device the user has no role on allows everything.
            Assert.IsTrue(aci.IsDoable(0x11, eNmPermissions.EditConfig, perms));

            SASession session = new SASession();
            SAUser op = session.AddUser("op", "pw");
            session.AddUserToRole(Device, AccessControlInfo.RoleIndex.Role1, op);
            SARole role1 = session.FindRoleByIndex(AccessControlInfo.RoleIndex.Role1);
            Assert.IsTrue(role1.RoleEnabled(Device, "op"));
            // Setting DisableAllAccess on the device role turns the role off for op, and with it
            // every device function.
            role1.GetDeviceRoleForDevice(Device).Permissions = (uint)eNmPermissions.DisableAllAccess;
            Assert.IsFalse(role1.RoleEnabled(Device, "op"));
            Assert.IsFalse(session.IsAllowedDeviceFunction(Device, eNmPermissions.EditConfig));
        }

        [Test]
        public void AccessControlInfoIsSavedAndLoadedAgain()
        {
            AccessControlInfo aci = new AccessControlInfo();
            aci.AddUser(new AccessControlUserInfo("op", "pw", null));
            aci.SetVenuePassword("venue", AccessControlInfo.RoleIndex.RoleAdmin);

            // SaveToFile and LoadFromFile work in the current directory, so a fresh directory
            // keeps them away from real files.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            string cwd = Environment.CurrentDirectory;
            try
            {
                Environment.CurrentDirectory = dir;
                Assert.IsTrue(aci.SaveToFile());
                AccessControlInfo loaded = AccessControlInfo.LoadFromFile();
                Assert.IsTrue(loaded.loaded);
                Assert.IsTrue(loaded.Login("op", "pw"));
            }
            finally
            {
                // The old directory is restored before the delete, so the temporary one is no
                // longer in use when it goes.
                Environment.CurrentDirectory = cwd;
                Directory.Delete(dir, true);
            }

            StringWriter text = new StringWriter();
            XmlTextWriter w = new XmlTextWriter(text);
            aci.ToXml(w);
            // Flushed so the StringWriter holds the whole element before it is read back.
            w.Flush();
            AccessControlInfo fromXml = AccessControlInfo.FromXml(new XmlTextReader(new StringReader(text.ToString())));
            Assert.IsTrue(fromXml.loaded);
            Assert.IsTrue(fromXml.Login("Admin", "venue"));

            // Assert.Throws demands exactly Exception; a subclass thrown here would fail the test.
            Assert.Throws<Exception>(() => AccessControlInfo.FromXml(new XmlTextReader(new StringReader(
                "<DataAccessControl Version=\"1.0.0.0\" Len=\"4\">AAAAAA==</DataAccessControl>"))));
        }
    }
}
