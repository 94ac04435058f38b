using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
//
using TELTANEX.VALRIBEX.AccessControl;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Networking;
using static TELTANEX.VALRIBEX.Networking.Router;
using TELTANEX.VALRIBEX.Storage.AVB;
using TELTANEX.VALRIBEX.Storage.Exceptions;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.FirmwareUpdate;
//
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// This is the main plugin interface iinto the storage engine
	/// all operations that affect the nodecollection go through 
	/// this class.
	/// </summary>
	public class NodeCollectionManager
	{
		private static SAEngine _engine;
		private static DiscoveryManager _discoveryManager;
		private IntPtr _parentHWnd;
		private INetworkPreferences _networkPrefs;
		private static ProductInfoCollection _products;
		private SyncItemCollection _syncRequestor;
		private System.Windows.Forms.Timer _checkFirmwareVersion;
		private bool _networkWizardIsUp;
		private bool _firmwareUpdateIsUp;
		private UserMessageTracker _messageTracker;
		private bool _askToLaunchFirmwareUpdate;
		private bool _overRideAutoPopulate;
		private bool _isInClickRepopulateVenue;
		private System.Windows.Forms.Timer _playClickRepopulateVenue;
		private System.Windows.Forms.Timer _bringVRackIntoVVTimer;
		private System.Windows.Forms.Timer _delayPopulateTimer;
		private bool _loadingXML;
		private bool _matchingDevices;
		public ushort XMLLoadedAddress;
		public bool FileRecentlyOpened;
		public bool OverrideSync;
		private static NodeCollectionManager _Instance;
		private Dictionary<Guid, List<UInt16>> _didSkipVRack = new Dictionary<Guid, List<UInt16>>();
		private List<GUID_BLOCK_TYPE> _unsupportedNodes = new List<GUID_BLOCK_TYPE>();
		private Queue<OnlineNode> _repopulateNetworkItems = new Queue<OnlineNode>();
		private Queue<List<OnlineNode>> _vrackPopulateQueue = new Queue<List<OnlineNode>>();
		private List<OnlineNode> _delayProcessingList = new List<OnlineNode>();
		private List<UInt16> _matchedDeviceList = new List<UInt16>();
		private Dictionary<UInt16, GUID_BLOCK_TYPE> _matchedVRacks = new Dictionary<UInt16, GUID_BLOCK_TYPE>();
		private Status _status = Status.Ready;
		private static IQMessaging _altMessaging = null;
		private static IApplication _app = null;
		private static ISimpleApplication _simpleApp = null;
		private static ISynchronizeInvoke _synchronizer = null;

		//the class instance
		public static NodeCollectionManager Instance
		{
			get { return _Instance; }
		}

		public bool IsInClickRepopulateVenue
		{
			get { return _isInClickRepopulateVenue; }
		}
		
		private DeviceStateChangedHandler DeviceObjectStateChangedEventInternal = null;

		//message hook interface into ARC app
		private ILaunchNetworkingWindows _launchNWWindows = null;
		public ILaunchNetworkingWindows LaunchNWWindows
		{
			get { return _launchNWWindows; }
			set { _launchNWWindows = value; }
		}

		public event DeviceStateChangedHandler DeviceObjectStateChangedEvent
        {
			add { DeviceObjectStateChangedEventInternal += value; }
			remove { DeviceObjectStateChangedEventInternal -= value; }
        }

		// since we do not add/remove nodes directly but instead
		// do so through the NodeCollection container we need 
		// to be able to detect the container changed or to expect
		// to be able to detect manual changes to the root 
		// we simple create the collection in the constructor and
		// add to it with out using the container
		public NodeCollection RootNodeCollection
		{
			get { return _engine.VenueNodes; }
		}

        public List<IEthernetAVB> AvbNodeList
        {
            get 
            {
                List<IEthernetAVB> rtnValue = new List<IEthernetAVB>();
                foreach (Node node in this.RootNodeCollection)
                {
                    if (node.EthernetAVB != null)
                    {
                        rtnValue.Add(node.EthernetAVB);
                    }
                }
                return rtnValue;
            }
        }

        public List<UInt16> AddressList
        {
            get
            {
                List<UInt16> rtnValue = new List<UInt16>();
                foreach (IVenueItem node in this.RootNodeCollection)
                {
                    if (node is IAddressableDevice)
                    {
                        rtnValue.Add((node as IAddressableDevice).Address);
                    }
                }
                return rtnValue;
            }
        }


		//the list of known node types that are understood by the storage and device manager classes
		public ProductInfoCollection Products
		{
			get { return _products; }
		}
		public static ProductInfoCollection ProductSet
		{
			set { _products = value; }
		}
		
        /// <summary>
        /// Counts every flat entry, passive devices included. VenueNodeCount counts only HiQnet
        /// device keys.
        /// </summary>
        public int VenueDeviceCount
        {
			get { return _flatNodes.Count; }
		}
        
		public int VenueNodeCount
		{
			get 
            {
				int i = 0;
				foreach (IVenueElementKey key in _flatNodes.Keys)
				{
					if (key is HiQnetDeviceKey)
						i++;
				}
				return i;
			}
		}

		public DiscoveryManager DiscoveryManager
		{
			get { return _discoveryManager; }
		}
		
		public int CountAllNodes
		{
			get
			{
				return VenueNodeCount;
			}
		}

		//this counts the number of nodes in the venueview that are either offline or online
		public int CountAllOnlineNodes
		{
			get
			{
				int i = 0;
				foreach (Node node in RootNodeCollection.AllNodesList)
				{
					if (node.Online)
						i++;
				}
				return i;
			}
		}

		public bool IsNetworkWizardUp
		{
			get { return _networkWizardIsUp; }
			set { _networkWizardIsUp = value;}
		}

		public bool AllowAddressConflictBox
		{
			get { return _allowAddressConflictBox; }
			set { _allowAddressConflictBox = value; }
		}
		public bool AllowFWAskBox
		{
			get { return _allowFWAskBox; }
			set { _allowFWAskBox = value; }
		}

		public bool IsFirmwareUpdateUp
		{
			get { return _firmwareUpdateIsUp; }
			set { _firmwareUpdateIsUp = value; }
		}

		public bool IsModalDialogUp
		{
			get { return (IsFirmwareUpdateUp || IsNetworkWizardUp || IsMessageBoxUp); }
		}

		/// <summary>
		/// Reports a dialog from the explicit flag, or by scanning the current thread's call stack
		/// for a MessageBox.Show frame or a Form/Window ShowDialog frame. A modal dialog pumps
		/// messages, so timer ticks and BeginInvoke callbacks can run underneath it. The stack scan
		/// catches dialogs that were opened without setting the flag. Only the calling thread's
		/// stack is examined.
		/// </summary>
		public bool IsMessageBoxUp
		{
			get 
			{ 
				if (_isMessageBoxUp)
					return (true);
                try
                {
					StackTrace stackTrace = new StackTrace(true);
					for (int frameIndex = 0; frameIndex < stackTrace.FrameCount; frameIndex++)
					{
						StackFrame sFrame = stackTrace.GetFrame(frameIndex);
						if (sFrame != null)
						{
							MethodBase aMethodBase = sFrame.GetMethod();
							if (aMethodBase != null)
							{
								if (aMethodBase.DeclaringType.Name.Equals("MessageBox") && aMethodBase.Name.Equals("Show") ||
									((aMethodBase.DeclaringType.Name.Equals("Form") || aMethodBase.DeclaringType.Name.Equals("Window")) && aMethodBase.Name.Equals("ShowDialog")))
								{
									return (true);
								}
							}
						}
					}
				}
				catch (Exception) //ignore if any
                {
                }
				// Any exception while walking the frames also ends here, so a scan that fails
				// counts as no dialog.
				return (false);
			}
			set
			{
				_isMessageBoxUp = value;
			}
		}

		private bool _isMessageBoxUp = false;
		private ElementEventDelegate ElementAddedInternal = null;
		public event ElementEventDelegate ElementAdded
		{
			add { ElementAddedInternal += value; }
			remove { ElementAddedInternal -= value; }
		}
		private ElementEventDelegate ElementRemovedInternal = null;
		public event ElementEventDelegate ElementRemoved
		{
			add { ElementRemovedInternal += value; }
			remove { ElementRemovedInternal -= value; }
		}
		private ElementEventDelegate ElementRemovingInternal = null;
		public event ElementEventDelegate ElementRemoving
		{
			add { ElementRemovingInternal += value; }
			remove { ElementRemovingInternal -= value; }
		}
		private ElementNameChangedDelegate ElementNameChangedInternal = null;
		public event ElementNameChangedDelegate ElementNameChanged
		{
			add { ElementNameChangedInternal += value; }
			remove { ElementNameChangedInternal -= value; }
		}
		private NodeEventDelegate NodeAddedInternal = null;
		public event NodeEventDelegate NodeAdded
		{
			add { NodeAddedInternal += value; }
			remove { NodeAddedInternal -= value; }
		}
		private NodeEventDelegate NodeRemovingInternal = null;
		public event NodeEventDelegate NodeRemoving
		{
			add { NodeRemovingInternal += value; }
			remove { NodeRemovingInternal -= value; }
		}
		private NodeEventDelegate NodeRemovedInternal = null;
		public event NodeEventDelegate NodeRemoved
		{
			add { NodeRemovedInternal += value; }
			remove { NodeRemovedInternal -= value; }
		}
		private NodeEventDelegate NodeLocationChangedInternal = null;
		public event NodeEventDelegate NodeLocationChanged
		{
			add { NodeLocationChangedInternal += value; }
			remove { NodeLocationChangedInternal -= value; }
		}
		private NodesClearedEventDelegate NodesClearedInternal = null;
		public event NodesClearedEventDelegate NodesCleared
		{
			add { NodesClearedInternal += value; }
			remove { NodesClearedInternal -= value; }
		}
		private NodeAddressChangingHandler NodeAddressChangingInternal = null;
		public event NodeAddressChangingHandler NodeAddressChanging
		{
			add { NodeAddressChangingInternal += value; }
			remove {NodeAddressChangingInternal -= value;}
		}
		private NodeNameChangedDelegate NodeNameChangedInternal = null;
		public event NodeNameChangedDelegate NodeNameChanged
		{
			add { NodeNameChangedInternal += value; }
			remove { NodeNameChangedInternal -= value; }
		}
		private DeviceStateChangedHandler DeviceStateChangedInternal = null;
		public event DeviceStateChangedHandler DeviceStateChanged
		{
			add { DeviceStateChangedInternal += value; }
			remove { DeviceStateChangedInternal -= value; }
		}
		private AdminPassordChangedHandler NodeAdminPasswordChangedInternal = null;
		public event AdminPassordChangedHandler NodeAdminPasswordChanged
		{
			add { NodeAdminPasswordChangedInternal += value; }
			remove { NodeAdminPasswordChangedInternal -= value; }
		}
		private NodeEventDelegate _NodeRoleInformationChangedInternal = null;
		public event NodeEventDelegate NodeRoleInformationChanged
		{
			add { _NodeRoleInformationChangedInternal += value; }
			remove { _NodeRoleInformationChangedInternal -= value; }
		}
		public event NodeCollectionNameChangedDelegate NodeCollectionNameChanged
		{
			add { _engine.NodeCollectionNameChanged += value; }
			remove { _engine.NodeCollectionNameChanged -= value; }
		}
		private NodeCollectionNameChangedDelegate NodeCollectionRenamedByNetworkInternal = null;
		public event NodeCollectionNameChangedDelegate NodeCollectionRenamedByNetwork
		{
			add { NodeCollectionRenamedByNetworkInternal += value; }
			remove { NodeCollectionRenamedByNetworkInternal -= value; }
		}
		private NodeCollectionAddRemoveDelegate NodeCollectionAddedInternal = null;
		public event NodeCollectionAddRemoveDelegate NodeCollectionAdded
		{
			add { NodeCollectionAddedInternal += value; }
			remove { NodeCollectionAddedInternal -= value; }
		}
		private NodeCollectionAddRemoveDelegate NodeCollectionRemovingInternal = null;
		public event NodeCollectionAddRemoveDelegate NodeCollectionRemoving
		{
			add { NodeCollectionRemovingInternal += value; }
			remove { NodeCollectionRemovingInternal -= value; }
		}
		private NodeCollectionChangedDelegate NodeCollectionLocationChangedInternal = null;
		public event NodeCollectionChangedDelegate NodeCollectionLocationChanged
		{
			add { NodeCollectionLocationChangedInternal += value; }
			remove { NodeCollectionLocationChangedInternal -= value; }
		}
		private NodeChangedCollectionDelegate NodeChangedCollectionInternal = null;
		public event NodeChangedCollectionDelegate NodeChangedCollection
		{
			add { NodeChangedCollectionInternal += value; }
			remove { NodeChangedCollectionInternal -= value; }
		}
		private NodeEventDelegate NodeAccessChangedInternal = null;
		public event NodeEventDelegate NodeAccessChanged
		{
			add { NodeAccessChangedInternal += value; }
			remove { NodeAccessChangedInternal -= value; }
		}
		private VoidFunctionDelegate NodePopulationCompleteInternal = null;
		public event VoidFunctionDelegate NodePopulationComplete
        {
			add { NodePopulationCompleteInternal += value; }
			remove { NodePopulationCompleteInternal -= value; }
        }
		
		//notifies the node that an access level change has occurred
		//this will cause the nodes to reselect themselves and update
		//their render status with respect to the
		public void FireNodeAccessChanged(Node node)
		{
			// Off the UI thread the event is posted with BeginInvoke, and the call returns before
			// any handler runs.
			if(NodeAccessChangedInternal != null)
			{
				if ((_synchronizer != null) && (_synchronizer.InvokeRequired))
				{
					_synchronizer.BeginInvoke(NodeAccessChangedInternal, new object[] { node });
					return;
				}
				NodeAccessChangedInternal(node);
			}
		}

		// an online node coming in from the discovery manager
		private NodeOnlineOfflineHandler NodeOnlineInternal = null;
		public event NodeOnlineOfflineHandler NodeOnline
		{
			add { NodeOnlineInternal += value; }
			remove { NodeOnlineInternal -= value;}
		}
		private NodeOnlineOfflineHandler NodeOfflineInternal = null;
		public event NodeOnlineOfflineHandler NodeOffline
		{
			add { NodeOfflineInternal += value; }
			remove { NodeOfflineInternal -= value; }
		}
		private NetworkStateChangedDelegate NetworkStateChangedInternal = null;
		public event NetworkStateChangedDelegate NetworkStateChanged
		{
			add {NetworkStateChangedInternal += value;}
			remove {NetworkStateChangedInternal -= value;}
		}
		private StatusChangedDelegate StatusChangedInternal = null;
		public event StatusChangedDelegate StatusChanged
		{
			add { StatusChangedInternal += value; }
			remove { StatusChangedInternal -= value; }
		}
		public event NodeAddressChangedHandler NodeAddressChanged
		{
			add { _engine.NodeAddressChanged += value; }
			remove {_engine.NodeAddressChanged -= value;}
		}
		private EventHandler<ContainerEventArgs> CollectionDataChangedInternal = null;
		public event EventHandler<ContainerEventArgs> CollectionDataChanged
        {
			add { CollectionDataChangedInternal += value;}
			remove { CollectionDataChangedInternal -= value;}
        }

		#region Constructors
		private NodeCollectionManager()
		{
		}

		/// <summary>
		/// Assigns the singleton itself. The engine and discovery manager live in static fields, so
		/// creating a second instance replaces them for every caller.
		/// </summary>
		private NodeCollectionManager(IntPtr parentHWnd, ISimpleApplication simpleApp, ISynchronizeInvoke synchronizeInvoke, ProductInfoCollection products,
			INetworkPreferences networkPrefs, string installDir, ISyncPreferences syncPrefs, IQueryDeviceInfo queryDeviceInfo)
		{
			//prepared the middle-man for networking
			_discoveryManager = new DiscoveryManager(networkPrefs, queryDeviceInfo);

			//the engine controls how we interact with the networking
			_engine = new SAEngine(_discoveryManager);

			//initialize the local data members
			_parentHWnd = parentHWnd;
			_simpleApp = simpleApp;
			_synchronizer = synchronizeInvoke;
			_app = simpleApp as IApplication;
			_products = products;
			_networkPrefs = networkPrefs;
			_messageTracker = new UserMessageTracker();

			//the request queue is associated with the root node collection and a delegate that
			//fires to indicate the proxy is to do work. This delegate will get completed by the clients
			//passed in through the syncing, this invocation usually does not do work
			_syncRequestor = new SyncItemCollection(_engine.VenueNodes, new OnlineDelegate(GoOffline), syncPrefs);

			//singleton
			NodeCollectionManager._Instance = this;
		}

		/// <summary>
		/// create an singelton for this class
		/// </summary>
		/// <param name="parentHWnd"></param>
		public static void CreateInstance(IntPtr parentHWnd, ISimpleApplication simpleApp, ISynchronizeInvoke synchronizeInvoke, ProductInfoCollection products,
			INetworkPreferences networkPrefs, string installDir, ISyncPreferences syncPrefs, IQueryDeviceInfo queryDeviceInfo)
		{
			_Instance = new NodeCollectionManager(parentHWnd, simpleApp, synchronizeInvoke, products, networkPrefs, installDir, syncPrefs, queryDeviceInfo);
		}

		/// <summary>
		/// Throws NullReferenceException when no instance exists. Dispose only clears the static
		/// app and synchronizer references, and the handlers that check _synchronizer then bail
		/// out.
		/// </summary>
		public static void DestroyInstance()
		{
			_Instance.Dispose();
			_Instance = null;
		}
		#endregion

		#region Networking Wrapper routines

		/// <summary>
		/// fire up the networking stack, this requires several steps
		/// 1) create the passive classes that talk with the networking
		/// 2) create the transmitter and receiver worker threads
		///		establish the messaging addresses and port numbers for the messages as well as the place to which
		///		the router should pass incoming messages
		///		the software version is what will be appended to the device after it is discovered using the UIDP messaging
		///		subnet information is also provided considering some nodes are sequestered within the local subnet and therefore
		///		may not be able to pass down multiple levels of network hierarchy
		/// </summary>
		public bool Startup(bool firstAppRunning)
		{
			// If messaging and router creation fails, _discoveryManager is dropped so Shutdown
			// skips teardown. The network starts only when going online was previously chosen and
			// firstAppRunning is true; otherwise the app runs offline.
			try
			{
                // initialize the connection so that the device discovery tests run correctly
                // this will only create but not activate the connection infrastructure
                if (!_discoveryManager.CreateJustMessagingAndRouter(_synchronizer))
                {
                    _discoveryManager = null; // get rid of it in case it failed so we will not destroy it
                    return (false);
                }

                // see if the we have already connected then start networking up
                if (_networkPrefs.GoOnlineCheckedInfo)
                {
                    // start up the network
                    if (firstAppRunning)
                    {
                        StartNetwork();
                    }
                }
			}
			//this can throw an exception, there is no reason app shouldn't continue operating without networking
			//the date source as serialized through the app will work if they manually select the proper networking
			catch (Exception e)
			{
				TeltaNexEventLog.RenriRa.Log(0, TeltaNexEventLog.logType.Error, TeltaNexEventLog.logCategory.Application, TeltaNexEventLog.logPriority.HighestPriority, DateTime.Now, "Startup", e.Message);
				MessageBox.Show("Error starting up the network. Networking will not be available.\nInitNetworkPreferences threw exception, see Event Log.", "Networking Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return (false);
			}
            return(true);
		}

		private bool _allowAddressConflictBox = true;
		private bool _allowFWAskBox = true;

		// tear down the messaging and receive
		public bool Shutdown()
		{
			bool rtnValue = true;
			if (_discoveryManager != null)
			{
				if (_discoveryManager.NetworkingStarted)
				{
					rtnValue = StopNetwork();
				}
				else
				{
					_discoveryManager.CleanupRouterAndMessaging(); //just destroy messaging and router
				}
			}
			this._syncRequestor.Shutdown();
			return rtnValue;
		}

		public void Dispose()
		{
			_app = null;
			_simpleApp = null;
			_synchronizer = null;
		}

		#endregion



		// faciliate undo logic, from insert to and from groups
		private static bool _multipleUndo = false;
		public static bool MultipleUndo
		{
			get { return(_multipleUndo); }
			set { _multipleUndo = value; } 
		}

        private Dictionary<IVenueElementKey, IVenueDevice> _flatNodes = new Dictionary<IVenueElementKey, IVenueDevice>();
		internal Dictionary<IVenueElementKey, IVenueDevice> FlatNodes => _flatNodes;

		/// <summary>
		/// Items that are neither Node nor NodeCollection sort as empty names. string.Compare is
		/// culture-sensitive.
		/// </summary>
		public class NameOrderClass : IComparer
		{
			int IComparer.Compare(object x, object y)
			{
				string xValue = "";
				string yValue = "";
				if (x is Node)
				{
					xValue = ((Node)x).Name;
				}
				else if (x is NodeCollection)
				{
					xValue = ((NodeCollection)x).DisplayName;
				}
				if (y is Node)
				{
					yValue = ((Node)y).Name;
				}
				else if (y is NodeCollection)
				{
					yValue = ((NodeCollection)y).DisplayName;
				}
				return (string.Compare(xValue, yValue));
			}
		}


		/// <summary>
		/// Non-Node items sort as address 0. The subtraction cannot overflow, because both
		/// addresses fit in 16 bits.
		/// </summary>
		public class AddressOrderClass : IComparer
		{
			int IComparer.Compare(object x, object y)
			{
				int xValue = 0;
				int yValue = 0;
				if (x is Node)
				{
					xValue = ((Node)x).Address;
				}
				if (y is Node)
				{
					yValue = ((Node)y).Address;
				}
				return (xValue - yValue);
			}
		}

		public NodeCollection FindNodeCollectionByPath(string path)
		{
			return _engine.FindNodeCollectionByPath(path);
		}

		public NodeCollection FindNodeCollectionByPath(NodeCollection nc, string path)
		{
			return _engine.FindNodeCollectionByPath(nc, path);
		}

		public Rack FindRackById(UInt16 id)
		{
			return (FindContainerById(id, this.RootNodeCollection, typeof(Rack)) as Rack);
		}

		public SpeakerArray FindArrayById(UInt16 id)
		{
			return (FindContainerById(id, this.RootNodeCollection, typeof(SpeakerArray)) as SpeakerArray);
		}

		public GroundStack FindGroundStackById(UInt16 id)
		{
			return (FindContainerById(id, this.RootNodeCollection, typeof(GroundStack)) as GroundStack);
		}

		/// <summary>
		/// Returns the lowest free ID from 1, checked across the whole venue tree.
		/// </summary>
		public UInt16 GetUniqueArrayId()
		{
			UInt16 id = 1;
			while (!IsArrayIdAvailable(id))
			{
				id++;
			}
			return (id);
		}

		public UInt16 GetUniqueGroundStackId()
		{
			UInt16 id = 1;
			while (!IsGroundStackIdAvailable(id))
			{
				id++;
			}
			return (id);
		}

		public UInt16 GetUniqueRackId()
		{
			UInt16 id = 1;
			while (!IsRackIdAvailable(id))
			{
				id++;
			}
			return (id);
		}

		public bool IsArrayIdAvailable(UInt16 id)
		{
			return (FindArrayById(id) == null);
		}

		public bool IsGroundStackIdAvailable(UInt16 id)
		{
			return (FindGroundStackById(id) == null);
		}

		public bool IsRackIdAvailable(UInt16 id)
		{
			return (FindRackById(id) == null);
		}

		// searches the collection tree for a container of the given type and id
		private ContainerCollection FindContainerById(UInt16 id, NodeCollection nc, Type containerType)
		{
			// Depth-first search. The type must match exactly, so a subclass of containerType is
			// not found.
			foreach (object o in nc.Collection)
			{
				NodeCollection child = o as NodeCollection;
				if (child != null)
				{
					ContainerCollection container = o as ContainerCollection;
					if (container != null && container.ID == id && container.GetType() == containerType)
					{
						return (container);
					}
					container = FindContainerById(id, child, containerType);
					if (container != null)
					{
						return (container);
					}
				}
			}
			return (null);
		}

		public string FindDLLVersionForProduct(String productName)
		{
			return (_products.FindDLLVersionForProduct(productName));
		}

		/// <summary>
		/// Symmetric: true when the names are equal, or when a product whose main class name is one
		/// of them lists the other as a secondary name. The search stops at the first such product
		/// that has no secondary names.
		/// </summary>
		public bool IsEquivalentClassName(string className1, string className2)
		{
			if (className1.Equals(className2))
			{
				return (true);
			}
			foreach (ProductInfo info in _products.Collection)
			{
				if (info.NodeClassName == className1 || info.NodeClassName == className2)
				{
					string testClass = className1;
					if (info.NodeClassName == className1)
						testClass = className2;
					if (info.SecondaryClassNames != null && info.SecondaryClassNames.Length > 0)
					{
						foreach (String string1 in info.SecondaryClassNames)
						{
							if (string1 == testClass)
							{
								return (true);
							}
						}
					}
					else
					{
						break;
					}
				}
			}
			return (false);
		}


		// controls the network communication from manual calls
		// and from other objects such as the NodeCollection navigator
		public bool IsNetworkActive()
		{
			return (_discoveryManager.NetworkingStarted);
		}

		/// <summary>
		/// Handlers are attached before discovery starts so early discovery events are not lost.
		/// Startup errors are shown to the user, but the method goes on, and listeners are told the
		/// resulting state either way.
		/// </summary>
		public void StartNetwork()
		{
            // as a final step we try once again to initialize the router and the messaging. The first try
            // should have happened on StartUp and is attempted earlier and was done in case the product name is needed to communicate.
            // the first attempt can fail, in particular when multiple applications are running and they are manually added (e.g. through a maual edit
            // of the app.config file.
            _discoveryManager.InitializeRouterAndMessaging(_synchronizer);
            AssignDelegates();
            this._matchedVRacks.Clear();

			List<DiscoveryManager.NetworkErrorInfo> networkErrorInfo = null;

            // start up discovery
			if (!_discoveryManager.Startup(ref networkErrorInfo))
			{
				ReportNetworkErrors(networkErrorInfo);
			}

			_syncRequestor.NetworkStateChanged(this.IsNetworkActive());
			if (NetworkStateChangedInternal != null)
			{
				NetworkStateChangedInternal(this.IsNetworkActive());
			}

			if (_networkPrefs.Tracing)
			{
				_discoveryManager.Messaging.StartNetworkTrace(this._parentHWnd);
			}

			RenriRa.SystemArchitectAddress = _networkPrefs.AppIQNetAddrInfo;
		}

		/// <summary>
		/// Populate work stops before the network goes down, so its timers do not act on a stopped
		/// network. Handlers are detached after shutdown.
		/// </summary>
		public bool StopNetwork()
		{
			StopPopulateVenue();
			this._matchedVRacks.Clear();
			bool success = _discoveryManager.Shutdown();
			DeassignDelegates();
			if (NetworkStateChangedInternal != null)
			{
				NetworkStateChangedInternal(this.IsNetworkActive());
			}
			return success;
		}

		private void AssignDelegates()
		{
			_discoveryManager.ProxyConnectionResult += new DiscoveryManager.ProxyConnectionResultHandler(DiscoveryManager_ProxyConnectionResult);
			_discoveryManager.NodeOnline += new NodeOnlineOfflineHandler(DiscoveryManager_NodeOnline);
			_discoveryManager.NodeOffline += new NodeOnlineOfflineHandler(DiscoveryManager_NodeOffline);
			_discoveryManager.AddressChanged += new NodeAddressChangedHandler(DiscoveryManager_AddressChanged);
			_discoveryManager.NodeAddressConflict += new DiscoveryManager.NodeAddressConflictHandler(DiscoveryManager_NodeAddressConflict);
			_discoveryManager.DeviceStateChanged += new DeviceStateChangedHandler(DiscoveryManager_DeviceStateChanged);
			_discoveryManager.AdminPasswordChanged += new AdminPassordChangedHandler(DiscoveryManager_AdminPasswordChanged);
			_discoveryManager.NameChanged += new NameChangedHandler(DiscoveryManager_NameChanged);
			_discoveryManager.VenueDataChanged += new VenueDataChangedHandler(DiscoveryManager_VenueDataChanged);
		}

		/// <summary>
		/// Unsubscribing with new delegate instances works because delegates compare equal on
		/// target and method.
		/// </summary>
		private void DeassignDelegates()
		{
			_discoveryManager.ProxyConnectionResult -= new DiscoveryManager.ProxyConnectionResultHandler(DiscoveryManager_ProxyConnectionResult);
			_discoveryManager.NodeOnline -= new NodeOnlineOfflineHandler(DiscoveryManager_NodeOnline);
			_discoveryManager.NodeOffline -= new NodeOnlineOfflineHandler(DiscoveryManager_NodeOffline);
			_discoveryManager.AddressChanged -= new NodeAddressChangedHandler(DiscoveryManager_AddressChanged);
			_discoveryManager.NodeAddressConflict -= new DiscoveryManager.NodeAddressConflictHandler(DiscoveryManager_NodeAddressConflict);
			_discoveryManager.DeviceStateChanged -= new DeviceStateChangedHandler(DiscoveryManager_DeviceStateChanged);
			_discoveryManager.AdminPasswordChanged -= new AdminPassordChangedHandler(DiscoveryManager_AdminPasswordChanged);
			_discoveryManager.NameChanged -= new NameChangedHandler(DiscoveryManager_NameChanged);
			_discoveryManager.VenueDataChanged -= new VenueDataChangedHandler(DiscoveryManager_VenueDataChanged);
		}

		#region Discovery Manager Event Handlers

		private void DiscoveryManager_NameChanged(UInt16 nodeAddress, String name)
		{
            if (_synchronizer.InvokeRequired)
            {
                _synchronizer.BeginInvoke(new NameChangedHandler((a, n) => DiscoveryManager_NameChanged(a, n)), new object[] { nodeAddress, name });
                return;
            }
            Node node = GetNodeByAddress(nodeAddress);
            if (node == null)
            {
                return;
            }
            // the class name from oNode has to be the same as in the venue to allow for a name change. E.g. for two gatesway devices at the same address, we do not want
            // to change the name of the offline GD3Room physical network name to the online product name GD3.
            OnlineNode oNode = _discoveryManager.GetOnlineNode(node.Address);
            if (oNode != null && oNode.ClassName != node.ClassName)
            {
                return;
            }
            if (!name.StartsWith(TeltaNexStrings.WORKGROUP_SEPARATOR))
            {
                name = TeltaNexStrings.WORKGROUP_SEPARATOR + name;
            }
            if (name == node.FolderPath)
            {
                return;
            }

            string oldPath = node.FolderPath;
			// Strips the name from the end of the folder path; \Stage\Amp with name Amp keeps 10 -
			// 3 = 7 characters, giving \Stage\. Math.Max keeps Substring from getting a negative
			// length when the name is longer than the path.
			int oldNameLength = Math.Max(oldPath.Length - node.Name.Length, 0);
            oldPath = oldPath.Substring(0, oldNameLength);

            // Example: \Stage\Left\Amp splits into '', Stage, Left and Amp. Blanking the last part
            // and joining gives \Stage\Left\.
            string[] splitName = name.Split(new[] { '\\' });
            splitName[splitName.Length - 1] = "";
            String newPath = String.Join("\\", splitName);
            newPath = newPath.Replace(@"\\", @"\");
            if (!newPath.StartsWith(@"\"))
            {
                newPath = @"\" + newPath;
            }

            // Missing groups on the new path are created before the move so the target collection
            // can be found.
            CreateAllNodeCollectionsForPath(newPath, node.LocationHint);

            if (oldPath != newPath)
            {
                // move it
                IVenueItem oldParent = node; // default
                // When the node sits in a container, the container itself is moved from its own
                // parent, so the node stays inside it. Otherwise the node moves alone.
                NodeCollection newParent = _engine.FindNodeCollectionByPath(node.ParentPath);
                if (newParent is ContainerCollection)
                {
                    NodeCollection parent = newParent.Parent as NodeCollection;
                    if (parent != null)
                    {
                        oldParent = newParent;
                        newParent = parent;
                    }
                }
                MoveToNodeCollection(oldParent, newParent, _engine.FindNodeCollectionByPath(newPath), true);
            }
            string oldName = node.Name;
            node.SetNameFromPath(name);

            if (oldPath != newPath)
            {
				//clean paths that are now empty
                CleanupEmptyNodeCollectionsInPath(oldPath); //the pre-existing name
            }
            if (NodeNameChangedInternal != null)
            {
                NodeNameChangedInternal(nodeAddress, oldName, node.Name);
            }
		}

		/// <summary>
		/// it is assumed that the property has already been successfully changed
		/// on the network already, this function is called only as a result of an
		/// manifestation of said change
		/// </summary>
		/// <param name="node"></param>
		/// <param name="venueData"></param>
		private void DiscoveryManager_VenueDataChanged(UInt16 nodeAddress, VenueData venueData)
        {
            if (_synchronizer != null && _synchronizer.InvokeRequired)
            {
                _synchronizer.BeginInvoke(new VenueDataChangedHandler(this.DiscoveryManager_VenueDataChanged), new object[] {nodeAddress, venueData});
                return;
            }

			Node node = GetNodeByAddress(nodeAddress);
			if(node == null)
				return;

			if(node.NodeManager != null)
			{
				VenueData nodeVenueData = node.NodeManager.VenueData;
				if(nodeVenueData.Equals(venueData))  // Same VenuData, so no change to process
					return;
			}
            // find upper most node collection parent before a container is encountered
			NodeCollection topNC = node.Parent as NodeCollection;
			// Climbs out of containers and rooms so placement starts from the plain group above
			// them. A room named in the venue data is then found or created under that group.
			while (topNC is ContainerCollection || topNC is Room)
			{
				topNC = topNC.Parent as NodeCollection;
			}
			NodeCollection parent = node.Parent as NodeCollection;
            NodeCollection assignedParent = topNC;
            if (venueData.Room != String.Empty)
            {
                assignedParent = GetRoom(assignedParent, venueData);
            }
			// && binds tighter than ||. The test is true when the venue data names a container, or
			// when it names none while the node still sits in a VRack rack, which is the case of a
			// device leaving a VRack.
			if(venueData.ContainerId != 0 || venueData.ContainerType == DeviceContainerType.None && parent is Rack && ((Rack)parent).ContainerType == DeviceContainerType.VRack)
			{
				// Rack-type devices are not moved in place. They are removed and queued for
				// repopulation, so they come back built from their new venue data.
				if (node.ContainerType == DeviceContainerType.Rack)
				{
					List<UInt16> vrackDeviceAddresses = new List<UInt16>();
					// Joining or leaving a VRack removes every device of the current rack and then
					// the rack itself, so the VRack is rebuilt as a whole.
					if (venueData.ContainerType == DeviceContainerType.VRack || venueData.ContainerType == DeviceContainerType.None && parent is Rack && ((Rack)parent).ContainerType == DeviceContainerType.VRack)
					{
						foreach (Node vrackNode in parent.AllNodes)
                        {
                            vrackDeviceAddresses.Add(vrackNode.Address);
                            RemoveNode(vrackNode);
                        }
						Delete(parent);
					}
                    else
                    {
                        vrackDeviceAddresses.Add(node.Address);
                        RemoveNode(node);
                        Rack r = parent as Rack;
                        if (r != null)
                        {
                            if (r.Count == 0)
                            {
                                Delete(r);
                            }
                        }
                    }
					foreach (UInt16 vrackDeviceAddress in vrackDeviceAddresses)
					{
						OnlineNode onlineNode = _discoveryManager.GetOnlineNode(vrackDeviceAddress);
						if (onlineNode != null)
						{
							// This limits requeue loops when venue data keeps conflicting. Counts
							// 0, 1 and 2 requeue and increment; the fourth conflict in a row finds
							// 3, resets to 0 and does not requeue.
							if (onlineNode.AutoPopulateVenueDataConflict > 2)
							{
								onlineNode.AutoPopulateVenueDataConflict = 0;
							}
							else
							{
								onlineNode.AutoPopulateVenueDataConflict++;
								RequestRepopulateDevice(vrackDeviceAddress, onlineNode);
								// Only one delay timer exists at a time. Its tick disposes it and
								// runs a single repopulate if the network is still active.
								if (_delayPopulateTimer == null)
								{
									_delayPopulateTimer = new System.Windows.Forms.Timer();
									_delayPopulateTimer.Tick += new EventHandler(_delayPopulateTimer_Tick);
									_delayPopulateTimer.Interval = 2000;
									_delayPopulateTimer.Start();
								}
								else
								{
									_delayPopulateTimer.Interval = 2000;
								}
							}
						}
					}
					return;
				}
				else if (node.ContainerType == DeviceContainerType.Array)
				{
					assignedParent = GetArray(assignedParent, venueData);
				}
			}
			// find if the node goes into a container
			if (assignedParent is ContainerCollection parentContainer)
			{
				string oldContainerName = parent.Name;
				int oldContainerID = 0;
				if (parent is ContainerCollection)
					oldContainerID = ((ContainerCollection)parent).ID;


				// Only the rename notification is raised here. Both paths are built on the old
				// container's parent path, or on ROOT_WORKGROUP at the top level.
				if (oldContainerName != venueData.ContainerName && !String.IsNullOrEmpty(venueData.ContainerName))
				{
					String node_parentPath = parent.ParentPath;
					if (String.IsNullOrEmpty(node_parentPath))
						node_parentPath = TeltaNexStrings.ROOT_WORKGROUP;

					if (NodeCollectionRenamedByNetworkInternal != null)
						NodeCollectionRenamedByNetworkInternal(node_parentPath + oldContainerName + TeltaNexStrings.WORKGROUP_SEPARATOR,
							node_parentPath + venueData.ContainerName + TeltaNexStrings.WORKGROUP_SEPARATOR);
				}
                if (oldContainerID != venueData.ContainerId || oldContainerName != venueData.ContainerName)
                {
					//move the node
					MoveToNodeCollection(node, parent, assignedParent, true);

					// remove the container if it is empty after the move
					if (parent is Rack)
					{
						Rack r = (Rack)parent;
						UInt16 oldContainer_id = r.ID;
						if (r.Count == 0)
						{
                            Delete(r);
						}
                        // if the new parent is a Rack the ensure ID matches container ID
						if (assignedParent is Rack)
						{
							Rack p = (Rack)assignedParent;
							// A rack chosen from the venue data takes the ID of the rack the node
							// just left, so the rack ID stays the same across the move.
							if (p.ID != oldContainer_id)
							{
								p.ID = oldContainer_id;
							}
						}
					}
				}

				// Runs on every venue-data change for a container, moved or not, so the
				// container's properties follow the device.
				parentContainer.UpdateProperties(node, venueData);
			}
			else // not in a container
			{
                //now used for all location reordering too
				MoveToNodeCollection(node, parent, assignedParent, false);
			}
		}
		/// <summary>
		/// One-shot: the timer is disposed on its first tick.
		/// </summary>
		private void _delayPopulateTimer_Tick(object sender, EventArgs e)
		{
			_delayPopulateTimer.Dispose();
			_delayPopulateTimer = null;
			if (this.IsNetworkActive())
			{
				this.RepopulateVenue(false);
			}
		}

		private void DiscoveryManager_AddressChanged(UInt16 nodeAddressOld, UInt16 nodeAddressNew)
        {
            // called from a UIDP thread, need to get back to GUI thread
            if (_synchronizer.InvokeRequired)
            {
                _synchronizer.BeginInvoke(new NetworkNodeAddressChangedHandler(_engine.FireNodeAddressChanged), new object[] { nodeAddressOld, nodeAddressNew });
                return;
            }

            // look for the node in the venue and change the 
            _engine.FireNodeAddressChanged(nodeAddressOld, nodeAddressNew);
        }

		private void FireNodeAddressChanging(UInt16 addressOld, UInt16 addressNew)
		{
			if(NodeAddressChangingInternal != null)
			{
				NodeAddressChangingInternal(addressOld, addressNew);
			}
		}

		//this is always a network feedback event since there is
		//no way to change the admin password from the app
		private void DiscoveryManager_AdminPasswordChanged(UInt16 nodeAddress, byte[] adminPassword)
		{
			// called from a UIDP thread, need to get back to GUI thread
			if (_synchronizer.InvokeRequired)
			{
				_synchronizer.BeginInvoke(new AdminPassordChangedHandler(DiscoveryManager_AdminPasswordChanged), new object[] { nodeAddress, adminPassword });
				return;
			}
			// An offline venue node ends handling here, while an address unknown to the venue goes
			// on. A locked device reporting a password triggers the mismatch report, and the event
			// is raised in both of those cases.
			Node node = GetNodeByAddress(nodeAddress);
            if (node != null)
            {
                if (!node.Online)
                {
					return;
                }
            }
            OnlineNode oNode = _discoveryManager.GetOnlineNode(nodeAddress);
            if (oNode != null)
            {
                if (oNode.AdminPassword != null)
                {
                    if (IsDeviceLocked(oNode.NodeAddress))
                    {
                        ReportPasswordMismatch(oNode.NodeAddress);
                    }
                }
            }
            if (NodeAdminPasswordChangedInternal != null)
			{
				NodeAdminPasswordChangedInternal(nodeAddress, adminPassword);
			}
		}

		/// <summary>
		/// The device-state prompts run for any online device, but the event is raised only for
		/// devices in the venue.
		/// </summary>
		private void DiscoveryManager_DeviceStateChanged(UInt16 nodeAddress, Node.enDeviceState deviceState)
		{
			// called from a UIDP thread, need to get back to GUI thread
			if (_synchronizer.InvokeRequired)
			{
				_synchronizer.BeginInvoke(new DeviceStateChangedHandler(DiscoveryManager_DeviceStateChanged), new object[] { nodeAddress, deviceState });
				return;
			}
            // publish device state changed for all showing clients.  If not online it doesn't matter, as that has been handled elsewhere
            OnlineNode onlineNode = _discoveryManager.GetOnlineNode(nodeAddress);
            if (onlineNode == null)
            {
                return;
            }
            CheckDeviceState(onlineNode.SoftwareVersion, (uint)onlineNode.DeviceState, onlineNode.NodeAddress);
            Node node = GetNodeByAddress(nodeAddress);
			if(node == null)
			{
                return;
			}
            if (DeviceStateChangedInternal != null)
            {
                DeviceStateChangedInternal(nodeAddress, deviceState);
            }

		}

		// this is an alert that someone on the network has claimed the current node
		// address being used, so we then either notify the user there is a conflict
		private void DiscoveryManager_NodeAddressConflict(UInt16 nodeAddress)
		{
			// called from a UIDP thread, need to get back to GUI thread
			if (_synchronizer.InvokeRequired)
			{
				_synchronizer.BeginInvoke(new NetworkNodeAddressConflictHandler(NetworkNodeAddressConflict), new object[] { nodeAddress });
				return;
			}
			NetworkNodeAddressConflict(nodeAddress);
		}
		private DateTime _lastConflictingDevices = DateTime.MinValue;

		/// <summary>
		/// Shown at most once a minute, and never while the network wizard is up or the box is
		/// disabled. When sync is suspended or another modal is up, bit 0x1 of OtherPopupNeeded is
		/// set instead so the request is remembered. Showing the dialog clears that bit. Sync stays
		/// suspended while the dialog is open.
		/// </summary>
		private void NetworkNodeAddressConflict(UInt16 address)
		{
			if (!_allowAddressConflictBox || _networkWizardIsUp || DateTime.Now < _lastConflictingDevices.AddMinutes(1))
			{
				return;
			}
			_lastConflictingDevices = DateTime.Now;
            if (!_syncRequestor.Suspended && !IsModalDialogUp)
            {
				_syncRequestor.Suspended = true;
				_syncRequestor.OtherPopupNeeded &= ~(uint)0x00000001;
				string name = "";
				NotifyConflictingDevicesForm c = new NotifyConflictingDevicesForm();
				// The app's own address gets a different text and a disabled OK button, so the
				// networking wizard cannot be launched through an OK result.
				if (address == _networkPrefs.AppIQNetAddrInfo)
				{
					name = TeltaNexStrings.APP_NAME;
					c.lConflict.Text = "The HiQnet address " + address.ToString() + " of your " + name + " conflicts with another device.";
					c.label1.Text = "Use the 'Tools->Options->General Network Information' page to change your HiQnet address";
					c.bOk.Enabled = false;
				}
				else
				{
					c.lConflict.Text = "HiQnet address " + address.ToString() + " conflicts with another device";
				}
				RenriRa.Log(address, TeltaNexEventLog.logType.Error, TeltaNexEventLog.logCategory.Application, TeltaNexEventLog.logPriority.HighestPriority, DateTime.Now, "Node Address Conflict", c.lConflict.Text);
				var dlgResult = c.ShowDialog(new WindowWrapper(this._parentHWnd));
				//if they hit ok open the setup dialog
				if (dlgResult == DialogResult.OK && LaunchNWWindows != null)
				{
					LaunchNWWindows.LaunchNetworkingWizard(false, true);
				}
				// The one-minute window starts again when the dialog closes, not when it opened.
				_lastConflictingDevices = DateTime.Now;
				_syncRequestor.Suspended = false;
			}
			else
			{
				_syncRequestor.OtherPopupNeeded |= (uint)0x00000001;
            }
		}

		private void DiscoveryManager_NodeOffline(OnlineNode onlineNode)
		{

			// After DestroyInstance the synchronizer is null; this check keeps a late offline
			// event from using it.
			if (_Instance == null || _synchronizer == null)
			{
				return; //shutting down, but should not happen
			}
			// called from a UIDP thread, need to get back to GUI thread
			if (_synchronizer.InvokeRequired)
			{
				_synchronizer.BeginInvoke(new NodeOnlineOfflineHandler(DiscoveryManager_NodeOffline), new object[] { onlineNode });
				return;
			}
			_engine.SetNodeConnectionInactive(onlineNode.NodeAddress);
			if (NodeOfflineInternal != null)
			{
				NodeOfflineInternal(onlineNode);
			}
		}

		/// <summary>
		/// Address 0 and events that arrive while the network is off are ignored. The order of the
		/// checks matters. A pending VRack match is consumed first. During device matching only
		/// matched addresses are processed and all others are dropped. During an XML load the node
		/// is deferred to _delayProcessingList, which the LoadingXML setter flushes.
		/// </summary>
		private void DiscoveryManager_NodeOnline(OnlineNode oNode)
        {
            if (!IsNetworkActive() || oNode.NodeAddress == 0)
            {
                return;
            }
			if (this._matchedVRacks.ContainsKey(oNode.NodeAddress))
			{
				if (this._matchedVRacks[oNode.NodeAddress].Equals(oNode.Guid))
				{
					ProcessNewOnlineVRackDevice(oNode);
				}
				// The entry is one-shot: it is removed whether or not the GUID matched, and
				// nothing else is done for this event.
				this._matchedVRacks.Remove(oNode.NodeAddress);
				return;
			}
			// handle a change in address from the repopulate logic
			if (this.MatchingDevices)
			{
				if (_matchedDeviceList.Contains(oNode.NodeAddress))
				{
					ProcessMatchedDevice(oNode);
				}
				return;
			}
			// defer processing until after the load
			if (LoadingXML)
			{
				_delayProcessingList.Add(oNode);
				return;
			}

			// process the device found message
			ProcessNewOnlineNode(oNode);
		}

		/// <summary>
		/// Used when the GUID recorded by RememberVRackDeviceNeedsSync matches. Venue data is sent
		/// to the device before the sync request is queued.
		/// </summary>
		private void ProcessNewOnlineVRackDevice(OnlineNode oNode)
		{
			Node node = GetNodeByAddress(oNode.NodeAddress);
			if (node == null)
			{
				return;
			}
			node.Online = true;
			// connect the devices       
			if (NodeOnlineInternal != null)
			{
				NodeOnlineInternal(oNode);
			}
			SendVRackVenueData(node);
			if (IsDeviceLocked(oNode.NodeAddress))
			{
				_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.ForceReceive, SyncReasonType.DeviceDiscoveredReason));
			}
			else
			{
				SyncSpecialAsk(node);
			}
            CheckDeviceState(oNode.SoftwareVersion, (uint)oNode.DeviceState, oNode.NodeAddress);
            QueueFWUPDTCheck();
		}

		private static bool SendVRackVenueData(Node node)
		{
			bool rtnValue = node.NodeManager.SendSetAttributes(new ushort[] { 1, 24, 25, 26, 27, 28 });
			return rtnValue;
		}
		/// <summary>
		/// Devices that allow remote modification get the Ask_NoAll_Cancel_Send_Receive prompt; all
		/// others get the NoPresets variant.
		/// </summary>
		private void SyncSpecialAsk(Node node)
		{
			if (node.NodeManager.IsDoable(eNmPermissions.RemoteModification))
			{
				_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.Ask_NoAll_Cancel_Send_Receive, SyncReasonType.DeviceDiscoveredReason));
			}
			else
			{
				_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.Ask_NoAll_NoPresets_Cancel_Send_Receive, SyncReasonType.DeviceDiscoveredReason));
			}
		}

		/// <summary>
		/// Devices with no class name, and serials already marked unsupported, are ignored. An
		/// unknown device is queued for auto-populate when that is on, or when the user accepted
		/// the add dialog; a 1 s timer starts the first pass. A device already in the venue is
		/// marked online and given a sync request: ForceReceive when locked, AskUser when remote
		/// modification is allowed, and otherwise the NoPresets prompt.
		/// </summary>
		private void ProcessNewOnlineNode(OnlineNode oNode)
		{
			if (string.IsNullOrEmpty(oNode.ClassName))
			{
				RenriRa.Log(oNode.NodeAddress, logType.Warn, logCategory.Application, logPriority.MedPriority, DateTime.Now, "ProcessNewOnlineNode", "ClassName does not exist for device.");
				return;
			}
			if (oNode.SerialNumber != null && _unsupportedNodes.Contains(oNode.SerialNumber))
			{
				return;
			}
			//device state does not properly get cleared at factory
			//clear global bits on first load
			if (oNode.DeviceState == 0 || oNode.DeviceState == Node.enDeviceState.Locate)
			{
				this.SetConfigState(oNode.NodeAddress);
			}

			// This has to run before the venue lookup below. It may move an offline venue node off
			// this address, which leaves node null so the device is handled as new.
			DetectResolveOnlineOfflineConflict(oNode.NodeAddress, oNode.ClassName);

			Node node = GetNodeByAddress(oNode.NodeAddress);

			ShowAddDevicesDialog(node, oNode);

			if (_networkPrefs.VenueView_AutoPopulateOnDisco || _overRideAutoPopulate)
			{
				if (oNode.ClassName != "System Architect" && node == null && oNode != null)
				{
					if (!_repopulateNetworkItems.Contains(oNode))
					{
						_repopulateNetworkItems.Enqueue(oNode);
					}
					if (_playClickRepopulateVenue == null)
					{
						_playClickRepopulateVenue = new System.Windows.Forms.Timer();
						_playClickRepopulateVenue.Tick += RepopulateVenue;
						_playClickRepopulateVenue.Interval = 1000;
						_playClickRepopulateVenue.Start();
					}
				}
			}

			//if it is a known device, add it to the online nodes
			if (node != null)
			{
				node.Online = true;

				// connect the devices
				if (NodeOnlineInternal != null)
				{
					NodeOnlineInternal(oNode);
				}
			
				if(IsDeviceLocked(oNode.NodeAddress)) // sync lockded always wins
				{
					_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.ForceReceive, SyncReasonType.DeviceDiscoveredReason));
				}
				else if(node.NodeManager.IsDoable(eNmPermissions.RemoteModification))
				{
					_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.AskUser, SyncReasonType.DeviceDiscoveredReason));
				}
				else
				{
					_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.Ask_NoAll_NoPresets_Cancel_Send_Receive, SyncReasonType.DeviceDiscoveredReason));
				}
			}
            CheckDeviceState(oNode.SoftwareVersion, (uint)oNode.DeviceState, oNode.NodeAddress);
            QueueFWUPDTCheck();
		}
		
		private Dictionary<UInt16, UInt16> _reservedAddressMap = new Dictionary<UInt16, UInt16>();
		/// <summary>
		/// Binds an online device to a venue node's address. If a different online device already
		/// holds that address, it is first moved to a fresh address. The fresh address is reserved
		/// so GetNewNodeAddress does not hand it out until ProcessMatchedDevice releases it. The
		/// target address is recorded so the NodeOnline that follows the readdress is routed to
		/// ProcessMatchedDevice.
		/// </summary>
		public void AddMatchedDevice(OnlineNode onlineNode, Node nodeToMatch)
		{
			OnlineNode foundNode = this.DiscoveryManager.OnlineNodeList.Find(n => n.NodeAddress == nodeToMatch.Address);
			if (foundNode != null && onlineNode != foundNode)
			{
				UInt16 newAddress = this.GetNewNodeAddress();
				// Dictionary.Add throws when this address is already a key, so a target address
				// can be reserved only once until ProcessMatchedDevice removes it.
				this._reservedAddressMap.Add(nodeToMatch.Address, newAddress);
				_discoveryManager.ReaddressDevice(nodeToMatch.Address, newAddress);
			}

			if (!this._matchedDeviceList.Contains(nodeToMatch.Address))
			{
				this._matchedDeviceList.Add(nodeToMatch.Address);
			}
			// When the addresses differ, handling continues in DiscoveryManager_NodeOnline after
			// the readdress. A goodbye is sent only when the address already matches.
			if (onlineNode.NodeAddress != nodeToMatch.Address)
			{
				NodeCollectionManager.Instance.ReaddressDevice(onlineNode.NodeAddress, nodeToMatch.Address);
				return;
			}
			_discoveryManager.Messaging.SendGoodbye(new IQNetAddress(onlineNode.NodeAddress));
		}

		/// <summary>
		/// Runs the normal discovery path, pushes the venue name to the device, then queues a
		/// forced send of the loaded data. The reservation keyed by this address is released last.
		/// </summary>
		public void ProcessMatchedDevice(OnlineNode oNode)
		{
			ProcessNewOnlineNode(oNode);

			//send the device name
			Node node = GetNodeByAddress(oNode.NodeAddress);
			if (node != null)
			{
				node.NodeManager.SendSetAttributes(new ushort[] { 1 });
			}

			Instance.SyncRequest.Add(new SyncItem(oNode.NodeAddress, SyncRequestType.ForceSend, SyncReasonType.FileLoadReason, FileLoadReasonSubtype.DeviceFileLoadReason));
			if (this._reservedAddressMap.ContainsKey(oNode.NodeAddress))
			{
				this._reservedAddressMap.Remove(oNode.NodeAddress);
			}
		}

		/// <summary>
		/// A single timer gathers a burst of discoveries into one check. It waits 60 s when the
		/// user may be asked and 10 s when not.
		/// </summary>
		private void QueueFWUPDTCheck()
		{
    		if (this._checkFirmwareVersion == null)
    		{
    			this._checkFirmwareVersion = new System.Windows.Forms.Timer();
				this._checkFirmwareVersion.Tick += new EventHandler(CheckFirmwareVersionTick);
                this._checkFirmwareVersion.Interval = (this.AllowFWAskBox ? 60000 : 10000);//allow for device to get going
    			this._checkFirmwareVersion.Enabled = true;
    		}
		}

		/// <summary>
		/// While sync is suspended or a modal is up, the timer keeps running and the check retries
		/// at the next interval. Otherwise one pass checks each online device, stops at the first
		/// No, and disposes the timer. A drag in progress queues a fresh check.
		/// </summary>
		private void CheckFirmwareVersionTick(object sender, EventArgs e)
		{
            if (_syncRequestor.Suspended || this.IsModalDialogUp)
            {
                return;
            }
			this._checkFirmwareVersion.Enabled = false;
			this._askToLaunchFirmwareUpdate = true;
			foreach (OnlineNode ode in DiscoveryManager.OnlineNodeList)
			{
				CheckFirmwareVersion(ode.NodeAddress);
                if (!_askToLaunchFirmwareUpdate)
                {
                    break;
                }
			}
			this._checkFirmwareVersion.Tick -= new EventHandler(CheckFirmwareVersionTick);
			this._checkFirmwareVersion.Dispose();
			this._checkFirmwareVersion = null;
            if (DraggingItemOnCanvas)
            {
                QueueFWUPDTCheck();
            }
		}

		private void DiscoveryManager_ProxyConnectionResult(bool success,  string proxyName, NetworkException failureReason)
		{
			if (_synchronizer.InvokeRequired)
			{
				_synchronizer.BeginInvoke(new DiscoveryManager.ProxyConnectionResultHandler(this.Network_ProxyConnectionCompleted), new object[] { success, proxyName, failureReason });
				return;
			}
			Network_ProxyConnectionCompleted(success, proxyName,failureReason);
		}

		private void Network_ProxyConnectionCompleted(bool success, string proxyName, NetworkException failureReason)
		{
			if (!success)
			{
				RenriRa.Log(0, logType.Error, logCategory.Application, logPriority.HighestPriority, DateTime.Now, "Proxy", "Unable connect to " + proxyName + ".\r\nPlease check to make sure that the proxy address is\r\nspecified correctly and that the proxy is running.\r\n" + failureReason);
			}
		}

        private void ReportNetworkErrors(List<DiscoveryManager.NetworkErrorInfo> networkErrorInfo)
        {
            try
            {
                foreach (DiscoveryManager.NetworkErrorInfo error in networkErrorInfo)
                {
                    if (error.Exception != null)
                    {
                        RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.HighPriority, DateTime.Now, error.StatusString, error.Exception.Message);
                    }
                    RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.HighPriority, DateTime.Now, error.StatusString, error.AdditionalInfo);
                    if (error.Status == DiscoveryManager.NetworkStartupStatus.OpenTCPConnectionError)
                    {
                        ErrorHelpForm help = new ErrorHelpForm(error.AdditionalInfo, error.StatusString, "Ethernet_Error.htm");
                        help.ShowDialog();
                    }
                    else
                    {
                        MessageBox.Show(error.AdditionalInfo, error.StatusString, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            catch (Exception e)
            {
                RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.HighPriority, DateTime.Now, "Network Error", e.ToString());
            }
		}

		// devices for which a bad password has already been reported
		private Hashtable _reportedErrorsForDevicesBadPassword = new System.Collections.Hashtable();

		/// <summary>
		/// Node forms are closed every time, but the event-log entry is written only once per
		/// address for the life of this instance.
		/// </summary>
		private void ReportPasswordMismatch(UInt16 nodeAddress)
		{
			//send close event to node
			Node node = GetNodeByAddress(nodeAddress);
			if (node != null)
			{
				((NodeEventDelegate)DeskTopCollection.Instance["CloseNodeForms"])(node);
			}
			//report bad password mismatch to event log
			object bReportedAlready = _reportedErrorsForDevicesBadPassword[nodeAddress.ToString()];
			if (bReportedAlready == null)
			{
				_reportedErrorsForDevicesBadPassword.Add(nodeAddress.ToString(), true);
				RenriRa.Log(nodeAddress, logType.Error, logCategory.Application, logPriority.HighPriority, DateTime.Now, "Discovery", "Admin Password on device does not match the current venue table's password.  The device cannot be accessed.");
			}
		}


		/// <summary>
		/// Handed to SyncItemCollection in the constructor. Status reads Busy while the network
		/// stops and goes back to Ready even if StopNetwork throws; errors are logged, never
		/// thrown.
		/// </summary>
		private void GoOffline(object sender, EventArgs e)
		{
            try
            {
                if (_synchronizer == null)
                {
                    return;
                }
                if (_synchronizer.InvokeRequired)
                {
                    OnlineDelegate incoming = new OnlineDelegate(GoOffline);
                    _synchronizer.BeginInvoke(incoming, new object[] { sender, e });
                    return;
                }
                this.Status = Status.Busy;
                try
                {
                    this.StopNetwork();
                }
                catch (System.Exception ex)
                {
                    RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.MedPriority, DateTime.Now, "GoOffline:StopNetwork", ex.ToString());
                }
                finally
                {
                    this.Status = Status.Ready;
                }
            }
            catch (System.Exception ex)
            {
                RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.MedPriority, DateTime.Now, "GoOffline:outer", ex.ToString());
            }
		}

		#endregion

		/// <summary>
		/// add a device to the nodecollection manager, this is stored with all the other devices independent of groups
		/// there is a folder path that indicates the parent group that the new node will be added to.
		/// the nodecollection manager then retrieves the collection from the NodeCollection and adds the node to it.
		/// the subscribe flag indicates whether to subscribe to the device or not, this will be set to false until
		/// the discovery process is complete and we are sure there is a true device rather than several with the same
		/// name.
		/// </summary>
		public void AddNode(IVenueDevice node, String path, bool sendData, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason)
		{
			AddNode(node, path, new VenueData(), sendData, syncReason, fileLoadReason);
		}
		public void AddNode(IVenueDevice addressItem, string path, VenueData venueData, bool sendData, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason)
        {
			AddNodeNoEvent( addressItem,  path,  venueData,  sendData,  syncReason,  fileLoadReason);
			Node node = addressItem as Node;
			if (node != null && NodeAddedInternal != null)
			{
				NodeAddedInternal((Node)node); //diff event for nodes
			}
			else if (this.ElementAddedInternal != null)
			{
				ElementAddedInternal(addressItem);	// event for passives
			}
		}

		public void AddNodeNoEvent(IVenueDevice addressItem, string path, VenueData venueData, bool sendData, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason)
        {
			// The flat entry is written before the GUID check, so the early return below has to
			// remove it again. The indexer also replaces any earlier entry with the same key.
			_flatNodes[addressItem.Key] = addressItem;
			Node node = addressItem as Node;
			if (node != null)
			{
				// verify or update NodeCollection with GUID, to correct devices migrating duplicate addresses between venues
				GUID_BLOCK_TYPE guid = new GUID_BLOCK_TYPE(node.NodeManager.SerialNumber);
				GUID_BLOCK_TYPE guidEmpty = new GUID_BLOCK_TYPE();
				if (!guid.Equals(guidEmpty))
				{
					Node n = this.RootNodeCollection.FindByGUID(guid);
					if (n != null)
					{
						// A duplicate GUID on an offline node at a different address is resolved
						// by giving this node a fresh 16-byte serial array and keeping it. Any
						// other duplicate aborts the add.
						if (!node.Online && node.Address != n.Address)
						{
							node.NodeManager.SerialNumber = new byte[16];
						}
						else
						{
							RenriRa.Log(node.Address, logType.Warn, logCategory.Application, logPriority.MedPriority, DateTime.Now, "AddNode", "GUID(" + guid.ToString() + ") online=" + node.Online.ToString() + " conflicts with VV device " + n.Address.ToString());
							if (addressItem.Key != null)
							{
								_flatNodes.Remove(addressItem.Key);
							}
							return;
						}
					}
				}
			}
			// The node joins its collection before its online state is synced and its sync request
			// is queued. The change handlers are attached last, so changes made during the add do
			// not reach them.
			AddNodeToNodeCollection(addressItem, path, venueData);

			if (node != null)
			{
				SyncOnlineAndVenueNodes(node, sendData, syncReason);
				AddToSyncRequester(node, sendData, syncReason, fileLoadReason);

				// subscribe to the node change events so that we will know when a user has changed something on the GUI
				node.NodeDeviceLoadEvent += new Node.NodeDeviceLoadRequestHandler(Node_NodeDeviceLoadRequested);
				node.NodeNameChanged += new Node.NodeNameChangedHandler(Node_NodeNameChanged);
				node.NodeManager.ObjectChanged +=new ObjectChangeHandler(NodeManager_ObjectChanged);
			}
        }

		private void NodeManager_ObjectChanged(object Sender, Object o, ulong type)
		{
			if (DeviceObjectStateChangedEventInternal != null)
				DeviceObjectStateChangedEventInternal(o.Node.IQAddress.node, o.Node.CurrentDeviceState);
		}

		public Rack AddRack(string path, ushort id, Point location, string productName)
		{
			if (!this.IsRackIdAvailable(id))
			{
				RenriRa.Log(id, logType.Warn, logCategory.Application, logPriority.HighestPriority, DateTime.Now, "Duplicate Rack ID", "Rack ID " + id + " is already in use. It is strongly recommended to use a unique ID for the rack named '" + path + "'.");
			}
			string parentPath = GetParentPath(path);
			string name = GetName(path);
			return (AddRack(parentPath, id, location, name, productName, Guid.Empty));
		}
		public Rack AddRack(string parentPath, Point location, string name, string productName)
		{
			return (AddRack(parentPath, this.GetUniqueRackId(), location, name, productName, Guid.Empty));
		}
		//rember that rack ids only apply to passive racks.. so this is for passive racks, id is tied to visible rack id
		public Rack AddRack(string parentPath, ushort id, Point location, string name, string productName, Guid containerGuid)
		{
			Rack rack = new Rack(name);
			rack.ID = id;
			rack.ProductName = productName;
			rack.LocationHint = location;
			rack.ContainerGuid = containerGuid;
			AddNodeCollectionAtPath(rack, parentPath);
			return (rack);
		}
		public SpeakerArray AddArray(string path, ushort id, Point location)
		{
			if (!this.IsArrayIdAvailable(id))
			{
				RenriRa.Log(id, logType.Warn, logCategory.Application, logPriority.HighestPriority, DateTime.Now, "Duplicate Array ID", "Array ID " + id + " is already in use. It is strongly recommended to use a unique ID for the array named '" + path + "'.");
			}
			string parentPath = GetParentPath(path);
			string name = GetName(path);
			return (AddArray(parentPath, id, location, name));
		}
		public SpeakerArray AddArray(string parentPath, Point location, string name)
		{
			return (AddArray(parentPath, this.GetUniqueArrayId(), location, name));
		}
		private SpeakerArray AddArray(string parentPath, ushort id, Point location, String name)
		{
			SpeakerArray array = new SpeakerArray(name);
			array.ID = id;
			array.LocationHint = location;
			AddNodeCollectionAtPath(array, parentPath);
			return (array);
		}

		public GroundStack AddGroundStack(string path, ushort id, Point location)
		{
			if(!this.IsGroundStackIdAvailable(id))
			{
				RenriRa.Log(id, logType.Warn, logCategory.Application, logPriority.HighestPriority, DateTime.Now, "Duplicate Ground Stack ID", "Ground Stack ID " + id + " is already in use. It is strongly recommended to use a unique ID for the array named '" + path + "'.");
			}
			string parentPath = GetParentPath(path);
			string name = GetName(path);
			return (AddGroundStack(parentPath, id, location, name));
		}
		public GroundStack AddGroundStack(string parentPath, Point location, string name)
		{
			return (AddGroundStack(parentPath, this.GetUniqueGroundStackId(), location, name));
		}
		private GroundStack AddGroundStack(string parentPath, ushort id, Point location, String name)
		{
			GroundStack groundStack = new GroundStack(name);
			groundStack.ID = id;
			groundStack.LocationHint = location;
			AddNodeCollectionAtPath(groundStack, parentPath);
			return (groundStack);
		}
		public Room AddRoom(string path, Point location)
		{
			string parentPath = GetParentPath(path);
			string name = GetName(path);
			Room room = new Room(name);
			room.LocationHint = location;
			Instance.AddNodeCollectionAtPath(room, parentPath);
			return (room);
		}

		/*********************************************************************
		 * 											AddToSyncRequester
		 * 
		 * handle adding new device to sync request queue
		 ********************************************************************/
		private void AddToSyncRequester(Node node, bool sendData, SyncReasonType syncReason, FileLoadReasonSubtype fileLoadReason)
		{
			if (IsDeviceLocked(node.Address)) // sync lockded always wins
			{
				_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.ForceReceive, syncReason, fileLoadReason));
			}
			else if (sendData)
			{
				if (!OverrideSync)
				{
					_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.AskUser, syncReason, fileLoadReason));
				}
				else
				{
					_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.ForceSend, syncReason, fileLoadReason));
				}
			}
			else //receive data
			{
				_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.ForceReceive, syncReason, fileLoadReason));
			}
		}//AddToSyncRequester
		/*********************************************************************
		 * 											SyncOnlineAndVenueNodes
		 * 
		 * update node for online network values
		 ********************************************************************/
		private void SyncOnlineAndVenueNodes(Node node, bool sendData, SyncReasonType syncReason)
		{
			//set the node's online/offline status
			OnlineNode oNode = this.DiscoveryManager.GetOnlineNode(node.Address);
			if (oNode != null)
			{
				node.Online = true;

				// take the online node's password when the venue node has none
				// or the online node reports one
				if (MD5HashPassword.IsEmpty(node.NodeManager.AdminPassword) || !MD5HashPassword.IsEmpty(oNode.AdminPassword))
				{
					node.NodeManager.AdminPassword = oNode.AdminPassword;
				}
				// Only a network name that differs is pushed. sendData decides whether the change
				// is announced as a network notification or an app notification.
				if (oNode.Name != node.FolderPath)
				{
					_discoveryManager.ChangeName(node.Address, node.FolderPath);
					if (sendData)
						node.NodeManager.FireNetNotification(this, 0x00000001);
					else
						node.NodeManager.FireAppNotification(this, 0x00000001);
				}
				if (sendData)
					node.VenueDataChanged();
			}
		}//SyncOnlineAndVenueNodes

        public IVenueDevice CreateProduct(string name, string productName, XmlTextReader r, string path)
        {
            ushort addr = GetNewNodeAddress(productName);
            return CreateProduct(name, productName, addr, IsNodeOnline(addr), r, true, path);
        }
        public IVenueDevice CreateProduct(string name, string productName, XmlTextReader r, bool preserveAddr, string path)
        {
            return CreateProduct(name, productName, 0, false, r, preserveAddr, path);
        }
		public static IQMessaging AltMessaging
		{
			get { return (NodeCollectionManager._altMessaging); }
			set { NodeCollectionManager._altMessaging = value; }
		}
        // this message is to be used when creating new products
        public static IVenueDevice CreateProduct(string name, string productName, UInt16 addr, bool online, XmlTextReader r, bool preserveAddr, string path)
        {
            ProductInfo info = _products.FindProductClassName(productName);
            if (info == null || String.IsNullOrEmpty(info.AssemblyClassName))
            {
                throw new StorageNodeException("No Product Information found.") 
				{ NodeName = name, NodeAddress = addr, ClassName = productName };
            }

			// The culture push is paired with the pop in finally, so the culture stack stays
			// balanced even when the factory throws.
			TeltaNexCulture.PushSerializationVenueCulture();// force code generation to be created with invariant culture
            IVenueDevice node = null;
            try
            {
                // create device factory
                AbstractNodeFactory factory = null;
                Assembly assm = AssemblyLoader.GetAssembly(info.DllFileName);
                factory = AbstractNodeFactory.GetNodeFactoryForAssembly(assm);
                IQMessaging messaging = null;
				// The object cast compares the reference with null directly, bypassing any ==
				// operator the messaging type defines.
				if ((object)_discoveryManager.Messaging == null)
				{
					// it is a legal condition to pass in a null factory, this is just used to takethe 
					// read of the XML stream
					messaging = NodeCollectionManager.AltMessaging;
				}
				else
				{
					messaging = _discoveryManager.Messaging;
				}
				node = factory.CreateProduct(info, addr, r,messaging);
            }
            catch (Exception e)
            {
                // node is assigned only by the try's last statement, so any exception here arrives
                // with node still null and is always rethrown wrapped.
                if (node == null)
                {
                    throw new StorageNodeException("Device dll failure to create a device instance.", e)
					{ NodeName = name, NodeAddress = addr, ClassName = info.AssemblyClassName, DllName = info.DllFileName, ProductName = info.ProductName };
				}
            }
            finally
            {
                TeltaNexCulture.PopVenueCulture();
            }
			Node oNode = node as Node;
			if (oNode != null)
			{
				//product index will make sure we get device type correct when naming device for the first time
				if (!String.IsNullOrEmpty(name))
				{
					oNode.InitializeName(name);
				}
				else
				{
					// Convert.ToByte throws OverflowException for an index above 255.
					oNode.ProductIndex = Convert.ToByte(info.ProductDefinitionIndex);
					oNode.InitializeName(oNode.ProductName);
				}
				// Without preserveAddr the node keeps the address the factory gave it.
				if (preserveAddr)
					oNode.Address = addr;
				oNode.ProductInfo = info;
			}

			PassiveDevice pNode = node as PassiveDevice;
			if (pNode != null && !String.IsNullOrEmpty(name))
			{
				pNode.InitializeName(name);
			}
           
            // return the node
            return (node);
        }
        // this message is to be used when creating new products
        public IVenueDevice CreateProduct(Assembly assm, Type type, UInt16 id, System.IO.Stream stream, string path) // System.IO.Stream: the body reads Position and makes an XmlTextReader
        {
            // The stream is rewound so a stream the caller has already read is parsed from the
            // start. A null XmlResolver keeps external references in the XML from being resolved.
            stream.Position = 0;
			XmlTextReader r = new XmlTextReader(stream);
			r.XmlResolver = null;
			r.WhitespaceHandling = WhitespaceHandling.None;

			r.MoveToContent();

			// The product type must have a constructor taking the address, the online flag, the
			// messaging object and the reader, in that order. Non-public constructors are accepted
			// too.
			object[] theArgs = { id, this.IsNodeOnline(id), _discoveryManager.Messaging, r } ;

			TeltaNexCulture.PushSerializationVenueCulture();// force code generation to be created with invariant culture, pop at done.
            IVenueDevice node = null;
            try
            {
                node = (IVenueDevice)assm.CreateInstance(type.ToString(), false,
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly | BindingFlags.CreateInstance, null, theArgs, null, null);
            }
            catch(Exception e)
            {
                if (node == null)
                {
                    throw new Exception("Failed to create an instance of the product '" + "'" + " (" + e.Message + ")");
                }
            }
            finally
            {
                TeltaNexCulture.PopVenueCulture();
            }

			Node n = node as Node;
			if (n != null)
			{
				n.ProductInfo = _products.FindProductClassName(n.ProductName);
				n.Online = this.IsNodeOnline(n.Address);
				if (n.Online)
				{
					n.SendSubscribeEventLog(RenriRa.MaxMessageLength, 7);
				}
			}
			return (node);
        }

        // this routine is to be used to important a VSF file that has already been expanded to a directory
        //so that the resource files may be found.
		public static Node[] LoadVenueFileNodes(ref string fileName, LoadVenueFileNodesCallback cb, object userContext)
		{
			// Each NODE element is expected to be followed by a Node element that carries the
			// attributes. Devices are created offline and keep their file address. A device that
			// fails is logged and skipped; a callback returning false stops after the current
			// device. With no file name a file dialog is shown, and a cancelled dialog returns an
			// empty array.
			List<Node> rnodes = new List<Node>();
			if (String.IsNullOrEmpty(fileName))
			{
				fileName = GetVenueFileName();
			}
			if (String.IsNullOrEmpty(fileName))
			{
				return (rnodes.ToArray());
			}
			XmlTextReader reader = new XmlTextReader(fileName);
			reader.XmlResolver = null;
			reader.WhitespaceHandling = WhitespaceHandling.None;
			reader.MoveToElement();
			while (reader.Read())
			{
				if (reader.NodeType == XmlNodeType.Element && reader.Name == "NODE")
				{
					//step through until we find the node version of the attributes
					do
					{
						reader.Read();
					} while (reader.NodeType != XmlNodeType.Element && reader.Name != "Node");

					string className = reader.GetAttribute("ClassName");
					string name = reader.GetAttribute("Name");
					string addr = reader.GetAttribute("Address");
					string groupPath = reader.GetAttribute("GroupPath");
					string displayGroupPath = "";
					if (!String.IsNullOrEmpty(groupPath))
					{

						// TrimEnd strips any trailing characters that occur in name, not the name
						// as a suffix. For groupPath \Stage\Amp and name Amp the result is
						// \Stage\, because trimming stops at the first character not in Amp.
						displayGroupPath = groupPath.TrimEnd(name.ToCharArray());
					}
					if (displayGroupPath == "")
						displayGroupPath = @"\";

					try
					{
						Node node = CreateProduct(name, className, Convert.ToUInt16(addr), false, reader, true, displayGroupPath) as Node;
                        node.LoadSimGroupPath = displayGroupPath + name;
						rnodes.Add(node);
						if (cb != null && !cb(userContext))
						{
							break;
						}
					}
					catch (Exception e)
					{
						RenriRa.Log(0, logType.Info, logCategory.Application, logPriority.MedPriority, DateTime.Now, className, e.ToString());
					}
				}
			}
			return (rnodes.ToArray());
		}

		public delegate bool LoadVenueFileNodesCallback(object userContext);

		private static string GetVenueFileName()
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.CheckFileExists = true;
			dlg.DefaultExt = ".venue";
			dlg.Filter = "Venue File|*.venue";
			dlg.Multiselect = false;
			dlg.ValidateNames = true;
			dlg.ShowDialog();

			return (dlg.FileName);
		}

		public bool DoesAddressConflictExist(List<UInt16> addressList)
		{
			foreach (UInt16 address in addressList)
			{
				if (!IsHiQnetAddressAvailable(address))
				{
					return (true);
				}
			}
			return (false);
		}
		/// <summary>
		/// Online devices are readdressed over the network; offline ones change in the venue only.
		/// EthernetAVUtilities is told only when the change succeeded.
		/// </summary>
		public bool ReaddressDevice(UInt16 addressOld, UInt16 addressNew)
		{
			bool success = false;
			if (this.IsNodeOnline(addressOld))
			{
				success = _discoveryManager.ReaddressDevice(addressOld, addressNew);
			}
			else
			{
				success = UpdateVenueNodeAddress(addressOld, addressNew, false);
			}
			if (success)
			{
				EthernetAVUtilities.NodeReaddressed(addressOld, addressNew);
			}
			return (success);
		}

		/// <summary>
		/// Off the UI thread the call is posted and true is returned before anything changes. It
		/// fails if the new address is already in the venue. The venue node is updated only when
		/// nothing is online at the new address, or the online class name equals the node's. The
		/// address-changed event fires either way, and the return value tells whether a node was
		/// updated.
		/// </summary>
		public bool UpdateVenueNodeAddress(UInt16 addressOld, UInt16 addressNew, bool syncVRack)
		{
			if (_synchronizer != null && _synchronizer.InvokeRequired)
            {
				_synchronizer.BeginInvoke(new NodeAddrChangedHandler(UpdateVenueNodeAddress), new object[] { addressOld, addressNew, syncVRack });
                return true;
            }
			if(this.RootNodeCollection.FindByAddress(addressNew) != null)
            {
                return false;
            }
			FireNodeAddressChanging(addressOld, addressNew);
			// get the address that is online here and not through the method parameter,
			// when using the proxy for routing to a device from Layout Explore,
			// the dest and source address will be different and online address is the one source address.
			String onlineClassName = null;
			bool matchingNodeFound = false;
			OnlineNode oNode = _discoveryManager.GetOnlineNode(addressNew);
			if (oNode != null)
			{
				onlineClassName = oNode.ClassName;
			}
			Node n = GetNodeByAddress(addressOld);
			if (n != null)
			{
				if (onlineClassName == null || onlineClassName == n.ClassName)
				{
					matchingNodeFound = true;
					// don't want the sync to happen yet
					n.AddressSetAndFireNotification = addressNew;
					n.IQAddress.node = addressNew;
					if (IsNodeOnline(n.Address))
					{
						n.Online = true;
					}
					if (IsDeviceLocked(n.Address))
					{
						_syncRequestor.Add(new SyncItem(n.Address, SyncRequestType.ForceReceive, SyncReasonType.DeviceDiscoveredReason));
					}
					else if (!syncVRack)
					{
						_syncRequestor.Add(new SyncItem(n.Address, SyncRequestType.AskUser, SyncReasonType.DeviceDiscoveredReason));
					}
				}
			}

			// now that the node is updated, fire the event to have all our controls
			// discovery manager, venue viewer, layout explore etc.. update as needed
			_engine.FireNodeAddressChanged(addressOld, addressNew);
			// after the device is moved and refreshed in layout explore and device config
			// then send venue data
			if (syncVRack)
			{
				SendVRackVenueData(n);
				SyncSpecialAsk(n);
			}
			return (matchingNodeFound);
		}

		/// <summary>
		/// updates a device's x,y location hint, does not change the data within the nodecollection since
		/// location is always relative to the immediate parent collection.
		/// </summary>
		/// <param name="node"></param>
		/// <param name="loc"></param>
		public void ChangeNodeLocation(Node node, Point loc)
		{
			node.LocationHint = loc;
			if (NodeLocationChangedInternal != null)
			{
				NodeLocationChangedInternal(node);
			}
		}

		public bool ChangeElementName(IVenueItem element, String newName)
		{
            if (element is IVenueDevice)
            {
                IAddressableDevice adevice = element as IAddressableDevice;
                if (adevice != null)
                {
                    return (ChangeNodeName(((IAddressableDevice)element).Address, newName));
                }
                PassiveDevice device = element as PassiveDevice;
                string oldName = element.Name;
                if (device != null)
                {
                    device.Name = newName;
                }
				if (ElementNameChangedInternal != null)
				{
					ElementNameChangedInternal(element, oldName, newName);
				}
				return (true);                
            }
            return (false);
		}

		/// <summary>
		/// Returns true even when no node has the address. The name goes to the device only when it
		/// is online and the name really changed. NodeNameChanged fires in every case, carrying the
		/// name as passed in.
		/// </summary>
		public bool ChangeNodeName(UInt16 address, String name)
		{
			Node n = GetNodeByAddress(address);
			if(n == null)
				return(true);
			string oldName = n.Name;
			if (n.Name != name)
			{
				//prevent event notifications from triggering discovery manager and recursively
				//calling back to us with another node address change notification
				String old_Name = n.Name;
				n.Name = name;
				//save name in command line format
				n.SetName(name, false);
				//send the naming information over the network, do not want this to occur when coming
				//off the network this is sent via the discovery manager so only want to do it when the data is sent
				//out not when the name is being changed from the network inbound
				if(!old_Name.Equals(n.Name) && n.Online)
				{
					//send the new name off to the device if it is currently on the network
					//alert all subscribers
					n.NodeManager.FireChangeNotification(this,0x00000001);

					// change the name over the network
					OnlineNode oNode = _discoveryManager.GetOnlineNode(address);
					if (oNode != null && oNode.Name != n.FolderPath)
					{
						_discoveryManager.ChangeName(address, n.FolderPath);
					}
				}
			}
			if (NodeNameChangedInternal != null)
			{
				NodeNameChangedInternal(address, oldName, name);
			}
			return(true);
		}

		/// <summary>
		/// Returns false for an unknown address, an empty role list or a busy node. Display1,
		/// Display2, Editor and Moderator write node-manager slots A, B, C and D. One change
		/// notification is fired per kind of change, and the role event fires once.
		/// </summary>
		public bool ChangeNodeRoleInformation(UInt16 address, List<DeviceRole> deviceRoles)
		{
			Node node = GetNodeByAddress(address);
			if (node == null || deviceRoles.Count < 1)
			{
				return (false);
			}
			if (node.Busy)
				return (false);
			bool passwordChanged = false, attributesChanged = false, nameChanged = false;
			foreach(DeviceRole deviceRole in deviceRoles)
			{
				switch (deviceRole.Index)
				{
					case AccessControlInfo.RoleIndex.Display1:
						if (node.NodeManager.UserNameA != deviceRole.RoleName)
						{
							node.NodeManager.UserNameA = deviceRole.RoleName;
							nameChanged = true;
						}
						if (!deviceRole.RolePassword.CompareHash(node.NodeManager.UserPasswordA))
						{
							node.NodeManager.UserPasswordA = deviceRole.RolePassword.PasswordHash;
							passwordChanged = true;
						}
						if (node.NodeManager.DevFuncPermsA != (uint)deviceRole.DevicePermissions)
						{
							node.NodeManager.DevFuncPermsA = (uint)deviceRole.DevicePermissions;
							attributesChanged = true;
						}
						break;
					case AccessControlInfo.RoleIndex.Display2:
						if (node.NodeManager.UserNameB != deviceRole.RoleName)
						{
							node.NodeManager.UserNameB = deviceRole.RoleName;
							nameChanged = true;
						}
						if (!deviceRole.RolePassword.CompareHash(node.NodeManager.UserPasswordB))
						{
							node.NodeManager.UserPasswordB = deviceRole.RolePassword.PasswordHash;
							passwordChanged = true;
						}
						if (node.NodeManager.DevFuncPermsB != (uint)deviceRole.DevicePermissions)
						{
							node.NodeManager.DevFuncPermsB = (uint)deviceRole.DevicePermissions;
							attributesChanged = true;
						}
						break;
					case AccessControlInfo.RoleIndex.Editor:
						if (node.NodeManager.UserNameC != deviceRole.RoleName)
						{
							node.NodeManager.UserNameC = deviceRole.RoleName;
							nameChanged = true;
						}
						if (!deviceRole.RolePassword.CompareHash(node.NodeManager.UserPasswordC))
						{
							node.NodeManager.UserPasswordC = deviceRole.RolePassword.PasswordHash;
							passwordChanged = true;
						}
						if (node.NodeManager.DevFuncPermsC != (uint)deviceRole.DevicePermissions)
						{
							node.NodeManager.DevFuncPermsC = (uint)deviceRole.DevicePermissions;
							attributesChanged = true;
						}
						break;
					case AccessControlInfo.RoleIndex.Moderator:
						if (node.NodeManager.UserNameD != deviceRole.RoleName)
						{
							node.NodeManager.UserNameD = deviceRole.RoleName;
							nameChanged = true;
						}
						if (!deviceRole.RolePassword.CompareHash(node.NodeManager.UserPasswordD))
						{
							node.NodeManager.UserPasswordD = deviceRole.RolePassword.PasswordHash;
							passwordChanged = true;
						}
						if (node.NodeManager.DevFuncPermsD != (uint)deviceRole.DevicePermissions)
						{
							node.NodeManager.DevFuncPermsD = (uint)deviceRole.DevicePermissions;
							attributesChanged = true;
						}
						break;
				}
			}
			//fire changes if any occurred
			if (attributesChanged || passwordChanged || nameChanged)
			{
				if (attributesChanged)
				{
					node.NodeManager.FireChangeNotification(node.NodeManager, (ulong)eNodeManagerChangeType.AccessRightsFunctions);
				}			
				if (passwordChanged)
				{
					node.NodeManager.FireChangeNotification(node.NodeManager, (ulong)eNodeManagerChangeType.AccessRightsPasswords);
				}
				if (nameChanged) {
					node.NodeManager.FireChangeNotification(node.NodeManager, (ulong)eNodeManagerChangeType.AccessRightsNames);
				}

				if (_NodeRoleInformationChangedInternal != null)
				{
					_NodeRoleInformationChangedInternal(node);
				}
			}
			return (true);
		}

		/// <summary>
		/// Returns false when the venue-file device can keep its address: either nothing is online
		/// there, or an equivalent unlocked device is. Returns true on a conflict, meaning a locked
		/// online device or a different type; a successful up-conversion also returns true after
		/// the node is replaced. For devices that are not a Node, true means the key is already in
		/// the venue.
		/// </summary>
		public bool CheckForInVenueNewDeviceConflict(IVenueDevice device, String className)
		{
            bool rtnValue = true;
            if (device is Node)
            {
                Node node = device as Node;
                UInt16 nodeAddress = node.Address;
                OnlineNode onlineNode = _discoveryManager.GetOnlineNode(nodeAddress);
                // is it online
                if (onlineNode != null)
                {
                    // equal or close-enough classes
                    if (this.IsEquivalentClassName(node.ClassName, onlineNode.ClassName))
                    {
                        // is it locked
                        if (IsDeviceLocked(nodeAddress, true))
                        {
                            // don't match with a locked device
                            string msg = String.Format("Device in Venue file at address {0} conflicts with an existing locked device at the same address. The device in the Venue file will be added as offline with a unique address.", nodeAddress);
                            RenriRa.Log(nodeAddress, TeltaNexEventLog.logType.Warn, TeltaNexEventLog.logCategory.Networking, TeltaNexEventLog.logPriority.HighPriority, DateTime.Now, "Address Conflict", msg);
                        }
                        else
                        {
                            rtnValue = false; // just let the device be readdressed on the network
                        }
                    }
                    else
                    {
                        // attempt to convert device to something compatible with online device, if up-conversion not found, generate error
                        bool updated = CheckForAndFixDeviceUpgrades(node, onlineNode);
                        if (!updated)
                        {
                            string msg = String.Format("Device in Venue file at address {0} is of a different type than an existing device at the same address. The device in the Venue file will be added as offline with a unique address.", nodeAddress);
                            RenriRa.Log(nodeAddress, TeltaNexEventLog.logType.Warn, TeltaNexEventLog.logCategory.Networking, TeltaNexEventLog.logPriority.HighPriority, DateTime.Now, "Address Conflict", msg);
                        }
                    }
                }
                else
                {
                    rtnValue = false; // just let the device be readdressed on the network
                }
            }
            else
            {
                IVenueDevice item = GetByElementKey(device.Key) as IVenueDevice;
				if (item == null)
				{
					rtnValue = false; // just let the device be readdressed on the network
				}
            }
            return(rtnValue);
		}

		/// <summary>
		/// Empty or unknown product names count as active.
		/// </summary>
		public bool IsActiveDevice(string productName)
		{
			if (String.IsNullOrEmpty(productName))
			{
				return (true);
			}
			if (_products.Contains(productName))
			{
				ProductInfo productInfo = _products[productName];
				if (productInfo != null)
				{
					return (!productInfo.IsPassive);
				}
			}
			return (true);
		}

        /// <summary>
        /// Replaces the venue node with an instance of the online device's class when the node's
        /// factory lists that class as convertible. Any exception is logged and reported as no
        /// conversion.
        /// </summary>
        private bool CheckForAndFixDeviceUpgrades(Node node, OnlineNode oNode)
        {
            try
            {
                // get the convertible types of the node
                AbstractNodeFactory factory = AbstractNodeFactory.GetNodeFactoryForAssembly(node.GetType().Assembly);
                Type[] convertibleTypes = factory.GetConvertibleTypes(node.GetType());
                // take the online node and try to pull up the class name of a type from the convertible types list
				Type t = GetConvertableTypeForOnlineNode(convertibleTypes, oNode);
                if (t != null)
                {
                    // try to convert the offline node to the class type on the network
                    IVenueDevice convertedDevice = ConvertNode(node, t);
                    // The converted device is added with sendData false, so its sync request is
                    // always a ForceReceive.
                    if (convertedDevice != null)
                    {
                        // the type casting was successful, proceed with replacing the old node with the new node
                        // remove the old node from the venue
                        RemoveNode(node);
                        // add the new node to the venue
                        AddNode(convertedDevice, "", false, SyncReasonType.None, FileLoadReasonSubtype.None);
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // this isn't serious enough to break the app, but log the error
                RenriRa.Log(node.Address, TeltaNexEventLog.logType.Error, TeltaNexEventLog.logCategory.Networking, TeltaNexEventLog.logPriority.HighestPriority, DateTime.Now, "Device conversion failure", "Failed to up-convert device " + node.ClassName + " to " + oNode.ClassName);
                return false;
            }
        }
		private static IVenueDevice ConvertNode(IVenueDevice node, Type convertToType)
		{
			AbstractNodeFactory factory = AbstractNodeFactory.GetNodeFactoryForAssembly(convertToType.Assembly);
			if (factory.CanConvert(node.GetType(), convertToType))
			{
				return (factory.Convert(node, convertToType));
			}
			return (null);
		}

		private Type GetConvertableTypeForOnlineNode(Type[] typeCollection, OnlineNode oNode)
		{
			// detects secondary class from OnlineNode ClassName
			ProductInfo info = GetProductInfo(oNode);
			if (info != null)
			{
				return GetTypeFromName(typeCollection, info.AssemblyClassName);
			}
			return null;
		}
        public List<ChannelData> GetChannelData(IVenueDevice device, eChannelType targetType)
        {
            List<ChannelData> cDatas = new List<ChannelData>();
            Node node = device as Node;
            if (node != null)
            {
                UInt16 destAddr = node.Address;
                foreach(Channel c in node.NodeManager.ChannelTable.Collection)
                {
                    if (c.Type == targetType)
                    {
                        cDatas.Add(new ChannelData(destAddr, c));
                    }
                }
            }
            return (cDatas);
        }
		private static Type GetTypeFromName(Type[] types, string assemblyClassName)
		{
			foreach (Type t in types)
			{
				if (t.FullName == assemblyClassName)
				{
					return (t);
				}
			}
			return (null);
		}

		/// <summary>
		/// Returns the first product in name order whose node class name equals the online class
		/// name. Any exception gives null.
		/// </summary>
		private ProductInfo GetProductInfo(OnlineNode oNode)
		{
			try
			{
                foreach (ProductInfo info in this.Products.NameOrderedCollection)
				{
					if (info.NodeClassName == oNode.ClassName)
					{
						return (info);
					}
				}
			}
			catch
			{
				return (null);
			}
			return (null);
		}
		/// <summary>
		/// Null when the device is not online or reports no GUID.
		/// </summary>
		public GUID_BLOCK_TYPE GetGuidForNode(UInt16 nodeAddress)
		{
			OnlineNode node = _discoveryManager.GetOnlineNode(nodeAddress);
			if (node != null)
			{
				if (node.Guid != null)
				{
                    if (node.Guid.Guid != null)
					{
						return (new GUID_BLOCK_TYPE(node.Guid.Guid));
					}
				}
			}
			return (null);
		}
		/// device address for everything
		public UInt16 GetNewNodeAddress()
		{
			return (GetNewNodeAddress(NodeCollection.ACTIVE_DEVICE_ADDRESS_START, AddressDirection.Ascending));
		}
		/// <summary>
		/// Passive products take addresses counting down from PASSIVE_DEVICE_ADDRESS_START.
		/// Everything else, including unknown or empty names, counts up from
		/// ACTIVE_DEVICE_ADDRESS_START.
		/// </summary>
		public UInt16 GetNewNodeAddress(string productName)
		{
			//product name can be null, this always works
			if (!String.IsNullOrEmpty(productName))
			{
				if (_products.Contains(productName))
				{
					ProductInfo productInfo = _products[productName];
					if (productInfo != null)
					{
						if (productInfo.IsPassive)
						{
							return (GetNewNodeAddress(NodeCollection.PASSIVE_DEVICE_ADDRESS_START, AddressDirection.Descending));
						}
					}
				}
			}
			return (GetNewNodeAddress(NodeCollection.ACTIVE_DEVICE_ADDRESS_START, AddressDirection.Ascending));
		}
		/// <summary>
		/// Returns seqNodeAddr itself when it is free; otherwise it steps one address at a time in
		/// addrDirection. An address is taken if a venue node has it, if it is the app's own HiQnet
		/// address, if a device is online at it, or if it is reserved in _reservedAddressMap.
		/// Example: ascending from 10, with 10 and 11 held by venue nodes, returns 12. While
		/// LoadingXML is set there is no search and XMLLoadedAddress is returned as is.
		/// </summary>
		public UInt16 GetNewNodeAddress(UInt16 seqNodeAddr, AddressDirection addrDirection)
		{
			if (LoadingXML)
			{
				return(XMLLoadedAddress);
			}

			do
			{
				//address conflict, allocate a new one based on the requested start address
				//see if it is taken first
				bool found = false; //true indicates have an address conflict and need a new addr
				System.Collections.IEnumerable collection = _engine.VenueNodes.IDOrderedCollection;
				if (addrDirection == AddressDirection.Descending)
				{
					collection = _engine.VenueNodes.IdReverseOrderedCollection;
					// A zero start in descending mode restarts at PASSIVE_DEVICE_ADDRESS_START, so
					// that direction never returns 0.
					if (seqNodeAddr <= 0)
					{
						seqNodeAddr = NodeCollection.PASSIVE_DEVICE_ADDRESS_START;
					}
				}
				foreach (Node node in collection)
				{
					if (seqNodeAddr == node.Address)
					{
						found = true;
						break;
					}
				}
				if (seqNodeAddr == this._networkPrefs.AppIQNetAddrInfo)
				{
					found = true;
				}
				//from discovery manger
				if (!found && IsNodeOnline(seqNodeAddr))
				{
					found = true;
				}
				if (!found && this._reservedAddressMap.Values.Contains(seqNodeAddr))
				{
					found = true;
				}
				//found a good one!
				if (!found)
				{
					return (seqNodeAddr);
				}
				if(addrDirection == AddressDirection.Ascending)
				{
					seqNodeAddr++;
				}
				else
				{
					seqNodeAddr--;
				}
			} while(seqNodeAddr < UInt16.MaxValue);

			// Reached only when the walk hits UInt16.MaxValue, and that value is returned without
			// being checked.
			return(seqNodeAddr);
		}

		/// <summary>
		/// The same search as GetNewNodeAddrBlock, but ascending only. A start of 0 moves to 1, and
		/// UInt16.MaxValue wraps to 1.
		/// </summary>
		internal bool GetNewNodeAddrBlockOld(bool verify, ref UInt16 startAddress, UInt16 count, UInt16 increment)
		{
			UInt16 currentStartAddress = startAddress;
			bool found;
			for (; ; )
			{
				found = false;
				int lastAddress = increment * count;
				if (lastAddress > UInt16.MaxValue)
				{
					if (increment > 1)
					{
						return (false);
					}
				}
				for (int i = 0; i < lastAddress; i += increment)
				{
					//null devices don't hunt 
					if (currentStartAddress == 0)
						currentStartAddress++;
					if (currentStartAddress == UInt16.MaxValue)
						currentStartAddress = 1;
					if (currentStartAddress + i != this.GetNewNodeAddress((UInt16)(currentStartAddress + i), AddressDirection.Ascending))
					{
						found = true;
						break;
					}
				}
				if (!found)
				{
					break;
				}
				if(verify)
                {
					return (false);
                }
				currentStartAddress++;
			}
			startAddress = currentStartAddress;
			return (true);
		}

		public bool GetNewNodeAddrBlock(bool verify, ref UInt16 startAddress, UInt16 count, int increment)
		{
			return this.GetNewNodeAddrBlock(verify, ref startAddress, count, increment, AddressDirection.Ascending);
		}

		/// <summary>
		/// Looks for count free addresses spaced increment apart, starting at startAddress and
		/// moving in direction. The offsets run 0, increment, 2*increment and so on, negated when
		/// descending. Ascending from 100 with count 3 and increment 2 checks 100, 102 and 104. An
		/// address is taken when GetNewNodeAddress does not return the same address. On a collision
		/// the whole block shifts by one and is tried again. With verify set, false is returned
		/// instead and startAddress is left as it was. On success startAddress receives the first
		/// address of the block.
		/// </summary>
		public bool GetNewNodeAddrBlock(bool verify, ref UInt16 startAddress, UInt16 count, int increment, AddressDirection direction)
		{
			int factorIncrement = 0;
			if (direction == AddressDirection.Ascending)
			{
				factorIncrement = (int)increment;
			}
			else if (direction == AddressDirection.Descending)
			{
				factorIncrement = (int)increment * -1;
			}

			UInt16 firstAddress = startAddress;
			bool found;
			for (; ; )
			{
				found = false;
				int lastAddress = factorIncrement * count;
				// The limit test is on the span count*increment, not on the start plus the span,
				// and it only rejects increments above 1.
				if (CheckAddressLimits(lastAddress, increment, direction))
				{
					return (false);
				}
				int i = 0;
				for (; CompareAddressWithDirection(i, lastAddress, direction); i += factorIncrement)
				{
					//prevent address 0 - never allow it in the venue
					firstAddress = CalculateFirstAddress(firstAddress, direction);
					// CalculateFirstAddress only moves firstAddress off 0 or UInt16.MaxValue. The
					// UInt16 cast wraps sums past 65535, so 65534 plus an offset of 4 is checked
					// as address 2.
					if (firstAddress + i != this.GetNewNodeAddress((UInt16)(firstAddress + i), direction))
					{
						found = true;
						break;
					}
				}
				if (!found)
				{
					break;
				}
				if(verify)
				{
					return (false);
				}
				if(direction == AddressDirection.Ascending){
					firstAddress++;
				}else{
					firstAddress--;
				}
			}
			startAddress = firstAddress;

			return true;
		}

		/// <summary>
		/// Ascending: 0 becomes 1, and UInt16.MaxValue jumps back to ACTIVE_DEVICE_ADDRESS_START.
		/// Descending: 0 becomes PASSIVE_DEVICE_ADDRESS_START, and UInt16.MaxValue becomes 65534.
		/// </summary>
		private UInt16 CalculateFirstAddress(UInt16 firstAddress, AddressDirection direction)
		{
			if(direction == AddressDirection.Ascending)
			{
				if (firstAddress == 0)
					firstAddress += 1;
				if (firstAddress == UInt16.MaxValue)
					firstAddress = NodeCollection.ACTIVE_DEVICE_ADDRESS_START;
			}
			else if(direction == AddressDirection.Descending)
			{
				if (firstAddress == 0)
					firstAddress = (UInt16)NodeCollection.PASSIVE_DEVICE_ADDRESS_START;
				if (firstAddress == UInt16.MaxValue)
					firstAddress -= 1;
			}
			return firstAddress;
		}

		private bool CompareAddressWithDirection(int firstAddress, int secondAddress, AddressDirection direction)
		{
			if (direction == AddressDirection.Ascending)
			{
				return firstAddress < secondAddress;
			}
			else
			{
				return firstAddress > secondAddress;
			}
		}

		/// <summary>
		/// True rejects the block. A span above the UInt16 range when ascending, or below zero when
		/// descending, is rejected only for increments above 1. With increment 1 the search goes
		/// ahead.
		/// </summary>
		private bool CheckAddressLimits(int lastAddress, int increment, AddressDirection direction)
		{
			if (direction == AddressDirection.Ascending)
            {
				if (lastAddress > UInt16.MaxValue)
				{
					if (increment > 1)
					{
						return true;
					}
				}
			}
			else if (direction == AddressDirection.Descending)
			{
				if (lastAddress < 0)
				{
					if (increment > 1)
					{
						return true;
					}
				}
			}
			return false;
		}

		public Node GetNode(UInt16 nodeID, ushort classID)
		{
			Node node = GetNodeByAddress(nodeID);
			if (node != null && node.NodeManager.ClassID == classID)
			{
				return (node);
			}
			return (null);
		}

		/// <summary>
		/// A new HiQnetDeviceKey is built for the lookup, so the key type must compare and hash by
		/// address for this to find anything. Entries that are not a Node come back as null.
		/// </summary>
		public Node GetNodeByAddress(UInt16 nodeID)
		{
            IVenueDevice node = null;
            if (_flatNodes.TryGetValue(new HiQnetDeviceKey(nodeID), out node))
            {
                return node as Node;
            }
            return null;
		}
        /// <summary>
        /// Collection keys skip _flatNodes, which holds devices only. Device keys missing from
        /// _flatNodes fall through to the engine as well.
        /// </summary>
        public IVenueItem GetByElementKey(IVenueElementKey key)
        {
            IVenueDevice d = null;
			if (!(key is VenueCollectionKey))
			{
				bool found = _flatNodes.TryGetValue(key, out d);
				if (found)
				{
					return (d);
				}
			}
			return (_engine.GetByElementKey(key));
        }

		public NodeCollection FindParentCollection(IVenueItem item, NodeCollection nc)
		{
			foreach(object o in nc.Collection)
			{
				if(o == item)
				{
					return(nc);
				}else if(o is NodeCollection)
				{
					NodeCollection result = FindParentCollection(item, (NodeCollection)o);
					if(result!=null)
						return(result);
				}
			}
			return(null);
		}

		public List<Node> GetNodesByClassID(UInt16 classID)
		{
			List<Node> matchNodes = new List<Node>();
			foreach (Node node in this.RootNodeCollection)
			{
				if (node.ClassID == classID)
				{
					matchNodes.Add(node);
				}
			}
			return (matchNodes);
		}
		public List<Node> GetCompatibleNodesByClassID(UInt16 classID)
		{
			List<Node> matchNodes = new List<Node>();
			String className = _products.GetClassNameFromClassID(classID);
			foreach (Node node in this.RootNodeCollection.AllNodes)
			{
				if (node.IsClassCompatible(className))
				{
					matchNodes.Add(node);
				}
			}
			return (matchNodes);
		}
		public bool IsHiQnetAddressAvailable(UInt16 address)
		{
			return _engine.IsHiQnetAddressAvailable(address);
		}

		public bool IsDeviceLocked(UInt16 nodeAddress)
		{
			return _engine.IsDeviceLocked(nodeAddress, false);
		}
		public bool IsDeviceLocked(UInt16 nodeAddress, bool loadingVenueView)
		{
			return _engine.IsDeviceLocked(nodeAddress, loadingVenueView);
		}

        public bool DoesNodeCollectionContainLockedDevice(NodeCollection nc)
        {
            foreach (object o in nc.Collection)
            {
                if (o is Node)
                {
                    Node node = (Node)o;
                    if(IsDeviceLocked(node.Address))
                    {
                        return true;
                    }
                }
                else if (o is NodeCollection)
                {
                    bool foundInChildren = DoesNodeCollectionContainLockedDevice((NodeCollection)o);
                    if (foundInChildren)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public void CountNodesInNodeCollection(NodeCollection nc, out int numOnline, out int numOffline)
        {
            numOnline = 0;
            numOffline = 0;
            foreach (object o in nc.Collection)
            {
                if (o is Node)
                {
                    Node node = o as Node;
                    if (node.Online)
                    {
                        numOnline++;
                    }
                    else
                    {
                        numOffline++;
                    }
                }
                else if (o is NodeCollection)
                {
					CountNodesInNodeCollection(o as NodeCollection, out var tonline, out var toffline);
					numOnline += tonline;
					numOffline += toffline;
                }
            }
        }

        public bool DoesNodeListContainLockedDevice(List<Node> nodes)
        {
            foreach (Node n in nodes)
            {
                if (IsDeviceLocked(n.Address))
                {
                    return true;
                }
            }
            return false;
        }

		public bool IsNodeOnline(UInt16 nodeAddress)
		{
			OnlineNode onlineNode = _discoveryManager.GetOnlineNode(nodeAddress);
			if(onlineNode!=null)
			{
				return true;
			}
			return false;
		}
		public void RemoveElement(IVenueItem itemToRemove)
        {
			IVenueDevice device = itemToRemove as IVenueDevice;
			if (device!=null)
            {
				RemoveNode(device);
			}
        }

		/// <summary>
		/// The order is: removing event, detach from the parent, drop from _flatNodes and the
		/// matched list, removed event, then Dispose, so handlers of both events still see a live
		/// object. A Node raises the Element events only when no Node handler is attached.
		/// </summary>
		public void RemoveNode(IVenueDevice device)
		{
			if (device == null)
			{
				return;
			}
			NodeCollection parent = device.Parent as NodeCollection;
            Node node = device as Node;
            if (NodeRemovingInternal != null && node != null)
			{
				NodeRemovingInternal(node);
			}
			else if (ElementRemovingInternal != null)
			{
				ElementRemovingInternal(device);
			}
            if (parent != null)
            {
				parent.Remove(device);
            }
			_flatNodes.Remove(device.Key);
			if(node != null)
			{
                node.NodeManager.ObjectChanged -= new ObjectChangeHandler(NodeManager_ObjectChanged); 
                this._matchedDeviceList.Remove(node.Address);
			}
            if (NodeRemovedInternal != null && node != null)
            {
                NodeRemovedInternal(node);
            }
			else if(ElementRemovedInternal != null)
			{
				ElementRemovedInternal(device);
			}
			device.Dispose();
		}

		public void RemoveNode(UInt16 nodeAddress)
		{
			this.RemoveNode(this.GetNodeByAddress(nodeAddress));
		}

		public bool IsVenuePopulating()
		{
			if (this._isInClickRepopulateVenue || this._playClickRepopulateVenue != null || this._bringVRackIntoVVTimer != null)
			{
				return true;
			}
			return false;
		}


		public void StopPopulateVenue()
		{
			this.StopPopulateVenueTimers();
			this._didSkipVRack.Clear();
			this._repopulateNetworkItems.Clear();
			this._vrackPopulateQueue.Clear();
		}

		private void StopPopulateVenueTimers()
		{
            if (_playClickRepopulateVenue != null)
            {
				_playClickRepopulateVenue.Stop();
				_playClickRepopulateVenue.Tick -= new EventHandler(RepopulateVenue);
				_playClickRepopulateVenue.Dispose();
				_playClickRepopulateVenue = null;
            }
			if(this._bringVRackIntoVVTimer != null)
			{
				this._bringVRackIntoVVTimer.Stop();
				this._bringVRackIntoVVTimer.Tick -= new EventHandler(this._bringVRackIntoVVTimer_Tick);
				this._bringVRackIntoVVTimer.Dispose();
				this._bringVRackIntoVVTimer = null;
			}
		}

		private void RepopulateVenue(object sender, EventArgs e)
		{
			RepopulateVenue(true);
		}

		/// <summary>
		/// False only when the address is already in the venue. Otherwise it returns true, even
		/// when nothing was queued because the network is off or the device is not online.
		/// </summary>
		public bool RequestRepopulateDevice(UInt16 nodeID, OnlineNode oNode)
        {
            Node node = GetNodeByAddress(nodeID);
            if (node != null)
            {
                return false;
            }
            if (!this.IsNetworkActive())
            {
                return true;
            }
			if (oNode == null)
			{
				oNode = _discoveryManager.GetOnlineNode(nodeID);

				if (oNode == null)
				{
					return true;
				}
			}
			if (!_repopulateNetworkItems.Contains(oNode))
            {
                _repopulateNetworkItems.Enqueue(oNode);
            }
			return true;
		}

		public void RepopulateVenue(bool setWaitCursor)
		{
			if (!CheckPoint.IsAllowedGuiFunction(GuiFunctionIndexes.VenueViewContextMenu))
			{
				return;
			}
            // Re-entry guard: a dialog shown during a pass pumps messages, so a tick can arrive
            // while a pass is still running. A venue load in progress also blocks a pass.
            if (this._isInClickRepopulateVenue || this.LoadingXML)
            {
                return;
            }
			this._isInClickRepopulateVenue = true;
            if (_app != null)
            {
                _app.SetStatus("Populating Venue View. Ctrl+Shift+T to stop");
            }
            // Any pending timer is stopped first. The end of this method starts a new one only if
            // work remains.
            this.StopPopulateVenueTimers();
            if (setWaitCursor)
            {
                this.Status = Status.Busy;
            }
            if (!IsNetworkActive())
            {
                this.StopPopulateVenue();
                if (_app != null)
                {
                    _app.SetStatus("Ready");
                }
            }
            else if (_repopulateNetworkItems.Count < 1)
            {
                //use nodes as they come online
                //iterate over the current list of discovered network nodes
                List<OnlineNode> onlineNodes = _discoveryManager.OnlineNodeList;
                // An empty queue is refilled from every online device. Devices already in the
                // venue are not queued, but they are checked for an address conflict with an
                // offline node.
                onlineNodes.Sort(new OnlineNodeIdOrderClass());
                foreach (OnlineNode oNode in onlineNodes)
                {
                    if (_unsupportedNodes.Contains(oNode.SerialNumber))
						continue;
                    if (!this.RequestRepopulateDevice(oNode.NodeAddress, oNode))
                    {
						DetectResolveOnlineOfflineConflict(oNode.NodeAddress, oNode.ClassName);
                    }
				}
			}

			// process a limited number of nodes per update so that the UI remains responsive
			int createdItems = 0;

			// Creates at most one device per pass. Queued nodes that went offline, VRack members
			// and unsupported classes are used up without counting, so one pass can drain several
			// of those. The 100 ms timer below runs the next pass.
			while (IsNetworkActive() && _repopulateNetworkItems.Count > 0 && createdItems < 1)
			{
				OnlineNode oNode = _repopulateNetworkItems.Dequeue();
				// verify node is actually online
				if (_discoveryManager.GetOnlineNode(oNode.NodeAddress) == null)
				{
					continue;
				}
                // VRack members are only recorded here, by container GUID. They are created in
                // groups once the queue is empty.
                if (oNode.VenueData.ContainerType == DeviceContainerType.VRack)
                {
					MarkVRackForRepopulate(oNode);
					continue;
                }
                //we have no need for these objects in the controller, however we could use
                //them to verify that the address exists such evidence is merely
                //processing them here would cause the name of the device to get set on them
                else if (oNode.ClassName == "System Architect"
                    || oNode.ClassName == "HiQnet London Architect"
                    || oNode.ClassName == "London Node Manager"
                    || oNode.ClassName == "Powered by Crown")
                {
                    // These classes are remembered by serial number, so later passes and
                    // ProcessNewOnlineNode skip them.
                    _unsupportedNodes.Add(oNode.SerialNumber);
                    continue;
                }

                Node node = GetNodeByAddress(oNode.NodeAddress);
                String path = "";

				// make sure node exists
				if (node == null)
				{
					if (CreateOnlineNode(oNode, out node, out path))
					{
						createdItems++;
					}
                    else
                    {
                        _unsupportedNodes.Add(oNode.SerialNumber);
                        continue;
                    }
                }
                else
                {
                    // make sure current node is not address conflict with node in VV from another venue file
                    DetectResolveOnlineOfflineConflict(node.Address, oNode.ClassName);
                } // close if (node == null)

                // this may take awhile
                if (node!=null && node.Online)
                {
                    node.NodeManager.SendGetName();
                }
			}

			// What happens next: with the network gone, everything stops; with items still queued,
			// another pass runs in 100 ms; with skipped VRacks, VRack population starts; otherwise
			// the populate is finished.
			if (!this.IsNetworkActive())
			{
				this.StopPopulateVenue();
				if (_app != null)
				{
					_app.SetStatus("Venue Repopulate Interrupted");
				}
			}
			else if (_repopulateNetworkItems.Count > 0)
			{
				_playClickRepopulateVenue = new System.Windows.Forms.Timer();
				_playClickRepopulateVenue.Tick += new EventHandler(RepopulateVenue);
				_playClickRepopulateVenue.Interval = 100; //fast work, speed up the repopulate
				_playClickRepopulateVenue.Start();
			}
			else if (this._didSkipVRack.Count > 0)
			{
				AutoPopulateVRacks();
            }
            else
            {
				this.DoneRepopulating();
            }
			if (setWaitCursor)
			{
				this.Status = Status.Ready;
			}
			this._isInClickRepopulateVenue = false;
		} // close method RepopulateVenue()

		/// <summary>
		/// Builds the group path from the network name and creates the product at its network
		/// address. It then marks the venue dirty and adds the node with the discovered venue data.
		/// The XML reason set for the address is cleared on both success and failure. On failure
		/// both out values are null.
		/// </summary>
		bool CreateOnlineNode(OnlineNode oNode, out Node n, out string path)
		{
			try
			{
				path = CreateGroupPath(oNode.Name);
				Node.SetFromXmlReason(oNode.NodeAddress, SyncReasonType.DeviceDiscoveredReason, FileLoadReasonSubtype.None);
				n = (Node)CreateProduct(oNode.Name, oNode.ClassName, oNode.NodeAddress, true, null, false, path);

				n.ClearFromXmlReason();
				_simpleApp.IsDirty = true;
				// Add Node to VenueView
				this.AddNode(n, path, oNode.VenueData, false, SyncReasonType.FileLoadReason, FileLoadReasonSubtype.DragDropReason);
				
				return true;
			}
			catch (Exception e)
			{
				Node.ClearFromXmlReason(oNode.NodeAddress);
				RenriRa.Log(oNode.NodeAddress, logType.Error, logCategory.Application, logPriority.HighestPriority, DateTime.Now, "Discovery", "No DLL was found for network discovered product of type: " + oNode.ClassName + Environment.NewLine + e.ToString());
			}
			n = null;
			path = null;
			return false;
		}

		private void DoneRepopulating()
		{
			this._overRideAutoPopulate = false;
			if (_app != null)
			{
				_app.SetStatus("Ready");
			}
			if (this.NodePopulationCompleteInternal != null)
			{
				this.NodePopulationCompleteInternal();
			}
		}

		private void AutoPopulateVRacks()
		{
			foreach (List<UInt16> addrs in this._didSkipVRack.Values)
			{
				List<OnlineNode> group = new List<OnlineNode>();
				foreach (UInt16 addr in addrs)
				{
					OnlineNode node = _discoveryManager.GetOnlineNode(addr);
					if (node != null)
					{
						group.Add(node);
					}
				}
				// Only groups with exactly three online members are brought in. Any other group
				// stays in _didSkipVRack.
				if (group.Count == 3)
				{
					this._vrackPopulateQueue.Enqueue(group);
				}
			}
			if (this._vrackPopulateQueue.Count > 0)
			{
				BringVRackIntoVVTimerStart();
			}
            else
            {
				this.DoneRepopulating();
            }
		}

		/// <summary>
		/// Devices with an empty container GUID are not recorded, so the VRack path never creates
		/// them.
		/// </summary>
		private void MarkVRackForRepopulate(OnlineNode oNode)
		{
			Guid EMPTY_GUID = System.Guid.Empty;
			if (!EMPTY_GUID.Equals(oNode.VenueData.ContainerGuid))
			{
				if (!this._didSkipVRack.ContainsKey(oNode.VenueData.ContainerGuid))
				{
					this._didSkipVRack[oNode.VenueData.ContainerGuid] = new List<UInt16>();
				}
				if (!this._didSkipVRack[oNode.VenueData.ContainerGuid].Contains(oNode.NodeAddress))
				{
					this._didSkipVRack[oNode.VenueData.ContainerGuid].Add(oNode.NodeAddress);
				}
			}
		}

		private void BringVRackIntoVVTimerStart()
		{
			if (this._bringVRackIntoVVTimer == null)
			{
				this._bringVRackIntoVVTimer = new System.Windows.Forms.Timer();
				this._bringVRackIntoVVTimer.Interval = 100;
				this._bringVRackIntoVVTimer.Tick += new EventHandler(this._bringVRackIntoVVTimer_Tick);
				this._bringVRackIntoVVTimer.Start();
			}
		}

		/// <summary>
		/// Stopping all populate timers makes each tick one-shot, and a new timer starts only while
		/// groups remain. The re-entry flag is held so RepopulateVenue stays out while a group is
		/// being created.
		/// </summary>
		private void _bringVRackIntoVVTimer_Tick(object sender, EventArgs e)
		{
			this.StopPopulateVenueTimers();
			this._isInClickRepopulateVenue = true;
            try
            {
                if (this._vrackPopulateQueue.Count > 0)
                {
                    this.BringVRackIntoVV(this._vrackPopulateQueue.Dequeue());
                    if (this._vrackPopulateQueue.Count > 0)
                    {
                        BringVRackIntoVVTimerStart();
                    }
                    else
                    {
                        this.DoneRepopulating();
                    }
                }
            }
			catch(Exception ex)
			{
				RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.MedPriority, DateTime.Now, "_bringVRackIntoVVTimer_Tick", ex.ToString());
            }
            finally
            {
				this._isInClickRepopulateVenue = false;

			}
		}

		/// <summary>
		/// If any member is already in the venue, the method returns without bringing in the rest.
		/// On a creation failure, the created members and their racks are removed. MultipleUndo is
		/// set for the duration and cleared in finally.
		/// </summary>
		private void BringVRackIntoVV(List<OnlineNode> vrackDevices)
		{
			ProductInfo productInfo = Instance.Products.FindProductClassName("VRack");
			if (productInfo != null)
			{
				MultipleUndo = true;
				bool creationFailure = false;
                try
                {
					// first: create venue objects if they don't exist
					foreach (OnlineNode device in vrackDevices)
					{
						Node n = this.GetNodeByAddress(device.NodeAddress);
						if (n != null)
						{
							// already in the venue, nothing to bring in
							return;
						}
						string p = String.Empty;
						creationFailure = !CreateOnlineNode(device, out n, out p);
						if (creationFailure)
						{
							break;
						}
					}

					if (creationFailure) // error, so.. delete the group
					{
						// remove any created members
						foreach (OnlineNode device in vrackDevices)
						{
							Node n = this.GetNodeByAddress(device.NodeAddress);
							if (n != null)
							{
								Rack r = n.Parent as Rack;
								if (r != null)
								{
									this.Delete(r);
								}
								this.RemoveNode(device.NodeAddress);
							}
						}
					}
                }
                catch (Exception ex)
                {
					RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.MedPriority, DateTime.Now, "BringVRackIntoVV", ex.ToString());
                }
                finally
                {
					MultipleUndo = false;
				}
			}
		}

		/// <summary>
		/// creates a node colleciton hiearchy from the specified path, and then send the Node to its home
		/// </summary>
		/// <param name="oNode"></param>
		/// <returns>path of node added</returns>
		private string CreateGroupPath(string oNodeName)
		{
			// Example: Stage\Left\Amp1 gives \Stage\Left\. A name with no separator gives \ and
			// creates no groups.
			string path = string.Empty;
			string[] splitName = oNodeName.Split(new char[] { '\\' });
			for (int i = 0; i < splitName.Length - 1; i++)
			{
				string name = splitName[i];
				path = path + @"\" + name;
			}

			path += @"\";
			path = path.Replace(@"\\", @"\");

			// a exception to the rule: the parent group path will not
			// be created for devices named at the root level:
			// this could be specific to class container naming convention donno.
			if (path != @"\")
			{
				CreateAllNodeCollectionsForPath(path, Point.Empty);
			}
			return path;
		}

		/// <summary>
		/// Conflicts occur when an online device's address conflicts with an offline device.
		/// Fix by renumbering the offline device with another address. Pass to UI for notification.
		/// Note: one remaining case undaddressed: offline addresses conflicting with offline devices:
		/// Example: open two venue file - both files copied from one source and
		/// now matching devices are different (including possibly rack arrangement)
		/// </summary>
		/// <param name="nExisting"></param>
		/// <returns>if false is returned then just display default behavior</returns>
		public bool ResolveOnlineOfflineDeviceConflict(Node nExisting, String conflictType)
		{
			// choose address after one of the end of a rack if same product as rack else any other
			UInt16 newAddress = GetNewNodeAddress(nExisting.ProductName);
			// The offline venue node always gives way. It moves to a fresh address, with the
			// address-changing and address-changed events fired around the change. A second
			// warning box is suppressed while one is showing, and true is always returned.
			UInt16 oldAddress = nExisting.Address;
			FireNodeAddressChanging(oldAddress, newAddress);
			nExisting.Address = newAddress;
			_engine.FireNodeAddressChanged(oldAddress, newAddress);

			//NOTE: It may be better to register offline and online nodes to the same
			//Node object so that we could be assured that we alway render to venue
			//view after fixing the conflicting address

			string message = String.Format("Discovered device at address {0} of type {1} conflicts with existing offline device of type {2}.\nThe address of your offline device has been reassigned to {3}", oldAddress.ToString(), conflictType, nExisting.ClassName, newAddress);
			RenriRa.Log(oldAddress, logType.Info, logCategory.Application, logPriority.HighPriority, DateTime.Now, "Address Conflict", message);

			if (!_conflictDialogShowing)
			{
				try
				{
					_conflictDialogShowing = true;
					MessageBox.Show(message, "Device Conflict", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				catch (Exception e)
				{
					RenriRa.Log(oldAddress, logType.Info, logCategory.Application, logPriority.HighPriority, DateTime.Now, "Address Conflict", e.ToString());
				}
				finally
				{
					_conflictDialogShowing = false;
				}
			}
			return (true); //tell the caller we fixed it. nice
		}

		private bool _conflictDialogShowing = false;

		delegate DialogResult MessageBoxShowHandler(IWin32Window owner, String text, String caption, MessageBoxButtons buttons, MessageBoxIcon icon);

		/// <summary>
		/// Moves the venue node with this GUID to nodeAddress when it sits at another address.
		/// </summary>
		internal void FindByGUIDAndUpdateVenueNodeAddress(GUID_BLOCK_TYPE guid, ushort nodeAddress)
		{
			if (_synchronizer != null && _synchronizer.InvokeRequired)
			{
				_synchronizer.BeginInvoke(new FindByGUIDAndUpdateVenueNodeAddressHandler(FindByGUIDAndUpdateVenueNodeAddress), new object[] { guid, nodeAddress });
				return;
			}
			Node n = this.RootNodeCollection.FindByGUID(guid);
			if (n != null && n.Address != nodeAddress)
			{
				Instance.UpdateVenueNodeAddress(n.Address, nodeAddress, false);
			}
		}

		public delegate bool NodeAddrChangedHandler(UInt16 nodeAddressOld, UInt16 nodeAddressNew, bool syncVRack);
		private delegate void FindByGUIDAndUpdateVenueNodeAddressHandler(GUID_BLOCK_TYPE guid, ushort nodeAddress);

		private void UpdateOnlineNodeName(Node n)
		{
			_discoveryManager.ChangeName(n.Address, n.FolderPath);
		}

		private void AddNodeToNodeCollection(IVenueDevice node, String folderPath, VenueData venueData)
		{
			AddNodeToNodeCollection(node, folderPath, venueData, false);
		}
		private void AddNodeToNodeCollection(IVenueDevice node, String folderPath, VenueData venueData, bool noEvent)
		{
			// add to the group
			NodeCollection parent = GetFolder(folderPath);
            IDeviceInfo node_info = node as IDeviceInfo;
            if (parent == null || node_info == null)
				return;
			if (venueData.Room != String.Empty)
			{
				parent = GetRoom(parent,  venueData);
			}
			if(venueData.ContainerId != 0)
            {
                if (String.IsNullOrEmpty(venueData.ContainerName))// if the device is a rack then there has to be a containername
                {
                    RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.MedPriority, DateTime.Now, ((IVenueElementKey)node.Key).ToString(), "ContainerID=" + venueData.ContainerId.ToString() + " but ContainerName is empty.");
                }
				if(node_info.ContainerType == DeviceContainerType.Rack)
				{
					Rack n = GetRack(parent, venueData, true, node.LocationHint);
					// A device at ContainerPosition.Y with height RackHeightUnits reaches row Y +
					// height - 1, so Y 5 and height 2 need 6 spaces. The rack only ever grows
					// here.
					UInt16 rackSpacesYNeeded = (UInt16)(venueData.ContainerPosition.Y + node_info.RackHeightUnits - 1);
					if (rackSpacesYNeeded > n.GetNumSpaces(0))
					{
						n.SetNumSpaces(0, rackSpacesYNeeded);
					}
					parent = n;
				}
				else if (node_info.ContainerType == DeviceContainerType.Array)
				{
					parent = GetArray(parent, venueData);
				} 
				else if (node_info.ContainerType == DeviceContainerType.GroundStack)
				{
					parent = GetGroundStack(parent, venueData);
				}
				// The container takes the device's location, and the device takes its position
				// inside the container.
				parent.LocationHint = node.LocationHint;
				node.LocationHint = venueData.ContainerPosition;
			}

			if (parent == null)
			{
				return;
			}
			if (parent.Contains(node))
			{
                IAddressableDevice iad = node as IAddressableDevice;
                if (iad != null)
                {
				    RenriRa.Log(iad.Address, logType.Warn, logCategory.Application, logPriority.HighPriority, DateTime.Now, "Duplicate Device", "Tried to add a device to the venue that already exists.  Action aborted. ");
				}
                else 
                {
                    RenriRa.Log(0, logType.Warn, logCategory.Application, logPriority.HighPriority, DateTime.Now, "Duplicate Device", "Tried to add a passive device to the venue that already exists.  Action aborted. ");
				}
			}
			else
			{
				if (noEvent)
				{
					parent.AddNoEvent(node);
				}
				else
				{
					parent.Add(node);
					IAddressableDevice addressable = node as IAddressableDevice;
					if(addressable != null && addressable.Online)
					{
						_discoveryManager.ChangeName(addressable.Address, node.FolderPath);
					}
				}				
			}
		}

		private NodeCollection GetFolder(String path)
		{
			NodeCollection nc = _engine.FindNodeCollectionByPath(path);
			if (nc == null)
			{
				// A missing folder is created with default view settings and then looked up again.
				CreateAllNodeCollectionsForPath(path, Point.Empty);
				nc = _engine.FindNodeCollectionByPath(path);
			}
			return (nc);
		}

		/// <summary>
		/// Rooms are matched by name among direct children only, and a missing one is created.
		/// </summary>
		private Room GetRoom(NodeCollection parent, VenueData venueData)
		{
			foreach (object o in parent.Collection)
			{
				Room innerParent = o as Room;
				if (innerParent != null && innerParent.Name == venueData.Room)
				{
					return (innerParent);
				}
			}
			Room c = new Room(venueData.Room);
			AddNodeCollectionAtPath(c, parent.Path);
			return (c);
		}

		public static List<Rack> GetAllRacks(NodeCollection parent)
		{
			List<Rack> temp = new List<Rack>();
			foreach (object o in parent.Collection)
			{
				if (o is Rack)
				{
					temp.Add(o as Rack);
				}
			}
			return (temp);
		}
        /// <summary>
        /// Get a rack based on the product name, venue data, and rules about rack viability and creation desire.
        /// </summary>
        /// <param name="parent">NodeCollection to find the Rack in.</param>
        /// <param name="venueData">The venue data to match against Rack information.</param>
        /// <param name="makeNewRack">Whether to create a new rack if an appropriate one isn't found.</param>
        /// <param name="locationHint">The locationHint to use if a rack is created.</param>
        /// <returns></returns>
		private Rack GetRack(NodeCollection parent, VenueData venueData, bool makeNewRack, Point locationHint)
		{
            // if the parent is a rack, we're done here.
            Rack innerParent = parent as Rack;
            if (innerParent != null)
            {
                return innerParent;
            }
            // otherwise, see if we can find a rack in the parent collection that is
            // a) the correct type and b) has the correct name
			foreach (object o in parent.Collection)
			{
				innerParent = o as Rack;
				if (innerParent != null && innerParent.Name == venueData.ContainerName)
				{
					return (innerParent);
				}
			}
			if (!makeNewRack)
			{
				return (null);
			}
			string rackName = venueData.ContainerName;
			if (String.IsNullOrEmpty(rackName))
			{ 
				// id is allowed to be empty for active racks
				rackName = Instance.GenerateUniqueName("Rack", parent);
			}
			Rack c = new Rack(rackName);
			// This ID is provisional: AddNodeCollectionAtPath replaces it when it is 0 or already
			// used by a sibling rack. VRack data also sets the product name VRack and the
			// container GUID.
			c.ID = venueData.ContainerId;
			c.LocationHint = locationHint;
			if (venueData.ContainerType == DeviceContainerType.VRack)
			{
				c.ProductName = "VRack";
				c.ContainerGuid = venueData.ContainerGuid;
			}

			AddNodeCollectionAtPath(c, parent.Path);
			return (c);
		}

		/// <summary>
		/// Unlike GetRack, a missing array is always created, and it is marked NeedsAutoDelete.
		/// </summary>
		private SpeakerArray GetArray(NodeCollection parent, VenueData venueData)
		{
			SpeakerArray innerParent = parent as SpeakerArray;
			if (innerParent != null)
			{
				return (innerParent);
			}
			foreach (object o in parent.Collection)
			{
				innerParent = o as SpeakerArray;
				if (innerParent != null && innerParent.Name == venueData.ContainerName)
				{
					return (innerParent);
				}
			}
			// id is allowed to be empty for active racks
			SpeakerArray c = new SpeakerArray(venueData.ContainerName);
			c.ID = venueData.ContainerId;
			c.NeedsAutoDelete = true;

			AddNodeCollectionAtPath(c, parent.Path);
			return (c);
		}

		/// <summary>
		/// A missing ground stack is always created, and it is marked NeedsAutoDelete.
		/// </summary>
		private GroundStack GetGroundStack(NodeCollection parent, VenueData venueData)
		{
			GroundStack innerParent = parent as GroundStack;
			if (innerParent != null)
			{
				return (innerParent);
			}
			foreach (object o in parent.Collection)
			{
				innerParent = o as GroundStack;
				if (innerParent != null && innerParent.Name == venueData.ContainerName)
				{
					return (innerParent);
				}
			}
			// id is allowed to be empty for active racks
			GroundStack c = new GroundStack(venueData.ContainerName);
			c.ID = venueData.ContainerId;
			c.NeedsAutoDelete = true;

			AddNodeCollectionAtPath(c, parent.Path);
			return (c);
		}

		public IVenueItem GetContainer(string folderPath, VenueData vData)
        {
			string path = folderPath + vData.ToPath();
			IVenueItem item = this.GetByElementKey(new VenueCollectionKey(path));
			return item;
        }

		/// <summary>
		/// Device-state bit 0x1 is treated as needing flashing and bit 0x4 as needing a reboot.
		/// Each prompt is shown once per address, as recorded in _messageTracker. When sync is
		/// already suspended or a modal is up, bits 0x2 and 0x4 of OtherPopupNeeded are set instead
		/// so the prompt can be raised later; handling a prompt here clears its bit. A null
		/// software version means the device is not communicating, and nothing is checked.
		/// </summary>
		private void CheckDeviceState(String softwareVersion, uint deviceState, UInt16 nodeAddress)
		{
            if (softwareVersion == null)
            {
                return;//not communicating
            }
            if (!_syncRequestor.Suspended && !this.IsModalDialogUp)
            {
				_syncRequestor.Suspended = true;
				//if node is in a flash state and sync'ing is not locked locked
				if ((deviceState & 0x00000001) != 0 && !_messageTracker.WasMessageShown(nodeAddress, UserMessageTracker.UMT_Messages.MESSAGE_FLASH) && !IsDeviceLocked(nodeAddress))
				{
					_syncRequestor.OtherPopupNeeded &= ~(uint)0x00000002;
					// The flash prompt is offered only while _askToLaunchFirmwareUpdate holds.
					// Answering No clears it, which silences flash prompts for every device until
					// CheckFirmwareVersionTick sets it again.
					if (_askToLaunchFirmwareUpdate)
					{
						_messageTracker.SetShownMessageState(nodeAddress, UserMessageTracker.UMT_Messages.MESSAGE_FLASH, true);
						DialogResult result = MessageBox.Show("Device " + nodeAddress.ToString() + " needs flashing.  Do you want to launch the Firmware Update Wizard to upgrade firmware now?", "Launch Firmware Update Wizard", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
						if (result == DialogResult.Yes)
						{
							if (this.LaunchNWWindows != null)
							{
								this.LaunchNWWindows.LaunchFirmwareUpdate();
							}
						}
						else
						{
							_askToLaunchFirmwareUpdate = false;
						}
					}
				}

				//if node should be reboot and sync'ing is not locked
				if ((deviceState & 0x00000004) != 0 && !_messageTracker.WasMessageShown(nodeAddress, UserMessageTracker.UMT_Messages.MESSAGE_REBOOT))
				{
					_syncRequestor.OtherPopupNeeded &= ~(uint)0x00000004;
					_messageTracker.SetShownMessageState(nodeAddress, UserMessageTracker.UMT_Messages.MESSAGE_REBOOT, true);
					DialogResult result = MessageBox.Show("Device " + nodeAddress.ToString() + " needs to be rebooted. Do you want to launch " + TeltaNexStrings.NETWORK_SETTINGS_DEVICES + " to reboot the device now?", "Launch " + TeltaNexStrings.NETWORK_SETTINGS_DEVICES, MessageBoxButtons.YesNo, MessageBoxIcon.Information);
					if (result == DialogResult.Yes)
					{
						if (this.LaunchNWWindows != null)
						{
							this.LaunchNWWindows.LaunchNetworkingWizard(false, true);
						}
					}
				}
				_syncRequestor.Suspended = false;
			}
			else
			{
				//if node is in a flash state and sync'ing is not locked locked
				if ((deviceState & 0x00000001) != 0)
				{
					_syncRequestor.OtherPopupNeeded |= (uint)0x00000002;
				}

				//if node should be reboot and sync'ing is not locked
				if ((deviceState & 0x00000004) != 0)
				{
					_syncRequestor.OtherPopupNeeded |= (uint)0x00000004;
				}
			}
		}

		private bool _showingFWUPDTAsk = false;
		public bool ShowingFWUPDTAsk
		{
			get { return (_showingFWUPDTAsk); }
			private set { _showingFWUPDTAsk = value; }
		}

        public bool DraggingItemOnCanvas
        {
            get { return (_draggingItemOnCanvas); }
            set { _draggingItemOnCanvas = value; }
        }

        private bool _draggingItemOnCanvas = false;
		/// <summary>
		/// when the node is first discovered this is called if the data
		/// within it does not match the data already within the venue
		/// </summary>
		/// <param name="node"></param>
		private void CheckFirmwareVersion(UInt16 nodeAddress)
		{
			if (_syncRequestor.Suspended || this.IsModalDialogUp)
            {
                return;
            }
            if (!_askToLaunchFirmwareUpdate)
			{
				return;
			}
			if (_messageTracker.WasMessageShown(nodeAddress, UserMessageTracker.UMT_Messages.MESSAGE_FLASH))
			{
				return;
			}

			OnlineNode oNode = _discoveryManager.GetOnlineNode(nodeAddress);
            if (oNode == null)
            {
                return; // disconnected?
            }

			string sNodeVersion = oNode.SoftwareVersion;
			Node node = _engine.VenueNodes[nodeAddress];

            if (IsDeviceLocked(nodeAddress))
            {
                return;//disallow change while locked
            }

			ArrayList devBundles = FirmwareUpdate.FirmwareUpdate.FindDevicesBundles(oNode.ClassName);
			string[] availableBundles = new string[devBundles.Count];
			int i = 0;
			foreach (BundleInfo bundInfo in devBundles)
			{
				availableBundles[i++] = bundInfo.version;
			}

			bool upgradeAvailable = false;
            if (i > 0 && sNodeVersion != "0") // 0 is not-communicating
            {
                string newestBundVer = FirmwareUpdate.FirmwareUpdate.FindNewestVersion(availableBundles);
                string[] array_norm = { newestBundVer, sNodeVersion };
                if (sNodeVersion != FirmwareUpdate.FirmwareUpdate.FindNewestVersion(array_norm))
                {
                    upgradeAvailable = true;
                }
            }

            // answer the 64 thousand dollar question... do you wanna update ur device? yes or no?
            if (upgradeAvailable && !IsDeviceLocked(nodeAddress) && !DraggingItemOnCanvas)
            {
				_syncRequestor.Suspended = true;
				_syncRequestor.OtherPopupNeeded &= ~(uint)0x00000002;
				_messageTracker.SetShownMessageState(nodeAddress, UserMessageTracker.UMT_Messages.MESSAGE_FLASH, true);
                DialogResult result = DialogResult.Yes;
                if (AllowFWAskBox)
                {
                    try
                    {
						this.ShowingFWUPDTAsk = true;
                        result = MessageBox.Show(new WindowWrapper(), "Device " + nodeAddress.ToString() + " needs new firmware. Do you want to launch the Firmware Update Wizard to upgrade firmware now?", "Launch Firmware Update Wizard", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    }
                    catch(Exception wsex)
                    {
						RenriRa.Log(0, logType.Info, logCategory.Application, logPriority.MedPriority, DateTime.Now, "WindowWrapper", wsex.ToString());
					}
					finally
                    {
						this.ShowingFWUPDTAsk = false;
					}
                }
                if (result == DialogResult.Yes)
                {
                    //update the dude!
                    if (this.LaunchNWWindows != null)
                    {
                        this.LaunchNWWindows.LaunchFirmwareUpdate();
                    }
                }
                else
                {
                    //only ask one time for this queue so that we do not
                    //make the technician angry
                    _askToLaunchFirmwareUpdate = false;
                }
				_syncRequestor.Suspended = false;
			}
		}

		bool _showingAddDeviceToVenueDialog = false;
		/// <summary>
		/// Asked at most once after a file is opened, and only when auto-populate is off and
		/// nothing is populating. FileRecentlyOpened is cleared before the box appears, so later
		/// discoveries do not ask again. The showing flag stops a discovery handled under the box
		/// from opening a second one.
		/// </summary>
		private void ShowAddDevicesDialog(Node node, OnlineNode onlineNode)
		{
			if (FileRecentlyOpened && !_networkPrefs.VenueView_AutoPopulateOnDisco && !_showingAddDeviceToVenueDialog && !this.IsVenuePopulating() && IsAllowedAccess(node, onlineNode))
			{
				_overRideAutoPopulate = false;
				FileRecentlyOpened = false;
				//ask if they want to add the device to the venueview
				_showingAddDeviceToVenueDialog = true;
				DialogResult result = MessageBox.Show("Devices have been discovered that are not part of your venue.  Do you want to add the discovered devices to your venue?", "Confirm Add Devices", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
				_showingAddDeviceToVenueDialog = false;
				if (result == DialogResult.Yes)
				{
					_overRideAutoPopulate = true;
					RepopulateVenue(true);
				}
			}
		}

		/// <summary>
		/// Allowed only for a device that is not in the venue and is not the System Architect app,
		/// and only when the venue-view context menu is allowed.
		/// </summary>
		private bool IsAllowedAccess(Node node, OnlineNode onlineNode)
		{
			if (onlineNode == null)
			{
				return false;
			}
			if (node == null && onlineNode.ClassName != "System Architect" && CheckPoint.IsAllowedGuiFunction(GuiFunctionIndexes.VenueViewContextMenu))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Keeps the venue node when the classes are equivalent and the device is either unlocked
		/// or has a matching admin password. Otherwise the offline node is readdressed. Returns
		/// false only when no venue node exists at the address.
		/// </summary>
		private bool DetectResolveOnlineOfflineConflict(UInt16 address, String className)
		{
			bool rtnValue = false;
			Node n = this.GetNodeByAddress(address);
			if (n != null)
			{
				bool compatible = this.IsEquivalentClassName(n.ClassName, className);
				if (compatible && !this.IsDeviceLocked(address, true))
				{
					rtnValue = true;
				}
				else if (compatible && this.OnlineOfflinePasswordMatch(address))
				{
					rtnValue = true;
				}
				else
				{
					rtnValue = this.ResolveOnlineOfflineDeviceConflict(n, className);
				}
			}
			return (rtnValue);
		}
		private bool OnlineOfflinePasswordMatch(UInt16 address)
		{
			Node n = this.GetNodeByAddress(address);
			OnlineNode onode = _discoveryManager.GetOnlineNode(address);
			if (n != null && onode != null)
			{
				MD5HashPassword onlinePassword = new MD5HashPassword(onode.AdminPassword);
				if (onlinePassword.CompareHash(n.NodeManager.AdminPassword))
				{
					return (true);
				}
			}
			return (false);
		}

		/// <summary>
		/// A sync request is queued only for a venue node that is online and not busy.
		/// </summary>
		private void SetConfigState(UInt16 nodeAddress)
		{
			Node node = _engine.VenueNodes.GetNodeByAddr(nodeAddress);
			if (node == null)
				return;
			//only set the flags if we are going to display message queries
			if (node.Online && !node.Busy)
			{
				if (IsDeviceLocked(node.Address)) // a set receive always wins
				{
					_syncRequestor.Add(new SyncItem(nodeAddress, SyncRequestType.ForceReceive, SyncReasonType.DeviceDiscoveredReason));
				}
				else if (node.NodeManager.IsDoable(eNmPermissions.RemoteModification))
				{
					_syncRequestor.Add(new SyncItem(nodeAddress, SyncRequestType.AskUser, SyncReasonType.DeviceDiscoveredReason));
				}
				else
				{
					_syncRequestor.Add(new SyncItem(node.Address, SyncRequestType.Ask_NoAll_NoPresets_Cancel_Send_Receive, SyncReasonType.DeviceDiscoveredReason));
				}
			}
		}


		/*********************************************************************
		 * Nodes.
		 * these handlers monitor the nodes for attribute changes
		 * the result of these changes is directly displaued on the GUI
		 * however we need to alert a central location such as nodecollectionmanager
		 * that changes occurred that will need to be sent over to the device VIA
		 * the subscribe function
		 ********************************************************************/
		private bool Node_NodeDeviceLoadRequested(Node node, String filename)
		{
			// Open node forms are closed before the file is loaded. While Node.LoadingBadFile is
			// set nothing is loaded, and a load that fails queues no sync.
			if(node == null || filename == null)
			{
				return(false);
			}
			((NodeEventDelegate)DeskTopCollection.Instance["CloseNodeForms"])(node); //close all observers
            if (!Node.LoadingBadFile && node._LoadXml(filename))
			{
				RequestSyncForLoadXml(node);
				return(true);
			}
			return(false);
		}
		public void RequestSyncForLoadXml(Node node)
		{
			SyncRequest.Add(new SyncItem(node.Address, SyncRequestType.Ask_SendOnly, SyncReasonType.FileLoadReason, FileLoadReasonSubtype.DeviceFileLoadReason));
		}
		private void Node_NodeNameChanged(Node node, string oldName, string newName)
		{
			if (node.Online)
			{
				UpdateOnlineNodeName(node);
				node.NodeManager.FireAppNotification(this, 0x00000001);
			}
			if (this.NodeNameChangedInternal != null)
			{
				this.NodeNameChangedInternal(node.Address, oldName, node.Name);
			}
		}

		/// <summary>
		/// create device nodecollection structure
		/// </summary>
		/// <param name="path"></param>
		/// <param name="loc"></param>
		public void CreateAllNodeCollectionsForPath(string path, Point loc, Size sz, Point scroll, double scale)
		{
			Rectangle r = GetVenueViewRectangle();
			CreateAllNodeCollectionsForPath(path, loc, r, sz, scroll, scale);
		}
		/// <summary>
		/// creates the folders between the passed in path and the ROOT_WORKGROUP
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private void CreateAllNodeCollectionsForPath(string path, Point loc, Rectangle venueViewRect, Size sz, Point scroll, double scale)
		{
			string[] splitter = new String[1];
			splitter[0] = @"\";
			string[] splitName = path.Split(splitter, StringSplitOptions.None);
			// Part 0 is the empty part before the leading separator and the last part is the
			// device name, so for \Stage\Left\Amp only Stage and Left are created. Existing groups
			// are reused, and new ones get the given location, size, scroll and scale.
			NodeCollection currentParentCollection = _engine.VenueNodes;
			//iterate until you find one that does not exist then start creating frmm that group
			//skip the index 0 since it is the table in the server rather than a node
			//ignore the last one too since it is the name of the device
			for (int i = 1; i < (splitName.Length - 1); i++)
			{
				StringBuilder sbPath = new StringBuilder(currentParentCollection.Path);
				sbPath.Append(splitName[i]);
				sbPath.Append(@"\");
				NodeCollection nc = currentParentCollection.FindCollection(sbPath.ToString());
				if (nc == null)
				{
					NodeCollection n = new NodeCollection();
					n.Name = splitName[i];
					_engine.AddNodeCollectionAtPath(n, currentParentCollection.Path);
                    n.LocationHint = loc;
					n.Scale = scale;
					n.Size = sz;
					n.ScrollPos = scroll;
					if (NodeCollectionAddedInternal != null)
					{
						NodeCollectionAddedInternal(n.Path);
					}
					currentParentCollection = n;
				}
				else
				{
					currentParentCollection = nc;
				}
			}
		}//CreateAllNodeCollectionsForPath
		private void CreateAllNodeCollectionsForPath(string path, Point loc)
		{
			// Default group view: VENUE_SIZE_DEFAULT square, unscrolled, scale 0.3.
			Size venueViewSize = new Size(NodeCollection.VENUE_SIZE_DEFAULT, NodeCollection.VENUE_SIZE_DEFAULT);
			CreateAllNodeCollectionsForPath(path, loc, venueViewSize, new Point(0, 0), 0.3);
		}

		/// <summary>
		/// adds the node colleciton specified with the responsibility for deciding what kind of rack it is
		/// to the venue node collection
		/// </summary>
		/// <param name="nodeCollection"></param>
		/// <param name="parentPath"></param>
		private void AddNodeCollectionAtPath(ContainerCollection container, string parentPath)
		{
			if (container is Rack)
			{
				AddNodeCollectionAtPath((Rack)container, parentPath);
			}
			else if (container is SpeakerArray)
			{
				AddNodeCollectionAtPath((SpeakerArray)container, parentPath);
			}
			else if (container is GroundStack)
			{
				AddNodeCollectionAtPath((GroundStack)container, parentPath);
			}
		}
		/// <summary>
		/// adds the node colleciton specified with the requested rack id to the venue node collection, note
		/// previous implementations would assign a default id if one was not present or the id specified
		/// was already taken, this implementation has changed and the mapping of rack id's needs to be consistent
		/// </summary>
		/// <param name="nodeCollection"></param>
		/// <param name="parentPath"></param>
		private void AddNodeCollectionAtPath(Rack rack, string parentPath)
		{
			// An ID of 0, or one already used by a sibling rack, is replaced by the lowest free ID
			// from 1. Uniqueness is checked only among the direct children of parentPath, whereas
			// GetUniqueRackId searches the whole venue.
			NodeCollection parentIfNoContainterExists = _engine.FindNodeCollectionByPath(parentPath);
			if (rack.ID == 0 || NodeCollectionContainsRack(parentIfNoContainterExists, rack.ID))
			{
				for (UInt16 i = 1; i < UInt16.MaxValue; i++)
				{
					if (!NodeCollectionContainsRack(parentIfNoContainterExists, i))
					{
						rack.ID = i;
						break;
					}
				}
			}
			_engine.AddNodeCollectionAtPath(rack, parentPath);
			if (NodeCollectionAddedInternal != null)
			{
				NodeCollectionAddedInternal(rack.Path);
			}
		}
		private void AddNodeCollectionAtPath(SpeakerArray array, string parentPath)
		{
			NodeCollection parentIfNoContainterExists = _engine.FindNodeCollectionByPath(parentPath);
			if (array.ID == 0 || NodeCollectionContainsArray(parentIfNoContainterExists, array.ID))
			{
				for (UInt16 i = 1; i < UInt16.MaxValue; i++)
				{
					if (!NodeCollectionContainsArray(parentIfNoContainterExists, i))
					{
						array.ID = i;
						break;
					}
				}
			}
			_engine.AddNodeCollectionAtPath(array, parentPath);
			if (NodeCollectionAddedInternal != null)
			{
				NodeCollectionAddedInternal(array.Path);
			}
		}
		private void AddNodeCollectionAtPath(GroundStack groundStack, string parentPath)
		{
			NodeCollection parentIfNoContainterExists = _engine.FindNodeCollectionByPath(parentPath);
			if(groundStack.ID == 0 || NodeCollectionContainsGroundStack(parentIfNoContainterExists, groundStack.ID))
			{
				for(UInt16 i = 1; i < UInt16.MaxValue; i++)
				{
					if(!NodeCollectionContainsGroundStack(parentIfNoContainterExists, i))
					{
						groundStack.ID = i;
						break;
					}
				}
			}
			_engine.AddNodeCollectionAtPath(groundStack, parentPath);
			if(NodeCollectionAddedInternal != null)
			{
				NodeCollectionAddedInternal(groundStack.Path);
			}
		}
		public void AddNodeCollectionAtPathFromNetwork(Rack rack, string parentPath)
		{
			if (rack.ID == 0)
			{
				return; //don't overwrite existing value with a new id in a full loop, this will destroy the rack
			}
			_engine.AddNodeCollectionAtPathNoEvent(rack, parentPath);
			if (NodeCollectionAddedInternal != null)
			{
				NodeCollectionAddedInternal(rack.Path);
			}
		}
		public bool NodeCollectionContainsRack(NodeCollection nc, UInt16 id)
		{
			foreach (object collection in nc.Collection)
			{
				Rack n = collection as Rack;
				if (n != null && n.ID == id)
				{
					return (true);
				}
			}
			return (false);
		}
		public bool NodeCollectionContainsArray(NodeCollection nc, UInt16 id)
		{
			foreach (object collection in nc.Collection)
			{
				SpeakerArray c = collection as SpeakerArray;
				if (c != null && c.ID == id)
				{
					return (true);
				}
			}
			return (false);
		}
		public bool NodeCollectionContainsGroundStack(NodeCollection nc, UInt16 id)
		{
			foreach(object collection in nc.Collection)
			{
				GroundStack gs = collection as GroundStack;
				if(gs != null && gs.ID == id)
				{
					return(true);
				}
			}
			return(false);
		}
		/// <summary>
		/// construct a nodecollection that represents a groupbox
		/// must be called explictly in order to show up in navigator or venue view
		/// </summary>
		/// <param name="nc"></param>
		public void AddNodeCollectionAtPath(NodeCollection nc, string parentPath)
		{
			if (nc is ContainerCollection)
			{
				this.AddNodeCollectionAtPath((ContainerCollection)nc, parentPath);
			}
			else
			{
				_engine.AddNodeCollectionAtPath(nc, parentPath);
				if (NodeCollectionAddedInternal != null)
				{
					NodeCollectionAddedInternal(nc.Path);
				}
			}
		}

		/// <summary>
		/// Adds straight to the root, without the container ID checks of AddNodeCollectionAtPath.
		/// </summary>
		public void AddNodeCollection(NodeCollection nc)
		{
			_engine.VenueNodes.Add(nc);
			if (NodeCollectionAddedInternal != null)
			{
				NodeCollectionAddedInternal(nc.Path);
			}
		}

		public void ChangeNodeCollectionGroupName(NodeCollection nc, String newDisplayName)
		{
			_engine.ChangeNodeCollectionDisplayName(nc, newDisplayName);
		}

		/// <summary>
		/// updates a node colleciton's x,y location hint
		/// </summary>
		/// <param name="nc"></param>
		/// <param name="loc"></param>
		public void ChangeNodeCollectionLocation(NodeCollection nc, Point loc)
		{
			nc.LocationHint = loc;
			if (NodeCollectionLocationChangedInternal != null)
			{
				NodeCollectionLocationChangedInternal(nc.Path);
			}
		}
		/// <summary>
		/// The loop always takes index 0, so each Delete must remove its item from the root; an
		/// item of any other type would never leave. _flatNodes is cleared afterwards as well.
		/// </summary>
		public void ClearRootNodeCollection()
		{
			this._matchedVRacks.Clear();
			while (_engine.VenueNodes.Collection.Count > 0)
			{
				object o = _engine.VenueNodes.Collection[0];
				if (o is Node)
				{
					Delete(o as Node);
				}
				else if (o is NodeCollection)
				{
					Delete(o as NodeCollection);
				}
                else if (o is PassiveDevice)
                {
                    Delete(o as PassiveDevice);
                }
			}
			_flatNodes.Clear();
			if (NodesClearedInternal != null)
			{
				NodesClearedInternal();
			}
		}
		/// <summary>
		/// The root has no parent and is never deleted. Children go first, in the order
		/// GetChildrenInDeletionOrder gives, and the removing event fires while the collection is
		/// still attached.
		/// </summary>
		public void Delete(NodeCollection nc)
		{
			NodeCollection parent = nc.Parent as NodeCollection;
			if (parent != null)
			{
                var children = nc.GetChildrenInDeletionOrder();
                foreach (IVenueItem o in children)
                {
                    if (o is Node)
                    {
                        Delete(o as Node);
                    }
                    else if (o is NodeCollection)
                    {
                        Delete(o as NodeCollection);
                    }
                    else if (o is PassiveDevice)
                    {
                        Delete(o as PassiveDevice);
                    }
                }
                if (NodeCollectionRemovingInternal != null)
                {
                    NodeCollectionRemovingInternal(nc.Path);
                }
				parent.Remove(nc);
				nc.Dispose();
			}
		}
        private void Delete(PassiveDevice passiveDevice)
        {
			NodeCollection parent = passiveDevice.Parent as NodeCollection;
			if (parent != null && passiveDevice != null)
			{				
				parent.Remove(passiveDevice);
				_flatNodes.Remove(passiveDevice.Key);
				passiveDevice.Dispose();
			}
        }
		/// <summary>
		/// Handlers are detached and IsRemoved is set before the removing event, so handlers can
		/// see the node is going. Dispose runs last, after the removed event.
		/// </summary>
		public void Delete(Node node)
		{
			NodeCollection parent = node.Parent as NodeCollection;
			if(parent != null && node != null)
			{				
				// unsubscribe from the node change events
				node.NodeDeviceLoadEvent -= new Node.NodeDeviceLoadRequestHandler(Node_NodeDeviceLoadRequested);
				node.NodeNameChanged -= new Node.NodeNameChangedHandler(Node_NodeNameChanged);
				node.NodeManager.ObjectChanged -= new ObjectChangeHandler(NodeManager_ObjectChanged);
				node.IsRemoved = true;
				if (NodeRemovingInternal != null)
				{
					NodeRemovingInternal(node);
				}
				parent.Remove(node);
				_flatNodes.Remove(node.Key);
				if (NodeRemovedInternal != null)
				{
					NodeRemovedInternal(node);
				}

				// remove node from collection before removing the node
				node.Dispose();
			}
		}
		/// <summary>
		/// Suffixes start at 1, so the first name is Rack 1 even when plain Rack is free. Only
		/// collections are compared, by DisplayName. A null parent returns nameBase unchanged.
		/// </summary>
		public string GenerateUniqueName(string nameBase, NodeCollection parentNC)
		{
			int suffix = 1;
			if (parentNC == null)
			{
				return nameBase;
			}
			for (; ; )
			{
				bool foundDupe = false;
				string duplicateDisplayName = nameBase + " " + suffix;
				foreach (IVenueItem o in parentNC.Collection)
				{
					NodeCollection n = o as NodeCollection;
					if (n != null && n.DisplayName == duplicateDisplayName)
					{
						foundDupe = true;
						break;
					}
				}
				if (!foundDupe)
				{
					return (duplicateDisplayName);
				}
				suffix++;
			}
		}

		public static string FindUniqueNameForGroup(string nameRoot, NodeCollection nc)
		{
			return SAEngine.FindUniqueNameForGroup(nameRoot, nc);
		}

		/// <summary>
		/// used to iterate the entire list of NodeCollections in the Venue, does not
		/// return nodes that are in collections just the collections
		/// </summary>
		/// <param name="nc"></param>
		/// <returns></returns>
		public List<NodeCollection> GetNodeCollectionList()
		{
			return (GetNodeCollectionList(_engine.VenueNodes));
		}

		public List<NodeCollection> GetNodeCollectionList(NodeCollection nc)
		{
			List<NodeCollection> list = new List<NodeCollection>();
			RecurseCollection(nc, list);
			return (list);
		}
		/// <summary>
		/// check to make sure that the state of the nodes is Ready, return false to stop edits on already busy nodes
		/// prevents closing the node as well as preventing drag/drop re-organiztaion of the nodes when the are in the
		/// configuration screens
		/// </summary>
		/// <returns></returns>
		public bool AreNodesBusy()
		{
			foreach (Node node in _engine.VenueNodes.AllNodes)
			{
				if (node.Busy)
				{
					return (true);
				}
			}
			return (false);
		}
		public bool DoesDuplicateDisplayNameExist(string path, string displayName)
		{
			NodeCollection oldParent = _engine.FindNodeCollectionByPath(path);
			foreach (IVenueItem item in oldParent.Collection)
			{
				if (item is NodeCollection && ((NodeCollection)item).DisplayName == displayName)
				{
					return (true);
				}
			}
			return (false);
		}

		/// <summary>
		/// Does nothing when either parent is missing or cannot be modified, or when the item is no
		/// longer in oldParent. A moved collection is renamed if needed so its name stays unique in
		/// the new parent. A device name is pushed to the network only when the target is neither a
		/// container nor a room.
		/// </summary>
		public void MoveToNodeCollection(IVenueItem item, NodeCollection oldParent, NodeCollection newParent, bool noEvent)
		{
			if (oldParent == null || newParent == null)
			{
				return;
			}
			if (!oldParent.CanModifyCollection || !newParent.CanModifyCollection)
			{
				return;
			}
			bool isInCollection = IsObjectInCollection(item, oldParent);
			if (!isInCollection) // just confirm he is still there, manual moves 
			{
				return;
			}
			NodeCollection nc = item as NodeCollection;
			if (nc != null && NodeCollectionRemovingInternal != null)
			{
				NodeCollectionRemovingInternal(nc.Path);
			}
			oldParent.Remove(item);
			if (nc != null)
			{
				nc.DisplayName = SAEngine.FindUniqueNameForGroup(nc.DisplayName, newParent);
			}
			if (noEvent)
			{
				newParent.AddNoEvent(item);
			}
			else
			{
				newParent.Add(item);
			}

			IVenueDevice node = item as IVenueDevice;
			if (node != null)
			{
				// virtual racks will not change name on destination device but the folder path
				// should be changed
				if (!(newParent is ContainerCollection) && !(newParent is Room))
				{
					IAddressableDevice a = node as IAddressableDevice;
					if (a != null && a.Online)
					{
						//only send name change if not within a container (venue data controls name over the network for containers)
						_discoveryManager.ChangeName(a.Address, a.FolderPath);
					}
				}
				if (NodeChangedCollectionInternal != null)
				{
					NodeChangedCollectionInternal(node.Key, oldParent.Path, newParent.Path);
				}
			}
			else if (nc != null && NodeCollectionAddedInternal != null)
			{
				NodeCollectionAddedInternal(nc.Path);
			}
		}
		/// <summary>
		/// Nodes also match by address, so a different Node object at the same address counts as
		/// present.
		/// </summary>
		private bool IsObjectInCollection(object o, NodeCollection parent)
		{
			foreach (object item in parent.Collection)
			{
				if (item == o)
				{
					return (true);
				}
				else if (o is Node && item is Node)
				{
					if (((Node)o).Address == ((Node)item).Address)
					{
						return (true);
					}
				}
			}
			return (false);
		}
		/// <summary>
		/// all nodecollections have reset open location to zero - no metrics are stored
		/// </summary>
		public void ResetOpenLocations()
		{
			_engine.VenueNodes.ResetOpenLocation();
			foreach (object o in _engine.VenueNodes.AllNodes)
			{
				if (o is NodeCollection)
				{
					((NodeCollection)o).ResetOpenLocation();
				}
			}
		}
		/// recursive show parent hiearchy
		public override string ToString()
		{
			//show nodecollections
			StringBuilder msgBuilder = new StringBuilder();
			msgBuilder.AppendLine("===== NodeCollectionManager =====");
			int level = 0;
			PrintCollectionContents(ref msgBuilder, RootNodeCollection, ref level);

			return (msgBuilder.ToString());
		}

		/*********************************************************************
		 * 
		 * 
		 * 
		 * dump node manager details
		 * 
		 * 
		 ********************************************************************/

		private void PrintCollectionContents(ref StringBuilder sb, NodeCollection nc, ref int level)
		{
			// level is decremented in finally, so the indent stays balanced when a child throws.
			// Nodes print one level deeper than their collection.
			try
			{
				level++;
				for (int i = 0; i < level; i++)
				{
					sb.Append("  ");
				}
				sb.Append("NodeCollection: ");
				sb.AppendLine(nc.Path);
				foreach (object o in nc.Collection)
				{
					Node n = o as Node;
					if (n != null)
					{
						for (int i = 0; i <= level; i++) //one more for the nodes since they are at level zero
						{
							sb.Append("  ");
						}
						sb.Append(n.ToString());
					}
				}
				foreach (object o in nc.Collection)
				{
					NodeCollection n = o as NodeCollection;
					if (n != null)
					{
						PrintCollectionContents(ref sb, n, ref level);
					}
				}
			}
			catch (Exception e)
			{
				sb.AppendLine(e.ToString());
			}
			finally
			{
				level--;
			}
		}

		// removes collections along the path that became empty, walking up towards the root
		private void CleanupEmptyNodeCollectionsInPath(string path)
		{
			NodeCollection nc = _engine.VenueNodes.FindCollection(path);
			if (!ReferenceEquals(nc, _engine.VenueNodes) && nc != null && nc.Collection.Count == 0)
			{
				string parentPath = nc.ParentPath;
				Delete(nc);
				CleanupEmptyNodeCollectionsInPath(parentPath);
			}
		}

		/// <summary>
		/// The root, path \, is left out of the list.
		/// </summary>
		private void RecurseCollection(NodeCollection nc, List<NodeCollection> list)
		{
			if (nc.Path != @"\")
			{
				list.Add(nc);
			}
			foreach (object o in nc.Collection)
			{
				NodeCollection child = o as NodeCollection;
				if (child != null)
				{
					RecurseCollection(child, list);
				}
			}
		}

		internal void FireCollectionDataChanged(ContainerEventArgs args)
		{
			if (CollectionDataChangedInternal != null)
			{
				CollectionDataChangedInternal(this, args);
			}
		}

		private Rectangle GetVenueViewRectangle()
		{
			if (_app != null)
			{
				return _app.GetCurrentVenueViewRectangle();
			}
			return Rectangle.Empty;
		}

		/// <summary>
		/// Returns the last segment. With the separator written as S, SASBS splits into '', A, B
		/// and '' and returns B. SASB gets a trailing separator first and also returns B.
		/// </summary>
		public static string GetName(string path)
		{
			if (!path.EndsWith(TeltaNexStrings.WORKGROUP_SEPARATOR))
			{
				path += TeltaNexStrings.WORKGROUP_SEPARATOR;
			}
			string[] splitName = path.Split(TeltaNexStrings.WORKGROUP_SEPARATOR.ToCharArray());
			if (splitName.Length == 0)
			{
				return path;
			}
			return splitName[splitName.Length - 2];
		}

		/// <summary>
		/// Segments A, B and C give the separator-wrapped A, separator, B. A single segment or an
		/// empty path gives ROOT_WORKGROUP. The result always starts and ends with the separator.
		/// </summary>
		public static string GetParentPath(string path)
		{
			string[] splitName = path.Split(new string[] { TeltaNexStrings.WORKGROUP_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
			string parentPath = TeltaNexStrings.ROOT_WORKGROUP;
			if (splitName.Length > 1)
			{
				parentPath = String.Join(TeltaNexStrings.WORKGROUP_SEPARATOR, splitName, 0, splitName.Length - 1);
			}
			if (String.IsNullOrEmpty(parentPath))
			{
				parentPath = TeltaNexStrings.ROOT_WORKGROUP;
			}
			if (!parentPath.StartsWith(TeltaNexStrings.WORKGROUP_SEPARATOR))
			{
				parentPath = TeltaNexStrings.WORKGROUP_SEPARATOR + parentPath;
			}
			if (!parentPath.EndsWith(TeltaNexStrings.WORKGROUP_SEPARATOR))
			{
				parentPath += TeltaNexStrings.WORKGROUP_SEPARATOR;
			}
			return parentPath;
		}

		public static bool IsInPath(string childPath, string parentPath)
		{
			return childPath.StartsWith(parentPath);
		}

		/// <summary>
		/// Every node in the moved collection must end up with a folder path of at most 128
		/// characters.
		/// </summary>
		public static bool NewNodeNamesAreValidLength(NodeCollection newParent, NodeCollection movedNodeCollection, string newName)
		{
			foreach (Node node in movedNodeCollection.AllNodes)
			{
				string newPath = CreateNewFolderPath(newParent, movedNodeCollection, newName, node);
				if (newPath.Length > 128)
				{
					return (false);
				}
			}
			return (true);
		}

		/// <summary>
		/// Keeps the node's path from the last character of the moved collection's folder path
		/// onward, so a trailing separator there joins newName to the rest. Example: parent \X\,
		/// name G, moved \Old\ and node \Old\Amp give \X\G\Amp.
		/// </summary>
		public static string CreateNewFolderPath(NodeCollection newParent, NodeCollection movedNodeCollection, string newName, Node node)
		{
			return newParent.FolderPath + newName + node.FolderPath.Substring(movedNodeCollection.FolderPath.Length - 1);
		}

		public Node SATestEngine_InsertDevice(string productName, string path)
		{
			IVenueDevice device = this.CreateProduct("", productName, null, path);
			AddNode(device, path, false, SyncReasonType.FileLoadReason, FileLoadReasonSubtype.DragDropReason);
			return device as Node;
		}

		public void SATestEngine_RemoveDevice(UInt16 nodeAddress)
		{
			RemoveNode(nodeAddress);
		}

		public Node SetProductInfo(Node newNode)
		{
			ProductInfo info = _products.FindProductClassName(newNode.ProductName);
			if (info != null)
			{
				newNode.ProductInfo = info;
			}
			return newNode;
		}

		public Dictionary<IVenueElementKey, IVenueDevice>.ValueCollection GetAllVenueDevices()
		{
			return _flatNodes.Values;
		}

		public void AddFailed(IVenueElementKey failedItem)
		{
			if (failedItem != null)
			{
				_flatNodes.Remove(failedItem);
			}
		}

		public System.Collections.ArrayList NodesNameOrderedCollection
		{
			get
			{
				ArrayList tempList = new ArrayList();
				foreach (object o in _engine.VenueNodes.AllNodes)
				{
					tempList.Add(o);
				}
				tempList.Sort(new NameOrderClass());
				return (tempList);
			}
		}

		public System.Collections.ArrayList NodesAddressOrderedCollection
		{
			get
			{
				ArrayList tempList = new ArrayList();
				foreach (object o in _engine.VenueNodes.AllNodes)
				{
					tempList.Add(o);
				}
				tempList.Sort(new AddressOrderClass());
				return (tempList);
			}
		}


		public List<UInt16> MatchedAddresses
        {
			get { return (this._matchedDeviceList); }
		}

		/// <summary>
		/// Consumed by the next DiscoveryManager_NodeOnline for this address, whether or not the
		/// GUID matches.
		/// </summary>
		public void RememberVRackDeviceNeedsSync(UInt16 nodeID, GUID_BLOCK_TYPE guid)
        {
			this._matchedVRacks[nodeID] = guid;
        }

		#region Syncronization Requestor

		public SyncItemCollection SyncRequest
		{
			get { return (_syncRequestor); }
		}

		#endregion


        #region SynchronizeInvoke
        public static ISynchronizeInvoke Synchronizer
        {
            get
            {
                return _synchronizer;
            }
        }
        #endregion
        /// <summary>
        /// Handlers run only when the status really changes.
        /// </summary>
        public Status Status
		{
			get
			{
				return _status;
			}
			private set
			{
				if (value == _status)
				{
					return;
				}
				_status = value;
				if (StatusChangedInternal != null)
				{
					StatusChangedInternal();
				}
			}
		}

		public bool LoadingXML
		{
			get { return (_loadingXML); }
			set 
			{
                _loadingXML = value;
                // handle any outstanding nodes, now that we are done parsing the xml
                if (value == false)
                {
                    // Deferred discoveries are replayed in arrival order once loading ends.
                    // Clearing afterwards keeps a second false from replaying them.
                    _delayProcessingList.ForEach(ProcessNewOnlineNode);
                    _delayProcessingList.Clear();
                }
			}
		}
		public bool MatchingDevices
        {
			get { return (this._matchingDevices); }
			set { this._matchingDevices = value; }
        }
	}
}
