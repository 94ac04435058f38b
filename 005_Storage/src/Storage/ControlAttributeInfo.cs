#region

using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Utils;

#endregion

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Toolbox information for a control attribute: its name, image, order
    /// and the types it relates to.  It can be stored as Xml.
    /// </summary>
    public class ControlAttributeInfo : ISupportLinqXml
    {
        /// <summary>
        /// Default constructor.
        /// </summary>
        public ControlAttributeInfo()
        {
        }

        /// <summary>
        /// A full constructor that takes everything needed to make a ControlAttributeInfo
        /// object that can be used in all necessary behaviors.
        /// </summary>
        /// <param name="name">Name used to identify in the toolbox (tooltip).</param>
        /// <param name="image">Image shown in the toolbox.</param>
        /// <param name="toolBoxOrder">Order in the toolbox this should appear.</param>
        /// <param name="owningType">The type associated with this attribute.</param>
        /// <param name="ctrlAttribute">The ControlAttribute type that will mimic this Attribute.</param>
        public ControlAttributeInfo(string name, Image image,
                                    int toolBoxOrder,
                                    Type owningType, Type ctrlAttribute)
        {
            ToolBoxName = name;
            ToolBoxImage = image;
            ToolBoxOrder = toolBoxOrder;
            OwningType = owningType;
            ControlAttributeType = ctrlAttribute;
        }

        #region Properties

        /// <summary>
        /// The name of the control shown in the toolbox.
        /// </summary>
        public string ToolBoxName { get; set; }

        /// <summary>
        /// Image shown in the toolbox.
        /// </summary>
        public Image ToolBoxImage { get; set; }

        /// <summary>
        /// Order in which this should appear in the toolbox.
        /// </summary>
        public int ToolBoxOrder { get; set; }

        /// <summary>
        /// The type that would be represented by this attribute.
        /// </summary>
        public Type OwningType { get; set; }

        /// <summary>
        /// The type of ControlAttribute that will be used to resolve
        /// this type.
        /// </summary>
        public Type ControlAttributeType { get; set; }

        #endregion

        #region ISupportLinqXml Members

        /// <summary>
        /// Convert this object to Xml using an XmlTextWriter.  This uses a LINQ-to-XML helper
        /// method to make it easier to store this object.
        /// </summary>
        /// <param name="w">An XmlTextWriter to use during Xml conversion.</param>
        public void ToXml(XmlTextWriter w)
        {
            // Writes just this one element; the caller owns the writer's document state.
            XElement element = ToXml();
            element.WriteTo(w);
        }

        /// <summary>
        /// Convert this object to an XElement for LINQ Use.
        /// </summary>
        /// <returns>Xml version of this object suitable for LINQ-to-XML use.</returns>
        public XElement ToXml()
        {
            // Types are stored by assembly-qualified name so FromXml can resolve them from other
            // assemblies. A null ToolBoxName makes XAttribute throw, and a null OwningType or
            // ControlAttributeType throws when its name is read.
            XElement element = new XElement("ControlAttributeInfo",
                                            new XAttribute("ToolBoxName", ToolBoxName),
                                            new XAttribute("ToolBoxImage", TeltaNexXmlUtils.Base64StringFromImage(ToolBoxImage)),
                                            new XAttribute("ToolBoxOrder", ToolBoxOrder.ToString()),
                                            new XAttribute("OwningType", OwningType.AssemblyQualifiedName),
                                            new XAttribute("ControlAttributeType", ControlAttributeType.AssemblyQualifiedName));

            return element;
        }

        /// <summary>
        /// Retrieve all information about this object from a given XElement.
        /// </summary>
        /// <param name="element">XmlElement that contains information about this object.</param>
        public void FromXml(XElement element)
        {
            // Every attribute is required, and a missing one throws from .Value. Type.GetType
            // returns null for a type it cannot resolve, so OwningType or ControlAttributeType can
            // end up null without an error.
            ToolBoxName = element.Attribute("ToolBoxName").Value;
            ToolBoxImage = TeltaNexXmlUtils.ImageFromBase64String(element.Attribute("ToolBoxImage").Value);
            ToolBoxOrder = Convert.ToInt32(element.Attribute("ToolBoxOrder").Value);
            OwningType = Type.GetType(element.Attribute("OwningType").Value);
            ControlAttributeType = Type.GetType(element.Attribute("ControlAttributeType").Value);
        }

        #endregion
    }
}
