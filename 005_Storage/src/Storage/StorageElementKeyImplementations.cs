/*
 * Defines keys that identify stored venue elements by a ushort address, a backslash-wrapped folder
 * path or a Guid, with XML round-tripping and comparison. Each concrete key writes an element
 * named after its class with one Value attribute. StorageElementKeyFactory rebuilds a key from
 * such an element, given that element name. The base class treats keys as equal when the
 * subclass's two-argument CompareTo returns zero. That CompareTo returns -1 whenever the keys
 * differ in element type or class, so keys of different kinds never compare equal.
 */
using System;
using System.Xml.Linq;
using System.Xml;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
	#region Base Class

	[Serializable]
	public abstract class StorageElementKey : IVenueElementKey, ISupportLinqXml, IEquatable<IVenueElementKey>
	{
		#region IVenueElementKey interface overrides
		
		public abstract Type VenueElementType { get; }

		public abstract object Value{ get; }

		

		#endregion

		public abstract XElement ToXml();
		/// <summary>
		/// Writes the same element that ToXml builds, so the stream and the XElement carry
		/// identical content.
		/// </summary>
		public virtual void ToXml( XmlTextWriter w )
		{
			XElement el = ToXml();
			el.WriteTo( w );
		}

		public abstract void FromXml( XElement r );

		/// <summary>
		/// Returns zero only for keys of the same kind and value. For mismatched kinds the
		/// subclasses return -1 whatever the argument order.
		/// </summary>
		public abstract int CompareTo( IVenueElementKey x, IVenueElementKey y ) ;

		#region IEquatable< IVenueElementKey > Members

		public virtual int CompareTo( IVenueElementKey other )
		{
			return CompareTo( this, other );
		}        
		
		/// <summary>
		/// A null on either side yields false without reaching CompareTo.
		/// </summary>
		public virtual bool Equals( IVenueElementKey x, IVenueElementKey y )
		{
			if( x == null || y == null )
				return false;
			return (CompareTo(x,y) == 0);
		}
		
		public virtual bool Equals(IVenueElementKey other)
		{
			if ( other == null )
				return false;
			return ( CompareTo(this,other) == 0);
		}

		/// <summary>
		/// Hashes the boxed value, so for a same-kind key this matches the value-based
		/// GetHashCode() overrides.
		/// </summary>
		public virtual int GetHashCode(IVenueElementKey obj)
		{
			return ((object)obj.Value).GetHashCode();
		}
		#endregion
	}

	#endregion
	
	#region Node Key

	[Serializable]
	public class HiQnetDeviceKey : StorageElementKey
	{
		public HiQnetDeviceKey( UInt16 deviceAddress )
		{
			_deviceAddress = deviceAddress;
		}
		
		/// <summary>
		/// If the element's name is not HiQnetDeviceKey, FromXml changes nothing and the address
		/// stays at zero.
		/// </summary>
		public HiQnetDeviceKey( XElement data )
		{
			FromXml( data );
		}

		#region IVenueElementKey interface members

		public override Type VenueElementType
		{
			get { return typeof( Node ); }
		}

		public override object Value
		{
			get { return _deviceAddress; }
		}

		#endregion

		public override XElement ToXml()
		{
			XElement element = new XElement("HiQnetDeviceKey",
				new XAttribute("Value", Value.ToString() )
			);
			return element;
		}

		public override void FromXml(XElement inElement)
		{
			if ( inElement.Name.LocalName == "HiQnetDeviceKey" )
			{
				// Convert.ToUInt16 throws on text outside 0 to 65535, e.g. "70000".
				_deviceAddress = Convert.ToUInt16( inElement.Attribute("Value").Value );
			}
		}

		public override int CompareTo( IVenueElementKey x, IVenueElementKey y )
		{
			if ( x == null || y == null )
				return -1;
			if ( x.VenueElementType != y.VenueElementType )
				return -1;
			HiQnetDeviceKey a = x as HiQnetDeviceKey;
			HiQnetDeviceKey b = y as HiQnetDeviceKey;
			if ( a == null || b == null )
				return -1;
			// Orders by numeric address: 5 against 12 gives a negative result, and equal addresses
			// give zero.
			return a._deviceAddress.CompareTo( b._deviceAddress );
		}

		public override int GetHashCode()
		{
			return _deviceAddress.GetHashCode();
		}

		public override string ToString()
		{
			return "NodeID: " + _deviceAddress.ToString();
		}

		ushort _deviceAddress;
	}
	#endregion

	#region Collection Key
	
	[Serializable]
	public class VenueCollectionKey : StorageElementKey
	{
		/// <summary>
		/// Wraps the path in backslashes, e.g. "Racks" becomes "\Racks\", so paths that differ only
		/// in these delimiters compare equal.
		/// </summary>
		public VenueCollectionKey( string folderPath )
		{
			if( !folderPath.StartsWith("\\") )
				folderPath = String.Format( "\\{0}", folderPath );
			if( !folderPath.EndsWith("\\") )
				folderPath = String.Format( "{0}\\", folderPath );
			_folderPath = folderPath;
		}

		public VenueCollectionKey( XElement data )
		{
			FromXml( data );
		}

		#region IVenueElementKey interface members

		public override Type VenueElementType
		{
			get { return typeof( NodeCollection ); }
		}

		public override object Value
		{
			get { return _folderPath; }
		}
		#endregion

		public override XElement ToXml()
		{
			XElement element = new XElement("VenueCollectionKey",
				new XAttribute("Value", Value.ToString() )
			);
			return element;
		}

		public override void FromXml(XElement inElement)
		{
			if ( inElement.Name.LocalName == "VenueCollectionKey" )
			{
				// The value is stored as read, without the constructor's backslash wrapping, so
				// the XML must already hold the wrapped form to match constructed keys.
				_folderPath = inElement.Attribute("Value").Value ;
			}
		}


		public override int CompareTo( IVenueElementKey x, IVenueElementKey y )
		{
			if ( x.VenueElementType != y.VenueElementType )
				return -1;
			VenueCollectionKey a = x as VenueCollectionKey;
			VenueCollectionKey b = y as VenueCollectionKey;
			if ( a == null || b == null )
				return -1;
			// String.CompareTo is culture-sensitive and case-sensitive, so "\A\" and "\a\" are not
			// equal.
			return a._folderPath.CompareTo( b._folderPath );
		}

		public override int GetHashCode()
		{
			return _folderPath.GetHashCode();
		}

		public override string ToString()
		{
			return "Path: " + _folderPath;
		}

		string _folderPath;
	}

	#endregion

	#region Passive Device Key

	/// <summary>
	/// Objects of this type are used as the 'key' by which
	/// PassiveDevice objects may be looked up in a Venue that stores
	/// those objects.
	/// </summary>
	[Serializable]
	public class PassiveDeviceKey : StorageElementKey
	{
		public PassiveDeviceKey( Guid id )
		{
			_deviceId = id;
		}

		public PassiveDeviceKey( XElement data )
		{
			FromXml( data );
		}
		
		#region IVenueElementKey interface members

		public override Type VenueElementType
		{
			get { return typeof( PassiveDevice ); }
		}

		public override object Value
		{
			get { return _deviceId; }
		}

		#endregion

		public override XElement ToXml()
		{
			XElement element = new XElement("PassiveDeviceKey",
				new XAttribute("Value", Value.ToString() )
			);
			return element;
		}

		public override void FromXml(XElement inElement)
		{
			if ( inElement.Name.LocalName == "PassiveDeviceKey" )
			{
				// The Guid constructor throws FormatException on text that is not in a GUID
				// format.
				_deviceId = new Guid( inElement.Attribute("Value").Value );
			}
		}

		public override int GetHashCode()
		{
			return _deviceId.GetHashCode();
		}

		/// <summary>
		/// For a PassiveDeviceKey this equals the Guid's own hash. Other key kinds fall back to
		/// hashing the string form of their value.
		/// </summary>
		public override int GetHashCode(IVenueElementKey obj)
		{
			if ( obj is PassiveDeviceKey )
			{
				PassiveDeviceKey u = obj as PassiveDeviceKey;
				Guid id = u._deviceId;
				return id.GetHashCode();
			}
			else
			{
				return ((object)obj.Value).ToString().GetHashCode();
			}
		}

		public override int CompareTo( IVenueElementKey x, IVenueElementKey y )
		{
			if ( x.VenueElementType != y.VenueElementType )
				return -1;
			PassiveDeviceKey a = x as PassiveDeviceKey;
			PassiveDeviceKey b = y as PassiveDeviceKey;
			if ( a == null || b == null )
				return -1;
			return a._deviceId.CompareTo( b._deviceId );
		}

		public override string ToString()
		{
			return "Guid: " + _deviceId.ToString();
		}

		Guid _deviceId;
	}

	#endregion

	#region StorageElementKey Factory

	public static class StorageElementKeyFactory
	{
		/// <summary>
		/// Returns null for any keyType other than the three class names. If data's element name
		/// differs from keyType, the key keeps its default value.
		/// </summary>
		public static IVenueElementKey MakeElementKey( string keyType, XElement data )
		{
			IVenueElementKey k = null;
			switch( keyType )
			{
				case "VenueCollectionKey":
					k = new VenueCollectionKey( data );
					break;
				case "PassiveDeviceKey":
					k = new PassiveDeviceKey( data );
					break;
				case "HiQnetDeviceKey":
					k = new HiQnetDeviceKey( data );
					break;
			}
			return k;
		}
	}

	#endregion
}
