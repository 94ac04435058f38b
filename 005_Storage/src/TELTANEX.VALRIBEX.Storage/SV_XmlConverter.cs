using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using TELTANEX.VALRIBEX.Utils.ImportExport;
using TELTANEX.VALRIBEX.TeltaNexEventLog;
using TELTANEX.VALRIBEX.TeltaNexApp;
using TELTANEX.VALRIBEX.Storage.Exceptions;
using TELTANEX.VALRIBEX.Utils;

namespace TELTANEX.VALRIBEX.Storage
{
	/// <summary>
	/// Builds venue-shaped XML that holds only the chosen state variables and their owning device
	/// path, and reads such XML back into live StateVariable objects. All members are static.
	/// </summary>
	public class SV_XmlConverter
	{

		/// <summary>
		/// The class-private representation of some point of divergence between two xml trees
		/// </summary>
		private class MergePoints
		{
			public XmlNode insertUnder = null;
			public XmlNode toInsert = null;
			/// <summary>
			/// Merge2Docs copies a node in for any value other than 0. When FindDivergentTreePoints
			/// picks the deepest candidate, an instance that kept this default outranks every real
			/// depth.
			/// </summary>
			public int stepsToDivergence = 9999; // really large by default
		}

		#region To Xml Methods

		/// <summary>
		/// Converts a list of state variable object to the xml representation 
		/// of the virtual devices in which the state variables belong.
		/// </summary>
		/// <param name="SVs">The state variable objects to package</param> 
		/// <returns>String containing the Xml document with packaged state variables</returns>
		public static string ConvertToXml(List<StateVariable> svs)
		{
			// Each state variable gets its own pruned document. svs must be non-empty because
			// MergeXmlDocs reads xmlDocs[0], which throws on an empty list.
			List<XmlDocument> xmlDocs = new List<XmlDocument>();
			foreach (StateVariable sv in svs)
			{
				// determine the virtual device
				Node vDevice = GetVirtualDevice(sv);

				// convert virtual device to xml form
				StringWriter sw = new StringWriter();   //create a string writer so that we can get the infromation
														// from the xml writer
				XmlTextWriter textWriter = new XmlTextWriter(sw);
				vDevice.ToXml(textWriter);
				string xmlString = sw.GetStringBuilder().ToString();

				// add necessary surrounding xml information
				XmlDocument xDoc = AddSurroundingXmlData(vDevice, xmlString);

				// remove the extraneous xml information
				RemoveExtraniousXmlInformation(xDoc, sv);

				xmlDocs.Add(xDoc);
			}

			// Merge all of the xml documents into one
			XmlDocument finalDoc = MergeXmlDocs(xmlDocs);

			// make the xml document more readable
			return GetWellFormattedString(finalDoc);
		}

		/// <summary>
		/// Makes the xml document more readable by adding tabs and newlines.
		/// </summary>
		/// <param name="finalDoc">The document to format.</param>
		/// <returns></returns>
		private static string GetWellFormattedString(XmlDocument finalDoc)
		{
			StringWriter sw = new StringWriter();
			XmlTextWriter textWriter = new XmlTextWriter(sw);
			// Nested elements indent by one tab per level.
			textWriter.Formatting = Formatting.Indented;
			textWriter.IndentChar = '\t';
			textWriter.Indentation = 1;

			finalDoc.WriteTo(textWriter);
			textWriter.Flush();
			return sw.ToString();
		}

		/// <summary>
		/// Merges a list of xml documents into one Xml Document.
		/// </summary>
		/// <param name="xmlDocs">THe xml documents to merge.</param>
		/// <returns>A merged xml document.</returns>
		private static XmlDocument MergeXmlDocs(List<XmlDocument> xmlDocs)
		{
			// grab the first xml doc to merge with
			XmlDocument finalDoc = xmlDocs[0];
			for (int i = 1; i < xmlDocs.Count; i++)
			{
				// FirstChild is the Venue root built in AddSurroundingXmlData. Everything is
				// merged into the first document, which is changed in place and returned.
				Merge2Docs(finalDoc.FirstChild, xmlDocs[i].FirstChild);
			}
			return finalDoc;
		}

