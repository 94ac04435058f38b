using System;
using System.Collections.Generic;
using System.Linq;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// VenueRecall objects keyed by uVenueRecall. Every access locks the dictionary itself.
    /// </summary>
    public class VenueRecallCollection
    {

        //Dictionary key is uVenueRecall, value is the VenueRecall
        private Dictionary<ushort, VenueRecall> _Collection;

        public VenueRecallCollection()
        {
            _Collection = new Dictionary<ushort, VenueRecall>();
        }

        public VenueRecallCollection(VenueRecallCollection vrc)
        {
            _Collection = new Dictionary<ushort, VenueRecall>();
            // Shares the VenueRecall instances with the source. The source dictionary is read
            // without taking its lock.
            foreach (KeyValuePair<ushort, VenueRecall> kvp in vrc._Collection)
            {
                _Collection.Add(kvp.Key, kvp.Value);
            }
        }

        #region ToXML
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Writes this object to the specified XmlTextWriter.
        /// </summary>
        /// <param name="w">The XmlTextWriter to be used.</param>
        public void ToXml(System.Xml.XmlTextWriter w)
        {
            w.WriteStartElement("VenueRecallCollection");

            // The lock is held for the whole write, so Add and Remove wait until output finishes.
            // Items come out in dictionary order, not sorted by id.
            lock (_Collection)
            {
                foreach (KeyValuePair<ushort, VenueRecall> kvp in _Collection)
                {
                    kvp.Value.ToXml(w);
                }
            }

            w.WriteEndElement();
        }
        #endregion ToXML
        #region FromXML
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Updates this object based on the contents of the XmlTextReader.
        /// </summary>
        /// <param name="r">The XmlTextReader to be used.</param>
        public void FromXml(System.Xml.XmlTextReader r)
        {
            while (r.Read())
            {
                // A self-closing VenueRecall element is skipped and never added, so a venue recall
                // without an ActionCollection is not loaded.
                if (!r.IsEmptyElement)
                {
                    if (r.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        switch (r.Name)
                        {
                            case "VenueRecall":
                                {
                                    VenueRecall v = new VenueRecall();
                                    v.FromXml(r);

                                    // Contents are not cleared first. A duplicate id throws, and
                                    // entries added before the failure stay in the collection.
                                    Add(v);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    else if (r.NodeType == System.Xml.XmlNodeType.EndElement)
                    {
                        if (r.Name == "VenueRecallCollection")
                        {
                            //We've hit the close of our section
                            return;
                        }
                    }
                }
            }
        }

        #endregion FromXML

        #region Misc Methods
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Clears contents of collection
        /// </summary>
        public void Clear()
        {
            lock (_Collection)
            {
                _Collection.Clear();
            }
        }

        /// <summary>
        /// Removes an object from the collection.
        /// </summary>
        /// <param name="uVenueRecall">The 16-bit unsigned integer id of the VenueRecall to remove.</param>
        public void Remove(ushort uVenueRecall)
        {
            lock (_Collection)
            {
                // Removing an absent id is a no-op.
                if (_Collection.ContainsKey(uVenueRecall))
                {
                    _Collection.Remove(uVenueRecall);
                }
            }
        }

        /// <summary>
        /// Number of items in the collection.
        /// </summary>
        /// <returns>
        /// Returns the number of VenueRecall objects in the collection.
        /// </returns>
        public int Count
        {
            get
            {
                int count;

                lock (_Collection)
                {
                    count = _Collection.Count;
                }

                return count;
            }
        }

        /// <summary>
        /// Determines if the passed VenueRecall object exists in the collection.
        /// </summary>
        /// <param name="uVenueRecall">
        /// ushort id of VenueRecall to check
        /// </param>
        /// <returns>
        /// True or false.
        /// </returns>
        public bool Contains(ushort uVenueRecall)
        {
            bool contains;

            lock (_Collection)
            {
                contains = _Collection.ContainsKey(uVenueRecall); 
            }

            return contains;
        }

        /// <summary>
        /// Adds a new VenueRecall element to the existing collection of elements.
        /// </summary>
        /// <param name="v">The new VenueRecall object.</param>
        public void Add(VenueRecall v)
        {
            lock (_Collection)
            {
                if (_Collection.ContainsKey(v.uVenueRecall))
                {
                    throw new Exception("Can't add duplicate VenueRecall");
                }
                // The key is fixed at the id this object has when it is added. Changing
                // uVenueRecall later leaves it stored under the old key, so lookups by the new id
                // miss it.
                _Collection.Add(v.uVenueRecall, v);
            }
        }

        /// <summary>
        /// Retrieves a VenueRecall object by uVenueRecall.
        /// </summary>
        /// <param name="uVenueRecall">ID of the VenueRecall object.</param>
        /// <returns>
        /// Returns the VenueRecall object specified by uVenueRecall if it exists.
        /// Returns null of the object is not found.
        /// </returns>
        public VenueRecall this[ushort uVenueRecall]
        {
            get
            {
                VenueRecall vr = null;

                lock (_Collection)
                {
                    // On a miss, vr stays null and null is returned.
                    if (_Collection.ContainsKey(uVenueRecall))
                    {
                        _Collection.TryGetValue(uVenueRecall, out vr);
                    }
                }

                return vr;
            }
        }

        /// <summary>
        /// Get the ArrayList of VenueRecall objects sorted by VenueRecall ID.
        /// </summary>
        public System.Collections.ArrayList Collection
        {
            get
            {
                System.Collections.ArrayList myCollection = new System.Collections.ArrayList();

                lock (_Collection)
                {
                    // Takes a snapshot, so later changes to the dictionary are not reflected. The
                    // VenueRecall objects themselves are still shared.
                    myCollection.AddRange(_Collection.Values);
                }

                // Sorting happens outside the lock because it works on the private copy. The order
                // is ascending by id.
                myCollection.Sort(new uVenueRecallOrder());

                return myCollection;
            }
        }

        /// <summary>
        /// Sorting wedge for VenueRecall ID number
        /// </summary>
        public class uVenueRecallOrder : System.Collections.IComparer
        {
            /// <summary>
            /// IComparer object member function used to sort custom object.
            /// Sort VenueRecall object by ID number.
            /// </summary>
            /// <param name="x">An object to use for comparison.</param>
            /// <param name="y">An object to use for comparison.</param>
            /// <returns>
            /// An integer that indicates the relative value of the two objects being compared.
            /// </returns>
            int System.Collections.IComparer.Compare(object x, object y)
            {
                // Throws InvalidCastException if either argument is not a VenueRecall.
                int l = ((VenueRecall)x).uVenueRecall;
                int r = ((VenueRecall)y).uVenueRecall;

                // Both ids are widened to int, so the difference stays within -65535..65535 and
                // cannot overflow. For example, ids 3 and 10 give -7, which puts 3 first.
                return l - r;
            }
        }

        #endregion
    }
}
