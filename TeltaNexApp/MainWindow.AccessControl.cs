using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.AccessControl;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexEventLog;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The main window's access control: it creates AccessControlManager, configures it (IApplication.ConfigureAccessControl),
    /// logs users in and out of its session and into a device, and keeps its data in the venue files.
    /// </summary>
    public partial class MainWindow
    {
        private static readonly AccessControlInfo.RoleIndex[] _roles = { AccessControlInfo.RoleIndex.RoleA,
            AccessControlInfo.RoleIndex.RoleB, AccessControlInfo.RoleIndex.RoleC, AccessControlInfo.RoleIndex.RoleD };

        private void InitializeAccessControl()
        {
            AccessControlManager.CreateInstance();
            _venueMenu.DropDownItems.Add(new ToolStripSeparator());
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("Access &Control...", null, delegate { ConfigureAccessControl(false); }));
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("Log &In...", null, delegate { LogIn(); }));
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("Log &Out", null, delegate { LogOut(); }));
            _venueMenu.DropDownItems.Add(new ToolStripMenuItem("Log In to De&vice...", null, delegate { LogInToDevice(); }));
        }

        /// <summary>
        /// Asks for the administrator's password and a user, password and device permissions for each of the four roles.
        /// </summary>
        public void ConfigureAccessControl(bool fromRightClick)
        {
            List<string> labels = new List<string>();
            labels.Add("Admin password (none: off)");
            for (int i = 0; i < _roles.Length; i++)
            {
                string role = "Role " + (char)('A' + i);
                labels.AddRange(new string[] { role + " user", role + " password", role + " permissions" });
            }
            string[] answers = Prompt("Access Control", labels.ToArray());
            if (answers == null)
                return;
            List<UserRoleTuple> users = new List<UserRoleTuple>();
            List<eNmPermissions> permissions = new List<eNmPermissions>();
            try
            {
                for (int i = 0; i < _roles.Length; i++)
                {
                    if (answers[1 + 3 * i].Length == 0)
                        continue;
                    users.Add(new UserRoleTuple(answers[1 + 3 * i], answers[2 + 3 * i], _roles[i]));
                    string perms = answers[3 + 3 * i].Length == 0 ? "No_Permssion" : answers[3 + 3 * i];
                    permissions.Add((eNmPermissions)Enum.Parse(typeof(eNmPermissions), perms, true));
                }
            }
            catch (ArgumentException e)
            {
                SetStatus(e.Message);
                return;
            }
            ConfigureAccessControl(answers[0], users.ToArray(), permissions.ToArray());
        }

        /// <summary>
        /// Turns access control on with the administrator's password and the users (one a role) given their role on
        /// every device with that role's permissions: AccessControlManager's template of five users, made into a session
        /// and configured with it. An empty password turns access control off. Only a user who may add and remove users may.
        /// </summary>
        public void ConfigureAccessControl(string adminPassword, UserRoleTuple[] users, eNmPermissions[] permissions)
        {
            if (!CheckPoint.IsAllowedGuiFunction(GuiFunctionIndexes.IsAdmin))
            {
                SetStatus("Only the administrator configures access control");
                return;
            }
            if (adminPassword.Length == 0)
            {
                AccessControlManager.DeactivateCreateNewSession();
                SetStatus("Access control is off");
                return;
            }
            List<Node> devices = NodeCollectionManager.Instance.RootNodeCollection.AllNodesList;
            SASession template = new SASession();
            template.CurrentMode = acConfigMode.FiveUserMode;
            template.userRoleTemplate = users;
            foreach (Node device in devices)
            {
                AccessControlManager.ConfigureSessionUserRolesFromTemplate(device, template);
                for (int i = 0; i < users.Length; i++)
                    template.GetDeviceRoleByDeviceAndRole(device.Address, users[i].roleIndex).DevicePermissions = permissions[i];
            }
            MD5HashPassword admin = new MD5HashPassword(adminPassword);
            AccessControlManager.Activiate(admin.PasswordHash);
            AccessControlManager.ConfigureAccessControlWithSession(admin, template, devices, null);
            SASession session = AccessControlManager.CurrentSession;
            session.CurrentMode = template.CurrentMode;
            foreach (UserRoleTuple u in users)
            {
                SAUser user = session.AddUser(u.Name, u.Password);
                user.SetGuiFunction(GuiFunctionIndexes.IsAdmin, false);
                foreach (Node device in devices)
                    user.SetRoleIndex(device.Address, u.roleIndex);
            }
            IsDirty = true;
            SetStatus("Access control is on");
        }

        private void LogIn()
        {
            string[] answers = Prompt("Log In", "User", "Password");
            if (answers != null)
                LogIn(answers[0], answers[1]);
        }

        /// <summary>
        /// Logs a user of the session in; the devices open to the user's roles.
        /// </summary>
        public bool LogIn(string userName, string password)
        {
            bool loggedIn = AccessControlManager.LoginUser(userName, password);
            SetStatus(loggedIn ? userName + " logged in" : "Wrong user name or password");
            return loggedIn;
        }

        /// <summary>
        /// Makes the session's guest (no password, no roles, no user administration) its current user.
        /// </summary>
        public void LogOut()
        {
            SASession session = AccessControlManager.CurrentSession;
            session.AddUser(SAUser.GUEST_USER_NAME, MD5HashPassword.EmptyPassword).SetGuiFunction(GuiFunctionIndexes.IsAdmin, false);
            session.SetGuestAsCurrentUser();
            AccessControlManager.SetAccessForCurrentUser();
            SetStatus("Logged out");
        }

        private void LogInToDevice()
        {
            string[] answers = Prompt("Log In to Device", "Device password");
            if (answers != null)
                LogInToDevice(SelectedAddress(), answers[0]);
        }

        /// <summary>
        /// Logs the current user into a device with the device's administrator or role password.
        /// </summary>
        public bool LogInToDevice(ushort address, string password)
        {
            bool loggedIn = AccessControlManager.ValidatePassword(address, new MD5HashPassword(password));
            SetStatus(loggedIn ? "Logged in to device " + address : "Wrong device password");
            return loggedIn;
        }

        /// <summary>
        /// A plain form of labelled text boxes; their texts, or null when cancelled.
        /// </summary>
        private string[] Prompt(string title, params string[] labels)
        {
            using (Form ask = new Form())
            {
                TableLayoutPanel table = new TableLayoutPanel();
                table.ColumnCount = 2;
                table.AutoSize = true;
                table.Dock = DockStyle.Fill;
                TextBox[] boxes = new TextBox[labels.Length];
                for (int i = 0; i < labels.Length; i++)
                {
                    boxes[i] = new TextBox();
                    boxes[i].Width = 220;
                    boxes[i].UseSystemPasswordChar = labels[i].EndsWith("password", StringComparison.OrdinalIgnoreCase);
                    table.Controls.Add(new Label { Text = labels[i], AutoSize = true });
                    table.Controls.Add(boxes[i]);
                }
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                ask.Text = title;
                ask.AutoSize = true;
                ask.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                ask.Controls.Add(table);
                ask.Controls.Add(ok);
                ask.AcceptButton = ok;
                if (ask.ShowDialog(this) != DialogResult.OK)
                    return null;
                return Array.ConvertAll(boxes, delegate(TextBox b) { return b.Text; });
            }
        }

        #region Venue files

        /// <summary>
        /// Adds the session's users, roles and passwords to the venue (AccessControlManager.ToXml).
        /// </summary>
        private void ExportAccessControl(XElement venue)
        {
            StringBuilder data = new StringBuilder();
            using (XmlTextWriter w = new XmlTextWriter(new StringWriter(data)))
                AccessControlManager.ToXml(w);
            if (data.Length > 0)
                venue.Add(XElement.Parse(data.ToString()));
        }

        /// <summary>
        /// Starts a new session for the imported venue, with its users and passwords (AccessControlManager.FromXml)
        /// and the roles its devices hold.
        /// </summary>
        private void ImportAccessControl(XElement venue)
        {
            AccessControlManager.CreateNewSession();
            XElement data = venue.Element("DataAccessControl");
            try
            {
                if (data != null)
                    using (XmlTextReader r = new XmlTextReader(new StringReader(data.ToString(SaveOptions.DisableFormatting))))
                        AccessControlManager.FromXml(r);
            }
            catch (Exception e)
            {
                RenriRa.Log(e);
                SetStatus(e.Message);
            }
            foreach (Node node in NodeCollectionManager.Instance.RootNodeCollection.AllNodesList)
                AccessControlManager.CollectDeviceRolesForSession(AccessControlManager.CurrentSession, node);
        }

        #endregion
    }
}