		/// <summary>
		/// Merges two xml links by comparing the state variable nodes to see if they are exactly equal. If they 
		/// are not exactly equal, then it locates where the update should be applied and applies the update.
		/// </summary>
		/// <param name="xmlNode1"></param>
		/// <param name="xmlNode2"></param>
		private static void Merge2Docs(XmlNode xmlNode1, XmlNode xmlNode2)
		{
			// grab all the stateVariables in the given xmlnode
			List<XmlNode> sVariables = FindAllXmlNodes(xmlNode2, "StateVariable");

			// not the fastest algo ever, but it'll get the job done
			foreach (XmlNode node in sVariables)
			{
				// find any point at which the two documents diverge and we can insert the node appropriately
				MergePoints divergentNodes = FindDivergentTreePoints(xmlNode1, node, 0);
				// Depth 0 means a StateVariable with an identical ancestor chain already exists in
				// the target, so nothing is copied.
				if (divergentNodes.stepsToDivergence != 0)
				{
					// can insert the node
					// determine if we want to insert a virtual device and not a node. If we insert a node, then there will
					// be a redundant node heirarchy
					if (divergentNodes.toInsert.Name == "Node")
					{
						// Both sides move up one level, so the element wrapping the Node is copied
						// in as a sibling of insertUnder rather than nested under it.
						CreateNodeCopyFromOtherDocumentNode(divergentNodes.toInsert.ParentNode, divergentNodes.insertUnder.ParentNode);
					}
					else
					{
						CreateNodeCopyFromOtherDocumentNode(divergentNodes.toInsert, divergentNodes.insertUnder);
					}
				}
			}
		}

		/// <summary>
		/// This recurisve method attempts to traverse a main document tree -- looking for the current node in the 
		/// comparison tree.. If it finds the a node that matches the tag name of the comparison tree node in 
		/// the document tree, it goes into the subtree and returns how many steps deep the opration had to go. If 
		/// the node is not found -- it returns null for the insert point, null for the point of divergence and 0 for 
		/// the stepsToDivergenceNumber;
		/// </summary>
		/// <param name="finalDoc">The document tree to search for node.</param>
		/// <param name="comparisonNode">THe node to locate.</param>
		/// <returns></returns>
		private static MergePoints FindDivergentTreePoints(XmlNode finalDoc, XmlNode comparisonNode, int depth)
		{

			// grab all of the nodes in the the finalDoc that match the name of the comparison node
			List<XmlNode> nodes = FindAllXmlNodes(finalDoc, comparisonNode.Name);

			// Depth counts the levels climbed from the StateVariable before a matching ancestor
			// chain is found. For example, if only its parent's chain matches, the result has
			// depth 1 and the StateVariable as toInsert.
			int maxDepth = 0;
			MergePoints bestMerge = new MergePoints();

			// now that we have found all of the nodes in the comparison tree, search thru
			// each of them and see if they are a root of the tree to search for
			// if all of the node list is empty -- then this node doesn't exist 
			if (nodes.Count == 0)
			{
				// one more check for if the current node cannot diverge anymore
				// essentially we have searched down into a new parent node only to find that
				// node does not exist -- this is an invalid path to go done
				// Also applies to the case when comparison node's parent node is node found by FindAllXmlNodes()
				if (comparisonNode.ParentNode == null) // case 1: comparison node is root
				{
					// do nothing
				}
				else // case 2: comparison node is not root
				{
					// the comparison node is a children of ITS parent node
					// if the parent node could not be found in the given tree
					// then the child cannot be found either.
					return FindDivergentTreePoints(finalDoc, comparisonNode.ParentNode, depth + 1);
				}
			}
			else // call FindDivergentTreePoints on our appropriate subtree
			{
				foreach (XmlNode node in nodes)
				{
					if (XmlTreesDoNotDiverge(node, comparisonNode))
					{
						// the trees match up to here, so insert under this node
						// and do not go any deeper
						MergePoints point = new MergePoints()
						{
							insertUnder = node,
							toInsert = null,
							stepsToDivergence = depth,
						};
						// Returns at the first candidate whose whole chain matches. toInsert is
						// left for the caller one level down to fill in.
						return point;
					}
					else
					{

						// not even the same root node
						// now, we must see what the sub trees of these nodes look like
						MergePoints subMergePoint = FindDivergentTreePoints(finalDoc, comparisonNode.ParentNode, depth + 1);

						if (subMergePoint.toInsert == null)
						{
							// Only the level directly below the match sees null here, and higher
							// levels keep that value. So toInsert is the source element one step
							// below the matched chain.
							subMergePoint.toInsert = comparisonNode;
						}

						// Keeps the deepest candidate. When two candidates have equal depth, the
						// first one found stays.
						if (maxDepth < subMergePoint.stepsToDivergence)
						{
							// we have grabbed the longes subtree length so far
							bestMerge = subMergePoint;
							maxDepth = subMergePoint.stepsToDivergence;
						}
					}
				}
			}

			return bestMerge;
		}

