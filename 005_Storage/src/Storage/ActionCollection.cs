using System;
using System.Collections;
using System.Linq;
using System.Xml;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Ordered list of Action objects, unique by uLocalRecall and kept in insertion order. Every
    /// lookup is a linear scan.
    /// </summary>
    public class ActionCollection
    {
        #region Members and accessors
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Class member for storing the pool of Action elements.
        /// </summary>
        private ArrayList _Collection;

        #endregion Members and accessors

        #region Constructor
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Creates a list to store Action elements.
        /// </summary>
        public ActionCollection() { _Collection = new ArrayList(); }

        /// <summary>
        /// Creates a list to store Action elements.
        /// </summary>
        /// <param name="a">Action element to start the collection.</param>
        public ActionCollection(Action a)
        {
            _Collection = new ArrayList();
            // A null argument throws a NullReferenceException inside Add.
            Add(a);
        }

        /// <summary>
        /// Create a collection based on a passed collection.
        /// </summary>
        /// <param name="ac">ActionCollection object</param>
        public ActionCollection(ActionCollection ac)
        {
            _Collection = new ArrayList();
            // Copies references only, so both collections share the same Action objects. Add
            // throws if the source holds two Actions with the same uLocalRecall.
            foreach (Action a in ac.Collection)
            {
                Add(a);
            }
        }

        #endregion

        #region ToXML
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Writes this object to the specified XmlTextWriter.
        /// </summary>
        /// <param name="w">The XmlTextWriter to be used.</param>
        public void ToXml(System.Xml.XmlTextWriter w)
        {
            w.WriteStartElement("ActionCollection");

            foreach (Action a in _Collection)
            {
                a.ToXml(w);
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
            // Expects the reader to be on the ActionCollection start element. Items are appended
            // to the current contents without clearing, so an id already present makes Add throw.
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.Element)
                {
                    switch (r.Name)
                    {
                        // Attributes are read while the reader is still on the Action element, so
                        // Action.FromXml must not advance the reader.
                        case "Action":
                            {
                                Action a = new Action();
                                a.FromXml(r);

                                Add(a);
                            }
                            break;
                        default:
                            break;
                    }
                }
                else if (r.NodeType == XmlNodeType.EndElement)
                {
                    // Any closing ActionCollection tag ends the read, so nested ActionCollection
                    // elements are not supported.
                    if (r.Name == "ActionCollection")
                    {
                        //We've hit the close of our section
                        return;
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
            _Collection.Clear();
        }

        /// <summary>
        /// Number of items in the collection.
        /// </summary>
        /// <returns>
        /// Returns the number of Action objects in the collection.
        /// </returns>
        public int Count
        {
            get { return _Collection.Count; }
        }

        /// <summary>
        /// Determines if the passed Action object exists in the collection.
        /// </summary>
        /// <param name="uLocalRecall">
		/// local scene to check
		/// </param>
        /// <returns>
        /// True or false.
        /// </returns>
        public bool Contains(ushort uLocalRecall)
        {
            foreach (Action a in _Collection)
                if (a.uLocalRecall == uLocalRecall)
                    return true;

            return false;
        }

        /// <summary>
        /// Determines if the passed Action object exists in the collection.
        /// </summary>
        /// <param name="sLocalRecall">
        /// local venue preset to check
        /// </param>
        /// <returns>
        /// True or false.
        /// </returns>
        public bool Contains(string sLocalRecall)
        {
            // Uses ordinal, case-sensitive string equality. sLocalRecall is not kept unique, so
            // this only reports whether at least one match exists.
            foreach (Action a in _Collection)
                if (a.sLocalRecall == sLocalRecall)
                    return true;

            return false;
        }

        /// <summary>
        /// Adds a new Action element to the existing collection of elements.
        /// </summary>
        /// <param name="a">The new Action object.</param>
        public void Add(Action a)
        {
            // Only uLocalRecall is checked for duplicates. Two Actions may share an sLocalRecall,
            // and this[string] then returns the first one.
            if (Contains(a.uLocalRecall))
            {
                throw new Exception("Can't add duplicate Action");
            }
            _Collection.Add(a);
        }

        /// <summary>
        /// Retrieves an Action object by index.
        /// </summary>
        /// <param name="i">Index of the Action object.</param>
        /// <returns>
        /// Returns the Action object specified by index if it exists.
        /// Returns null of the object is not found.
        /// </returns>
        public Action ByIndex(int i)
        {
            // Only the upper bound returns null. A negative index throws
            // ArgumentOutOfRangeException from ArrayList.
            if (i < _Collection.Count)
            {
                return (Action)_Collection[i];
            }

            return null;
        }

        /// <summary>
        /// Retrieves an Action object by Name.
        /// </summary>
        /// <param name="sLocalRecall">Name of the Action object.</param>
        /// <returns>
        /// Returns the Action object specified by Name if it exists.
        /// Returns null of the object is not found.
        /// </returns>
        public Action this[string sLocalRecall]
        {
            get
            {
                // Returns the first match in insertion order.
                foreach (Action a in _Collection)
                    if (a.sLocalRecall == sLocalRecall)
                        return a;
                return null;
            }
        }

        /// <summary>
        /// Retrieves an Action object by its numeric local recall.
        /// </summary>
        /// <param name="uLocalRecall">Numeric local recall of the Action object.</param>
        /// <returns>
        /// Returns the Action object specified by numeric local recall if it exists.
        /// Returns null of the object is not found.
        /// </returns>
        public Action this[ushort uLocalRecall]
        {
            get
            {
                foreach (Action a in _Collection)
                    if (a.uLocalRecall == uLocalRecall)
                        return a;
                return null;
            }
        }
        /// <summary>
        /// Get the ArrayList for this collection.
        /// </summary>
        public ArrayList Collection
        {
            get
            {
                // Returns the live list rather than a copy. Items added through it skip the
                // duplicate check in Add.
                return _Collection;
            }
        }        
        #endregion Misc Methods
    }
}
