using System;
using System.Xml;
using TELTANEX.VALRIBEX.Networking;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Binds one named channel control to a state variable. Sv may be null.
    /// </summary>
    public class ChannelSV
    {
		/// <summary>
		/// ChannelSV.Name
		/// </summary>
		/// <remarks>This is the name of the ChannelSV. This may not correspond to the actual state variable name after it is linked.</remarks>
        public String Name;

		/// <summary>
		/// ChannelSV.Sv
		/// </summary>
		/// <remarks>This is the linked State Variable. This may be null.</remarks>
        public StateVariable Sv;

		/// <summary>
		/// ChannelSV.LinkMode
		/// </summary>
		/// <remarks>Indicates whether the state variable was linked manually or automatically.</remarks>
        public eLinkMode LinkMode;

		/// <summary>
		/// ChannelSV.ChannelSV(name, sv, linkMode)
		/// </summary>
		/// <remarks>ChannelSV Constructor.</remarks>
        public ChannelSV(String name, StateVariable sv, eLinkMode linkMode)
        {
            this.Name = name;
            this.Sv = sv;
            this.LinkMode = linkMode;
        }

        //Internal methods for BOIe streaming
        internal void ToXml(XmlTextWriter w)
        {
            // Element layout: Name, LinkMode and IQAddress attributes, with the state variable ID
            // as text. FromXml reads this same shape.
            w.WriteStartElement("ChannelSV");
                w.WriteAttributeString("Name", this.Name);
                w.WriteAttributeString("LinkMode", this.LinkMode.ToString());
                // An address and ID are written only for a live state variable whose parent is an
                // Object on a nonzero node. Anything else writes a default-constructed address and
                // ID 0.
                if (Sv != null && !Sv.IsDisposed && Sv.Parent is Object && ((Object)Sv.Parent).IQAddress.node != 0) {
                    w.WriteAttributeString("IQAddress", ((Object)Sv.Parent).IQAddress.ToString());
                    w.WriteString(Sv.ID.ToString());                    
                }
                else {
                    // Null client-side state variable or logical device state variable.
                    w.WriteAttributeString("IQAddress", new IQNetAddress().ToString());
                    w.WriteString("0");       
                }
            w.WriteEndElement();
        }

		/// <summary>
		/// ChannelSV.ChannelSV()
		/// </summary>
		/// <remarks>ChannelSV Constructor.</remarks>
        public ChannelSV()
        {
        }

        internal void FromXml(XmlTextReader r)
        {
            // This moves onto the next node, expected to be the ChannelSV start element, before
            // its attributes are read.
            r.Read();
            Name = r.GetAttribute("Name");
            // Enum.Parse throws if LinkMode is missing or is not an eLinkMode name.
            LinkMode = (eLinkMode)Enum.Parse(typeof(eLinkMode), r.GetAttribute("LinkMode"));
            IQNetAddress IQAddr = new IQNetAddress(r.GetAttribute("IQAddress"));
            // ReadString takes the element text. ushort.Parse throws on non-numeric text or values
            // above 65535.
            ushort id = ushort.Parse(r.ReadString());            
			
			// The mixer that this channel controls may be a Virtual Mixer or
			// may be on a physical Node or a logical device of a Node .
			// The cases and how to link the StateVariable are listed below
			//
			// Mixer Type          Address           Action Needed
			// ------------        ---------------   -------------------
			// Virtual Mixer       node = 0          Set Sv = Null.
			// Physical Node       node = NodeNumber Find NodeNumber in Storage and then 
			//                                       and find the state variable there.
			// Logical Node        node = Node       Find NodeNumber in Storage and then 
			//                     slot = SlotNumber find the state variable on the logical
			//                                       node. 

	        if (IQAddr.node != 0)
            {
                // If the node is not in storage, or the object is not found, Sv keeps its current
                // value, which is null for a ChannelSV made with the empty constructor.
                Node n = NodeCollectionManager.Instance.GetNodeByAddress(IQAddr.node);
                if (n == null)
                    return;
                Object o = n.FindObjectByAddress(IQAddr);
                if (o != null) {
                    this.Sv = o.StateVariables[id];
                }
            }
        }

        /// <summary>
        /// When a node goes online, the HiQnetApplicationSA maps the GroupID associated with
        /// the node to the NodeCollection in which it is stored.  The mapping takes place
        /// in the handler HAS_DiscoveryManager_ChangeNotification.  If the node is not in
        /// storage, it will be checked out of DeviceStorage and placed in the
        /// NodeCollectionManager root node collection by HiQnetApplicationSA_MappingRequired.
        /// 
        /// When the GroupID mapping takes place, HAS_DiscoveryManager_ChangeNotification
        /// calls DMA_Callback_OnlineChangeNotification which handles the event by calling
        /// this function (CheckValidSV) for the Database that belongs to the node.  This
        /// function iterates through the channel list of of all mixers in the Database and 
        /// calls this function.
        /// 
        /// The job of CheckValidSV is to replace any channel state variables that may have been
        /// broken when the node was added to the SA file, but not present in device storage.
        /// Since the state variable cannot be bound to the device, it is automatically
        /// removed in the xml parsing.  The file must be saved and SA restarted to link the
        /// containing node and reconstruct the state variable.
        /// 
        /// With the HiQnet architecture redesign, this may be completely unnecessary since
        /// the HiQnetApplicationSA should intelligently map the node against unbound nodes already
        /// present in the venuefile.  This remains here as a stop-gap safeguard.
        /// </summary>
        /// <param name="n"></param>
        internal void CheckValidSV(Node n)
        {
			// Only a disposed Sv is re-bound. It uses the old parent address and ID to look up the
			// replacement on n, and keeps the disposed one if nothing is found.
			if (Sv != null && Sv.IsDisposed && Sv.Parent is Object) {
                IQNetAddress IQAddr = ((Object) Sv.Parent).IQAddress;
				Object o = n.FindObjectByAddress(IQAddr);
				if (o != null)
					Sv = o.StateVariables[Sv.ID];
			}
		}
        /// <summary>
        /// Compares this ChannelSV to a specified object and returns a value indicating
        /// whether they are equal
        /// </summary>		
        /// <param name="obj"></param>		
        /// <returns>Boolean that is true if the objects are equivalent, otherwise false.</returns>	
        public override bool Equals(object obj) {
            if (obj is ChannelSV) {
                ChannelSV other = obj as ChannelSV;
                // Equality is by link mode, name, state variable ID and parent address, not by
                // reference. Name must not be null here.
                if (LinkMode != other.LinkMode || !(Name.Equals(other.Name)))
                    return false;
                if (Sv == null && other.Sv == null)
                    return true;
                if (Sv == null || other.Sv == null)
                    return false;
                if (Sv.ID != other.Sv.ID)
                    return false;
                if(!(Sv.Parent is Object) || !(other.Sv.Parent is Object))
                    return false;
                IQNetAddress addrA = ((Object)Sv.Parent).IQAddress;
                IQNetAddress addrB = ((Object)other.Sv.Parent).IQAddress;
                return addrA.Equals(addrB);
        }
            // For anything that is not a ChannelSV, this falls back to reference equality.
            return base.Equals(obj);
        }
        /// <summary>
        /// Serves as a hash function for a particular type.
        /// </summary>      
        /// <returns>The hash code for the object.</returns>	
        public override int GetHashCode() {
            return base.GetHashCode();
        }
    }
}
