using System;
using System.Data.SqlServerCe;
using System.Data.OleDb;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Utils;
using TELTANEX.VALRIBEX.AccessControl;

namespace TELTANEX.VALRIBEX.Storage
{
    public class NodeFaultAttribute
    {
        private string _name;
        private UInt16 _attribID;
        private UInt16 _classID;
        private Int32 _mask;

        public NodeFaultAttribute() { }

        public NodeFaultAttribute(string name, UInt16 attribID, UInt16 classID, Int32 mask)
        {
            _name = name;
            _attribID = attribID;
            _classID = classID;
            _mask = mask;
        }

        public NodeFaultAttribute(NodeFaultAttribute nodeFaultAttribute)
        {
            _name = nodeFaultAttribute.Name;
            _attribID = nodeFaultAttribute.AttribID;
            _classID = nodeFaultAttribute.ClassID;
            _mask = nodeFaultAttribute.Mask;
        }

        #region accessors
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public UInt16 AttribID
        {
            get { return _attribID; }
            set { _attribID = value; }
        }
        public UInt16 ClassID
        {
            get { return _classID; }
            set { _classID = value; }
        }
        public Int32 Mask
        {
            get { return _mask; }
            set { _mask = value; }
        }
        #endregion
    }


    public class NodeFaultAttributeItem
    {
        private NodeFaultAttribute _nodeFaultAttribute = new NodeFaultAttribute();
        private bool _value;
        private int _refCount=0;

        public NodeFaultAttributeItem(NodeFaultAttribute fault)
        {
            _nodeFaultAttribute = fault;
        }

        public NodeFaultAttribute NodeFaultAttribute
        {
            get { return _nodeFaultAttribute; }
        }

        public bool Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public int RefCount
        {
            get { return _refCount; }
            set { _refCount = value; }
        }
    }


    //Don't like this name, but seems appropreate from a networking standpoint.
    //A node is part of a network, so we need to put this class somewhere that
    //everyone can get to it.  Also, this is the lowest level of the hierachy,
    //so that makes it common to all,  we aren't putting it here to promote
    //network functions.
    //
    //This class is used to describe all of the channels available on the node
    //most nodes will have 4 channels per device, but some may have more or less
    //so will need to populate this list.
    public class Channel
    {
        public string Name;		//This will specify its name in a user interface environment
        public int Number;		//This will specify its number associated with the node
        public eChannelType Type;	//This will specify its type, input or output

        public ChannelSV Gain;	// volume control of node output
        public ChannelSV Meter;	// meter sv channel selection of node input
        public ChannelSV Mute;	//Mute command to output channel
        public ChannelSV Solo;	//Solo command to output channel
        public ChannelSV Delay;	//Delay command to output channel

        //Milestone 2 additions (multi level protection)
        public ChannelSV AC;		//AC command to output channel
        public ChannelSV Load;	//Load and Load and Afaid command to output channel

        //Milestone 2.2 additions
        public ChannelSV Thermal; // Thermal and thermal aid command to output channel

        public Channel() { }

        public Channel(string name, int number, eChannelType type)
        {
            Name = name;
            Number = number;
            Type = type;
        }

        public Channel(string name, int number, eChannelType type,
            ChannelSV gain, ChannelSV meter,
            ChannelSV mute, ChannelSV solo, ChannelSV delay)
        {
            Name = name;
            Number = number;
            Type = type;
            Gain = gain;
            Meter = meter;
            Mute = mute;
            Solo = solo;
            Delay = delay;
        }
        
        //Milestone 2 additions (multi level protection)
        public Channel(string name, int number, eChannelType type,
            ChannelSV gain, ChannelSV meter,
            ChannelSV mute, ChannelSV solo, ChannelSV delay, ChannelSV ac, ChannelSV load, ChannelSV thermal)
        {
            Name = name;
            Number = number;
            Type = type;
            Gain = gain;
            Meter = meter;
            Mute = mute;
            Solo = solo;
            Delay = delay;
            AC = ac;
            Load = load;
            Thermal = thermal;
        }