		/// <summary>
		/// This method takes two xml nodes and search both of their ancestors and checks to see if their 
		/// trees match each other exactly. 
		/// LIMITATIONS: --> may not work on trees that are double trees --> like this one
		/// Root --> 1 --> 2 <--> 3 --> 4
		/// BUT -- works for: 
		/// 		Root --> 1 -> 2
		/// </summary>
		/// <param name="node1"></param>
		/// <param name="node2"></param>
		/// <returns></returns>
		private static bool XmlTreesDoNotDiverge(XmlNode node1, XmlNode node2)
		{
			// Both chains are walked up together. Differing node types, such as one side reaching
			// the document first, mean different depths and so count as divergence.
			if (node1.GetType() != node2.GetType())
			{
				return false;
			}
			else
			{
				if (node1 is XmlDocument)
				{
					// Equal types at this point mean both nodes are the document, so every level
					// above the start matched.
					return true;
				}
				else
				{
					// The attribute check is one-way: node1 may carry attributes that node2 lacks.
					if (!NodesAreEquivilant(node1, node2))
					{
						return false;
					}
				}
				return XmlTreesDoNotDiverge(node1.ParentNode, node2.ParentNode);
			}
		}

		/// <summary>
		/// This method creates an exact copy of the otherDocNode node from another document
		/// and places the node under the given sharedParent node.
		/// It works even when the nodes belong to different xml documents.
		/// </summary>
		/// <param name="otherDocNode">Node that will form a copy.</param>
		/// <param name="sharedParent">Node that will the the copied node's parent</param>
		private static void CreateNodeCopyFromOtherDocumentNode(XmlNode otherDocNode, XmlNode sharedParent)
		{

			// create an node in the parent's Document Object
			XmlNode insertNode = sharedParent.OwnerDocument.CreateNode(XmlNodeType.Element, otherDocNode.Name, "");

			// set this node's inner xml to the inner xml of otherDocNode
			insertNode.InnerXml = otherDocNode.OuterXml;

			// since this node was created in another document we have to import in into this document
			XmlNode importedNode = insertNode.FirstChild;

			// append this node to the end of the sharedParent
			sharedParent.AppendChild(importedNode);
		}

		/// <summary>
		/// Checks if two xml nodes have the same values for relevant attributes.
		/// </summary>
		/// <param name="node1"></param>
		/// <param name="node2"></param>
		/// <returns></returns>
		private static bool NodesAreEquivilant(XmlNode node1, XmlNode node2)
		{
			// The names must match, and every attribute of node2 must appear on node1 with the
			// same value. Extra attributes on node1 don't count.
			bool equivilant = node1.Name == node2.Name;
			foreach (XmlAttribute atr2 in node2.Attributes)
			{
				// if node2 has an attribute that node1 doesn't have OR
				// both nodes have the same attribute but different values
				if (node1.Attributes[atr2.Name] == null || node1.Attributes[atr2.Name].Value != atr2.Value)
				{
					equivilant = false;
					break;
				}
			}
			return equivilant;
		}

		/// <summary>
		/// Removes all xml information that is necessary for other objects to interpret the inforamtion but not
		/// necessary for the application to create an exact copy of the data.
		/// </summary>
		/// <param name="xDoc"></param>
		private static void RemoveExtraniousXmlInformation(XmlDocument xDoc, StateVariable sv)
		{
			// remove the following nodes
			while (RemoveXmlNodeByName(xDoc, "Location")) ;
			while (RemoveXmlNodeByName(xDoc, "VenueRecallCollection")) ;
			while (RemoveXmlNodeByName(xDoc, "PanelPresets")) ;
			while (RemoveXmlNodeByName(xDoc, "SchedulerVirtualDevice")) ;
			while (RemoveXmlNodeByName(xDoc, "UberRackNode")) ;
			while (RemoveXmlNodeByName(xDoc, "UberRackVirtualDevice")) ;

			// Must run before the StateVariable scan below, because it rewrites the VIRTUAL_DEVICE
			// content that the OBJECT removal stripped.
			IsolateNeededObject(xDoc, sv);

			// grab the stateVariable that needs to be saved
			List<XmlNode> SVNodes = FindAllXmlNodes(xDoc.FirstChild, "StateVariable");

			// This is the project's Object type, not System.Object. It supplies the Name and
			// Address compared below.
			Object parentObject = sv.Parent as Object;

			foreach (XmlNode node in SVNodes)
			{
				// Assumes each StateVariable sits in a wrapper whose parent carries a Name and
				// Address to compare with sv.Parent. On a mismatch the whole wrapper is removed. A
				// missing attribute throws NullReferenceException.
				XmlNode VDNode = node.ParentNode.ParentNode;
				// Keeps only the StateVariable whose owner Name and Address and own Name and ID
				// all match. SVNodes was collected beforehand, so removing nodes inside this loop
				// is allowed.
				if (VDNode.Attributes["Name"].Value != parentObject.Name ||
					VDNode.Attributes["Address"].Value != parentObject.Address.ToString() ||
					node.Attributes["Name"].Value != sv.Name ||
					node.Attributes["ID"].Value != sv.ID.ToString())
				{
					// then this is not one of the state variables we want to keep, so remove it
					VDNode.RemoveChild(node.ParentNode); // remove this node and then keep going down the list
				}
				// else - if these are equal then this node matchs the one we want and we DON'T remove it!!!
			}

			// Order matters: virtual device elements left without StateVariable or NodeManager
			// descendants go first, then empty Object wrappers.
			RemoveEmptyVDNodes(xDoc);
			RemoveEmptyObjectNodes(xDoc);
		}

