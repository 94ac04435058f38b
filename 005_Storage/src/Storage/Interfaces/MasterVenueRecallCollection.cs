/*
 * Keeps an ordered list of MasterVenueRecall entries that are looked up by their ushort number or
 * by name, with each lookup a linear scan. The list can be written to and rebuilt from XML. Clear
 * and Remove raise PresetRemoved for each entry they drop. FromXml and Dispose empty the list
 * without raising it. Add rejects a second entry with a number already present, so numbers stay
 * unique unless the list is changed directly through Collection.
 */
using System;
using System.Collections;
using System.Xml;

namespace TELTANEX.VALRIBEX.Storage
{
	public class MasterVenueRecallCollection : IDisposable
	{
        #region Fields

        private ArrayList _Collection;

        #endregion

        #region Events

        public event VenueRecallRemovedDelegate PresetRemoved;

        #endregion

        #region Constructors & Destructors

        public MasterVenueRecallCollection()
		{
			_Collection = new ArrayList();
		}

		#endregion

        #region Public Methods

        public void ToXml(XmlTextWriter w)
		{
			w.WriteStartElement("MasterVenueRecallCollection");
			foreach (MasterVenueRecall v in _Collection)
				v.ToXml(w);
			w.WriteEndElement();
		}

		/// <summary>
		/// The reader must sit on the collection's start element. Entries are read until the
		/// matching end element, so later content in the document is left unread. A repeated
		/// uVenueRecall in the XML makes Add throw partway through loading.
		/// </summary>
		public void FromXml(XmlTextReader r)
		{
			_Collection.Clear();
			if (r.IsEmptyElement)
				return;
			while (r.Read())
			{
				if (r.NodeType == XmlNodeType.Element)
				{
					string n = r.Name;
					switch(n)
					{
						case "MasterVenueRecall":
							ushort uVenueRecall = XmlConvert.ToUInt16(r.GetAttribute("uVenueRecall"));
							string Name = r.GetAttribute("Name");
							Add(new MasterVenueRecall(Name, uVenueRecall));
							break;
						default:
							break;
					}
				}
				else if (r.NodeType == XmlNodeType.EndElement)
				{
					if (r.Name == "MasterVenueRecallCollection")
						return;
				}
			}
		}

		public void Clear()
		{
			// The event fires for every entry before the list is emptied.
			foreach (MasterVenueRecall v in _Collection)
				if (PresetRemoved != null)
					PresetRemoved(v.uVenueRecall);
			_Collection.Clear();
		}

		public void Remove(ushort uVenueRecall)
		{
			foreach (MasterVenueRecall v in _Collection)
			{
				if (v.uVenueRecall == uVenueRecall)
				{
					// Returning right after the removal keeps the foreach enumerator from running
					// over a modified ArrayList, which would throw.
					_Collection.Remove(v);
					if (PresetRemoved != null)
						PresetRemoved(uVenueRecall);
					return;
				}
			}
		}

		public int Count
		{
			get { return _Collection.Count; }
		}

		public bool Contains(ushort uVenueRecall)
		{
			foreach (MasterVenueRecall p in _Collection)
			{
				if (p.uVenueRecall == uVenueRecall)
					return(true);
			}
			return(false);
		}

		public bool Contains(string sVenueRecall)
		{
			foreach (MasterVenueRecall p in _Collection)
			{
				if (p.Name == sVenueRecall)
					return(true);
			}
			return(false);
		}

		public ushort NextAvailable
		{
			get 
			{ 
				// This finds the lowest unused number from 1 upward, e.g. with 1, 2 and 4 taken it
				// returns 3. If 1 through 999 are all taken, the loop ends at 1000, whether or not
				// that number is in use.
				ushort uVenueRecall = 1;
				for (; uVenueRecall < 1000; uVenueRecall++)
					if (!Contains(uVenueRecall))
						break;
				return uVenueRecall;
			}
		}

		public void Add(MasterVenueRecall v)
		{
			// Only the number is checked, so names may repeat, and the string indexer then returns
			// the first match.
			if (Contains(v.uVenueRecall))
				throw(new Exception("Can't add duplicate VenueRecall"));
			_Collection.Add(v);
		}

		public MasterVenueRecall this[string name]
		{
			get
			{
				foreach (MasterVenueRecall v in _Collection)
				{
					if (v.Name == name)
					{
						return(v);
					}
				}
				return(null);
			}
		}

		public MasterVenueRecall this[ushort uVenueRecall]
		{
			get
			{
				foreach (MasterVenueRecall v in _Collection)
				{
					if (v.uVenueRecall == uVenueRecall)
					{
						return(v);
					}
				}
				return(null);
			}
		}

		/// <summary>
		/// This returns the live list, so changes made through it skip Add's duplicate check and
		/// PresetRemoved.
		/// </summary>
		public ArrayList Collection
		{
			get { return _Collection; }
		}

		/// <summary>
		/// Each entry is disposed, but PresetRemoved is not raised.
		/// </summary>
		public void Dispose()
		{
			foreach (MasterVenueRecall v in _Collection)
				v.Dispose();
			_Collection.Clear();
		}
        #endregion

	}
}
