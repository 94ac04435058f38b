using System;
using System.IO;
using System.Windows.Forms;
using TELTANEX.VALRIBEX.Storage;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The program's main window: it creates the library's classes, sets them going,
    /// and its menu calls their entry points.
    /// </summary>
    public partial class MainWindow : Form, IApplicationFeedback, ISimpleApplication
    {
        private readonly MenuStrip _menu = new MenuStrip();
        private readonly StatusStrip _statusBar = new StatusStrip();
        private readonly ToolStripStatusLabel _status = new ToolStripStatusLabel();
        private readonly Preferences _prefs;
        private bool _isDirty;

        public MainWindow() : this(false)
        {
        }

        /// <summary>
        /// The program's window starts the event log (RenriRa.Start) before the device tree, which logs from its start on
        /// (going online at the start sets the log's network address).
        /// </summary>
        public MainWindow(bool startLog)
        {
            Text = TeltaNexStrings.APP_NAME;
            _prefs = Preferences.Load(Path.Combine(Application.CommonAppDataPath, "Preferences.xml"));
            Networking.Router.NetworkPrefs = _prefs.Network;
            SAHelper.SetupTeltaNexApplication(TeltaNexStrings.APP_NAME, _prefs, null, null, null, this, null);
            TeltaNexStorage.App = this;
            Width = 1024;
            Height = 700;

            ToolStripMenuItem file = new ToolStripMenuItem("&File");
            file.DropDownItems.Add(new ToolStripMenuItem("E&xit", null, delegate { Close(); }));
            _menu.Items.Add(file);

            ToolStripMenuItem view = new ToolStripMenuItem("&View");
            view.DropDownItems.Add(new ToolStripMenuItem("&Event Log", null, delegate { ShowEventLog(); }));
            view.DropDownItems.Add(new ToolStripMenuItem("Network &Trace", null, delegate { ShowNetworkTrace(); }));
            view.DropDownItems.Add(new ToolStripMenuItem("Network &Adapters", null, delegate { ShowAdapters(); }));
            _menu.Items.Add(view);

            _status.Text = "Ready";
            _statusBar.Items.Add(_status);
            Controls.Add(_statusBar);
            Controls.Add(_menu);
            MainMenuStrip = _menu;
            // the event log keeps its SQL Server Compact file in Application.CommonAppDataPath
            if (startLog)
                RenriRa.Start(TeltaNexStrings.APP_NAME, Application.ProductVersion, this);
            InitializeVenue();
            InitializePresets();
            InitializeAccessControl();
            InitializeFirmware();
            InitializeReaddress();
            InitializeArrays();
            InitializeRest();
            InitializeAvb();
            InitializeOnline();
        }

        /// <summary>
        /// The device tree and its venue view (MainWindow.Venue.cs).
        /// </summary>
        partial void InitializeVenue();

        partial void ShutdownVenue();

        /// <summary>
        /// Opens the event log viewer, fed from the log's database.
        /// </summary>
        private void ShowEventLog()
        {
            TeltaNexEventLogViewer viewer = TeltaNexEventLogViewer.Instance;
            if (!viewer.IsinitializeCalled)
            {
                viewer.Initialize();
                viewer.LogPresenter = new EventLogPresenter(viewer.LogViewCtrl);
            }
            viewer.Show();
            viewer.Activate();
        }

        /// <summary>
        /// Opens the trace window of the program's HiQnet messaging, a window of its own (no parent window).
        /// </summary>
        private void ShowNetworkTrace()
        {
            if (Networking.IQMessaging.GlobalMessaging == null)
                SetStatus("The network is not started");
            else
                Networking.IQMessaging.GlobalMessaging.StartNetworkTrace(IntPtr.Zero);
        }

        /// <summary>
        /// Lists the network adapters (Windows' IP helper); where it can't be called the list stays empty and the status says why.
        /// </summary>
        private void ShowAdapters()
        {
            try
            {
                AdapterInfo.GetAdapters();
            }
            catch (Exception ex)
            {
                SetStatus("The network adapters can't be listed: " + ex.Message);
            }
            Form adapters = new Form();
            adapters.Text = "Network Adapters";
            ListBox list = new ListBox();
            list.Dock = DockStyle.Fill;
            adapters.Controls.Add(list);
            Tester.TestListbox(list);
            adapters.Show(this);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            ShutdownVenue();
            RenriRa.Stop();
        }

        /// <summary>
        /// The program's preferences, read from Preferences.xml in Application.CommonAppDataPath.
        /// </summary>
        public Preferences Prefs
        {
            get { return _prefs; }
        }

        /// <summary>
        /// Whether the venue has changes not yet saved; the title shows it with a star.
        /// </summary>
        public bool IsDirty
        {
            get { return _isDirty; }
            set
            {
                _isDirty = value;
                Text = TeltaNexStrings.APP_NAME + (value ? " *" : "");
            }
        }

        public IWin32Window WindowHandle
        {
            get { return this; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                ShutdownVenue();
            base.Dispose(disposing);
        }

        #region Dialogs

        private string AskText(string title, string text)
        {
            TextBox box = new TextBox();
            box.Text = text;
            box.Dock = DockStyle.Top;
            return AskFor(title, box, delegate { return box.Text.Length > 0 ? box.Text : null; });
        }

        private string Choose(string title, string[] items, string selected)
        {
            ListBox list = new ListBox();
            list.Dock = DockStyle.Fill;
            list.Items.AddRange(items);
            list.SelectedItem = selected;
            return AskFor(title, list, delegate { return list.SelectedItem as string; });
        }

        /// <summary>
        /// A dialog of one field and an OK button; the answer read from the field once OK is clicked, else null.
        /// </summary>
        private string AskFor(string title, Control field, Func<string> answer)
        {
            using (Form ask = new Form())
            {
                Button ok = new Button();
                ok.Text = "OK";
                ok.Dock = DockStyle.Bottom;
                ok.DialogResult = DialogResult.OK;
                ask.Text = title;
                ask.Controls.Add(field);
                ask.Controls.Add(ok);
                ask.AcceptButton = ok;
                return ask.ShowDialog(this) == DialogResult.OK ? answer() : null;
            }
        }

        #endregion

        public void SetStatus(string text)
        {
            _status.Text = text;
        }

        public void DisplayCatastrophic(string text, string caption)
        {
            MessageBox.Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// The name of the venue's device at a node address; empty when there is none.
        /// </summary>
        public string GetDeviceName(ushort node)
        {
            Node device = NodeCollectionManager.Instance.GetNodeByAddress(node);
            return device != null ? device.Name : string.Empty;
        }
    }
}
