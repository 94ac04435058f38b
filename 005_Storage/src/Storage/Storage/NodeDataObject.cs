/*
 * Carries Node objects through a Windows Forms DataObject, collecting them in one list that is
 * returned for either of two format names.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TELTANEX.VALRIBEX.Storage {
    public class NodeDataObject : DataObject {
        List<Node> _nodes = new List<Node>();

        public NodeDataObject() {}
        public NodeDataObject(Node n) { _nodes.Add(n); }

        public override string[] GetFormats() {
            return new string[] { "Node" };
        }

        /// <summary>
        /// Both the short name and the full type name report data as present, even if the list is
        /// empty, though GetFormats lists only the short one.
        /// </summary>
        public override bool GetDataPresent(string format) {
            if (format == "Node" || format == "TELTANEX.VALRIBEX.Storage.Node")
                return true;
            return false;
        }

        /// <summary>
        /// Appends rather than replaces: a Node[] adds each element in order, and any other type
        /// throws.
        /// </summary>
        public override void SetData(object data) {
            if (data is Node) {
                _nodes.Add(data as Node);
            } else if (data is Node[]) {
                Node[] nodes = data as Node[];
                foreach (Node n in nodes)
                    _nodes.Add(n);
            } else {
                throw new Exception("Data is an unknown data type.  Cannot convert to Node representation. ");
            }
        }

        public override object GetData(string format) {
            if (format == "Node" || format == "TELTANEX.VALRIBEX.Storage.Node") {
                // Hands out the list itself, a List<Node>, so later additions show through it.
                return _nodes;
            }
            return null;
        }

        public void AddNode(Node n) { 
            _nodes.Add(n); 
        }

        public int DataCount {
            get {
                return _nodes.Count;
            }
        }
    }
}
