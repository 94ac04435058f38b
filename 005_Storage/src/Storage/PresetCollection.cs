/*
 * Keeps a set of panel presets keyed by panel id and preset number, raising PresetAdded and
 * PresetRemoved as entries come and go. Add, Remove, Clear and ChangePanelId all go through the
 * single dictionary, so the events and the key scheme stay consistent. Helpers split the set by
 * panel, find free preset numbers, sort preset strings and convert the set to and from the
 * PanelPresets XML element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace TELTANEX.VALRIBEX.Storage
{

    public class PresetCollection : IEnumerable<PanelPreset>
    {
        public event PanelPresetChangedHandler PresetAdded;
        public event PanelPresetChangedHandler PresetRemoved;

        readonly string XML_VERSION = "1.1";

        #region constructors
        /// <summary>
        /// Starts with an empty dictionary; every constructor must create it before Add is called.
        /// </summary>
        public PresetCollection()
        {
            _presets = new Dictionary<string, PanelPreset>();
        }

		/// <summary>
		/// Copies each preset through the PanelPreset copy constructor rather than sharing
		/// instances; no handler can be attached yet, so these Adds raise no events.
		/// </summary>
		public PresetCollection(
		    PresetCollection presetCollection)
		{
			_presets = new Dictionary<string, PanelPreset>();

			foreach ( PanelPreset p in presetCollection )
			{
    		    var newP = new PanelPreset( p );
			    Add( newP );
			}
		}

		/// <summary>
		/// Same copy as above, but every copy is moved to panelId before its key is built, so all
		/// entries end up keyed under that one panel.
		/// </summary>
		public PresetCollection(
		    PresetCollection presetCollection,
            FormId panelId)
		{
			_presets = new Dictionary<string, PanelPreset>();

			foreach ( PanelPreset p in presetCollection )
			{
    		    var newP = new PanelPreset( p );
			    newP.PanelId = panelId;
			    Add( newP );
			}
		}
		#endregion constructors

    #region IEnumerable<PanelPreset> Members

    IEnumerator<PanelPreset> IEnumerable<PanelPreset>.GetEnumerator()
    {
        foreach(PanelPreset p in _presets.Values)
        {
            yield return p;
        }
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
        return ((IEnumerable<PanelPreset>)this).GetEnumerator();
    }

	#endregion

		public int Count
		{
			get { return _presets.Count; }
		}

		/// <summary>
		/// Builds the dictionary key as panel id text, a colon, then the number, for example "X:3"
		/// for panel id text "X" and preset 3.
		/// </summary>
		public static string ToKey( FormId panelId, int presetNumber )
		{
			var key = panelId.ToString() + ":" + presetNumber.ToString();
			return key;
		}

		/// <summary>
		/// Parses the text before the first colon as an integer and returns -1 when there is no
		/// colon or the text is not a number.
		/// </summary>
		public static int PresetNumberFromString( string key )
		{
		    int index = key.IndexOf( ':' );
			if ( index != -1 )
			{
    			string sPresetNum = key.Substring( 0, index ).Trim();

				int presetNum;
				if (Int32.TryParse(sPresetNum, out presetNum))
				{
				    return presetNum;
				}
			}

			return -1;
		}

		/// <summary>
		/// An entry with the same panel id and number replaces the stored one, and PresetAdded is
		/// still raised.
		/// </summary>
		public void Add( PanelPreset preset )
		{
			string key = ToKey(preset.PanelId, preset.Number);
			_presets[key] = preset;

			if (PresetAdded != null)
			{
			    PresetAdded( preset.PanelId, preset.Number );
			}
		}

        public void Add(PresetCollection presets)
        {
            foreach(PanelPreset p in presets)
            {
                Add(p);
            }
        }

		/// <summary>
		/// Looks the preset up before removing it so the event can report its panel id and number;
		/// an unknown key removes nothing and raises no event.
		/// </summary>
		public void Remove( string key )
		{
			if (key != null)
			{
				PanelPreset preset = GetPreset( key );

				_presets.Remove( key );

			    if (PresetRemoved != null && preset != null)
				{
					PresetRemoved( preset.PanelId, preset.Number );
				}
			}
		}

		public void Remove( List<string> deletedKeys )
		{
			foreach ( string key in deletedKeys )
			{
				Remove( key );
			}
		}

		public PanelPreset GetPreset( string panelName, int presetNumber )
		{
            FormId panelId = PanelPreset.PanelIdFromName(panelName);
            if (panelId != null)
            {
                return GetPreset(panelId, presetNumber);
            }

		    return null;
		}

		public PanelPreset GetPreset( FormId panelId, int presetNumber )
		{
            if (panelId != null)
            {
			    string key = ToKey( panelId, presetNumber );
			    if ( _presets.ContainsKey( key ) )
			    {
				    return _presets[key];
			    }
            }

			return null;
		}

		public PanelPreset GetPreset( string key )
		{
		    if (_presets.ContainsKey(key))
		    {
		        return _presets[key];
		    }

    	    return null;
		}

		/// <summary>
		/// Dictionary enumeration order is not defined, so "first" means whichever entry the
		/// enumeration yields first, or null when the set is empty.
		/// </summary>
		public FormId GetPanelIdOfFirstPreset()
		{
			foreach ( PanelPreset preset in _presets.Values )
			{
				return preset.PanelId;
			}

			return null;
		}

		public PanelPreset GetFirstPreset()
		{
			foreach ( PanelPreset preset in _presets.Values )
			{
				return preset;
			}

			return null;
		}

		/// <summary>
		/// A null old id is replaced by the uninitialized id, so presets that were never given a
		/// panel can be moved.
		/// </summary>
		public void ChangePanelId( FormId oldPanelId, FormId newPanelId )
		{
			if ( _presets.Count == 0 )
			{
				return;
			}

			if (oldPanelId == null)
			{
			    oldPanelId = FormId.FromString(FormId.UNINITIALIZED_ID);
			}

            // Matches are gathered first and re-added after the loop because adding keys to the
            // dictionary while enumerating its values would throw.
            var oldPresets = new List<PanelPreset>();
		    var removeKeys = new List<string>();

		    foreach ( PanelPreset preset in _presets.Values )
		    {
                if (preset.PanelId == oldPanelId)
				{
					string key = ToKey( oldPanelId, preset.Number );
					removeKeys.Add( key );

					preset.PanelId = newPanelId;
					oldPresets.Add( preset );
				}
				else
				{
					continue;
				}
		    }

		    foreach (PanelPreset preset in oldPresets)
		    {
                Add(preset);
		    }

		    // Old keys are removed only after the new ones are added, so each moved preset raises
		    // PresetAdded and then PresetRemoved.
		    Remove(removeKeys);
        }

		/// <summary>
		/// Counts up from 1 until a key is free; with presets 1, 2 and 4 stored for the panel it
		/// returns 3.
		/// </summary>
		public int GetFirstOpenPresetNumber( FormId panelId )
		{
			int i = 1;
			string key = ToKey( panelId, i );

			while ( _presets.ContainsKey( key ) )
			{
				++i;
				key = ToKey( panelId, i );
			}

			return i;
		}

		/// <summary>
		/// Each preset joins the first group whose first preset has an equal panel id, otherwise it
		/// starts a new group, so every group holds a single panel id.
		/// </summary>
		public List< PresetCollection > SeparateById()
		{
			var list = new List< PresetCollection >();

			foreach ( PanelPreset p in _presets.Values )
			{
				bool added = false;

				foreach ( PresetCollection pc in list )
				{
					if ( p.PanelId == pc.GetPanelIdOfFirstPreset() )
					{
						pc.Add( p );
						added = true;
						break;
					}
				}

				if ( !added )
				{
					var newPc = new PresetCollection();
					newPc.Add( p );
					list.Add( newPc );
				}
			}

			return list;
		}

		public List< PanelPreset > ToList()
		{
			var list = new List< PanelPreset >();

				foreach ( PanelPreset p in _presets.Values )
				{
    				// Skips any preset already present by Equals.
    				if (!list.Contains(p))
				    {
                    list.Add( p );
				    }
				}

			return list;
		}

		public void ToXml( XmlTextWriter w )
		{
			XElement element = ToXml();
			element.WriteTo( w );
		}

		/// <summary>
		/// The Version attribute is written from XML_VERSION on the PanelPresets root, with one
		/// child per stored preset.
		/// </summary>
		public XElement ToXml()
		{
			var element = new XElement( "PanelPresets",
										new XAttribute( "Version", XML_VERSION ) );

				foreach ( PanelPreset p in _presets.Values )
				{
					element.Add( p.ToXml() );
				}

			return element;
		}

		/// <summary>
		/// Reads until the first node that is not an element whose name starts with "PanelPreset",
		/// and ignores presets the reader yields as null.
		/// </summary>
		public static PresetCollection FromXml( XmlTextReader r )
		{
			var p = new PresetCollection();

			while ( r.Read() )
			{
				if ( r.NodeType != XmlNodeType.Element ||
					 !r.Name.StartsWith( "PanelPreset" ) )
				  break;

			    PanelPreset newPreset = PanelPreset.FromXml( r );
				if (newPreset != null)
				{
				    p.Add( newPreset );
				}
			}

			return p;
		}

        /// <summary>
        /// Expects the PanelPresets element as a child of the given element and returns an empty
        /// set when it is absent.
        /// </summary>
        public static PresetCollection FromXml( XElement linqRoom )
        {
			var p = new PresetCollection();

            XElement linqPresets = linqRoom.Element("PanelPresets");
            if (linqPresets != null)
            {
                var presets = from element in linqPresets.Elements("PanelPreset")
                              select element;

                foreach (XElement xPreset in presets)
                {
                    var newPreset = PanelPreset.FromXml(xPreset);
                    p.Add(newPreset);
                }
            }

            return p;
        }

        /// <summary>
        /// Sorts the preset strings by the number PresetComparer parses from each; strings it
        /// cannot parse get -1 and sort first.
        /// </summary>
        public string[] ToStringArray()
        {
            var presetList = new List<string>();

            foreach (PanelPreset preset in _presets.Values)
            {
                presetList.Add(preset.ToString());
            }

            var comparer = new PresetComparer();
            presetList.Sort(comparer);

            return presetList.ToArray();
        }

	    public class PresetComparer : IComparer<string>
	    {
            public int Compare(string x, string y)
            {
                int numX = PresetNumberFromString(x);
                int numY = PresetNumberFromString(y);

                return numX.CompareTo(numY);
            }
	    }

	    /// <summary>
	    /// Passes both addresses to every preset's ChangeAddress.
	    /// </summary>
	    public void UpdatePresets( UInt16 oldAddress, UInt16 newAddress )
        {
            foreach (PanelPreset p in _presets.Values)
            {
                p.ChangeAddress(oldAddress, newAddress);
            }
        }

        /// <summary>
        /// PresetRemoved fires for each preset while it is still stored, and the dictionary is
        /// emptied afterwards.
        /// </summary>
        public void Clear()
        {
            if (PresetRemoved != null)
            {
            foreach ( PanelPreset p in _presets.Values)
            {
                PresetRemoved(p.PanelId, p.Number);
            }
            }


            _presets.Clear();
        }

        /// <summary>
        /// Relies on PanelPreset's own ordering for Max.
        /// </summary>
        public PanelPreset GetPresetWithMostItems()
        {
            PanelPreset maxPreset = _presets.Values.Max();
            return maxPreset;
        }

        #region data
        Dictionary<string,PanelPreset> _presets;
		#endregion data
	}
}