		/// <summary>
		/// Ensures that the XmlDocument only contains information about the objects in the tree
		/// that directly lead to the StateVariable.
		/// </summary>
		/// <param name="xDoc"></param>
		/// <param name="sv"></param>
		private static void IsolateNeededObject(XmlDocument xDoc, StateVariable sv)
		{
			Object parentObject = sv.Parent as Object;
			Object nextAncestor = parentObject.Parent as Object;
			// An Object whose parent isn't an Object sits directly under its virtual device, so
			// the document is left as it is.
			if (nextAncestor == null)
			{
				return;
			}
			// otherwise we have some work to do
			// first remove all objects nodes
			while (RemoveXmlNodeByName(xDoc, "OBJECT")) ;

			// add the parent object's data to the next nearest ancestor's data
			// well since this object is not a virtual device we move down TWO generations
			while (!(nextAncestor is VirtualDevice))
			{
				// Climbs until it reaches a VirtualDevice, so the Object chain must end at one.
				// Otherwise nextAncestor becomes null and the next Parent access throws.
				parentObject = nextAncestor;
				nextAncestor = nextAncestor.Parent as Object;
			}

			VirtualDevice vDevice = nextAncestor as VirtualDevice;

			StringWriter sw = new StringWriter();   //create a string writer so that we can get the infromation
													// from the xml writer
			XmlTextWriter textWriter = new XmlTextWriter(sw);
			// The whole virtual device is serialised again to put back the object tree removed
			// with the OBJECT elements.
			vDevice.ToXml(textWriter);
			string xmlString = sw.GetStringBuilder().ToString();

			List<XmlNode> virtualDevices = FindAllXmlNodes(xDoc.FirstChild, "VIRTUAL_DEVICE");

			byte index;
			foreach (XmlNode node in virtualDevices)
			{
				// VD_INDEX must parse as 0–255; other text throws FormatException or
				// OverflowException. Every element with a matching index gets the same content.
				index = Convert.ToByte(node.Attributes["VD_INDEX"].Value);
				if (index == vDevice.Index)
				{
					node.InnerXml = xmlString;
				}
			}
		}

		/// <summary>
		/// Removes vd nodes that do not have state variables under them.
		/// </summary>
		/// <param name="xDoc"></param>
		private static void RemoveEmptyVDNodes(XmlDocument xDoc)
		{
			List<XmlNode> vDevices = FindAllXmlNodes(xDoc.FirstChild, "VIRTUAL_DEVICE");
			foreach (XmlNode node in vDevices)
			{
				// grab the children
				List<XmlNode> svs = FindAllXmlNodes(node.FirstChild, "StateVariable");
				// NodeManager elements count as content, so they keep the virtual device element.
				List<XmlNode> nm = FindAllXmlNodes(node.FirstChild, "NodeManager");
				int numSVs = svs.Count + nm.Count;
				if (numSVs == 0)
				{
					// then this node does not have any state variables under it even
					// grate up the heirarchy, so remove it
					node.ParentNode.RemoveChild(node);
				}
			}
		}

		/// <summary>
		/// Removes empty objects that do not have state variable children and nodemanager children.
		/// </summary>
		/// <param name="xDoc"></param>
		private static void RemoveEmptyObjectNodes(XmlDocument xDoc)
		{
			// Matching is case-sensitive, so these are "Object" elements, not the "OBJECT" ones
			// removed in IsolateNeededObject.
			List<XmlNode> objects = FindAllXmlNodes(xDoc.FirstChild, "Object");
			foreach (XmlNode node in objects)
			{
				// A search starting at node also walks node's later siblings. A NodeManager in a
				// following sibling therefore keeps an empty Object.
				List<XmlNode> nm = FindAllXmlNodes(node, "NodeManager");
				if (node.ChildNodes.Count == 0 && nm.Count == 0)
				{
					// Removes the Object's parent, its wrapper, not just the Object.
					node.ParentNode.ParentNode.RemoveChild(node.ParentNode);
				}
			}
		}

