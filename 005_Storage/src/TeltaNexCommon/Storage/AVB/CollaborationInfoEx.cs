/*
 * Converts collaboration settings to and from an XElement. The element carries the processing
 * group name as a Type attribute and three child lists: node class IDs, parameter names and NUB
 * indexes. FromXml replaces every list and the group with what it reads, so it reverses what ToXml
 * wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// Holds additional Collaboration Info for Advanced Collaboration devices.
    /// </summary>
    public class CollaborationInfoEx : ISupportLinqXml
    {
        /// <summary>
        /// Classes that will do collaboration
        /// </summary>
        public List<ushort> NodeClassIDList { get; set; }
        
        /// <summary>
        /// NUB parameter names
        /// </summary>
        public List<string> Parameter { get; set; }

        /// <summary>
        /// NUB indexes
        /// </summary>
        public List<uint> NubIdx { get; set; }

        /// <summary>
        /// Contains the type of processing for the server group.
        /// </summary>
        public BuddyProcessingGroups Type { get; set; }

        public CollaborationInfoEx()
        {
            this.NodeClassIDList = new List<ushort>();
            this.Parameter = new List<string>();
            this.NubIdx = new List<uint>();
        }

        public void ToXml(XmlTextWriter w)
        {
            XElement newXml = ToXml();
            // Builds the element tree first and then writes it to the given writer.
            newXml.WriteTo(w);
        }

        public XElement ToXml()
        {
            // Type is written as the enum name, which Enum.Parse in FromXml turns back into the
            // value.
            XElement xmlCollab = new XElement("CollaborationInfoEx",
                new XAttribute("Type", this.Type.ToString()));

            XElement xmlList = new XElement("NodeClassIDList");
            foreach (ushort id in NodeClassIDList)
            {
                // Each ID becomes its own ClassID child; for IDs 3 and 7 the list holds two
                // ClassID elements with text "3" and "7".
                xmlList.Add(new XElement("ClassID", id));
            }

            XElement xmlparam = new XElement("Parameters");
            foreach (string param in this.Parameter)
            {
                xmlparam.Add(new XElement("Parameter", param));
            }

            XElement xmlindx = new XElement("NubIndexes");
            foreach (uint idx in this.NubIdx)
            {
                xmlindx.Add(new XElement("Index", idx));
            }

            xmlCollab.Add(xmlList);
            xmlCollab.Add(xmlparam);
            xmlCollab.Add(xmlindx);

            return xmlCollab;
        }

        public void FromXml(XElement element)
        {
            // NodeClassIDList must be present, otherwise the following Elements call throws;
            // Convert.ToUInt16 throws on text that isn't a number from 0 to 65535.
            XElement xmlList = element.Element("NodeClassIDList");
            NodeClassIDList = (from id in xmlList.Elements("ClassID")
                               select Convert.ToUInt16(id.Value)).ToList();

            XElement xmlParam = element.Element("Parameters");
            // Parameters is optional; when missing the list becomes empty rather than null.
            if (xmlParam != null)
            {
                Parameter = (from param in xmlParam.Elements("Parameter")
                             select param.Value).ToList();
            }
            else
            {
                Parameter = new List<string>();
            }
            
            XElement xmlIdx = element.Element("NubIndexes");
            // NubIndexes is required like NodeClassIDList, and each Index text must fit an
            // unsigned 32-bit value.
            NubIdx = (from idx in xmlIdx.Elements("Index")
                      select Convert.ToUInt32(idx.Value)).ToList();

            Type = (BuddyProcessingGroups)Enum.Parse(typeof(BuddyProcessingGroups), element.Attribute("Type").Value);
        }
    }
}
