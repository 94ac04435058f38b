/*
 * ProductInfo holds one product's catalog record: group, name, assembly and DLL names, class IDs,
 * image paths and a toolbox image. It also holds a DeviceInfo whose non-empty values take priority
 * over several of the stored fields when those fields are read. An instance is built from a
 * positional string row, from a name and class pair, or empty and then filled by FromXml.
 * LoadDeviceInfo then swaps in the DeviceInfo looked up by group and product name. ToXml and
 * FromXml round-trip the backing fields as attributes and optional child lists, and the two Aware
 * methods compare dotted version strings to decide venue-data support.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Linq;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Utils;
using System.Drawing;

namespace TELTANEX.VALRIBEX.Storage
{
    public class ProductInfo : ISupportLinqXml
	{
		string _groupName;
		string _productName;
		string _assemblyClassName;
		string _venueViewImage;
		string _dllFileName;
		uint _productDefinitionIndex;
		ushort _nodeClassID;
		string _nodeClassName;
		string _versionString;
		ushort[] _secondaryClassIDs;
		string[] _secondaryClassNames;
		string[] _treeViewImages;
		Image _toolBoxImage;
        /// <summary>
        /// Starts as a fresh instance so the delegating properties below have something to read
        /// before LoadDeviceInfo or FromXml supplies real device data.
        /// </summary>
        DeviceInfo _deviceInfo = new DeviceInfo();
		
		/// <summary>
		/// Reads a row by fixed position, so at least 11 items are needed or an
		/// IndexOutOfRangeException is thrown. Items 7 and 8 are not read. Items 4 and 9 must parse
		/// as uint and ushort, or Parse throws. The single tree view path from item 10 becomes a
		/// one-element array.
		/// </summary>
		public ProductInfo(string[] items, string group)
		{
			GroupName = group;
			_productName = items[0];
			AssemblyClassName = items[1];
			VenueViewImage = items[2];
			DllFileName = items[3];
			ProductDefinitionIndex = UInt32.Parse(items[4]);
			
			_nodeClassName = items[5];
			VersionString = items[6];
			_nodeClassID = UInt16.Parse(items[9]);
			TreeViewImages = new string[] { items[10] };
			
		}
		
		/// <summary>
		/// Sets only name, class ID and class name; the other string fields stay null, and ToXml
		/// writes empty strings in their place.
		/// </summary>
		public ProductInfo(string Name, ushort classId, string className)
		{
			_productName = Name;
			_nodeClassName = className;
			_nodeClassID = classId;
				
		}
		public ProductInfo()
		{}

        public DeviceInfo DeviceInfo 
        { 
            get { return _deviceInfo; }
           set { _deviceInfo = value; }
        }

        public bool ImplementsVenueData { get { return DeviceInfo.ImplementsVenueData; } }

        public bool ImplementsVenueDataV3 { get { return DeviceInfo.ImplementsVenueDataV3; } }

        public bool IsTourManagerDevice { get { return DeviceInfo.IsTourManagerDevice; } }
        
        /// <summary>
        /// Returns false outright when the device lacks venue data. Otherwise it checks that
        /// currentVersion is at least DeviceInfo.VenueDataAwareVersion; for example "2.10" against
        /// "2.9" compares 10 with 9 and returns true.
        /// </summary>
        public bool VenueDataAware( string currentVersion )
        {
            if ( DeviceInfo.ImplementsVenueData == false ) return false;
            string[] lhsSplit;
            string[] rhsSplit;

            lhsSplit = currentVersion.Split( '.' );

            rhsSplit = DeviceInfo.VenueDataAwareVersion.Split( '.' );

            return IsLeftGERightVersionNum( lhsSplit, rhsSplit );
        }

        /// <summary>
        /// Walks the components both arrays share, and the first one that differs decides the
        /// result. A pair is compared as integers only when both parse; otherwise it uses a
        /// case-insensitive string compare. For example, "1.2b" against "1.2a" compares "2b" with
        /// "2a" as strings and returns true.
        /// </summary>
        private static bool IsLeftGERightVersionNum( string[] lhsNums, string[] rhsNums )
        {
            var items = lhsNums.Length < rhsNums.Length ? lhsNums.Length : rhsNums.Length;

            for ( int i = 0; i < items; i++ )
            {
                var trylhs = -1;
                var tryrhs = -1;
                var lhsInt = int.TryParse( lhsNums[i], out trylhs ); // but these might not be integers
                var rhsInt = int.TryParse( rhsNums[i], out tryrhs );
                if ( lhsInt && rhsInt )
                {
                    if ( trylhs != tryrhs )
                    {
                        return trylhs > tryrhs;
                    }
                }
                else
                {
                    // In a mixed pair such as "10" against "9a", the string compare sees '1'
                    // before '9', so the left side counts as lower.
                    var strcmp = string.Compare( lhsNums[i], rhsNums[i], true );
                    if ( strcmp != 0 )
                    {
                        return strcmp > 0;
                    }
                }
            }
            // Every shared component was equal, so length decides: "1.2" against "1.2.0" returns
            // false, while "1.2.0" against "1.2" returns true.
            return lhsNums.Length >= rhsNums.Length;
        }

        /// <summary>
        /// Same logic as VenueDataAware, but gated on the V3 flag and compared against
        /// VenueDataV3AwareVersion.
        /// </summary>
        public bool VenueDataV3Aware( string currentVersion )
        {
            if ( DeviceInfo.ImplementsVenueDataV3 == false ) return false;
            string[] lhsSplit;
            string[] rhsSplit;

            lhsSplit = currentVersion.Split( '.' );

            rhsSplit = DeviceInfo.VenueDataV3AwareVersion.Split( '.' );

            return IsLeftGERightVersionNum( lhsSplit, rhsSplit );
        }

		public string GroupName
		{
            get { return _groupName; }
            set { _groupName = value;  }
		}

        public string Brand
        {
            get { return DeviceInfo.Brand; }
        }

		public string ProductName
		{
            // A non-empty Model from DeviceInfo hides the stored name. Once device info is loaded,
            // this getter and LoadDeviceInfo see the model rather than _productName.
            get 
            {
                if ( !string.IsNullOrEmpty( DeviceInfo.Model ) )
                    return DeviceInfo.Model;
                else
                    return _productName;
            }
            set 
            {
                _productName = value;
            }

		}
		public string VenueViewImage
		{
            // A non-empty SystemViewImage overrides the stored venue view path; the setter still
            // writes only the backing field.
            get 
            {
                if ( !string.IsNullOrEmpty( DeviceInfo.SystemViewImage ) )
                    return DeviceInfo.SystemViewImage;
                else
                    return _venueViewImage;
            }
            set 
            {
                _venueViewImage = value;
            }
		}
		public string AssemblyClassName
		{
            get { return _assemblyClassName; }
            set { _assemblyClassName = value; }
		}
		public string DllFileName
		{
            get { return _dllFileName; }
			set { _dllFileName = value; }
		}
		public uint ProductDefinitionIndex
		{
            get { return _productDefinitionIndex; }
            set { _productDefinitionIndex = value; }
		}
		public string NodeClassName 
		{
            get { return _nodeClassName; }
		}
		public string VersionString 
		{
            get { return _versionString; }
            set { _versionString = value; }
		}

		public ushort NodeClassID
		{
			get {return _nodeClassID;}

		}
		public ushort[] SecondaryClassIDs
		{
			get {
                return _secondaryClassIDs;
            }
			// A null value is ignored and the previous array is kept. Otherwise a copy is stored,
			// so later changes to the caller's array do not reach this object.
			set {
                if ( value != null )
                {
                    _secondaryClassIDs = new ushort[ value.Length ];
                    value.CopyTo( _secondaryClassIDs, 0 );
                }
                }
                }
		public string[] SecondaryClassNames
		{
			get {return _secondaryClassNames;}
			// Same copy-on-set rule as SecondaryClassIDs; null leaves the current names in place.
			set {
                if ( value != null )
                {
                    _secondaryClassNames = new string[ value.Length ];
                    value.CopyTo( _secondaryClassNames, 0 );
                }
                }
                }
		public string[] TreeViewImages
		{
            // When DeviceInfo names a tree view image, this getter writes it into slot 0 of the
            // stored array, creating a one-element array if there is none. A later ToXml therefore
            // serializes that path.
            get
            {
                if ( !string.IsNullOrEmpty( DeviceInfo.TreeviewImage ) )
                {
                    if ( _treeViewImages == null )
                    {
                        _treeViewImages = new string[ 1 ];
                    }
                    _treeViewImages[ 0 ] = DeviceInfo.TreeviewImage;
                }
                return _treeViewImages;
                }
            set {
                if ( value != null )
				        {
					        _treeViewImages = new string[value.Length];
					        value.CopyTo(_treeViewImages, 0);
					}
            }
				}
		public string TreeViewImage {
            // Returns an empty string when no array exists; otherwise it returns the first entry,
            // which reflects any DeviceInfo override applied by TreeViewImages.
            get { return TreeViewImages == null ? String.Empty : TreeViewImages[0]; }
            }
		public Image ToolBoxImage 
		{
            // With a DeviceInfo path, each read loads a new Image from that file; the stored
            // _toolBoxImage is returned only when the path is empty.
            get { if ( !string.IsNullOrEmpty( DeviceInfo.ToolboxImage ) ) return Image.FromFile( DeviceInfo.ToolboxImage ); else return _toolBoxImage; }
            set { _toolBoxImage = value; }
            }

		// new device info chunk props
        public DeviceCategory Category { get { return DeviceInfo.Category; } }

        public DeviceContainerType ContainerType
        {
            get { return DeviceInfo.ContainerType; }
            // Writes through to the current DeviceInfo instance, so a later LoadDeviceInfo that
            // replaces the instance discards the value.
            set { DeviceInfo.ContainerType = value; }
        }

        public bool HasAvb { get { return DeviceInfo.HasAvb; } }
        public ushort AvbTalkerBlockVersion { get { return DeviceInfo.AvbTalkerBlockVersion; } }
        public ushort AvbListenerBlockVersion { get { return DeviceInfo.AvbListenerBlockVersion; } }
        public bool HasAvbPool { get { return DeviceInfo.HasAvbPool; } }

        public bool SupportsGrouping { get { return DeviceInfo.SupportsGrouping; } }
        public bool HasScheduler { get { return DeviceInfo.HasScheduler; } }
        public bool HasMediaPlayer { get { return DeviceInfo.HasMediaPlayer; } }
        public bool AllowsNameChange { get { return DeviceInfo.AllowsNameChange; } }
        public double RackWidthUnits { get { return DeviceInfo.RackWidthUnits; } }
        public double RackHeightUnits { get { return DeviceInfo.RackHeightUnits; } }
        public bool IsUsb { get { return DeviceInfo.IsUsb; } }
        public bool IsPassive { get { return DeviceInfo.IsPassive; } }
        public bool IsComposite { get { return DeviceInfo.IsComposite; } }
        public string DefaultPanelName { get { return DeviceInfo.DefaultPanelName; } }

        public List<string> ChildDevices { get { return DeviceInfo.ChildDevices; } }

        public SpeakerArrayRule ArrayRule { get { return DeviceInfo.ArrayRule; } }

		/// <summary>
		/// very important, must be called when productinfo is returned from storage service etc.
		/// </summary>
        public void LoadDeviceInfo()
        {
            // Both names must be non-empty for a lookup. If either is missing, the method returns
            // and the current DeviceInfo stays as it is.
            var notnull = !string.IsNullOrEmpty( GroupName );
            var notnultwo = !string.IsNullOrEmpty( ProductName );
            if ( notnull == false || notnultwo == false ) return;
            DeviceInfo = DeviceInfo.LoadDeviceInfo( GroupName, ProductName );
        }

        /// <summary>
        /// Builds the same element as ToXml() and streams it to the given writer.
        /// </summary>
        public void ToXml( XmlTextWriter w ) { var elem = ToXml(); elem.WriteTo( w ); }

        /// <summary>
        /// Serializes the backing fields rather than the overriding getters; only the tree view
        /// array can already hold a DeviceInfo path. The toolbox image is written as Base64 text,
        /// and each child list is added only when it has entries.
        /// </summary>
        public XElement ToXml()
        {
            XElement product =  new XElement("ProductInfo",
                new XAttribute("GroupName", _groupName ?? String.Empty),
                new XAttribute("ProductName", _productName),
                new XAttribute("AssemblyClassName", _assemblyClassName ?? String.Empty),
                new XAttribute("VenueViewImage", _venueViewImage ?? String.Empty),
                new XAttribute("DLLFileName", _dllFileName ?? String.Empty),
                new XAttribute("ProductDefinitionIndex", _productDefinitionIndex.ToString()),
                new XAttribute("NodeClassID", _nodeClassID.ToString()),
                new XAttribute("NodeClassName", _nodeClassName),
                new XAttribute("VersionString", _versionString ?? String.Empty),
                new XAttribute("ToolBoxImage", TeltaNexXmlUtils.Base64StringFromImage(_toolBoxImage)));
            // add any sec dev associations
                    if (_secondaryClassIDs != null && _secondaryClassIDs.Length > 0)
            {
                        XElement secDevs = new XElement("SecondaryClassIDs");
                foreach ( ushort secDev in _secondaryClassIDs )
                {
                    secDevs.Add( new XElement( "ClassID", secDev ) );
                }
                        product.Add(secDevs);
			}
            if (_secondaryClassNames != null && _secondaryClassNames.Length > 0)
            {
                XElement secNameEle = new XElement("SecondaryClassNames" );
                foreach ( string secName in _secondaryClassNames )
                {
                    secNameEle.Add(new XElement("ClassName", secName));
				}
                product.Add(secNameEle);
			}
            if (_treeViewImages != null && _treeViewImages.Length > 0)
			{
                XElement tvimgs = new XElement("TreeViewImages");
                foreach ( string tvimg in _treeViewImages )
                {
                    tvimgs.Add(new XElement("ImagePath", tvimg));
                }
                product.Add(tvimgs);
            }
            return product;
        }
        /// <summary>
        /// Expects all ten attributes. A missing one makes .Value fail on a null attribute, and a
        /// non-numeric ProductDefinitionIndex or NodeClassID makes Convert throw.
        /// </summary>
        public void FromXml(XElement element)
        {
            _groupName = element.Attribute("GroupName").Value;
			_productName = element.Attribute("ProductName").Value;
		    _assemblyClassName = element.Attribute("AssemblyClassName").Value;
			_venueViewImage = element.Attribute("VenueViewImage").Value;
			_dllFileName = element.Attribute("DLLFileName").Value;
            _productDefinitionIndex = Convert.ToUInt32( element.Attribute( "ProductDefinitionIndex").Value );
			_nodeClassID = Convert.ToUInt16( element.Attribute( "NodeClassID" ).Value );
			_nodeClassName = element.Attribute("NodeClassName").Value;
			_versionString = element.Attribute("VersionString").Value;

			_toolBoxImage = TeltaNexXmlUtils.ImageFromBase64String(element.Attribute("ToolBoxImage").Value);
			// secondaryClassIDs and names are optional and won't always be there.
			var secIds = element.Element( "SecondaryClassIDs" );
                // An absent list leaves the field's earlier value untouched; a present but empty
                // list yields a zero-length array.
                if (secIds != null)
                {
                    _secondaryClassIDs = secIds.Elements( "ClassID" ).Select( classID => Convert.ToUInt16(classID.Value) ).ToArray();
                }

            var secNames = element.Element( "SecondaryClassNames" );
                if (secNames != null)
                {
                    _secondaryClassNames = secNames.Elements( "ClassName" ).Select( className => className.Value ).ToArray();
                }
            var treeImgs = element.Element( "TreeViewImages" );
                if (treeImgs != null)
                {
                    _treeViewImages = treeImgs.Elements( "ImagePath" ).Select( imagePath => imagePath.Value ).ToArray();
                }
            // DeviceInfo if its here
            var deviceInfo = element.Element( "DeviceInfo" );
            if ( deviceInfo != null )
            {
                // Fills the existing DeviceInfo in place rather than creating a new one, so
                // anything set earlier on that instance and not overwritten by the element is
                // kept.
                DeviceInfo.FromXml( deviceInfo );
            }
        }
    }
}