		/// <summary>
		/// This adds the extra data necessary for the xml file to be considered valid by this application.
		/// </summary>
		/// <param name="vDevice"></param>
		/// <param name="s"></param>
		/// <returns></returns>
		private static XmlDocument AddSurroundingXmlData(Node vDevice, string s)
		{
			XmlDocument xdoc = new XmlDocument();
			// Produces Venue > Nodes > NODE[Name] > device XML. MergeXmlDocs relies on Venue being
			// the document's first child.
			XmlNode rootNode = xdoc.CreateNode(XmlNodeType.Element, "Venue", "");
			xdoc.AppendChild(rootNode);
			XmlAttribute atr = xdoc.CreateAttribute("Version");
			atr.Value = TeltaNexStrings.APP_NAME + " 1.60";
			rootNode.Attributes.Append(atr);

			atr = xdoc.CreateAttribute("xml:lang");
			atr.Value = "en-US";
			rootNode.Attributes.Append(atr);

			XmlNode nodes = xdoc.CreateNode(XmlNodeType.Element, "Nodes", "");
			rootNode.AppendChild(nodes);

			XmlNode venueDevice = xdoc.CreateNode(XmlNodeType.Element, "NODE", "");
			atr = xdoc.CreateAttribute("Name");
			atr.Value = vDevice.Name;
			venueDevice.Attributes.Append(atr);
			nodes.AppendChild(venueDevice);

			// now insert the data be converted into venuevirtualdevice
			venueDevice.InnerXml = s;
			// The InnerXml assignment above parses s within this document and throws XmlException
			// if s isn't well-formed.
			return xdoc;
		}

		/// <summary>
		/// Searches up the Node heirarchy to find the Node that this state variable belongs to.
		/// </summary>
		/// <param name="sv"></param>
		/// <returns></returns>
		private static Node GetVirtualDevice(StateVariable sv)
		{
			Object ParentObject = sv.Parent as Object;
			// Returns the Node above the parent object's VirtualDevice. It is null when that
			// parent isn't a Node, and ConvertToXml then fails on ToXml.
			Node vDevice = (ParentObject.VirtualDevice.Parent as Node);
			return vDevice;
		}

		/// <summary>
		/// Removes only the first match in depth-first order and reports whether it did. Callers
		/// loop until it returns false to remove every match.
		/// </summary>
		private static bool RemoveXmlNodeByName(XmlDocument xDoc, string removeName)
		{
			// grab the root node
			XmlNode travNode = xDoc.FirstChild;
			XmlNode removeNode;
			removeNode = recurseFind(travNode, removeName);
			if (removeNode != null)
			{
				removeNode.ParentNode.RemoveChild(removeNode);
				return true;
			}
			else
			{
				return false;
			}
		}

		/// <summary>
		/// Recursive algoirhim that traverses the Xml tree in a depth-first order
		/// and locates the XmlNode that matches the given name
		/// </summary>
		/// <param name="travNode">document tree to traverse</param>
		/// <param name="name">the name to search for</param>
		/// <returns>the located XmlNode or null if the search item not found</returns>
		private static XmlNode recurseFind(XmlNode travNode, string name)
		{
			if (travNode == null)
			{
				return null;
			}
			else if (travNode.Name == name)
			{
				return travNode;
			}
			else
			{
				// Searches in pre-order: a node's descendants come before its later siblings. Each
				// sibling step also recurses, so stack depth grows with the number of siblings as
				// well as with tree depth.
				XmlNode firstChild = recurseFind(travNode.FirstChild, name);
				if (firstChild != null)
				{
					return firstChild;
				}
				else
				{
					return recurseFind(travNode.NextSibling, name);
				}
			}
		}

		/// <summary>
		/// Same functionality as recurseFind, but searches entire tree for any node that matches
		/// the given name and adds it to the given node list.
		/// </summary>
		/// <param name="nodelist"></param>
		/// <param name="travNode"></param>
		/// <param name="name"></param>
		private static void recurseFindAll(List<XmlNode> nodelist, XmlNode travNode, string name)
		{
			if (travNode == null)
			{
				return;
			}
			else if (travNode.Name == name)
			{
				nodelist.Add(travNode);
			}
			// Visits travNode, its subtree, then its following siblings and their subtrees.
			// Starting from a non-root node, the result includes nodes outside that node's own
			// subtree.
			recurseFindAll(nodelist, travNode.FirstChild, name);
			recurseFindAll(nodelist, travNode.NextSibling, name);
		}

		/// <summary>
		/// This function provides a very easy interface to finding a xml nodes that match a given
		/// name. Please reference recurseFindAll for info on how the search works.
		/// </summary>
		/// <param name="travNode"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		public static List<XmlNode> FindAllXmlNodes(XmlNode travNode, string name)
		{
			// Returns an empty list, not null, when nothing matches or travNode is null.
			List<XmlNode> nodelist = new List<XmlNode>();
			recurseFindAll(nodelist, travNode, name);
			return nodelist;
		}

