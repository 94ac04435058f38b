using System;
using System.ComponentModel;
using System.Windows.Forms;

using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.TeltaNexEventLog.Interfaces;


namespace TELTANEX.VALRIBEX.TeltaNexEventLog
{
	/// <summary>
	/// Provide the end user interface for the EventLog
	/// </summary> 
	public class TeltaNexEventLogViewer : Form
	{
		/// <summary>
		/// Container control
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Holds the reference to the event log view 
		/// </summary>
		private EventLogII _logViewCtrl = null;

		/// <summary>
		/// Flag to identify if the initialize did called
		/// </summary>
		private Boolean _initializeCalled = false;

        /// <summary>
        /// Holds the reference to the event log presenter
        /// </summary>
        private EventLogPresenter _logPresenter = null;


		#region -- constructor, desctructor, initialization

		/// <summary>
		/// Constructor - components are created by Initialize
		/// </summary>
		public TeltaNexEventLogViewer()
		{
		}

		/// <summary>
		/// Clean up all the component used by the this class
		/// </summary>
		/// <param name="disposing">Desctroying all the components in a container</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				// unhook the events generated
				FormClosing -= new System.Windows.Forms.FormClosingEventHandler(TeltaNexEventLogViewer_FormClosing);
				FormClosed -= new System.Windows.Forms.FormClosedEventHandler(TeltaNexEventLogViewer_FormClosed);
				
				// clean up the view
				if(_logViewCtrl != null)
				{
					_logViewCtrl.Dispose();
				}

				// urgent to make sure the view is cleaned up first before this
				components.Dispose();
			}
			// Runs even when components is null, so the form's own handle is still released.
			base.Dispose(disposing);
		}
		#endregion  -- constructor, desctructor, initialization

		#region -- Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(TeltaNexEventLogViewer));
            this._logViewCtrl = new TELTANEX.VALRIBEX.TeltaNexEventLog.EventLogII();
            this.SuspendLayout();
            // 
            // _logViewCtrl
            // 
            this._logViewCtrl.Dock = System.Windows.Forms.DockStyle.Fill;
            this._logViewCtrl.Location = new System.Drawing.Point(0, 0);
            this._logViewCtrl.LogPresenter = null;
            this._logViewCtrl.Name = "_logViewCtrl";
            this._logViewCtrl.Size = new System.Drawing.Size(510, 289);
            this._logViewCtrl.TabIndex = 0;
            // 
            // TeltaNexEventLogViewer
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(510, 289);
            this.Controls.Add(this._logViewCtrl);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TeltaNexEventLogViewer";
            this.Text = "Event Log Viewer";
            this.ResumeLayout(false);

		}

		#endregion -- Windows Form Designer generated code

		#region -- methods

		/// <summary>
		/// Initialize this instance
		/// </summary>
		public void Initialize()
		{
			// This shares the static lock with Instance and FormClosed, so setup does not overlap
			// creation or teardown of the singleton.
			lock (_syncRoot)
			{
				// Each call builds the controls and subscribes the close handlers again, so call
				// this only once per instance. IsinitializeCalled tells callers whether it has
				// already run.
				InitializeComponent();

				// hook up the event since it generates between win forms
				FormClosing += new System.Windows.Forms.FormClosingEventHandler(TeltaNexEventLogViewer_FormClosing);
				FormClosed += new System.Windows.Forms.FormClosedEventHandler(TeltaNexEventLogViewer_FormClosed);

				_initializeCalled = true;

				// if the window state is minimized then restore it to normal
				if (WindowState == FormWindowState.Minimized)
				{
					this.WindowState = FormWindowState.Normal;
				}
			}
		}
		#endregion

		#region -- properties

		/// <summary>
		/// True will be equal to if the initialize method is called, False otherwise
		/// </summary>
		public bool IsinitializeCalled
		{
			get { return _initializeCalled; }
		}
		
		/// <summary>
		/// Gets the reference to the Log view control
		/// </summary>
		public IEventLogView LogViewCtrl
		{
			// Returns null until Initialize has run.
			get { return _logViewCtrl; }
		}

        /// <summary>
        /// Reference to the Log presenter class
        /// </summary>
        public EventLogPresenter LogPresenter
        {
            get { return _logPresenter; }
            set { _logPresenter = value; }
        }
	
		#endregion -- properties

		#region -- Singleton implementation

		/// <summary>
		/// Holds the reference to the instance of the object
		/// </summary>
		private static volatile TeltaNexEventLogViewer _instance = null;

		/// <summary>
		/// Object used for locking instead of a type block
		/// </summary>
		private static object _syncRoot = new Object();

		/// <summary>
		/// Implementation of the singleton pattern to provide the one instance 
		/// required for this class
		/// </summary>
		/// <returns >Reference to the instance of the class</returns>
		public static TeltaNexEventLogViewer Instance
		{
			get
			{
				// Double-checked lock. The volatile field keeps other threads from seeing a
				// half-built instance.
				if (_instance == null)
				{
					lock (_syncRoot)
					{
						if (_instance == null)
						{
							// The constructor builds no controls, so the form handed out here is
							// empty until Initialize runs.
							_instance = new TeltaNexEventLogViewer();
						}
					}
				}
				return _instance;
			}
		}

		#endregion -- Singleton implementation

		#region -- Event handling

		/// <summary>
		/// Overriding the closing so it just hides instead of closing a window
		/// </summary>
		/// <param name="clicked">The window that was clicked on</param>
		/// <param name="e">Event argument by the close event</param>
		private void TeltaNexEventLogViewer_FormClosing(object clicked, FormClosingEventArgs e)
		{
			// Only a close by the user is turned into a hide. Other reasons, such as application
			// exit or shutdown, let the close go ahead, and that raises FormClosed.
			if (e.CloseReason != CloseReason.UserClosing) return;

			// this will hide the window but not close it just to display it later
			this.Visible = false;

			// cancel the close
			e.Cancel = true;
		}

		/// <summary>
		/// Disposes the view and clears the instance so a new one is created next time.
		/// </summary>
		/// <param name="clicked">Pointer to the window</param>
		/// <param name="e">Close argument</param>
		private void TeltaNexEventLogViewer_FormClosed(object clicked, FormClosedEventArgs e)
		{
			lock (_syncRoot)
			{
				// Clearing _instance makes the next Instance call build a new, empty form, so
				// callers must call Initialize on it again.
				if (_initializeCalled && (_instance != null) && (_logViewCtrl != null))
				{
					// clean up the view
					_instance._logViewCtrl.Dispose();
					
					// clear the instance
					_instance = null;
				}
			}
		}
		#endregion -- Event handling
	}
}
