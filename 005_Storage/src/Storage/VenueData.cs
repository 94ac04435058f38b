/*
 * Records where a device or container sits in a venue (building, floor, room, sub-rooms, and a
 * container's id, name, position, type and GUID) and converts that record to and from a binary
 * buffer, an XML element and a separator-joined path string. The version field decides which
 * fields take part: setting a VRack type or a non-empty GUID through the properties raises it to
 * 3, and only at 3 or above do Equals and ToXml include type and GUID. Populate fills a record by
 * walking up from a venue item through its parent nodes. Deserialize and FromXml first reset every
 * field with Initialize, so a read that fails part-way leaves defaults plus whatever was read
 * before the failure.
 */
using System;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using TELTANEX.VALRIBEX.AccessControl;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Networking;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
    [Serializable()]
    public class VenueData
    {
        #region private variables
        private ushort              _building;
        private ushort              _floor;
        private string              _room;
        private List<string>        _subRooms;
        private string              _containerName;
        private ushort              _containerId;
        private Point               _containerPosition;
        private DeviceContainerType _containerType;
        private Guid                _containerGuid;
        /// <summary>
        /// Record format version, 2 by default; at 3 or above, Equals and the XML form also cover
        /// container type and GUID.
        /// </summary>
        private ushort              _version = 2;
        #endregion

        #region constructor
        public VenueData()
        {
            Initialize();
        }

        /// <summary>
        /// Shared by the constructor, Deserialize and FromXml, so every read starts from a blank
        /// record instead of mixing with values from an earlier read.
        /// </summary>
        private void Initialize()
        {
            _version = 2;
            _building = 0; 
            _floor = 0;
            _room = String.Empty;
			_subRooms = new List<string>();
            _containerName = String.Empty;
			_containerId = 0;
            _containerPosition = Point.Empty;
			_containerType = DeviceContainerType.None;
			_containerGuid = Guid.Empty;
		}

        /// <summary>
        /// The sub-room list is copied into a new list so that editing either record's list leaves
        /// the other unchanged. Fields are assigned directly rather than through the ContainerType
        /// and ContainerGuid setters, so the version is copied as-is and never raised here.
        /// </summary>
        public VenueData(VenueData rhs)
        {
            this.Version = rhs.Version;
            this._building = rhs.Building;
            this._floor = rhs.Floor;
            this._room = rhs.Room;
            this._subRooms = new List<string>(rhs.SubRooms);
            this._containerName = rhs.ContainerName;
            this._containerId = rhs.ContainerId;
            this._containerPosition = rhs.ContainerPosition;
            this._containerType = rhs.ContainerType;
            this._containerGuid = rhs.ContainerGuid;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Sub-rooms must match in both count and order, and the versions must be equal. Type and
        /// GUID are compared only at version 3 or above. For example, two version-2 records that
        /// differ only in a non-VRack ContainerType compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            VenueData vd = obj as VenueData;
            
            if (vd == null)
            {
                return false;
            }
            if (this._building != vd._building)
            {
                return false;
            }
            if (this._floor != vd._floor)
            {
                return false;
            }
            if (this._room != vd._room)
            {
                return false;
            }
            if (this._subRooms.Count != vd._subRooms.Count)
            {
                return false;
            }
            for (int i = 0; i < this._subRooms.Count; i++)
            {
                if (this._subRooms[i] != vd._subRooms[i])
                {
                    return false;
                }
            }
            if (this._containerName != vd._containerName)
            {
                return false;
            }
            if (this._containerId != vd._containerId)
            {
                return false;
            }
            if (this._containerPosition != vd._containerPosition)
            {
                return false;
            }
            if (this._version != vd._version)
            {
                return false;
            }
            if (_version >= 3)
            {
                if (!this._containerType.Equals(vd._containerType))
                {
                    return false;
                }
                if (!_containerGuid.Equals(vd._containerGuid))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        #endregion

        #region public properties
        public ushort Version
        {
            get { return _version; }
            set { _version = value; }
        }

        public ushort Building
        {
            get { return _building; }
            set { _building = value; }
        }

        public ushort Floor
        {
            get { return _floor; }
            set { _floor = value; }
        }

        public string Room
        {
            get { return _room; }
            set { _room = value; }
        }

        /// <summary>
        /// Returns the live list and stores the given reference without copying it. Equals,
        /// Serialize, ToXml and ToPath read its Count or iterate it, so it is expected to be
        /// non-null.
        /// </summary>
        public List<string> SubRooms
        {
            get { return _subRooms; }
            set { _subRooms = value; }
        }

        public string ContainerName
        {
            get { return _containerName; }
            set { _containerName = value; }
        }

        public ushort ContainerId
        {
            get { return _containerId; }
            set { _containerId = value; }
        }

        public Point ContainerPosition
        {
            get { return _containerPosition; }
            set { _containerPosition = value; }
        }
			
		/// <summary>
		/// Only a VRack type raises the version, and only from below 3 up to 3. The version is
		/// never lowered, and other types leave it unchanged.
		/// </summary>
		public DeviceContainerType ContainerType
		{
			get { return _containerType; }
			set 
			{ 
				_containerType = value; 
				if (_containerType == DeviceContainerType.VRack)
				{
					if (_version < 3)
					{
						_version = 3;
					}
				}
			}
		}

		/// <summary>
		/// Any non-empty GUID raises the version to 3 if it is lower. Setting Guid.Empty leaves the
		/// version as it is.
		/// </summary>
		public Guid ContainerGuid
		{
			 get { return _containerGuid; } 
			 set 
			 { 
				 _containerGuid = value;
				 if (!_containerGuid.Equals(Guid.Empty))
				 {
					 if(_version < 3)
					 {
						 _version = 3;
					 }
				}
			}
		}
        #endregion

        /// <summary>
        /// Writes three ushorts (version, building, floor), then room, a one-byte sub-room count,
        /// each sub-room, and container name. Strings get BinaryWriter's length prefix followed by
        /// two bytes per character in BigEndianUnicode, so "A" becomes 0x02 0x00 0x41. Container
        /// id, position, type and GUID are not written.
        /// </summary>
        public byte[] Serialize()
        {
            MemoryStream    memoryStream    = new MemoryStream();
            BinaryWriter    binaryWriter   = new BinaryWriter(memoryStream, Encoding.BigEndianUnicode);

            binaryWriter.Write(_version);
            binaryWriter.Write(_building);
            binaryWriter.Write(_floor);
            binaryWriter.Write(_room);
            binaryWriter.Write((byte)_subRooms.Count);
            foreach(string subRoomName in _subRooms)
            {
                binaryWriter.Write(subRoomName);
            }
            binaryWriter.Write(_containerName);
            // The array is taken from the memory stream before the writer is closed, because
            // closing the writer also closes the stream it wraps.
            memoryStream.Flush();
            byte[]  buffer = memoryStream.ToArray();
            binaryWriter.Close();
            return buffer;
        }

        /// <summary>
        /// Returns true on success, and also on an empty buffer, which leaves the freshly
        /// initialized defaults with version 2. Returns false after logging if the buffer is
        /// truncated or malformed.
        /// </summary>
        public bool Deserialize(byte[] buffer)
        {
            Initialize();
            if(buffer.Length == 0)
            {
                return true;
            }

            MemoryStream    memoryStream = new MemoryStream(buffer);
            BinaryReader    binaryReader = new BinaryReader(memoryStream, Encoding.BigEndianUnicode);
            try
            {
                // Type and GUID are not in the buffer, so they stay at None and Empty after
                // Initialize.
                Version = binaryReader.ReadUInt16();
                _building = binaryReader.ReadUInt16();
                _floor = binaryReader.ReadUInt16();
                _room = binaryReader.ReadString();
                byte    count = binaryReader.ReadByte();
                // Sub-rooms are collected in a local list and assigned only once every one has
                // been read, so a truncated buffer leaves the field as the empty list from
                // Initialize rather than a partial one.
                List<string>   subRooms = new List<string>(); 
                for (byte i = 0; i < count; i++)
                {
                    subRooms.Add(binaryReader.ReadString());
                }
                _subRooms = subRooms;
                _containerName = binaryReader.ReadString();
                return true;
            }
            catch (System.Exception e)
            {
                // The exception is logged and swallowed. Fields read before the failure keep their
                // values, and the finally block closes the reader together with its stream.
                RenriRa.Log(0, logType.kErrorEvent, logCategory.kErrorReceived, logPriority.kHigh, DateTime.Now, "DeserializeRooms", 
                    e.ToString());
                return false;
            }
            finally
            {
                binaryReader.Close();
            }
        }

        #region IO

        /// <summary>
        /// Emits a VenueData element with a Version attribute, containing Building, Floor and Room
        /// text elements, a Subrooms element with one Subroom child per entry, and a Container
        /// element whose attributes hold id, name and position X/Y. FromXml expects exactly these
        /// names.
        /// </summary>
        public void ToXml(XmlTextWriter w)
        {
            w.WriteStartElement("VenueData");
            w.WriteAttributeString("Version", this._version.ToString());
            w.WriteElementString("Building", this._building.ToString());
            w.WriteElementString("Floor", this._floor.ToString());
            w.WriteElementString("Room", this._room);
            w.WriteStartElement("Subrooms");
            foreach(string subRoomName in this._subRooms)
            {
                w.WriteElementString("Subroom", subRoomName);
            }
            w.WriteEndElement();
            w.WriteStartElement("Container");
            w.WriteAttributeString("ID", this._containerId.ToString());
            w.WriteAttributeString("Name", this._containerName);
            w.WriteAttributeString("PositionX", this._containerPosition.X.ToString());
            w.WriteAttributeString("PositionY", this._containerPosition.Y.ToString());
            w.WriteEndElement();
			// The VRack element is written only at version 3 or above, which matches the condition
			// under which Equals compares type and GUID.
			if (_version >= 3)
			{
				w.WriteStartElement("VRack");
				w.WriteAttributeString("ContainerType", this._containerType.ToString());
				w.WriteAttributeString("ContainerGUID", this._containerGuid.ToString());
				w.WriteEndElement();
			}
            w.WriteEndElement();
        }

        /// <summary>
        /// Expects the reader to be positioned on the VenueData start element; otherwise it returns
        /// with defaults and without moving the reader. It reads child elements until the matching
        /// end element. Any parse error, such as a missing attribute handed to UInt16.Parse, is
        /// logged and swallowed, leaving a partly filled record and no failure signal.
        /// </summary>
        public void FromXml(XmlTextReader r)
        {
            Initialize();
            if(r.Name != "VenueData")
            {
                return;
            }
            try
            {
                // Set through the property, so the version comes from the attribute. The VRack
                // fields below are assigned directly and do not change it.
                this.Version = UInt16.Parse(r.GetAttribute("Version"));
                while(r.Read())
                {
                    if(r.NodeType == XmlNodeType.Element)
                    {
                        switch(r.Name)
                        {
                            case "Building":
                                // ReadString returns the element's text content and advances past
                                // it.
                                this._building = UInt16.Parse(r.ReadString());
                                break;
                            case "Floor":
                                this._floor = UInt16.Parse(r.ReadString());
                                break;
                            case "Room":
                                this._room = r.ReadString();
                                break;
                            case "Subrooms":
                                // A self-closing Subrooms element has no end tag, so the inner
                                // loop runs only for a non-empty one. It adds each Subroom child
                                // and stops at the closing Subrooms tag.
                                if(!r.IsEmptyElement)
                                {
                                    while(r.Read())
                                    {
                                        if(r.NodeType == XmlNodeType.Element)
                                        {
                                            if(r.Name == "Subroom")
                                            {
                                                this._subRooms.Add(r.ReadString());
                                            }
                                        }
                                        else if((r.NodeType == XmlNodeType.EndElement) &&
                                            (r.Name == "Subrooms"))
                                        {
                                            break;
                                        }
                                    }
                                }
                                break;
                            case "Container":
                                this._containerId = UInt16.Parse(r.GetAttribute("ID"));
                                this._containerName = r.GetAttribute("Name");
				                // Below version 2 the element has a single Position attribute,
				                // which becomes the Y coordinate with X set to 0. For example,
				                // version 1 with Position="5" gives Point(0, 5).
				                if (_version >= 2)
							    {
				                    UInt16 x = UInt16.Parse(r.GetAttribute("PositionX"));
				                    UInt16 y = UInt16.Parse(r.GetAttribute("PositionY"));
                                    this._containerPosition = new Point(x, y);
							    }
				                else
				                {
                                    UInt16 Position = UInt16.Parse(r.GetAttribute("Position"));
                                    this._containerPosition = new Point(0, Position);
				                }
                                break;
    						case "VRack":
                                // Parses the enum name written by ToXml. The GUID is read only
                                // when the type is VRack; for other types it stays Guid.Empty.
                                _containerType = (DeviceContainerType)Enum.Parse(typeof(DeviceContainerType), 
                                                                                 r.GetAttribute("ContainerType"));
                                if(_containerType == DeviceContainerType.VRack)
                                {
                                    _containerGuid = new Guid(r.GetAttribute("ContainerGUID"));
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    else if((r.NodeType == XmlNodeType.EndElement) &&
                            (r.Name == "VenueData"))
                    {
                        // Steps past the closing VenueData tag so the caller resumes at the next
                        // node after this element.
                        r.Read();
                        break;
                    }
                }
            }
            catch(System.Exception e)
            {
                 RenriRa.Log(0, logType.kErrorEvent, logCategory.kErrorReceived, logPriority.kMedium, DateTime.Now, "VenueData.FromXml()",
                    e.ToString());
            }
        }
        #endregion IO

        #region public static helper fuctions

        /// <summary>
        /// Starts from a device's parent, or from the item itself when it is not a device, and
        /// climbs while the node is a Room or ContainerCollection. Each level overwrites the fields
        /// it sets, so the outermost room and container win. For example, a device in rack R inside
        /// room A inside room B yields Room "B" and ContainerName "R". Building, floor and
        /// sub-rooms are never set here.
        /// </summary>
        public static VenueData Populate(IVenueItem venueItem)
        {
            VenueData venueData = new VenueData();
            NodeCollection container;
            if(venueItem is IVenueDevice)
            {
                container = venueItem.Parent as NodeCollection;
            }
            else
            {
                container = venueItem as NodeCollection;
            }

            if(container != null)
            {
                while((container is Room) || (container is ContainerCollection))
                {
                    Room room = container as Room;
                    if(room != null)
                    {
                        venueData.Room = room.Name;
                        container = container.Parent as NodeCollection;
                    }
                    else
                    {
                        ContainerCollection rack = container as ContainerCollection;
                        if(rack != null)
                        {
                            venueData.ContainerId = rack.ID;
                            if (venueItem is IVenueDevice)
                            {
                                // Position is looked up only for a device. When the item is itself
                                // a container, the position stays Point.Empty.
                                venueData.ContainerPosition = rack.PositionOf((IVenueDevice)venueItem);
							}
							venueData.ContainerName = rack.Name;
							// Assigned through the properties, so a VRack type or a non-empty GUID
							// raises the record's version to 3.
							venueData.ContainerType = rack.ContainerType;
							venueData.ContainerGuid = rack.ContainerGuid;
							container = container.Parent as NodeCollection;
                        }
                    }
                }
            }
            return venueData;
        }
        
        /// <summary>
        /// Appends the room if it is non-empty, then each sub-room, then the container name when
        /// ContainerId is non-zero, following each part with the separator. For example, room "A",
        /// sub-room "B" and id 4 named "R" give "A", separator, "B", separator, "R", separator. An
        /// empty record yields an empty string.
        /// </summary>
        public string ToPath()
        {
            StringBuilder path = new StringBuilder();

            if (this._room != string.Empty)
            {
                path.Append(this._room);
                path.Append(TeltaNexStrings.WORKGROUP_SEPARATOR);
            }

            foreach (string subRoomName in this._subRooms)
            {
                path.Append(subRoomName);
                path.Append(TeltaNexStrings.WORKGROUP_SEPARATOR);
            }

            if (this._containerId != 0)
            {
                path.Append(this._containerName);
                path.Append(TeltaNexStrings.WORKGROUP_SEPARATOR);
            }

            return path.ToString();
        }
        #endregion public static helper functions

    }    

}