		#endregion

		#region From Xml Methods
		public static List<StateVariable> DecodeXml(string xmlString)
		{
			//use an xml document to find the virtual device nodes and the like
			byte[] bytes = Encoding.UTF8.GetBytes(xmlString);

			// first check to see if the venue contains any conflicting device addresses and we need to import them 
			MemoryStream strm = new MemoryStream(bytes);
			// With the name "Clipboard", this returns the same stream without showing the wizard,
			// after reading addresses from it. That is why GetStringFromStream rewinds before
			// reading.
			strm = ResolveImportedDeviceConflicts(strm, "Clipboard", false);
			if (strm == null)
			{
				// the user selected cancel for some reason and we should stop 
				return new List<StateVariable>();
			}
			// it is possible that the readdressing process re-addressed some devices -- so we have to use the 
			// new stream
			string resolvedXml = SV_XmlConverter.GetStringFromStream(strm);
			XmlDocument xml = new XmlDocument();
			xml.InnerXml = resolvedXml;
			List<XmlNode> nodeList = null;
			try
			{
				// Numbers are parsed here under the serialisation culture. The finally block pops
				// it even when an exception is logged below.
				TeltaNexCulture.PushSerializationVenueCulture();
				// first create all of the new string variables
				nodeList = FindAllXmlNodes(xml.FirstChild, "Node");
				// Any unknown address, or text changed by readdressing, rebuilds devices from the
				// XML. Otherwise the XML is applied to the existing devices.
				if (NeedToCreateDevices(nodeList) || resolvedXml != xmlString)
				{
					CreateNewProducts(xml);
				}
				else
				{
					ProcessNodeXml(nodeList);
				}
			}
			catch (Exception e)
			{
				// Exceptions are logged and not rethrown, and the state variables are still looked
				// up afterwards.
				RenriRa.Log(e);
			}
			finally
			{
				TeltaNexCulture.PopVenueCulture();
			}

			return GetSVs(nodeList);
		}

