using System;
using System.Xml;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// One venue recall id paired with its list of actions. Dispose holds nothing to release.
    /// </summary>
    public class VenueRecall : IDisposable
    {
        // its key in the VenueRecallCollection
        private ushort _uVenueRecall;

        /// <summary>
        /// Stays null after the default constructor until FromXml finds an ActionCollection
        /// element. ToXml throws while it is null.
        /// </summary>
        private ActionCollection _Actions;


        #region Contructors
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Creates an empty VenueRecall object.
        /// </summary>
        public VenueRecall() { }

        /// <summary>
        /// Creates a VenueRecall object and assigns values to it.
        /// </summary>
        /// <param name="uVenueRecall">A VenueRecall id.</param>
        /// <param name="Actions">An ActionCollection object.</param>
        public VenueRecall(ushort uVenueRecall, ActionCollection Actions)
        {
            _uVenueRecall = uVenueRecall;
            // Stores the caller's collection by reference, so later changes are visible on both
            // sides.
            _Actions = Actions;
        }

        #endregion Contructors

        #region ToXML
        
        /// <summary>
        /// Writes this object to the specified XmlTextWriter.
        /// </summary>
        /// <param name="w">The XmlTextWriter to be used.</param>
        public void ToXml(System.Xml.XmlTextWriter w)
        {
            w.WriteStartElement("VenueRecall");

            w.WriteAttributeString("uVenueRecall", _uVenueRecall.ToString());

            _Actions.ToXml(w);

            w.WriteEndElement();
        }
        #endregion ToXML

        #region FromXML

        /// <summary>
        /// Updates this object based on the contents of the XmlTextReader.
        /// </summary>
        /// <param name="r">The XmlTextReader to be used.</param>
        public void FromXml(System.Xml.XmlTextReader r)
        {
            // Must be read before r.Read moves the reader off the VenueRecall element. A missing
            // or non-numeric id throws.
            uVenueRecall = ushort.Parse(r.GetAttribute("uVenueRecall"));

            while (r.Read())
            {
                // Self-closing elements are skipped, so an empty ActionCollection element leaves
                // Actions unchanged, which may mean null.
                if (!r.IsEmptyElement)
                {
                    if (r.NodeType == XmlNodeType.Element)
                    {

                        switch (r.Name)
                        {
                            case "ActionCollection":
                                // Each ActionCollection element replaces the previous one, so only
                                // the last one read is kept.
                                Actions = new ActionCollection();
                                Actions.FromXml(r);
                                break;
                        }
                    }
                    else if (r.NodeType == XmlNodeType.EndElement)
                    {
                        if (r.Name == "VenueRecall")
                        {
                            //We've hit the close of our section
                            return;
                        }
                    }
                }
            }
        }

        #endregion FromXML

        #region Accessors
        /// <summary>
        /// VenueRecall ID field accessor.
        /// </summary>
        public ushort uVenueRecall { get { return _uVenueRecall; } set { _uVenueRecall = value; } }

        /// <summary>
        /// ActionCollection field accessors.
        /// </summary>
        public ActionCollection Actions { get { return _Actions; } set { _Actions = value; } }

        #endregion Accessors

        public void Dispose()
        {

        }
    }
}
