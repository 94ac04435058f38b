using System;
using System.ComponentModel;
using System.Reflection;
using System.Xml;
using System.Windows.Forms;
using System.IO;
using System.Drawing;

using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.AccessControl;

namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// Defines a object base class.
	/// </summary>
	public abstract class Object : IDisposable, ISVParent, IQueryFromXmlReason
	{
		#region Members
		/// <summary>
		/// Written as the Version attribute of every Object element.
		/// </summary>
		private const int __XMLVersionTag = 1;

		/// <summary> Object ClassID.
		/// </summary>
		protected internal ushort		_ClassID;
		/// <summary> Unique (within the parent object) address of the current object.
		/// </summary>
		internal uint					_Address;
		/// <summary> The parent of the current object.
		/// </summary>
		private object					_Parent;
		/// <summary> Object class name.
		/// </summary>
		protected internal string		_ClassName = "";
		/// <summary> Object name.
		/// </summary>
		private string					_Name = "";
		/// <summary> Object flags.
		/// </summary>
		private ushort					_Flags;
		/// <summary> StateVariables vailable for this object.
		/// </summary>
		private StateVariableCollection	_StateVariables = new StateVariableCollection();
		/// <summary> Objects currently below this one in the tree.
		/// </summary>
		private ObjectCollection		_Objects;
		/// <summary> A flag which determines whether this object sends StateVariable updates
		// to the network.
		/// </summary>
		private bool _SendStateVariablesToNetwork = true;

		/// <summary> Called when an object is changed.
		/// </summary>
		private ObjectChangeHandler _ObjectChanged;
		#endregion

		#region Creation and Destruction
		/// <summary> Default constructor for the class.
		/// </summary>
		/// <param name="classid"> ClassID to be assigned to this object.
		/// <param name="address"> Address of this object (unique within the parent).
		/// </summary>
		public Object(ushort classid, uint address)
		{
			_ClassID	= classid;
			// Only the low 24 bits of the address are kept. For example, 0x12345678 is stored as
			// 0x00345678.
			_Address	= address & 0x00ffffff;
			_Objects	= new ObjectCollection(this);
		}

		/// <summary> Default constructor for the class.
		/// </summary>
		/// <param name="classid"> ClassID to be assigned to this object.
		/// <param name="address"> Address of this object (unique within the parent).
		/// <param name="parent"> Parent to which this object is attached.
		/// </summary>
		public Object(ushort classid, uint address, object parent)
		{
			_ClassID	= classid;
			_Address	= address & 0x00ffffff;
			_Parent		= parent;
			_Objects	= new ObjectCollection(this);
			if( parent != null ) {
				Object p = parent as Object;
				if( p != null ) {
					// A child takes its parent's network-send setting only at construction. Later
					// changes on the parent are not pushed down.
					this.SendStateVariablesToNetwork = p.SendStateVariablesToNetwork;
				}
			}
		}

		/// <summary> Creates an object based on the object passed.
		/// </summary>
		/// <param name="o"> Object to be used as the template.
		/// </summary>
		public Object(Object o)
		{
			// Assign runs before _Objects exists, so an override of Assign must not touch Objects
			// when called from this constructor. The copy starts with no children, and its
			// state-variable collection comes empty from the field initializer.
			Assign(o);
			_Objects	= new ObjectCollection(this);
		}
		#endregion

		#region Methods
		/// <summary> Creates a copy of the current object, including create struct.
		/// </summary>
		/// <param name="newParent"> new parent of the clone.
		/// </summary>

		public Object Clone(Object newParent)
		{
			Object o;
			// The node factory builds an instance of the subclass that matches the ClassID. The
			// factory may pre-create state variables or children, so the loops below update those
			// in place instead of adding duplicates.
			o = newParent.Node.ObjectFactory(this.ClassID, this.Address, newParent);
			o.Assign(this);
			// Assign copied the source's parent, so the parent is set again to the new owner.
			o.Parent = newParent;
			StateVariable s;
			foreach( StateVariable x in StateVariables.Collection ) {
				if( !o.StateVariables.Contains(x.ID)) {
					s = x.Clone(o);
					o.StateVariables.Add(s);
				} else {
					// An existing state variable takes the source's settings, but its Parent must
					// point back to the clone.
					o.StateVariables[x.ID].Assign(x);
					o.StateVariables[x.ID].Parent =  o;
				}																
			}
			Object ox;
			foreach(Object y in Objects.Collection) {
				if( !o.Objects.Contains(y.Address)) {
					ox = y.Clone(newParent);
					o.Objects.Add(ox);
				} else {
					o.Objects[y.Address].Assign(y);
					o.Objects[y.Address].Parent = newParent;
				}

			}			
			return o;
		}

		/// <summary> Assigns the current object based on the object passed.
		/// </summary>
		/// <param name="o"> Object to be used as the template.
		/// </summary>
		public virtual void Assign(Object o)
		{
			// Only identity fields are copied: the raw _Address including b3, class ID and name,
			// flags, and parent. State variables, children and event handlers are not copied.
			_Address		= o._Address;
			_ClassID		= o._ClassID;
			_ClassName		= o._ClassName;
			_Flags			= o._Flags;
			_Name			= o._Name;
			_Parent			= o._Parent;
		}

		/// <summary> Locates the specified object (provided we own it).
		/// </summary>
		/// <param name="Addr"> address of the object to locate.
		/// </summary>
		public virtual Object FindObjectByAddress(IQNetAddress Addr)
		{
			// This is a depth-first search that compares only the object part of the address. The
			// node and virtual device parts are not checked. The first match wins, with this
			// object checked before its children.
			if(this.Address == Addr.Obj)
				return this;
			foreach(Object o in Objects.Collection) {
				Object retVal = o.FindObjectByAddress(Addr);
				if(retVal != null)
					return retVal;
			}
			return null;
		}			

		/// <summary> Writes the elements of this class out as XML data.
		/// </summary>
		/// <param name="w"> XMLWriter to save the data to.
		/// @notes] WARNING: When changing the structure of this element, visit AESNode.ToXml
		/// and make sure the StateVariables and Objects aren't saved with the node.  This will
		/// cause problems as some objects (i.e. aesEQBands) are written multiple times with the
		/// OBJECT element.
		/// </summary>
		public virtual void ToXml(XmlTextWriter w)
		{
			try {
				w.WriteStartElement("Object");
				w.WriteAttributeString("Name",Name);
				w.WriteAttributeString("Address",Address.ToString());
				w.WriteAttributeString("ClassID",ClassID.ToString());
				// FromXml does not read this attribute back.
				w.WriteAttributeString("Version", __XMLVersionTag.ToString());
				// The StateVariables
				foreach(StateVariable sv in StateVariables.IDOrderedCollection) {
					w.WriteStartElement("STATE_VARIABLE");
					w.WriteAttributeString("SV_CLASSID",sv.ClassID.ToString());
					w.WriteAttributeString("SV_ID",sv.ID.ToString());
					sv.ToXml(w);
					w.WriteEndElement();
				}
				// The Objects
				foreach(Object o in Objects.AddressOrderedCollection) {
					// The class ID and address are written on the wrapper, so the reader can
					// create a missing child before reading its Object element.
					w.WriteStartElement("OBJECT");
					w.WriteAttributeString("OBJ_CLASSID",o.ClassID.ToString());
					w.WriteAttributeString("OBJ_ADDR",o.Address.ToString());
					o.ToXml(w);
					w.WriteEndElement();
				}
				w.WriteEndElement();
			} catch(Exception) {
				throw;
			}
		}

		/// <summary> Reads the elements of this class in from an XML file.
		/// </summary>
		/// <param name="r"> XMLReader from which to retrieve the data.
		/// </summary>
		public virtual void FromXml(XmlTextReader r)
		{
			// Accepts a reader positioned either on the Object element itself or on the wrapper
			// element just before it.
			if(r.Name != "Object")
				r.Read();
			Name = r.GetAttribute("Name");
			// This goes through the Address setter, so the stored b3 byte is kept.
			Address = Convert.ToUInt32(r.GetAttribute("Address"));
			ClassID = Convert.ToUInt16(r.GetAttribute("ClassID"));
			ReadChildrenFromXml(r);
		}

		/// <summary> Utility to make the deriving classes cleaner.
		/// </summary>
		/// <param name="r"> XMLReader from which to retrieve the data.
		/// </summary>
		internal void ReadChildrenFromXml(XmlTextReader r)
		{
			// An empty Object element has no children to read. The loop stops at the first end tag
			// named "Object". Nested objects consume their own end tags in their recursive FromXml
			// calls, so that first end tag is this object's own.
			if(!r.IsEmptyElement) {
				while(r.Read() ) {
					// Empty STATE_VARIABLE and OBJECT wrappers are passed over. Element names
					// other than these two are ignored.
					if (!r.IsEmptyElement) {
						// We either have a StateVariable or an Object
						if(r.NodeType == XmlNodeType.Element) {
							// are we an object or a statevariable?
							switch(r.Name) {
								case "STATE_VARIABLE" :
									// First try to find the state variable
									ushort svid = XmlConvert.ToUInt16(r.GetAttribute("SV_ID"));
									ushort svclassid = XmlConvert.ToUInt16(r.GetAttribute("SV_CLASSID"));
									// Existing state variables are reused and only their values
									// are read. Missing ones are created by the factory. If the
									// factory returns null, nothing is added.
									if(!StateVariables.Contains(svid)) {
										// create one
										StateVariable sv = StateVariableFactory(svclassid, svid);
										if(sv != null)
											StateVariables.Add(sv);
									}
									if(StateVariables[svid] != null)
										StateVariables[svid].FromXml(r);
									break;
								case "OBJECT" :
									uint objaddr = XmlConvert.ToUInt32(r.GetAttribute("OBJ_ADDR"));
									ushort objclassid = XmlConvert.ToUInt16(r.GetAttribute("OBJ_CLASSID"));
									// An unknown child address creates a new child through the
									// node's factory, with this object as its parent. The child
									// then reads its own subtree.
									if(!Objects.Contains(objaddr))
										Objects.Add(this.Node.ObjectFactory(objclassid, objaddr, this));
									Objects[objaddr].FromXml(r);
									break;
							}
						} else if(r.NodeType == XmlNodeType.EndElement) {
							if(r.Name == "Object")
								break;
						}
					}
				}
			}
		}

		/// <summary> Releases the StateVariables and child objects, notifying listeners
		/// before and after.
		/// </summary>
		public virtual void Dispose()
		{
			// Both notifications use change types that pass the Busy filter in
			// FireAppNotification, so listeners are told even while the node is busy. The first
			// one fires while the state variables and children still exist.
			FireAppNotification(this, (ulong)eObjectChangeType.ClientDisconnect);
			_StateVariables.Dispose();
			_Objects.Dispose();
			FireAppNotification(this, (ulong)eObjectChangeType.ClientConnect);
		}
		#endregion

		#region Change notification
		public event ObjectChangeHandler ObjectChanged {
			add {
				ObjectChangeHandler copy;
				ObjectChangeHandler original;
				// This is a lock-free subscribe. Delegate.Combine builds a new delegate, and
				// CompareExchange publishes it only if no other thread swapped the field in the
				// meantime. Otherwise the loop retries with the fresh value.
				do {
					original = _ObjectChanged;
					copy = (ObjectChangeHandler)Delegate.Combine(original, value);
				} while (original != System.Threading.Interlocked.CompareExchange<ObjectChangeHandler>(ref _ObjectChanged, copy, original));
			}
			remove {
				ObjectChangeHandler copy;
				ObjectChangeHandler original;
				// Same retry pattern as add. Removing a handler that is not subscribed leaves the
				// list unchanged.
				do {
					original = _ObjectChanged;
					copy = (ObjectChangeHandler)Delegate.Remove(original, value);
				} while (original != System.Threading.Interlocked.CompareExchange<ObjectChangeHandler>(ref _ObjectChanged, copy, original));
			}
		}

		/// <summary> This method fires both the App and Net Notifications
		/// </summary>
		/// <param name="Sender"> Sender of the notification.
		/// </param>
		/// <param name="type"> type of notification.
		/// </param>
		public void FireChangeNotification(object Sender, ulong type)
		{
			// The network message goes out before local listeners are notified.
			FireNetNotification(Sender, type);
			FireAppNotification(Sender, type);
		}		

		/// <summary> This method fires the App Notification
		/// </summary>
		/// <param name="Sender"> Sender of the notification.
		/// </param>
		/// <param name="type"> type of notification.
		/// </param>
		public void FireAppNotification(object Sender, ulong type)
		{			
			// ClientConnect and ClientDisconnect always reach listeners. Every other change type
			// is dropped while the node is Busy.
			if(type == (ulong)eObjectChangeType.ClientDisconnect || type == (ulong)eObjectChangeType.ClientConnect || !this.Node.Busy)
			{
				if(_ObjectChanged != null) {
					object[] args = new object[]{Sender, this, type};
					ObjectChangeHandler o;
					foreach(Delegate d in _ObjectChanged.GetInvocationList()) {
						o = (ObjectChangeHandler)d;
						// A handler whose target implements ISynchronizeInvoke is treated as a
						// Control and may need to be marshalled to the control's thread.
						if(typeof (System.ComponentModel.ISynchronizeInvoke).IsAssignableFrom(o.Target.GetType())) {
							if(((Control)o.Target).InvokeRequired) {
								if(!((Control)o.Target).Disposing && !((Control)o.Target).IsDisposed) {
									// BeginInvoke needs a window handle and runs the handler later
									// without blocking this thread. Without a handle, the handler
									// is called directly on the current thread.
									if(((Control)o.Target).IsHandleCreated) {
										((System.ComponentModel.ISynchronizeInvoke) o.Target).BeginInvoke(o, args);
									} else {
										o.DynamicInvoke(args);
									}
								} else {
									// A handler on a control that is disposed or being disposed is
									// not called; only a warning is logged.
									RenriRa.Log(0,
										logType.WARNING,
										logCategory.APP,
										logPriority.NORMAL,
										DateTime.Now,
										"ISynchronizeInvokeable control",
										"disposed or being disposed");
								}
							} else {
								// The caller is already on the control's thread, so the handler
								// runs synchronously.
								o.DynamicInvoke(args);
							} 
						} else {
							o.DynamicInvoke(args);
						}
					}
				}	
			}
		}

		/// <summary> This method fires the Net Notification
		/// </summary>
		/// <param name="Sender"> Sender of the notification.
		/// </param>
		/// <param name="type"> type of notification.
		/// </param>
		public virtual void FireNetNotification(object Sender, ulong Type)
		{
			// Only Name and Flags changes produce a network message. Every other change type is
			// local only.
			switch((eObjectChangeType)Type) {
				case eObjectChangeType.Name:
					SendSetName(_Name);
					break;
				case eObjectChangeType.Flags:
					SendSetFlags(_Flags);
					break;
				default:
					break;
			}
		}
		#endregion

		#region Form Runners
		/// <summary> This method is called to launch an edit dialog for the current object
		/// if available.  Derived classes should implement this method and produce
		/// edit dialogs from wherever they are stored.
		/// </summary>
		/// <returns>A FormProxy that wrapsthe Form template.
		/// </returns>
		public virtual FormProxy Edit(FormTypes formType)
		{
			return null;
		}
		#endregion

		#region State Variable Factories
		/// <summary> This method will create new state variables based on the classid and
		// index.
		/// </summary>
		/// <param name="ClassID"> StateVariable class ID.
		/// <param name="Index"> StateVariable ID.
		/// <return> new State Variable
		/// </returns>
		public virtual StateVariable	StateVariableFactory(ushort ClassID, ushort Index)
		{
			return Node.StateVariableFactory(ClassID, Index, this);
		}
		#endregion

		#region Properties
		/// <summary> The parent of the current object.
		/// </summary>
		[Browsable(false)]
		public object Parent
		{
			get { return _Parent; }
			set { _Parent = value; }
		}
		/// <summary> A utility function to retrieve the node to which this object belongs.
		/// </summary>
		[Browsable(false)]
		public virtual Node			Node
		{
			// The parent chain must reach a VirtualDevice whose Parent is a Node, or the cast
			// throws.
			get { return (Node)(VirtualDevice.Parent); }
		}

		/// <summary> Determines whether the object can be renamed or deleted by the application.
		/// </summary>
		[Browsable(false)]
		protected virtual bool PreserveNameOnPaste {
			get { return false; }
		}
		/// <summary> A utility function to retrieve the Virtualdevice to which this object
		// belongs.
		/// </summary>
		[Browsable(false)]
		public virtual VirtualDevice	VirtualDevice
		{
			get {
				if(this is VirtualDevice) return (VirtualDevice)this;
				// Walks up through Parent. A null Parent, or one that is not an Object, throws
				// before a VirtualDevice is reached.
				return ((Object)(Parent)).VirtualDevice;
			}
		}
		/// <summary> Determines whether this object sends StateVariable updates
		/// to the network.
		/// </summary>
		[Browsable(false)]
		protected internal bool SendStateVariablesToNetwork {
			get {
				return _SendStateVariablesToNetwork;
			}
			set {
				_SendStateVariablesToNetwork = value;
			}
		}

		/// <summary> The messaging component which this object belongs to.
		/// </summary>
		[Browsable(false)]
		public IQMessaging Messaging
		{
			get { return Node.Messaging; }
		}

		/// <summary> The network address of this class' StateVariables.
		/// </summary>
		[Browsable(false)]
		public IQNetAddress IQAddress
		{
			// Combines the node address, the virtual device index and the 24-bit object address.
			get { return new IQNetAddress(Node.Address, VirtualDevice.Index, Address); }
		}

		/// <summary> Object ClassID.
		/// </summary>
		[Browsable(false)]
		public virtual ushort ClassID
		{
			get { return _ClassID; }
			set { _ClassID = value; }
		}

		/// <summary> Return the address of this object as a 'dot' notation string.
		/// </summary>
		[Browsable(false)]
		public virtual string ObjectAddress {
			get {
				FourByte a = new FourByte();
				a.uval = this.Address;
				// Only b2, b1 and b0 appear in the dotted string. b3 is never shown.
				return a.b2+"."+a.b1+"."+a.b0;
			}
		}

		/// <summary> Unique address of the current object.
		/// </summary>
		[Browsable(false)]
		public virtual uint Address
		{
			get {
				// The getter always hides the b3 byte of _Address, so callers see at most 24 bits.
				// The setter keeps whatever b3 is already stored in _Address and takes only the
				// other bytes from value. Because of that, assigning Address never clears or
				// changes b3.
				return _Address & 0x00ffffff;
			}
			set {
				FourByte addr = new FourByte(this._Address);
				FourByte val = new FourByte(value);
				byte temp = addr.b3;
				addr = val;
				addr.b3 = temp;
				this._Address = addr.uval;
			}
		}

		/// <summary> Object class name.
		/// </summary>
		[Browsable(false)]
		public virtual string ClassName
		{
			get { return _ClassName; }
			set { _ClassName = value; }
		}
		/// <summary> Friendly name of the object.
		/// </summary>
		[PropertyOrder(100)]
		[DisplayName("Name")]
		[Category("\t\tGeneral")]
		[Description("The name of this Object/Virtual Device.")]
		[ReadOnly(true)]
		public string Name {
			get { return _Name; }
			set { _Name = value; }
		}

		/// <summary> Object flags.
		/// </summary>
		[Browsable(false)]
		public virtual ushort Flags
		{
			get { return _Flags; }
			set { _Flags = value; }
		}

		/// <summary> StateVariables vailable for this object.
		/// </summary>
		[Browsable(false)]
		public virtual StateVariableCollection StateVariables
		{
			get { return _StateVariables; }
			set { _StateVariables = value; }
		}

		/// <summary> Objects currently below this one in the tree.
		/// </summary>
		[Browsable(false)]
		public virtual ObjectCollection	Objects
		{
			get { return _Objects; }
			set { _Objects = value; }
		}

		/// <summary> Method will return an index into a treeview's imagelist indicating the
		/// icon to be used when this object is put in an object explorer.
		/// </summary>
		/// <returns> String containing icon file name.
		/// </returns>
		[Browsable(false)]
		public virtual eObjectIcons	ExplorerIcon
		{
			get { return eObjectIcons.Object; }
		}

		/// <summary> Method used to determine whether the default edit panel
		/// should be suppressed.
		/// </summary>
		/// <returns> default edit panel flag.
		/// </returns>
		[Browsable(false)]
		public virtual bool ExplorerLaunchPanels
		{
			get { return true; }
		}

		/// <summary> Method used to determine whether the this object should be
		/// excluded from the ExplorerList.
		/// </summary>
		/// <returns> default exclusion flag.
		/// </returns>
		[Browsable(false)]
		public virtual bool ExplorerExclude
		{
			get { return false; }
		}

		#endregion

		#region Commands
		/// <summary> Writes an HTML summary of this object and its readable StateVariables.
		/// </summary>
		/// <param name="s"> StreamWriter to write the HTML to.
		/// </param>
		public virtual void Print(StreamWriter s)
		{
			if(this is NodeManager) {
				s.Write("<p><font Size=4>NodeManager: " + Name + "</font></p>");
			} else if(this is VirtualDevice) {
				s.Write("<p><font Size=4>VirtualDevice(" + ((VirtualDevice)this).Index + "): " + Name + "</font></p>");
			} else {
				s.Write("<br><font Size=3>Object(" + ObjectAddress + "): " + Name + "</font>");
			}
			int column = 0;
			int rows = 0;
			bool rowClosed = false;
			bool noTable = true;
			// Only readable variables that are not excluded from the explorer are printed, in ID
			// order. No table is written if none qualify.
			foreach(StateVariable sv in StateVariables.IDOrderedCollection) {
				if(sv.IsReadable && !sv.ExplorerExclude) {
					if(column == 0) {
						if(noTable) {
							s.Write("<table border=1>");
							noTable = false;
						}
						s.Write("<tr>");
						rowClosed = false;
					}
					s.Write("<td>");
					s.Write("<font size=2>" + sv.Name + " = <strong>" + sv.GetUnitString(sv.UnitType, sv.UnitStringFormat, true) + "</strong></font>");
					s.Write("</td>");
					// Each row holds six cells, for columns 0 to 5.
					if(++column > 5) {
						s.Write("</tr>");
						rowClosed = true;
						column = 0;
						rows++;
					}
				}
			}
			if(!noTable) {
				if(!rowClosed) {
					// Padding is added only after at least one full row, so a lone short row is
					// not padded. For example, 8 variables give one full row, then 2 cells plus 4
					// blank cells.
					if(rows > 0) {
						for(int pad = column; pad < 6; pad++) {
							s.Write("<td>&nbsp;</td>");
						}
					}
					s.Write("</tr>");
				}
				s.Write("</table>");
			}
		}

		/// <summary> Executes a named command on this object.
		/// </summary>
		/// <param name="cmd"> Command name.
		/// </param>
		/// <param name="args"> Command arguments.
		/// </param>
		/// <returns> True if the command was handled.
		/// </returns>
		public virtual bool Execute(string cmd, params object[] args)
		{
			bool result = true;
			switch(cmd) {
				case "print":
					// args[0] must be a StreamWriter. Only this object and its direct children are
					// printed.
					StreamWriter s = (StreamWriter)args[0];
					Print(s);
					foreach(Object o in Objects.AddressOrderedCollection) {
						o.Print(s);
					}
					break;
				case "bom":
				case "mute":
				case "solo":
					// These commands are passed on to the direct children only.
					foreach(Object o in Objects.Collection) {
						if(!o.Execute(cmd, args))
							result = false;
					}
					result = false;
					break;
				default:
					result = false;
					break;
			}
			return result;
		}

		/// <summary> Sends the changed part of a StateVariable to the network.
		/// </summary>
		/// <param name="sender"> Sender of the notification.
		/// </param>
		/// <param name="s"> StateVariable that changed.
		/// </param>
		/// <param name="type"> type of change.
		/// </param>
		public void SvChanged(object sender, StateVariable s, eSvChangeType type)
		{
			// A value change is sent as a value set. Every other kind of change is sent as a
			// single attribute set for that variable.
			switch(type) {
				case eSvChangeType.Value:
					SendMultiSvSet(new ushort[]{s.ID});
					break;
				case eSvChangeType.Flags:
					SendSetSvFlags(s.ID);
					break;
				case eSvChangeType.Name:
					SendSetSvName(s.ID);
					break;
				case eSvChangeType.Min:
					SendSetSvMin(s.ID);
					break;
				case eSvChangeType.Max:
					SendSetSvMax(s.ID);
					break;
				case eSvChangeType.ControlPrimitive:
					SendSetSvControlPrimitive(s.ID);
					break;
				case eSvChangeType.ControlCoordinates:
					SendSetSvControlCoordinates(s.ID);
					break;
				case eSvChangeType.EncoderMode:
					SendSetSvEncoderMode(s.ID);
					break;
				case eSvChangeType.AccessRights:
					SendSetSvAccessRights(s.ID);
					break;
				default:
					break;
			}
		}
		#endregion

		#region Dynamic Editor Functions
		/// <summary>
		/// The position of each entry in this array is part of the wire format.
		/// ReceiveMultiSvSetAttributes indexes the array by the attribute's numeric type. Inserting
		/// or reordering entries changes how every received attribute value is checked.
		/// </summary>
		public static Type[] InternalTypes = {
			typeof(sbyte),			// 0
			typeof(byte),			// 1
			typeof(short),			// 2
			typeof(ushort),			// 3
			typeof(int),			// 4
			typeof(uint),			// 5
			typeof(float),			// 6
			typeof(double),			// 7
			typeof(byte[]),			// 8	// Not used, here for legacy (size byte) + data
			typeof(string),			// 9
			typeof(long),			// 10
			typeof(ulong),			// 11
			typeof(byte[])			// 12	// (size UINT(2 bytes)) + (data) needed for binary(image) data
		};

		public enum eObjectIcons {
			/// <summary>
			/// Values start at 4 and follow one another, so Output is 26. Inserting an entry shifts
			/// every value after it.
			/// </summary>
			Object = 4,
			VD,
			NodeManager,
			Input,
			GEQ,
			PEQ,
			Notch,
			Delay,
			Compressor,
			Limiter,
			Gate,
			AGC,
			AFS,
			SubharmonicSynth,
			Autowarmth,
			BPF,
			XOver,
			Deesser,
			Mixer,
			Router,
			Meters,
			RTA,
			Output
		}
		#endregion

		#region Clipboard Functions

		/// <summary> Copies the selected data to the clipboard
		/// </summary>
		public static void CopyMultipleObjectsToClipboard(Object[] objects, uint copyID) {
			MemoryStream o = new MemoryStream();
			XmlTextWriter w = new XmlTextWriter(o, null); 
			w.Formatting = Formatting.Indented;
			w.IndentChar = '\t';
			w.Indentation = 1;
			w.WriteStartElement("ClipboardObjects");
			foreach (Object ob in objects) {
				// Virtual devices are wrapped by index. Other objects are wrapped with their class
				// ID and address, the same as in ToXml.
				if(ob is VirtualDevice){
					w.WriteStartElement("VIRTUAL_DEVICE");
					w.WriteAttributeString("VD_INDEX", null, ((VirtualDevice)ob).Index.ToString());
				}
				else {
					w.WriteStartElement("OBJECT");
					w.WriteAttributeString("OBJ_CLASSID",ob.ClassID.ToString());
					w.WriteAttributeString("OBJ_ADDR",ob.Address.ToString());
				}
				ob.ToXml(w);
				w.WriteEndElement();
			}
			w.WriteEndElement();
			w.Flush();
			ObjectClipboardClass cc = new ObjectClipboardClass();
			// The ID tags where the copy came from. GetClipboardFormat reports it back.
			cc.id = copyID;
			cc.stream = o;
			
			ObjectClipboardObject oc = new ObjectClipboardObject();
			oc.SetData("ObjectClipboardObject", cc);
			Clipboard.SetDataObject(oc);
		}

		public static void PasteMultipleFromClipboard(Object[] objects){
			IDataObject iData = Clipboard.GetDataObject();

			if (iData.GetDataPresent("ObjectClipboardObject")) {			
				ObjectClipboardClass cc = (ObjectClipboardClass)iData.GetData("ObjectClipboardObject");
				MemoryStream s = cc.stream;
				s.Position = 0;
				XmlTextReader r = new XmlTextReader(s);
				r.WhitespaceHandling = WhitespaceHandling.None;
				// Moves the reader onto the ClipboardObjects root element.
				r.Read();			
				foreach (Object o in objects) {            
					// FromXml overwrites address, name and class ID from the clipboard data. They
					// are saved here and restored afterwards, so the target keeps its own identity
					// and only its contents change.
					uint baddress = o._Address;
					string bname = o._Name;
					ushort classid = o._ClassID;
					// Objects are matched to clipboard elements by position: objects[i] reads the
					// i-th element after the root. The order of the array must follow the order
					// used when copying.
					r.Read();
					o.FromXml(r);
					o._Address = baddress;
					// The pasted name survives only when the subclass sets PreserveNameOnPaste.
					if(!o.PreserveNameOnPaste) {
						o._Name = bname;
					}
					o._ClassID = classid;
				}
				if (objects.Length > 0) {
					// Busy is set and then cleared once after all objects are read. While it is
					// set, FireAppNotification drops every change type except
					// ClientConnect/ClientDisconnect.
					objects[0].Node.Busy = true;
					objects[0].Node.Busy = false;
				}
			}
		}

		/// <summary> Copies the selected data to the clipboard
		/// </summary>
		public void CopyToClipboard(uint ID) {
			MemoryStream o = new MemoryStream();
			XmlTextWriter w = new XmlTextWriter(o, null); 
			w.Formatting = Formatting.Indented;
			w.IndentChar = '\t';
			w.Indentation = 1;
			if(this is VirtualDevice){
				w.WriteStartElement("VIRTUAL_DEVICE");
				w.WriteAttributeString("VD_INDEX", null, ((VirtualDevice)this).Index.ToString());
			}
			else {
				w.WriteStartElement("OBJECT");
				w.WriteAttributeString("OBJ_CLASSID",ClassID.ToString());
				w.WriteAttributeString("OBJ_ADDR",Address.ToString());
			}
			ToXml(w);
			w.WriteEndElement();
			w.Flush();
			ObjectClipboardClass cc = new ObjectClipboardClass();
			cc.id = ID;
			cc.stream = o;
			
			ObjectClipboardObject oc = new ObjectClipboardObject();
			oc.SetData("ObjectClipboardObject", cc);
			Clipboard.SetDataObject(oc);
		}


		/// <summary> Reports the type of the information in the clipboard.
		/// </summary>
		/// <returns> id of the source location of the data in the clipboard
		/// (0xffffffff if not an object class clipboard format).
		/// </returns>
		public static uint GetClipboardFormat() {
			IDataObject iData = Clipboard.GetDataObject();

			if (iData.GetDataPresent("ObjectClipboardObject")) {
				object data = iData.GetData("ObjectClipboardObject");
				if(data is ObjectClipboardClass) {
					return (data as ObjectClipboardClass).id;
				}
			}
			// uint.MaxValue means no object data is on the clipboard. A copy made with that ID
			// looks the same as no data.
			return uint.MaxValue;
		}

		/// <summary> virtual function to do any cleanup before the Xml read from the clipboard.
		/// </summary>
		/// <param name="dataobj">object from the clipboard.
		/// </returns>
		public virtual void PasteHook(IDataObject dataobj) {
		}

		/// <summary> Pastes the data from the clipboard into the object tree.
		/// </summary>
		public virtual void PasteFromClipboard() {
			IDataObject iData = Clipboard.GetDataObject();
			try {
				// An exception from a subclass hook is logged and does not stop the paste.
				PasteHook(iData);
			} catch(Exception ex) {
				TeltaNexEventLog.RenriRa.Log(0,
					logType.ERROR_INTERNAL,
					logCategory.APP,
					logPriority.NORMAL,
					DateTime.Now,
					"PasteHook",
					ex.ToString());
			}

			if (iData.GetDataPresent("ObjectClipboardObject")) {			
				ObjectClipboardClass cc = (ObjectClipboardClass)iData.GetData("ObjectClipboardObject");
				MemoryStream s = cc.stream;
				// The stream was left at its end by the copy. It must be rewound before reading.
				s.Position = 0;
				XmlTextReader r = new XmlTextReader(s);
				r.WhitespaceHandling = WhitespaceHandling.None;

				// This saves the target's identity before FromXml replaces it with the copied
				// object's values. The identity is restored after the read.
				uint baddress = this._Address;
				string bname = this._Name;
				ushort classid = this._ClassID;

				r.Read();
				Node node = this.VirtualDevice.Parent as Node;
				// The reason is set before reading and cleared after, so code running inside
				// FromXml can tell that this is a paste through
				// FromXmlReason/FromXmlReasonSubtype.
				node.SetFromXmlReason(SyncReasonType.FileLoadReason, FileLoadReasonSubtype.CopyPasteReason);
				this.FromXml(r);
				node.ClearFromXmlReason();
				this._Address = baddress;
				if(!this.PreserveNameOnPaste) {
					this._Name = bname;
				}
				this._ClassID = classid;
			}
		}
		#endregion

		#region Network functions
		/// <summary> Send all StateVariables to the Network
		/// </summary>
		public void SendAllStateVariables()
		{
			// send the StateVariables
			SendSetStateVariables();
			// now do the objects
			foreach(Object o in Objects.Collection) {
				// Each child checks Online and its own send flag independently.
				o.SendAllStateVariables();
			}
		}

		/// <summary> Application function to send the StateVariables to the node via a SV_SET_MULTI
		// message.
		/// </summary>
		/// <returns> True/False depending on the success of the operation.
		/// </returns>
		public bool SendSetStateVariables()
		{
			if(!Node.Online)
				return false;
			// Objects constructed with the flag off, or whose parent had it off, never push values
			// from here.
			if(!SendStateVariablesToNetwork)
				return false;
			// Having no state variables counts as success and sends nothing. The Get variants
			// below return false in that case.
			if(StateVariables.Count == 0)
				return true;
			SV_DATA_VAL[] l = new SV_DATA_VAL[StateVariables.Count];
			int loop = 0;
			foreach(StateVariable sv in StateVariables.Collection) {
				l[loop++] = new SV_DATA_VAL(sv.ID, sv.DataType, sv.Value);
			}
			return Messaging.SendMultiSvSet(l, IQAddress);
		}

		/// <summary> Application function to retrieve the StateVariables from the node via a
		///  SV_GET_MULTI message.
		/// </summary>
		/// <returns> True/False depending on the success of the operation.
		/// </returns>
		public bool SendGetStateVariables()
		{
			if(!Node.Online)
				return false;
			if(StateVariables.Count == 0)
				return false;
			ushort[] Svs = new ushort[StateVariables.Count];
			int loop = 0;
			foreach(StateVariable sv in StateVariables.Collection)
				Svs[loop++] = sv.ID;

			return Messaging.SendMultiSvGet(Svs, IQAddress);
		}
		/// <summary> Application function to retrieve the StateVariables from the node via a
		///  SV_GET_MULTI message.
		/// </summary>
		/// <param name="src"> The source to send the info to.
		/// </param>
		/// <returns> True/False depending on the success of the operation.
		/// </returns>
		public bool SendGetStateVariables(IQNetAddress src)
		{
			if(!Node.Online)
				return false;
			if(StateVariables.Count == 0)
				return false;
			ushort[] Svs = new ushort[StateVariables.Count];
			int loop = 0;
			foreach(StateVariable sv in StateVariables.Collection)
				Svs[loop++] = sv.ID;

			return Messaging.SendMultiSvGet(Svs, IQAddress, src);
		}
		/// <summary> Generic message send routine to send multiple StateVariables
		/// using SV_SET_MULTI.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public virtual bool SendMultiSvSet(ushort[] SVs)
		{
			try
			{
				if(!Node.Online)
				   return false;

				if(!SendStateVariablesToNetwork)
                    return false;

				// Unknown IDs, null values and values that fail to convert are logged and skipped,
				// and the valid entries are packed to the front. For example, 5 IDs with 2
				// rejected produce a 3-element array.
				SV_DATA_VAL[] l = new SV_DATA_VAL[SVs.Length];
				int loop = 0;
				foreach(ushort i in SVs) {
					if(!StateVariables.Contains(i)) {
						string msg = "StateVariable does not exist for object "+IQAddress.ToString() + " svid "+i.ToString();
						RenriRa.Log(Node.Address,
							logType.ERROR_INTERNAL,
							logCategory.APP,
							logPriority.HIGH,
							DateTime.Now,
							"SendMultiSvSet",
							msg);
						continue;
					} else if(StateVariables[i].Value == null) {
						string msg = "StateVariable value is null for object "+IQAddress.ToString()+" svid "+i.ToString();
						RenriRa.Log(Node.Address,
							logType.ERROR_INTERNAL,
							logCategory.APP,
							logPriority.HIGH,
							DateTime.Now,
							"SendMultiSvSet",
							msg);
						continue;
					} else {
						try {
							l[loop] = new SV_DATA_VAL(i, StateVariables[i].DataType, StateVariables[i].Value);
						} catch(Exception ee) {
							string msg = "Exception thrown for object "+IQAddress.ToString()
								+ " svid "+i.ToString()+Environment.NewLine+
								ee.ToString();
							RenriRa.Log(Node.Address,
								logType.ERROR_INTERNAL,
								logCategory.APP,
								logPriority.HIGH,
								DateTime.Now,
								"SendMultiSvSet",
								msg);
							continue;
						}
						loop++;
					}
				}
				// if we had some "bad" sv/value pairs
				// condense the l array so we don't send
				// any illegal stuff across the network
				if(loop < l.Length) {
					RenriRa.Log(Node.Address,
						logType.ERROR_INTERNAL,
						logCategory.APP,
						logPriority.HIGH,
						DateTime.Now,
						"SendMultiSvSet",
						"SendMultiSvSet sending a sparse array.");
					// If every ID was rejected, nothing is sent and the result is false.
					if(loop == 0) // then there were no valid Svs
						return false;
					SV_DATA_VAL[] t = new SV_DATA_VAL[loop];
					for(int x=0; x<loop; x++) {
						t[x] = l[x];
					}
					l = t;
				}
				// This path sends with the guaranteed flag. SendSetStateVariables sends without
				// it.
				return Messaging.SendMultiSvSet(l, IQAddress, Messaging.MyAddress, FLAGS.IQMSGFLAG_GUARANTEED );
			}
			catch(Exception e)
			{
				RenriRa.Log(IQAddress.node,
					logType.ERROR_INTERNAL,
					logCategory.APP,
					logPriority.HIGH,
					DateTime.Now,
					"SendMultiSvSet",
					e.ToString());
				return false;
			}
		}

		/// <summary> Generic message send routine to send multiple Object's StateVariables
		/// using MOBJ_SV_SET.
		/// </summary>
		/// <param name="objs"> Array of objects.
		/// </param>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiObjectSvSet(Object[] objs, ushort[][] SVs)
		{
			if(!Node.Online)
				return false;
			// Each object needs its own list of state-variable IDs. A length mismatch throws.
			if(objs.Length != SVs.Length)
				throw new Exception("Parameter lengths do not match");
			OBJ_SV_LIST[] l = new OBJ_SV_LIST[objs.Length];
			int loop = 0;
			foreach(Object o in objs) {
				l[loop] = new OBJ_SV_LIST();
				l[loop].NumSVs = (ushort)SVs[loop].Length;
				l[loop].ObjAddress = o.Address;
				int loop2 = 0;
				foreach(ushort i in SVs[loop]) {
					if(o.StateVariables.Contains(i))
						l[loop].SvList[loop2++] = new SV_DATA_VAL(i, 
							o.StateVariables[i].DataType, 
							o.StateVariables[i].Value);
				}
				loop++;
			}
			return Messaging.SendMultiObjectSvSet(l, IQAddress);
		}

		/// <summary> Generic message send routine to send multiple SVs
		/// using SV_SET_MULTI_PERCENT.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiSvSetPercent(ushort[] SVs)
		{
			if(!Node.Online)
				return false;
			SV_DATA_PERCENT[] l = new SV_DATA_PERCENT[SVs.Length];
			int loop = 0;
			foreach(ushort i in SVs) {
				if(StateVariables.Contains(i))
					l[loop++] = new SV_DATA_PERCENT(i, StateVariables[i]._Percent);
			}
			return Messaging.SendMultiSvSetPercent(l, IQAddress);
		}

		/// <summary> Generic message send routine to retrieve multiple SVs
		/// using SV_GET_MULTI.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiSvGet(ushort[] SVs)
		{
			if(!Node.Online)
				return false;
			return Messaging.SendMultiSvGet(SVs, IQAddress);
		}

		/// <summary> Generic message send routine to retrieve info about
		/// multiple SVs using SV_GET_INFO_MULTI.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiSvGetInfo(ushort[] SVs)
		{
			if(!Node.Online)
				return false;
			SV_DATA_VAL[] l = PrepareSVsToSend(SVs);

			return Messaging.SendMultiSvGetInfo(l, IQAddress);
		}

		/// <summary> Prepares SVs to send.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		private SV_DATA_VAL[] PrepareSVsToSend(ushort[] SVs)
		{
			int count = 0;
			// A null ID list gives an empty array.
			if(SVs != null) count = SVs.Length;
			SV_DATA_VAL[] l = new SV_DATA_VAL[count];
			int loop = 0, loop2 = 0;
			for(loop = 0; loop < count; loop++) {
				if(StateVariables.Contains(SVs[loop]) && StateVariables[SVs[loop]].Value != null) {
					l[loop2++] = new SV_DATA_VAL(SVs[loop],
					StateVariables[SVs[loop]].DataType,
					StateVariables[SVs[loop]].Value);
				}
			}
			// Entries that were skipped are removed. For example, IDs {1,2,3} where 2 is missing
			// or null give {1,3}.
			if(loop2 < loop) {
				// condense the mess
				SV_DATA_VAL[] t = new SV_DATA_VAL[loop2];
				for(int x=0; x<loop2; x++) {
					t[x] = l[x];
				}
				l = t;
			}
			return l;
		}

		/// <summary> Receives a multiple SV get frame.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </param>
		/// <param name="Src"> IQNetAddress source address to send to.
		/// </returns>
		public bool ReceiveMultiSvGet(ushort[] SVs, IQNetAddress Src)
		{
			if(!Node.Online)
				return false;
			SV_DATA_VAL[] l = PrepareSVsToSend(SVs);

			return Messaging.SendMultiSvGetInfo(l, Src, IQAddress, FLAGS.IQMSGFLAG_GUARANTEED);
		}

		/// <summary> Generic message send routine to retrieve multiple percent SVs
		/// using SV_GET_MULTI_PERCENT.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiSvGetPercent(ushort[] SVs)
		{
			if(!Node.Online)
				return false;
			return Messaging.SendMultiSvGetPercent(SVs, IQAddress);
		}

		/// <summary> Generic message send routine to retrieve info about a 
		/// multiple percent SVs using SV_GET_INFO_MULTI_PERCENT.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiSvGetPercentInfo(ushort[] SVs)
		{
			if(!Node.Online)
				return false;
			SV_DATA_PERCENT[] l = new SV_DATA_PERCENT[SVs.Length];
			int loop = 0;
			foreach(ushort i in SVs) {
				if(StateVariables.Contains(i))
					l[loop++] = new SV_DATA_PERCENT(i, StateVariables[i]._Percent);
			}
			return Messaging.SendMultiSvGetPercentInfo(l, IQAddress);
		}

		/// <summary> Generic message send routine to retrieve multiple SV's
		/// value strings using SV_GET_MULTI_VALUE_STRING.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiSvGetValueString(ushort[] svs)
		{
			if(!Node.Online)
				return false;
			return Messaging.SendMultiSvGetValueString(svs, IQAddress);
		}

		/// <summary> Generic message send routine to retrieve multiple SV's
		/// value strings using SV_GET_INFO_MULTI_VALUE_STRING.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiSvGetValueStringInfo(ushort[] SVs)
		{
			if(!Node.Online)
				return false;
			SV_DATA_STRING[] l = new SV_DATA_STRING[SVs.Length];
			int loop = 0;
			foreach(ushort i in SVs) {
				if(StateVariables.Contains(i))
					l[loop++] = new SV_DATA_STRING(i, StateVariables[i].StringValue);
			}
			return Messaging.SendMultiSvGetValueStringInfo(l, IQAddress);
		}

		/// <summary> Generic message send routine to 'bump' multiple SV values
		/// using SV_BUMP_MULTI.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </param>
		/// <param name="bumps"> object array of values to add to the specified
		/// StateVariables.
		/// </returns>
		public bool SendMultiSvBump(ushort[] SVs, object[] bumps)
		{
			if(!Node.Online)
				return false;
			// Every bump must have a matching ID. A length mismatch throws before anything is
			// sent.
			if(SVs.Length != bumps.Length)
				throw new Exception("Parameter length do not match");
			SV_DATA_VAL[] l = new SV_DATA_VAL[SVs.Length];
			int loop = 0, pos = 0;
			foreach(ushort i in SVs) {
				if(StateVariables.Contains(i))
					l[loop++] = new SV_DATA_VAL(i, StateVariables[i].DataType, bumps[pos]);
				pos++;
			}
			if(loop < l.Length) {
				SV_DATA_VAL[] t = new SV_DATA_VAL[loop];
				Array.Copy(l, t, loop);
				l = t;
			}
			return Messaging.SendMultiSvBump(l, IQAddress);
		}

		/// <summary> Generic message send routine to 'bump' multiple percent SV values
		/// using SV_BUMP_MULTI_PERCENT.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </returns>
		public bool SendMultiSvBumpPercent(ushort[] SVs)
		{
			if(!Node.Online)
				return false;
			SV_DATA_PERCENT[] l = new SV_DATA_PERCENT[SVs.Length];
			int loop = 0;
			foreach(ushort i in SVs) {
				if(StateVariables.Contains(i))
					l[loop++] = new SV_DATA_PERCENT(i, 0);
			}
			return Messaging.SendMultiSvBumpPercent(l, IQAddress);
		}

		/// <summary> Generic message send routine to retrieve multiple SV
		/// attributes using SV_GET_ATTRIB_MULTI.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </param>
		/// <param name="Attribs"> array of ushort attributes arrays to send.
		/// </returns>
		public bool SendMultiSvGetAttributes(ushort[] SVs, ushort[][] Attribs)
		{
			if(!Node.Online)
				return false;
			if(SVs.Length != Attribs.Length)
				throw new Exception("Parameter lengths do not match");
			MULTI_ATTRIB_LIST_DATA[] l = new MULTI_ATTRIB_LIST_DATA[SVs.Length];
			int loop = 0;
			foreach(ushort i in SVs) {
				if(StateVariables.Contains(i)) {
					l[loop] = new MULTI_ATTRIB_LIST_DATA();
					l[loop].ID = i;
					l[loop].NumAIDs = (ushort)Attribs[loop].Length;
					l[loop].AIDs = Attribs[loop];
					loop++;
				}
			}
			return Messaging.SendMultiSvGetAttributes(l, IQAddress);
		}
		// Type convenience message.
		public bool SendGetSvType(ushort SV) {
			// State-variable attribute IDs used by these helpers: 0 type, 1 name, 2 min, 3 max, 4
			// control law, 5 flags, 6 default value, 7 control primitive, 8 control coordinates, 9
			// encoder mode, 10 access rights.
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{0}});
		}		
		// Name convenience message.
		public bool SendGetSvName(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{1}});
		}		
		// Min convenience message.
		public bool SendGetSvMin(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{2}});
		}		
		// Max convenience message.
		public bool SendGetSvMax(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{3}});
		}		
		// ControlLaw convenience message.
		public bool SendGetSvControlLaw(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{4}});
		}		
		// Flags convenience message.
		public bool SendGetSvFlags(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{5}});
		}		
		// DefaultValue convenience message.
		public bool SendGetSvDefaultValue(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{6}});
		}		
		// ControlPrimitive convenience message.
		public bool SendGetSvControlPrimitive(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{7}});
		}		
		// ControlCoordinates convenience message.
		public bool SendGetSvControlCoordinates(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{8}});
		}		
		// EncoderMode convenience message.
		public bool SendGetSvEncoderMode(ushort SV) {
			return SendMultiSvGetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{9}});
		}		
		
		/// <summary> Generic message send routine to retrieve info on multiple SV
		/// attributes using SV_GET_ATTRIB_MULTI_INFO.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </param>
		/// <param name="Attribs"> array of ushort attributes arrays to send.
		/// </returns>
		public bool SendMultiSvGetAttributesInfo(ushort[] SVs, ushort[][] Attribs)
		{
			if(!Node.Online)
				return false;
			if(SVs.Length != Attribs.Length)
				throw new Exception("Parameter lengths do not match");
			MULTI_ATTRIB_LIST_INFO[] l = new MULTI_ATTRIB_LIST_INFO[SVs.Length];
			int loop = 0;
			foreach(ushort i in SVs) {
				if(StateVariables.Contains(i)) {
					l[loop] = new MULTI_ATTRIB_LIST_INFO();
					l[loop].ID = i;
					l[loop].NumAIDs = (ushort)Attribs[loop].Length;
					int loop2 = 0;
					foreach(ushort u in Attribs[loop]) {
						l[loop].AIDs[loop2].ID = u;
						l[loop].AIDs[loop2].Type = StateVariables[i].DataType;
						// Unlike SendMultiSvSetAttributes, every attribute here is tagged with the
						// variable's data type, whatever its value.
						if(u == 0) {
							l[loop].AIDs[loop2].Val = (byte)StateVariables[i].DataType;
						} else if(u == 1) {
							l[loop].AIDs[loop2].Val = StateVariables[i].Name;
						} else if(u == 2) {
							l[loop].AIDs[loop2].Val = StateVariables[i].Min;
						} else if(u == 3) {
							l[loop].AIDs[loop2].Val = StateVariables[i].Max;
						} else if(u == 4) {
							l[loop].AIDs[loop2].Val = StateVariables[i].ControlLaw;
						} else if(u == 5) {
							l[loop].AIDs[loop2].Val = (ushort)StateVariables[i].Flags;
						} else if(u == 6) {
							l[loop].AIDs[loop2].Val = StateVariables[i].DefaultValue;
						} else if(u == 10) {
							l[loop].AIDs[loop2].Val = StateVariables[i].AccessRights;
						}
						loop2++;
					}
					loop++;
				}
			}
			return Messaging.SendMultiSvGetAttributesInfo(l, IQAddress);
		}
		/// <summary> Generic message send routine to set multiple SV
		/// attributes using SV_ATTRIB_MULTI_SET.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable IDs to send.
		/// </param>
		/// <param name="Attribs"> array of ushort attributes arrays to send.
		/// </returns>
		public bool SendMultiSvSetAttributes(ushort[] SVs, ushort[][] Attribs)
		{
			if(!Node.Online)
				return false;
			if(SVs.Length != Attribs.Length)
				throw new Exception("Parameter lengths do not match");
			MULTI_ATTRIB_LIST_INFO[] l = new MULTI_ATTRIB_LIST_INFO[SVs.Length];
			int loop = 0;
			foreach(ushort i in SVs) {
				if(StateVariables.Contains(i)) {
					l[loop] = new MULTI_ATTRIB_LIST_INFO();
					l[loop].ID = i;
					l[loop].NumAIDs = (ushort)Attribs[loop].Length;
					int loop2 = 0;
					foreach(ushort u in Attribs[loop]) {
						l[loop].AIDs[loop2].ID = u;
						// Each attribute is tagged with the type the receiver checks against
						// InternalTypes. Name is tagged as String, Min, Max and default use the
						// variable's own data type, and control law is tagged Int.
						if(u == 0) {
							l[loop].AIDs[loop2].Type = eSvValueTypes.SByte;
							l[loop].AIDs[loop2].Val = (byte)StateVariables[i].DataType;
						} else if(u == 1) {
							l[loop].AIDs[loop2].Type = eSvValueTypes.String;
							l[loop].AIDs[loop2].Val = StateVariables[i].Name;
						} else if(u == 2) {
							l[loop].AIDs[loop2].Type = StateVariables[i].DataType;
							l[loop].AIDs[loop2].Val = StateVariables[i].Min;
						} else if(u == 3) {
							l[loop].AIDs[loop2].Type = StateVariables[i].DataType;
							l[loop].AIDs[loop2].Val = StateVariables[i].Max;
						} else if(u == 4) {
							l[loop].AIDs[loop2].Type = eSvValueTypes.Int;
							l[loop].AIDs[loop2].Val = StateVariables[i].ControlLaw;
						} else if(u == 5) {
							l[loop].AIDs[loop2].Type = eSvValueTypes.UInt;
							l[loop].AIDs[loop2].Val = (ushort)StateVariables[i].Flags;
						} else if(u == 6) {
							l[loop].AIDs[loop2].Type = StateVariables[i].DataType;
							l[loop].AIDs[loop2].Val = StateVariables[i].DefaultValue;
						} else if(u == 10) {
							l[loop].AIDs[loop2].Type = eSvValueTypes.SByte;
							l[loop].AIDs[loop2].Val = StateVariables[i].AccessRights;
						}
						loop2++;
					}
					loop++;
				}
			}
			return Messaging.SendMultiSvSetAttributes(l, IQAddress);
		}		
		// Type convenience message.
		public bool SendSetSvType(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{0}});
		}		
		// Name convenience message.
		public bool SendSetSvName(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{1}});
		}		
		// Min convenience message.
		public bool SendSetSvMin(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{2}});
		}		
		// Max convenience message.
		public bool SendSetSvMax(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{3}});
		}		
		// DefaultValue convenience message.
		public bool SendSetSvDefaultValue(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{6}});
		}		
		// ControlPrimitive convenience message.
		public bool SendSetSvControlPrimitive(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{7}});
		}		
		// ControlCoordinates convenience message.
		public bool SendSetSvControlCoordinates(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{8}});
		}		
		// EncoderMode convenience message.
		public bool SendSetSvEncoderMode(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{9}});
		}		
		// AccessRights convenience message
		public bool SendSetSvAccessRights(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{10}});
		}		
		// Flags convenience message.
		public bool SendSetSvFlags(ushort SV) {
			return SendMultiSvSetAttributes(new ushort[]{SV}, new ushort[][]{new ushort[]{5}});
		}		
		
		/// <summary> Generic message send routine to retrieve attributes
		/// using ATTRIB_GET.
		/// </summary>
		/// <param name="Attribs"> ushort array of Attribute IDs to send.
		/// </returns>
		public bool SendGetAttributes(ushort[] Attribs)
		{
			if(!Node.Online)
				return false;
			return Messaging.SendGetAttributes(Attribs, IQAddress);
		}

		// ClassName convenience message.
		public bool SendGetClassName()
		{
			// Object attribute 0 is the class name.
			ushort[] i = new ushort[1]{0};
			return SendGetAttributes(i);
		}		
		// Name convenience message.
		public bool SendGetName()
		{
			return SendGetAttributes(new ushort[]{1});
		}		
		// Flags convenience message.
		public bool SendGetFlags()
		{
			return SendGetAttributes(new ushort[]{2});
		}

		/// <summary> Generic message send routine to retrieve info on
		/// attributes using ATTRIB_GET_INFO.
		/// </summary>
		/// <param name="Attribs"> ushort array of Attribute IDs to send.
		/// </returns>
		public virtual bool SendGetAttributesInfo(ushort[] Attribs)
		{
			if(!Node.Online)
				return false;
			ATTRIB_DATA[] l = new ATTRIB_DATA[Attribs.Length];
			int loop = 0;
			foreach(ushort u in Attribs) {
				l[loop] = new ATTRIB_DATA();
				l[loop].ID = u;
				// At object level, attribute 1 is Name and attribute 2 is Flags. This is a
				// different numbering from the state-variable attributes, where 2 is Min. Other
				// IDs are sent with only the ID filled in.
				if(u == 1) {
					l[loop].Type = eSvValueTypes.String;
					l[loop].Val = Name;
				} else if(u== 2) {
					l[loop].Type = eSvValueTypes.UInt;
					l[loop].Val = Flags;
				}
				loop++;
			}
			return Messaging.SendGetAttributesInfo(l, IQAddress);
		}

		/// <summary> Generic message send routine to set attributes
		/// using ATTRIB_SET.
		/// </summary>
		/// <param name="Attribs"> ushort array of Attribute IDs to send.
		/// </returns>
		public virtual bool SendSetAttributes(ushort[] Attribs)
		{
			if(!Node.Online)
				return false;
			ATTRIB_DATA[] l = new ATTRIB_DATA[Attribs.Length];
			int loop = 0;
			foreach(ushort u in Attribs) {
				l[loop] = new ATTRIB_DATA();
				l[loop].ID = u;
				if(u == 1) {
					l[loop].Type = eSvValueTypes.String;
					l[loop].Val = Name;
				} else if(u == 2) {
					l[loop].Type = eSvValueTypes.UInt;
					l[loop].Val = Flags;
				}
				loop++;
			}
			return Messaging.SendSetAttributes(l, IQAddress);
		}

		// Name convenience message.
		public bool SendSetName(string name)
		{
			// The name argument is not used. The value sent is read from the Name property, so
			// Name must be set before calling this.
			return SendSetAttributes(new ushort[]{1});
		}		

		// Flags convenience message.
		public bool SendSetFlags(uint flags)
		{
			// The flags argument is not used. The value sent is read from the Flags property.
			return SendSetAttributes(new ushort[]{2});
		}		

		/// <summary> Generic message send routine to create a number of new subscriptions
		// using SV_SUBSCRIBE_MULTI.
		/// </summary>
		/// <param name="SubscriptionList"> SUBSCRIBE_DATA array of ID's and Rates to send.
		/// </returns>
		public virtual bool SendMultiSvSubscribe()
		{
			if(!Node.Online)
				return false;
			try {
				SUBSCRIBE_DATA[] l = new SUBSCRIBE_DATA[_StateVariables.Collection.Count];
				int loop = 0;
				foreach(StateVariable u in _StateVariables.Collection) {
					SUBSCRIBE_DATA d = new SUBSCRIBE_DATA();
					d.SubscriberAddr = new IQNetAddress(Messaging.MyAddress);
					d.SubscriberID = u.ID;
					d.SubscribeeID = u.ID;
					// Every variable is subscribed with the same ID on both ends at a fixed rate
					// of 50. The subscriber is this application's own messaging address.
					d.Rate = 50;
					l[loop++] = d;
				}
				return SendMultiSvSubscribe(l);
			} catch(Exception e) {
				RenriRa.Log(IQAddress.node,
					logType.ERROR_INTERNAL,
					logCategory.APP,
					logPriority.NORMAL,
					DateTime.Now,
					"SendMultiSvSubscribe",
					e.Message);
			}
			return false;
		}

		/// <summary> Generic message send routine to create a number of new subscriptions
		// using SV_SUBSCRIBE_MULTI.
		/// </summary>
		/// <param name="SubscriptionList"> SUBSCRIBE_DATA array of ID's and Rates to send.
		/// </returns>
		public virtual bool SendMultiSvSubscribe(SUBSCRIBE_DATA[] subs)
		{
			if(!Node.Online)
				return false;
			return Messaging.SendMultiSvSubscribe(subs, IQAddress);
		}

		/// <summary> Generic message send routine to create a number of new subscriptions
		// using SV_SUBSCRIBE_MULTI.
		/// </summary>
		/// <param name="SubscriptionList"> Svs to subscribe to.
		/// </returns>
		public bool SendMultiSvSubscribeString(ushort[] SubscriptionList)
		{
			if(!Node.Online)
				return false;
			return Messaging.SendMultiSvSubscribeString(IQAddress, SubscriptionList, IQAddress);
		}

		/// <summary> Generic message send routine to cancel a number of existing subscriptions
		// using SV_UNSUBSCRIBE_MULTI.
		/// </summary>
		/// <param name="SubscriptionList"> ushort array ID's of subscriptions to cancel.
		/// </returns>
		public virtual bool SendMultiSvUnSubscribe(ushort[] SubscriptionList)
		{
			if(!Node.Online)
				return false;
			return Messaging.SendMultiSvUnSubscribe(IQAddress, SubscriptionList, IQAddress);
		}

		/// <summary> Generic message send routine to cancel all existing subscriptions
		// using SV_UNSUBSCRIBE_MULTI.
		/// </summary>
		/// <param name="SubscriptionList"> null.
		/// </returns>
		public virtual bool SendMultiSvUnSubscribe()
		{
			if(!Node.Online)
				return false;
			try {
				ushort[] l = new ushort[_StateVariables.Collection.Count];
				int loop = 0;
				foreach(StateVariable u in _StateVariables.Collection) {
					l[loop++] = u.ID;
				}
				return SendMultiSvUnSubscribe(l);
			} catch(Exception e) {
				RenriRa.Log(IQAddress.node,
					logType.ERROR_INTERNAL,
					logCategory.APP,
					logPriority.NORMAL,
					DateTime.Now,
					"SendMultiSvUnSubscribe",
					e.Message);
			}
			return false;
		}

		/// <summary> Generic message send routine to set the list of 
		/// StateVariables using SV_LIST_SET.
		/// </summary>
		public bool SendSetSvList()
		{
			if(!Node.Online)
				return false;
			SV_LIST_DATA[] l = new SV_LIST_DATA[StateVariables.Count];
			int loop = 0;
			foreach(StateVariable u in StateVariables.Collection) {
				l[loop++] = new SV_LIST_DATA(u.ID, u.ClassID);
			}
			return Messaging.SendSetSvList(l, IQAddress);
		}

		/// <summary> Generic message send routine to set the list of 
		/// StateVariables using SV_LIST_GET.
		/// </summary>
		public bool SendGetSvList()
		{
			if(!Node.Online)
				return false;
			return Messaging.SendGetSvList(IQAddress);
		}

		/// <summary> Generic message send routine to set the list of 
		/// StateVariables using SV_LIST_GET_INFO.
		/// </summary>
		public bool SendGetSvListInfo()
		{
			if(!Node.Online)
				return false;
			SV_LIST_DATA[] l = new SV_LIST_DATA[StateVariables.Count];
			int loop = 0;
			foreach(StateVariable u in StateVariables.Collection) {
				l[loop++] = new SV_LIST_DATA(u.ID, u.ClassID);
			}
			return Messaging.SendGetSvListInfo(l, IQAddress);
		}

		/// <summary> Generic message send routine to set the list of 
		/// Child objects using OBJ_LIST_SET.
		/// </summary>
		public bool SendSetObjectList()
		{
			if(!Node.Online)
				return false;
			OBJ_DATA[] l = new OBJ_DATA[Objects.Count];
			int loop = 0;
			foreach(Object u in Objects.Collection) {
				l[loop++] = new OBJ_DATA(u.Address, u.ClassID);
			}
			// An object with no children counts as success and sends nothing.
			if(loop > 0)
				return Messaging.SendSetObjectList(l, IQAddress);
			return true;
		}

		/// <summary> Generic message send routine to set the list of 
		/// Child objects using OBJ_LIST_SET.
		/// </summary>
		public bool SendGetObjectList()
		{
			if(!Node.Online)
				return false;
			return Messaging.SendGetObjectList(IQAddress);
		}

		/// <summary> Generic message send routine to set the list of 
		/// Child objects using OBJ_LIST_SET.
		/// </summary>
		public bool SendGetObjectListInfo()
		{
			if(!Node.Online)
				return false;
			OBJ_DATA[] l = new OBJ_DATA[Objects.Count];
			int loop = 0;
			foreach(Object u in Objects.Collection) {
				l[loop++] = new OBJ_DATA(u.Address, u.ClassID);
			}
			return Messaging.SendGetObjectListInfo(l, IQAddress);
		}
		#endregion	

		#region Network frame notifications
		/// <summary> Called when a SV_MULTI_SET message is received.
		/// </summary>
		/// <param name="SVs"> SV_DATA_VAL array of data received.
		/// </param>
		public virtual void ReceiveMultiSvSet(SV_DATA_VAL[] SVs)
		{
			// A null list is ignored.
			if(SVs == null)
				return;
			foreach(SV_DATA_VAL u in SVs) {
				// Values equal to the current value are not reassigned, so they raise no change
				// notification.
				if(StateVariables.Contains(u.ID) && StateVariables[u.ID].Compare(u.Val) != eSvCompare.EqualTo)
				{
					StateVariables[u.ID].Value = u.Val;
					StateVariables[u.ID].FireChangeNotification(this, eSvChangeType.Value);
				}
			}
		}

		/// <summary> Called when a SV_MULTI_OBJ_SET message is received.
		/// </summary>
		/// <param name="ObjSVs"> OBJ_SV_LIST array of data received.
		/// </param>
		public virtual void ReceiveMultiObjectSvSet(OBJ_SV_LIST[] ObjSVs)
		{
			foreach(OBJ_SV_LIST u in ObjSVs) {
				Object o;
				// FindObjectByAddress will return null if the object doesn't exist.
				if((o = FindObjectByAddress(new IQNetAddress(Node.Address, u.ObjAddress))) != null)
					o.ReceiveMultiSvSet(u.SvList);
			}
		}

		/// <summary> Called when a SV_MULTI_SET_PERCENT message is received.
		/// </summary>
		/// <param name="SVs"> SV_DATA_PERCENT array of data received.
		/// </param>
		public virtual void ReceiveMultiSvSetPercent(SV_DATA_PERCENT[] SVs)
		{
			foreach(SV_DATA_PERCENT u in SVs) {
				if(StateVariables.Contains(u.ID)) {
					StateVariables[u.ID]._Percent = u.Val;
					StateVariables[u.ID].FireChangeNotification(this, eSvChangeType.Value);
				}
			}
		}

		/// <summary> Called when a SV_GET_MULTI message is received.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable ID's.
		/// </param>
		public virtual void ReceiveMultiSvGet(ushort[] SVs)
		{
			SendMultiSvGetInfo(SVs);
		}

		/// <summary> Called when a SV_GET_INFO_MULTI message is received.
		/// </summary>
		/// <param name="SVs"> SV_DATA_VAL array of data received.
		/// </param>
		public virtual void ReceiveMultiSvGetInfo(SV_DATA_VAL[] SVs)
		{
			ReceiveMultiSvSet(SVs);
		}

		/// <summary> Called when a SV_GET_MULTI_PERCENT message is received.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable ID's.
		/// </param>
		public virtual void ReceiveMultiSvGetPercent(ushort[] SVs)
		{
			SendMultiSvGetPercentInfo(SVs);
		}
		/// <summary> Called when a SV_GET_INFO_MULTI_PERCENT message is received.
		/// </summary>
		/// <param name="SVs"> SV_DATA_VAL array of data received.
		/// </param>
		public virtual void ReceiveMultiSvGetPercentInfo(SV_DATA_PERCENT[] SVs)
		{
			ReceiveMultiSvSetPercent(SVs);
		}

		/// <summary> Called when a SV_GET_MULTI_VALUE_STRING message is received.
		/// </summary>
		/// <param name="SVs"> ushort array of StateVariable ID's.
		/// </param>
		public virtual void ReceiveMultiSvGetValueString(ushort[] SVs)
		{
			SendMultiSvGetValueStringInfo(SVs);
		}

		/// <summary> Called when a SV_GET_INFO_MULTI_VALUE_STRING message is received.
		/// </summary>
		/// <param name="SVs"> SV_DATA_VAL array of data received.
		/// </param>
		public virtual void ReceiveMultiSvGetValueStringInfo(SV_DATA_STRING[] SVs)
		{
			foreach(SV_DATA_STRING u in SVs) {
				if(StateVariables.Contains(u.ID)) {
					StateVariables[u.ID].StringValue = u.Val;
					StateVariables[u.ID].FireChangeNotification(this, eSvChangeType.Value);
				}
			}
		}

		/// <summary> Called when a SV_BUMP_MULTI message is received.
		/// </summary>
		/// <param name="SVs"> SV_DATA_VAL array of data received.
		/// </param>
		public virtual void ReceiveMultiSvBump(SV_DATA_VAL[] SVs)
		{
			foreach(SV_DATA_VAL u in SVs) {
				if(StateVariables.Contains(u.ID)) {
					StateVariables[u.ID]._Bump(u.Type, u.Val);
					StateVariables[u.ID].FireChangeNotification(this, eSvChangeType.Value);
				}
			}
		}

		/// <summary> Called when a SV_BUMP_MULTI_PERCENT message is received.
		/// </summary>
		/// <param name="SVs"> SV_DATA_PERCENT array of data received.
		/// </param>
		public virtual void ReceiveMultiSvBumpPercent(SV_DATA_PERCENT[] SVs)
		{
			foreach(SV_DATA_PERCENT u in SVs) {
				if(StateVariables.Contains(u.ID)) {
					StateVariables[u.ID]._BumpPercent = u.Val;
					StateVariables[u.ID].FireChangeNotification(this, eSvChangeType.Value);
				}
			}
		}

		/// <summary> Called when a SV_GET_MULTI_ATTRIB message is received.
		/// </summary>
		/// <param name="AttributeList"> MULTI_ATTRIB_LIST_DATA  array of data received.
		/// </param>
		public virtual void ReceiveMultiSvGetAttributes(MULTI_ATTRIB_LIST_DATA[] AttributeList)
		{
			ushort[] d = new ushort[AttributeList.Length];
			ushort[][] a = new ushort[AttributeList.Length][];
			int loop = 0;
			foreach(MULTI_ATTRIB_LIST_DATA u in AttributeList) {
				d[loop] = u.ID;
				a[loop] = u.AIDs;
				loop++;
			}
			SendMultiSvGetAttributesInfo(d, a);
		}

		/// <summary> Called when a SV_GET_INFO_MULTI_ATTRIB message is received.
		/// </summary>
		/// <param name="AttributeList"> MULTI_ATTRIB_LIST_INFO array of data received.
		/// </param>
		public virtual void ReceiveMultiSvGetAttributesInfo(MULTI_ATTRIB_LIST_INFO[] AttributeList, IQFRAME frame)
		{
			ReceiveMultiSvSetAttributes(AttributeList, frame);
		}

		/// <summary> Called when a SV_SET_MULTI_ATTRIB message is received.
		/// </summary>
		/// <param name="AttributeList"> MULTI_ATTRIB_LIST_INFO array of data received.
		/// </param>
		public virtual void ReceiveMultiSvSetAttributes(MULTI_ATTRIB_LIST_INFO[] AttributeList, IQFRAME frame)
		{
			try {
				// Does nothing when this object has no state variables or the list is empty.
				if(StateVariables.Count == 0)
					return;
				if(AttributeList == null || AttributeList.Length == 0)
					return;
				foreach(MULTI_ATTRIB_LIST_INFO u in AttributeList) {
					if(StateVariables.Contains((ushort)u.ID) && u.AIDs != null) {
						foreach(ATTRIB_DATA a in u.AIDs) {
							// The numeric value of a.Type is used as an index into InternalTypes.
							// Anything outside 0..12 is skipped instead of throwing.
							int typeIndex = (int)(a.Type);
							if(typeIndex < 0 || typeIndex >= InternalTypes.Length)
								continue;
							// An attribute is applied only when the runtime type of its value
							// exactly matches InternalTypes[type]. For example, Type 9 requires a
							// string and Type 3 requires a ushort. A mismatched value is silently
							// ignored.
							if(a.Val.GetType() == InternalTypes[typeIndex]) {
								if(a.ID == 1) {	// Name
									StateVariables[u.ID].SetName(this,(string)a.Val);
								} else if(a.ID == 2) {	// Min
									StateVariables[u.ID].SetMin(this, a.Val);
								} else if(a.ID == 3) {	// Max
									StateVariables[u.ID].SetMax(this, a.Val);
								} else if(a.ID == 6) {	// DefaultValue
									StateVariables[u.ID].SetDefaultValue(this, a.Val);
								} else if(a.ID == 10) {
									StateVariables[u.ID].SetAccessRights(this, (byte)a.Val);
								} else if(a.ID == 5) {	// Flags
									StateVariables[u.ID].SetFlags(this, (SVFLAGS)a.Val);
								}
							}
						}
					}
				}
			} catch(Exception ee) {
				// Any failure while applying attributes is reported back to the sender of the
				// frame instead of being thrown.
				Messaging.SendErrorMessageHeaderOK(frame, (ushort)IQ_ERROR_TYPES.IQ_EXCEPTION_RECEIVED, ee.Message, true);
			}
		}

		/// <summary> Called when a ATTRIB_GET message is received.
		/// </summary>
		/// <param name="Attributes"> ushort array of data received.
		/// </param>
		public virtual void ReceiveGetAttributes(ushort[] Attributes)
		{
			SendGetAttributesInfo(Attributes);
		}

		/// <summary> Called when a ATTRIB_GET_INFO message is received.
		/// </summary>
		/// <param name="Attributes"> ATTRIB_DATA array of data received.
		/// </param>
		public virtual void ReceiveGetAttributesInfo(ATTRIB_DATA[] Attributes)
		{
			ReceiveSetAttributes(Attributes);
		}

		/// <summary> Called when a ATTRIB_SET message is received.
		/// </summary>
		/// <param name="AttributeList"> ushort array of data received.
		/// </param>
		public virtual void ReceiveSetAttributes(ATTRIB_DATA[] AttributeList)
		{
			if(AttributeList == null)
				return;
			foreach(ATTRIB_DATA u in AttributeList) {
				if(u.ID == 1) {	// Name
					// Name is applied only from a string, and Flags only from a ushort. Other
					// value types are ignored.
					if(u.Val.GetType() == typeof(string)) {
						this.Name = (string)u.Val;
						FireAppNotification(this, (ulong)eObjectChangeType.Name);
					}
				} else if(u.ID == 2) {	// Flags
					if(u.Val.GetType() == typeof(ushort)) {
						this.Flags = (ushort)u.Val;
						FireAppNotification(this, (ulong)eObjectChangeType.Flags);
					}
				}
			}
		}

		/// <summary> Called when a SV_SUBSCRIBE_MULTI message is received.
		/// </summary>
		/// <param name="List"> SUBSCRIBE_DATA array of ID's and Rates to subscribe to.
		/// </param>
		public virtual void ReceiveMultiSvSubscribe(SUBSCRIBE_DATA[] List)
		{
		}

		/// <summary> Called when a SV_SUBSCRIBE_MULTI message is received.
		/// </summary>
		/// <param name="List"> SUBSCRIBE_DATA array of ID's and Rates to subscribe to.
		/// </param>
		public virtual void ReceiveMultiSvSubscribeString(IQNetAddress Addr, ushort[] SubscriptionList)
		{
		}

		/// <summary> Called when a percent subscription message is received.
		/// </summary>
		public virtual void ReceiveMultiSvSubscribePercent(SUBSCRIBE_DATA[] SubscriptionsList, 
			IQNetAddress Dest, 
			IQNetAddress Src, 
			ushort Flags) {
		}

		/// <summary> Called when a SV_UNSUBSCRIBE_MULTI message is received.
		/// </summary>
		/// <param name="SubscriptionList"> ushort array ID's of subscriptions to cancel.
		/// </returns>
		public virtual void ReceiveMultiSvUnsubscribe(IQNetAddress Addr, ushort[] SubscriptionList)
		{
		}

		/// <summary> Called when a SV_LIST_SET message is received.
		/// </summary>
		/// <param name="SVs"> SV_LIST_DATA array of data received.
		/// </param>
		public virtual void ReceiveSetSvList(SV_LIST_DATA[] SVs)
		{
			// The whole state-variable list is replaced. Existing variables and their values are
			// dropped.
			StateVariables.Clear();
			foreach(SV_LIST_DATA sv in SVs) {
				StateVariables.Add(StateVariableFactory(sv.ClassID, sv.Index));
			}
		}

		/// <summary> Called when a SV_LIST_GET message is received.
		/// </summary>
		public virtual void ReceiveGetSvList()
		{
			SendGetSvListInfo();
		}

		/// <summary> Called when a SV_LIST_GEt_INFO message is received.
		/// </summary>
		/// <param name="SVs"> OBJ_DATA array of data received.
		/// </param>
		public virtual void ReceiveGetSvListInfo(SV_LIST_DATA[] SVs)
		{
			ReceiveSetSvList(SVs);
		}

		/// <summary> Called when a OBJ_LIST_SET message is received.
		/// </summary>
		/// <param name="SVs"> SV_LIST_DATA array of data received.
		/// </param>
		public virtual void ReceiveSetObjectList(OBJ_DATA[] objs)
		{
			Objects.Dispose();
			foreach(OBJ_DATA o in objs) {
				// The old children are disposed and the list is rebuilt from the message.
				// Addresses are cut to 24 bits as in the constructor.
				Objects.Add(Node.ObjectFactory(o.ClassID, o.Address & 0x00ffffff, this));
			}
		}

		/// <summary> Called when a OBJ_LIST_GET message is received.
		/// </summary>
		public virtual void ReceiveGetObjectList()
		{
			SendGetObjectListInfo();
		}

		/// <summary> Called when a OBJ_LIST_GET_INFO message is received.
		/// </summary>
		/// <param name="SVs"> SV_LIST_DATA array of data received.
		/// </param>
		public virtual void ReceiveGetObjectListInfo(OBJ_DATA[] od){
			ReceiveSetObjectList(od);
		}
		#endregion

		#region Client Utility Functions
		/// <summary> Returns true if the Node connected to this Obj is busy.
		// This is false if the object has no parent.
		/// </summary>
		[Browsable(false)]
		public bool IsBusy {
			get {
				// Detached objects report not busy instead of walking a missing parent chain.
				if(Parent == null) return false;
				return Node.Busy;
			}
		}
		/// <summary> Returns true if the Node connected to this Obj is online.
		// This is false if the object has no parent.
		/// </summary>
		[Browsable(false)]
		public bool IsOnline {
			get {
				if(Parent == null) return false;
				return Node.Online;
			}
		}
		/// <summary> Returns true if the Node connected to this Obj accepts
		// asynchronous Flag notifications.
		// This at the moment only returns false for a Master/Slave node.
		/// </summary>
		[Browsable(false)]
		public bool AcceptsFlagsNotification {
			get {
				// Detached objects accept flag notifications by default.
				if(Parent == null) return true;
				return Node.SendFlagsToDevice;
			}
		}

		[Browsable(false)]
		public bool AccessControlIsReadable(byte accessRights) {
			if(this.Node == null || Node.NodeManager == null) {
				// prevent exceptions in design
				return true;
			}
			// The order of these checks matters. An empty admin password allows access before the
			// disabled check runs, so clearing the password unlocks even a disabled node.
			if(MD5HashPassword.IsEmpty(this.Node.NodeManager.AdminPassword)) {
				// allow users to unprotect a node by clearing password
				return true;
			}
			if(CheckPoint.IsDisabled(this.Node.Address, this.Node.NodeManager.DevFuncPerms)) {
				return false;
			}
			return CheckPoint.IsReadable(this.Node.Address, accessRights);
		}
		
		[Browsable(false)]
		public bool AccessControlIsWritable(byte accessRights) {
			if(this.Node == null || this.Node.NodeManager == null) {
				// prevent exceptions in design
				return true;
			}
			// Same check order as AccessControlIsReadable: an empty password is checked before the
			// disabled state.
			if(MD5HashPassword.IsEmpty(this.Node.NodeManager.AdminPassword)) {
				// allow users to unprotect a node by clearing password
				return true;
			}
			if(CheckPoint.IsDisabled(this.Node.Address, this.Node.NodeManager.DevFuncPerms)) {
				return false;
			}
			return CheckPoint.IsWritable(this.Node.Address, accessRights);
		}

		#endregion

		[Browsable(false)]
		public SyncReasonType FromXmlReason {
			// Requires the virtual device's parent to be a Node. Otherwise this dereferences null.
			get { return (this.VirtualDevice.Parent as Node).FromXmlReason; }
		}
		[Browsable(false)]
		public FileLoadReasonSubtype FromXmlReasonSubtype {
			get { return (this.VirtualDevice.Parent as Node).FromXmlReasonSubtype; }
		}
	}
}