		/// <summary>
		/// Determines if we need to create new devices.  
		/// </summary>
		/// <param name="nodeList"></param>
		/// <returns></returns>
		private static bool NeedToCreateDevices(List<XmlNode> nodeList)
		{
			foreach (XmlNode node in nodeList)
			{
				XmlAttribute address = node.Attributes["Address"];
				// Every Node element needs an Address attribute holding 0–65535. Returns true at
				// the first address with no device, and false for an empty list.
				ushort deviceId = Convert.ToUInt16(address.Value);
				Node existingNode = NodeCollectionManager.Instance.GetNodeByAddress(deviceId);
				if (existingNode == null)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Changes the addresses of all devices in the given venue that conflict with existing devices,
		/// if necessary.  Displays the import venue wizard to the user when there is nothing special about the venue being imported
		/// </summary>
		/// <param name="venueStream"></param>
		/// <returns></returns>
		public static MemoryStream ResolveImportedDeviceConflicts(MemoryStream venueStream, string fileName, bool checkDeviceAddressConflict)
		{
			// With no addresses there is nothing to resolve, and the stream comes back untouched.
			List<ushort> addressesInVenue = TeltaNexXmlUtils.GetNodeAddressesFromStream(venueStream);
			if (addressesInVenue == null || addressesInVenue.Count == 0)
			{
				return venueStream;
			}
			NodeCollectionManager ncm = NodeCollectionManager.Instance;
			// Sorting makes [0] the lowest address and [1]-[0] the gap between the two lowest.
			addressesInVenue.Sort();
			ushort lowestVenueAddress = addressesInVenue[0];
			// lowestVenueAddress is passed by ref, so the start offered to the wizard is whatever
			// this call leaves in it.
			ncm.GetNewNodeAddrBlock(false, ref lowestVenueAddress, (ushort)addressesInVenue.Count, 1, AddressDirection.Ascending);
			bool doesConflictExist = ncm.DoesAddressConflictExist(addressesInVenue);

			// Clipboard imports stop here, after the conflict check, and never show the wizard.
			if (fileName == "Clipboard")
			{
				return venueStream;
			}
			ImportVenueWizard wiz = new ImportVenueWizard();
			ImportVenueWizard.ConflictMode conflictMode;
			if (doesConflictExist)
			{
				if (checkDeviceAddressConflict)
				{
					conflictMode = ImportVenueWizard.ConflictMode.StopOnAddressConflict;
				}
				else
				{
					conflictMode = ImportVenueWizard.ConflictMode.InternalNumbersOnlyConflict;
				}
			}
			else
			{
				conflictMode = ImportVenueWizard.ConflictMode.NoConflict;
			}

			if (addressesInVenue.Count > 1)
			{
				// Example: addresses 10, 20, 35 give an increment of 10, and a duplicated lowest
				// address gives 0. The sorted order keeps the difference from going negative.
				ushort increment = (ushort)(addressesInVenue[1] - addressesInVenue[0]);
				increment = Math.Min(increment, (ushort)1000);
				wiz.Populate(conflictMode, lowestVenueAddress, increment, addressesInVenue.Count);
			}
			else
			{
				wiz.Populate(conflictMode, lowestVenueAddress, 1, addressesInVenue.Count);
			}

			// Cancel returns null, which DecodeXml treats as an abort.
			if (DialogResult.OK != wiz.ShowDialog())
			{
				//User hit cancel!
				// Abort
				return null;
			}


			if (wiz.NeedReaddress)
			{
				Dictionary<ushort, ushort> oldAddressToNew = new Dictionary<ushort, ushort>();
				ushort newAddress = wiz.StartAddress;
				foreach (ushort oldAddress in addressesInVenue)
				{
					// Any unavailable target address aborts the whole import, and no partial map
					// is applied.
					if (!ncm.IsHiQnetAddressAvailable(newAddress))
					{
						string msg = "There is a conflict with at least one selected device address.\n" + "The venue file was not imported.";
						MessageBox.Show(msg, TeltaNexStrings.APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Warning);
						return null;
					}
					// Old addresses are mapped in ascending order. For example, start 100 with
					// increment 5 maps 10, 20, 35 to 100, 105, 110. A repeated old address makes
					// Add throw.
					oldAddressToNew.Add(oldAddress, newAddress);
					newAddress += wiz.AddressIncrement;
				}
				return VenueSearchReplace.ReaddressVenue(venueStream, oldAddressToNew);
			}
			return venueStream;
		}

		/// <summary>
		/// Returns a string from a stream
		/// </summary>
		/// <param name="stream"></param>
		/// <returns></returns>
		public static string GetStringFromStream(Stream stream)
		{
			// ensure that we are pointing at the beginning of the stream
			stream.Position = 0;
			// Disposing the reader also closes the stream, so the stream can't be read again
			// afterwards.
			using (StreamReader reader = new StreamReader(stream))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// Gets a list of state variables from from the given xml node
		/// </summary>
		/// <param name="doc"></param>
		/// <returns></returns>
		private static List<StateVariable> GetSVs(List<XmlNode> nodeList)
		{
			List<StateVariable> returnSVs = new List<StateVariable>();
			// first grab the StateVariable Nodes
			// cycle through each of the node tags
			foreach(XmlNode node in nodeList)
			{
				ushort nodeId = Convert.ToUInt16(node.Attributes["Address"].Value);
				Node n = NodeCollectionManager.Instance.GetNodeByAddress(nodeId);
				if (n != null)
				{
					List<XmlNode> svNodes = FindAllXmlNodes(node, "StateVariable");

					// find all state variable nodes
					foreach (XmlNode sVariable in svNodes)
					{
						Stack<uint> addressStack = new Stack<uint>();

						// push the addresses of the objects on the stack -- my idea for this is pushing the address of each
						// object, skipping the first address which is the VD address, from the bottom up.
						// read archticture in reverse order -- pop first item and find the first object --> then the stack 
						// becomes child to find teh next objects address, so on and so forth.
						XmlNode startNode = sVariable.ParentNode;
						XmlNode travNode = startNode; // use a traversing node
						// Collects Address values from the StateVariable's parent up to, but not
						// including, the Node element, skipping elements that have none. The
						// topmost value, popped first, is taken as the virtual device address. At
						// least one must exist or Pop throws.
						while (travNode != node) // while we've not reached the top of the node up until we reach the Node
						{
							XmlAttribute atrNode = travNode.Attributes["Address"];
							if (atrNode != null)
							{
								addressStack.Push(Convert.ToUInt32(atrNode.Value));
							}
							// move up a level
							travNode = travNode.ParentNode;
						}

						// the first virtual device is the top of the stack
						uint virtualDeviceAddress = addressStack.Pop();
						// cycle through all of the virtual devices until we find the one we are looking for

						foreach (VirtualDevice vd in n.VirtualDevices)
						{
							// compare the virtual device addresses
							if (vd.Address == virtualDeviceAddress)
							{
								// Building a Stack from a Stack reverses it, so doing it twice
								// yields a copy with the same top. Top-to-bottom A, B, C becomes
								// C, B, A and then A, B, C again. Each candidate device gets a
								// fresh copy.
								Stack<uint> objectParents = new Stack<uint>(new Stack<uint>(addressStack));
								Object currentParent = vd;
								// check the other way -- the object we are currently on and the top of the stack
								// if it is not =, then we have the wrong virtual device
								bool found = true;
								while (objectParents.Count > 0)
								{
									found = false;
									uint tempAddr = objectParents.Pop();
									// Each pop descends one Object level, matched by address.
									foreach (Object child in currentParent.Objects)
									{
										if (child.Address == tempAddr)
										{
											// match found -- move to the next object and sv
											currentParent = child;
											found = true;
											break;
										}
									}
								}
								if (found)
								{
									// we found the address, ready to put the SV into the return
									// value and break
									ushort classId = Convert.ToUInt16(sVariable.Attributes["ClassID"].Value);
									ushort id = Convert.ToUInt16(sVariable.Attributes["ID"].Value);
									StateVariable s = currentParent.StateVariables[id];

									// currently, strictly checking the sv ids as well to check for possible contents/ordering changes.  This will cause already 
									// copied presets to not be recalled to the correct device state if the device's sv contents have changed.
									if (s != null && s.ClassID == classId)
									{
										returnSVs.Add(s);
										// Stops at the first virtual device that yields a match.
										break;
									}
								}
							}
						}
					}
				}
				else
				{
					// could not find the device need to send an alarm
					RenriRa.Log(nodeId, logType.userAction, logCategory.warning, logPriority.low, DateTime.Now, "Device Not Found", "The device " +
							  "associated with this parameter does not exist on the venue.");
				}

			}

			return returnSVs;
		}

		/// <summary>
		/// Creates new devices based on the device info and state variables passed in venue
		/// xml format.
		/// </summary>
		/// <param name="xml"></param>
		private static void CreateNewProducts(XmlNode xNode)
		{
			List<XmlNode> nodeList = FindAllXmlNodes(xNode, "Node");

			foreach (XmlNode node in nodeList)
			{
				// grab the name of the device
				string name = node.Attributes["Name"].Value;
				// The Name, Address, ClassName and GroupPath attributes are all required. A
				// missing one throws before any device is created for this node.
				ushort address = Convert.ToUInt16(node.Attributes["Address"].Value);
				string className = node.Attributes["ClassName"].Value;
				string groupPath = node.Attributes["GroupPath"].Value;
				// TrimEnd treats the name as a set of characters, not as a suffix. For example,
				// name "Amp" turns "Rack/Amp" into "Rack/".
				if (groupPath != null)
				{
					// create the new group path in accordance to the new name
					groupPath = groupPath.TrimEnd(name.ToCharArray());
				}

				// The reader covers the Node's parent element, not the Node itself.
				XmlTextReader reader = CreateReaderForXmlNode(node);

				IVenueDevice newNode = null;
				try
				{
					newNode = NodeCollectionManager.CreateProduct(name, className, address, false, reader, true, groupPath);
				}
				catch (StorageNodeException ex)
				{
					RenriRa.Log(ex, "The imported clipboard data was improperly formatted");
					// Stops at the first malformed node. Devices added before it stay.
					return;
				}
				newNode.LocationHint = System.Drawing.Point.Empty;
				NodeCollectionManager.Instance.AddNode(newNode, groupPath, true, SyncReasonType.FileLoadReason, FileLoadReasonSubtype.DragDropReason);
			}
		}

		/// <summary>
		/// Creates an xml reader positioned on the content of the given node's parent.
		/// </summary>
		/// <param name="node">the device node</param>
		/// <returns>the reader for the node's parent xml</returns>
		private static XmlTextReader CreateReaderForXmlNode(XmlNode node)
		{
			// grab the node's subnode from the xml doc
			string deviceString = node.ParentNode.OuterXml;
			StringReader stringReader = new StringReader(deviceString);

			// create a reader from the parent node
			XmlTextReader reader = new XmlTextReader(stringReader);
			reader.WhitespaceHandling = WhitespaceHandling.None;
			// Positions the reader on the parent's start element; whitespace nodes are skipped.
			reader.MoveToContent();
			return reader;
		}

		private static void ProcessNodeXml(List<XmlNode> nodeList)
		{
			
			foreach(XmlNode node in nodeList)
			{
				// grab the node id
				ushort nodeId = Convert.ToUInt16(node.Attributes["Address"].Value);
				// Reached only when NeedToCreateDevices found a device for every address, so n is
				// expected to be non-null.
				Node n = NodeCollectionManager.Instance.GetNodeByAddress(nodeId);

				XmlTextReader reader = CreateReaderForXmlNode(node);
				// The reason is set before FromXml and cleared after it, so the change is marked
				// as a copy-paste load.
				n.SetFromXmlReason(SyncReasonType.FileLoadReason, FileLoadReasonSubtype.CopyPasteReason);
				n.FromXml(reader);
				n.ClearFromXmlReason();
				
			}
		}
		#endregion
	}
}
