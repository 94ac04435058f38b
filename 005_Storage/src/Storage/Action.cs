using System;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// A class that represents a Venue Recall Action.
    /// </summary>
    public class Action
    {
        /// <summary>
        /// The string representation of the local Recall (as preset).
        /// </summary>
        public string sLocalRecall;
        /// <summary>
        /// The numeric representation of the local Recall (as preset).
        /// </summary>
        public ushort uLocalRecall;
        /// <summary>
        /// The processor virtual device index.
        /// </summary>
        public byte VdIndex;
        /// <summary>
        /// The action to be taken.
        /// </summary>
        public eAction LocalAction;

        #region Constructors

        /// <summary>
        /// The default constructor.
        /// </summary>
        public Action() { }
        /// <summary>
        /// Creates and fills an Action object.
        /// </summary>
        /// <param name="slocalRecall">The string representation of the local venue recall.</param>
        /// <param name="ulocalRecall">The numeric representation of the local venue recall.</param>
        /// <param name="vdIndex">The processor virtual device index.</param>
        /// <param name="localAction">The action to be performed.</param>
        public Action(string slocalRecall, ushort ulocalRecall, byte vdIndex, eAction localAction)
        {
            sLocalRecall = slocalRecall;
            uLocalRecall = ulocalRecall;
            VdIndex = vdIndex;
            LocalAction = localAction;
        }
        #endregion Constructors

        #region ToXML
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Writes this object to the specified XmlTextWriter.
        /// </summary>
        /// <param name="w">The XmlTextWriter to be used.</param>
        public void ToXml(System.Xml.XmlTextWriter w)
        {
            // The element name "Action" is the name ActionCollection.FromXml matches when it reads
            // the list back.
            w.WriteStartElement("Action");

            w.WriteAttributeString("sLocalRecall", sLocalRecall);
            w.WriteAttributeString("uLocalRecall", uLocalRecall.ToString());
            w.WriteAttributeString("VdIndex", VdIndex.ToString());
            // The enum is written by name so that Enum.Parse in FromXml can read it back. A value
            // that is not a defined member is written as its number, which Enum.Parse also
            // accepts.
            w.WriteAttributeString("LocalAction", LocalAction.ToString());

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
            sLocalRecall = r.GetAttribute("sLocalRecall");
            // ushort.Parse and byte.Parse throw if the attribute is missing, not numeric, or out
            // of range. For example, VdIndex="256" overflows a byte.
            uLocalRecall = ushort.Parse(r.GetAttribute("uLocalRecall"));
            VdIndex = byte.Parse(r.GetAttribute("VdIndex"));
            string s = r.GetAttribute("LocalAction");
            // A missing or empty LocalAction attribute leaves the current value unchanged rather
            // than throwing. Enum.Parse is case-sensitive and throws on an unknown name.
            if (s != null && s.Length > 0)
            {
                LocalAction = (eAction)Enum.Parse(typeof(eAction), s);
            }
        }
        #endregion FromXML

        #region Misc Methods
        //////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Writes the object to a string.
        /// </summary>
        /// <returns>The string representation of the object.</returns>
        public override string ToString()
        {
            // Gives, for example, "12 : Stage" for uLocalRecall 12 and sLocalRecall "Stage".
            return uLocalRecall.ToString() + " : " + sLocalRecall;
        }
        #endregion Misc Methods
    }
}