        public override string ToString()
        {
            return string.Format("{0}", Name);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
			//base case. The parameter is not a channel - do default equals work
			if (!(obj is Channel))
				return base.Equals(obj);

			Channel other = obj as Channel;

			//not equal if the names differ
			if (!Name.Equals(other.Name))
				return false;
			//not equal if number differs
			if (Number != other.Number)
				return false;
			//not equal if type differs
			if (Type != other.Type)
				return false;

			//if there are differing channelSV fields, not equal
			if (!TestChannelSVEquality(Gain, other.Gain) ||
				!TestChannelSVEquality(Meter, other.Meter) ||
				!TestChannelSVEquality(Mute, other.Mute) ||
				!TestChannelSVEquality(Solo, other.Solo) ||
				!TestChannelSVEquality(Delay, other.Delay) ||
				!TestChannelSVEquality(AC, other.AC) ||
				!TestChannelSVEquality(Load, other.Load) ||
				!TestChannelSVEquality(Thermal, other.Thermal)
				)
			{
				return false;
			}
			return true;
        }

		/// <summary>
		/// we need to compare channelsv fields for a single channel. The channels are
		/// nullable, so we can't just call to Equals if either or both chanSVs are null
		/// ex. two channels that don't have a gain. The gains are both null
		/// </summary>
		/// <param name="channelSV"></param>
		/// <param name="channelSV_2"></param>
		/// <returns></returns>
		private bool TestChannelSVEquality(ChannelSV channelSV, ChannelSV channelSV_2)
		{
			if (channelSV == null && channelSV_2 == null)
				return true;
			if (channelSV == null || channelSV_2 == null)
				return false;
			else //if both are not null, call equals on one of the nullable types (gain, meter, etc)
				return channelSV.Equals(channelSV_2);
		}

        #region serialization
        public virtual void ToXml(System.Xml.XmlTextWriter w)
        {
            w.WriteStartElement("Channel");
            w.WriteAttributeString("Name", Name);
            w.WriteAttributeString("Number", Number.ToString());
            w.WriteAttributeString("Type", Type.ToString());

            //create a null. If null, a chansv is not written to the xml
            ChannelSV chanNull = new ChannelSV("NoChannelSV", null, eLinkMode.VoidLink);
            ChannelSVOrDefaultXml(chanNull, Gain, w);
            ChannelSVOrDefaultXml(chanNull, Meter, w);
            ChannelSVOrDefaultXml(chanNull, Mute, w);
            ChannelSVOrDefaultXml(chanNull, Solo, w);
            ChannelSVOrDefaultXml(chanNull, Delay, w);
            ChannelSVOrDefaultXml(chanNull, AC, w);
            ChannelSVOrDefaultXml(chanNull, Load, w);
            ChannelSVOrDefaultXml(chanNull, Thermal, w);

            w.WriteEndElement();
        }

        /// <summary>
        /// write a channelSV to xml or a null channelSV
        /// </summary>
        /// <param name="noChannel"></param>
        /// <param name="channel"></param>
        /// <param name="w"></param>
        private void ChannelSVOrDefaultXml(ChannelSV noChannel, ChannelSV channel, System.Xml.XmlTextWriter w)
        {
            //write null if channel is null, otherwise write channelSV
            if (channel == null) noChannel.ToXml(w);
            else channel.ToXml(w);
        }

        public virtual void FromXml(System.Xml.XmlTextReader r)
        {
            r.Read();
            Name = r.GetAttribute("Name");
            Number = int.Parse(r.GetAttribute("Number"));
            Type = (eChannelType)Enum.Parse(typeof(eChannelType), r.GetAttribute("Type"));

            //initialize data in case xml does not contain (ex. IOStateVariable was optional in Milestone >.2)
            Gain = ReadChannelSV(r);
            Meter = ReadChannelSV(r);
            Mute = ReadChannelSV(r);
            Solo = ReadChannelSV(r);
            Delay = ReadChannelSV(r);
            AC = ReadChannelSV(r);
            Load = ReadChannelSV(r);
            Thermal = ReadChannelSV(r);
            r.ReadEndElement();
        }

