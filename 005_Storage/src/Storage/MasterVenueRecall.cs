/*
 * Holds a name paired with a ushort venue recall value, and writes both as attributes of one XML
 * element.
 */
using System;
using System.Xml;

namespace TELTANEX.VALRIBEX.Storage
{
	public class MasterVenueRecall : IDisposable
	{
		private string _Name;
		private ushort _uVenueRecall;

		public MasterVenueRecall(string Name, ushort uVenueRecall)
		{
			_Name = Name;
			_uVenueRecall = uVenueRecall;
		}

		public void ToXml(XmlTextWriter w)
		{
			w.WriteStartElement("MasterVenueRecall");
			w.WriteAttributeString("Name", _Name);
			// The number is read through the property and written as decimal text, so ToXml emits
			// whatever value the setter last stored.
			w.WriteAttributeString("uVenueRecall", uVenueRecall.ToString());
			w.WriteEndElement();
		}

		public string Name
		{
			get { return _Name; }
			set { _Name = value; }
		}

		public ushort uVenueRecall
		{
			get { return _uVenueRecall; }
			set { _uVenueRecall = value; }
		}

		public void Dispose()
		{
		}
	}
}