        /// <summary>
        /// read a channelSV from file, returns null if one isn't there
        /// </summary>
        /// <param name="r">an xmlTextReader</param>
        /// <returns>a channelSV, or null if not available in the xml</returns>
        private ChannelSV ReadChannelSV(System.Xml.XmlTextReader r)
        {
            ChannelSV cSV = new ChannelSV();
            cSV.FromXml(r);

            //return null channelSV if it is null, otherwise return the new 
            //channelSV from the file
            if (cSV.Sv != null)
                return cSV;
            return null;
        }
        #endregion
    }

    //Here is the implementation of Channels that need device info that the GUI needs (GUI matrix)
    //We cheat and use the DeviceID as an offset
    // we also add in a copy constructor since these classes are subclassed
    public class ChannelData : Channel
    {
        private UInt16 _deviceId;

        public ChannelData(UInt16 device, Channel channel)
        {
            _deviceId = device;
            Name = channel.Name;
            Delay = channel.Delay;
            Gain = channel.Gain;
            Meter = channel.Meter;
            Mute = channel.Mute;
            Number = channel.Number;
            Solo = channel.Solo;
            Type = channel.Type;

            //Milestone 2, added new fields
            AC = channel.AC;
            Load = channel.Load;
            Thermal = channel.Thermal;
        }

        public ChannelData() : base() { }

        // Property for direct access to device ID
        public UInt16 DeviceId
        {
            get { return _deviceId; }
            set { _deviceId = value; }
        }

        /// <summary>
        /// Property for direct access to Device Name, but shortcuts to collection manager
        /// to pull the name on the fly
        /// </summary>
        public string DeviceName
        {
            get
            {
                Node n = NodeCollectionManager.Instance.GetNodeByAddress(_deviceId);
                if (n != null)
                    return n.Name;
                return string.Empty;
            }
        }

        /// <summary>
        /// "ALTERed" Version of ToString() for outputting to Reports, etc. Format is
        /// |[Device ID]| : |Name|
        /// </summary>
        public string ChannelName
        {
            get { return this._deviceId + " : " + Name; }

            set
            {
                this.Name = value;
            }
        }

        /// <summary>
        /// Standard ToString with format: {Device ID}     {Device Name}:{Channel Name}
        /// </summary>
        /// <returns>Formatted Output String</returns>
        public override string ToString()
        {
            return string.Format("[{0}]\t{1}: {2}", _deviceId, DeviceName, Name);
        }

        #region serialization
        public override void ToXml(System.Xml.XmlTextWriter w)
        {
            w.WriteStartElement("OutputChannelData");
            w.WriteAttributeString("DeviceID", _deviceId.ToString());
            base.ToXml(w);
            w.WriteEndElement();
        }

        public override void FromXml(System.Xml.XmlTextReader r)
        {
            r.Read();
            _deviceId = UInt16.Parse(r.GetAttribute("DeviceID"));
            base.FromXml(r);
            r.ReadEndElement();
        }

        /// <summary>
        /// In order for channel svs to work after a reload of the channels, the channel
        /// SVs need to be re-initialized. This method is used to re-init SVs, and
        /// will be called when out-channels are created in the GUI
        /// </summary>
        public void CheckChannelValidSVs()
        {
            Node device = NodeCollectionManager.Instance.GetNodeByAddress(this.DeviceId);
            if (device != null)
            {
				if(Gain != null)
					Gain.CheckValidSV(device);
				if(Meter != null)
					Meter.CheckValidSV(device);
				if(Mute != null)
					Mute.CheckValidSV(device);
				if(Solo != null)
					Solo.CheckValidSV(device);
				if(Delay != null)
					Delay.CheckValidSV(device);
				if(AC != null)
					AC.CheckValidSV(device);
				if(Load != null)
					Load.CheckValidSV(device);
				if(Thermal != null)
					Thermal.CheckValidSV(device);
            }
        }
        #endregion

		public override bool Equals(object obj)
		{
			if (obj is ChannelData && (obj as ChannelData).DeviceId != this.DeviceId)
				return false;
			return base.Equals(obj);
		}
		public override int GetHashCode()
		{
			return base.GetHashCode();
		}
    }
}
