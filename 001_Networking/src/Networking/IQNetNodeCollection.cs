using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace TELTANEX.VALRIBEX.Networking
{
    /// <summary>
    /// Keys order by NodeID and then by each MAC byte in turn. Two nodes with the same ID but
    /// different MACs are therefore separate entries, and equality and hashing follow the same
    /// rule.
    /// </summary>
    public class IQNetNodeKey : IComparable<IQNetNodeKey>, IEqualityComparer<IQNetNodeKey>, IEquatable<IQNetNodeKey>
    {
        public const int MACADDR_LEN = 6;

        private UInt16 _nodeID;

        /// <summary>
        /// gets the NodeID
        /// </summary>
        public UInt16 NodeID
        {
            get { return _nodeID; }
        }

        /// <summary>
        /// gets the Mac address of the node.
        /// </summary>
        public byte[] MacAddr
        {
            get { return _macAddr; }
        }

        public IQNetNodeKey(IQNetNode n) : this(n.NodeAddr, n.MacAddr)
        {
        }

        private byte[] _macAddr = new byte[MACADDR_LEN];

        /// <summary>
        /// Creates a new instance of the IQNet node key class
        /// </summary>
        public IQNetNodeKey(UInt16 nodeID, Byte[] macAddr)
        {
            _nodeID = nodeID;
            // A null MAC, or one of any length other than six bytes, is not copied. The key keeps
            // its own six-byte array, so MacAddr is never null and always has MACADDR_LEN bytes,
            // which CompareTo and GetHashCode index without checks.
            if ((macAddr != null) && (macAddr.Length == MACADDR_LEN))
            {
                // The bytes are copied so that later changes to the caller's array cannot alter a
                // key already stored in a dictionary.
                Buffer.BlockCopy(macAddr, 0, _macAddr, 0, MACADDR_LEN);
            }
        }

        /// <summary>
        /// Tests for equality between two objects.
        /// </summary>
        /// <param name="obj">The object to compare with.</param>
        /// <returns>"true" if the values are equal, otherwise "false"</returns>
        public override bool Equals(object obj)
        {
            if (obj is IQNetNodeKey)
            {
                return this.Equals(obj as IQNetNodeKey);
            }
            return base.Equals (obj);
        }

        /// <summary>
        /// Returns a hashcode for this instance.
        /// </summary>
        /// <returns>A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table</returns>
        public override int GetHashCode()
        {
            return this.GetHashCode(this);
        }

        /// <summary>
        /// Returns a string representing an IQNetNodeKey.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("IQNetNodeKey[NodeID: " + NodeID.ToString() + " MacAddr: ");
            sb.Append(MacAddress.FormatMacAddress(MacAddr, '-') + "]");
            return sb.ToString();
        }

        #region IComparable<IQNetNodeKey> Members

        public int CompareTo(IQNetNodeKey other)
        {
            int x;
            x = this.NodeID.CompareTo(other.NodeID);
            if (x != 0) return x;
            for (int i = 0; i < IQNetNodeKey.MACADDR_LEN; i++)
            {
                x = this.MacAddr[i].CompareTo(other.MacAddr[i]);
                if (x != 0) return x;
            }
            return 0;
        }

        #endregion

        #region IEqualityComparer<IQNetNodeKey> Members

        public bool Equals(IQNetNodeKey x, IQNetNodeKey y)
        {
            return (x.CompareTo(y) == 0);
        }

        /// <summary>
        /// Only NodeID and the last two MAC bytes feed the hash. For example, NodeID 0x0012 with a
        /// MAC ending AB-CD hashes to 0x0012ABCD. Keys that differ only in MAC bytes 0 to 3 share a
        /// bucket but still compare unequal.
        /// </summary>
        public int GetHashCode(IQNetNodeKey obj)
        {
            return ((int)obj.NodeID << 16 | obj.MacAddr[4] << 8 | obj.MacAddr[5]);
        }

        #endregion

        #region IEquatable<IQNetNodeKey> Members

        public bool Equals(IQNetNodeKey other)
        {
            return (CompareTo(other) == 0);
        }

        #endregion
    }

    /// <summary>
    /// A collection of nodes reachable by a particular protocol.
    /// This code is designed to prevent node info changes while
    /// data is being sent.
    /// </summary>
    public class IQNetNodeCollection
    {
        private Dictionary<IQNetNodeKey, IQNetNode> _nodes = new Dictionary<IQNetNodeKey, IQNetNode>();

        /// <summary>
        /// Creates a new instance of the node collection class.
        /// </summary>
        public IQNetNodeCollection()
        {
        }

        /// <summary>
        /// Returns an object that can be locked to prevent updates while it's in use.
        /// </summary>
        public object PreventUpdateLock
        {
            // This returns the collection instance. The methods below lock the inner dictionary
            // instead, so holding this object does not block Add, Remove or the lookups.
            get
            {
                return this;
            }
        }

        /// <summary>
        /// Returns a Dictionary.ValueCollection of the Dictionary values.
        /// WARNING: Not thread safe!
        /// </summary>
        public Dictionary<IQNetNodeKey, IQNetNode>.ValueCollection DictionaryValueCollection
        {
            // This is a live view of the dictionary, not a snapshot. Enumerating it while another
            // thread calls Add, Remove or Clear throws InvalidOperationException.
            get { return _nodes.Values; }
        }

        /// <summary>
        /// Add a node to the collection.
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public bool Add(IQNetNode n)
        {
            // ignore everything greater than two hops, like before...
            if (n.Parent != null)
            {
                // A node whose parent has a parent of its own is more than two hops away. A node
                // whose parent carries its own address is also rejected.
                if (n.Parent.Parent != null) return false;
                if (n.Parent.NodeAddr == n.NodeAddr) return false;
            }

            lock (_nodes)
            {
                IQNetNodeKey key = new IQNetNodeKey(n);
                // A second node with the same NodeID and MAC is refused, and the entry already
                // stored stays unchanged.
                if (_nodes.ContainsKey(key)) return false;
                _nodes.Add(key, n);
            }
            return true;
        }

        /// <summary>
        /// Remove an exact node from the collection.
        /// Does not remove any other nodes that match the node ID in any way.
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public bool Remove(IQNetNode n)
        {
            bool r;
            lock (_nodes)
            {
                r = _nodes.Remove(new IQNetNodeKey(n));
            }
            return r; 
        }

        /// <summary>
        /// Removes all of the nodes with the node ID of the specified node.
        /// </summary>
        /// <param name="n"></param>
        /// <returns></returns>
        public bool RemoveAll(IQNetNode n)
        {
            bool removed = false;
            lock (_nodes)
            {
                // Matching keys are gathered first because removing entries while enumerating Keys
                // would throw.
                List<IQNetNodeKey> removeMe = new List<IQNetNodeKey>();
                foreach (IQNetNodeKey key in _nodes.Keys)
                {
                    if (key.NodeID == n.NodeAddr) removeMe.Add(key);
                }
                foreach (IQNetNodeKey key in removeMe)
                {
                    if (_nodes.Remove(key)) removed = true;
                }
            }
            return removed; 
        }

        private static int CompareCost(IQNetNode x, IQNetNode y)
        {
            int cx = x.Cost;
            int cy = y.Cost;
            return (cx - cy);
        }

        /// <summary>
        /// Returns an array of nodes given a specific node ID.
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public IQNetNode[] NodesByID(UInt16 nodeID)
        {
            List<IQNetNode> results = new List<IQNetNode>();

            lock (_nodes)
            {
                foreach (IQNetNode n in _nodes.Values)
                {
                    // Node IDs 0 and 0xFFFF match every node in the collection.
                    switch (nodeID)
                    {
                        // Save memory allocation by returning everything
                        case 0: break;

                        // Save memory allocation by returning everything
                        case 0xFFFF: break;

                        default:
                            // Pass through nodes that do not match the request
                            if (n.NodeAddr != nodeID) continue;
                            break;
                    }

                    // New node to add to returned list
                    results.Add(n);
                }
            }

            // For 0 and 0xFFFF the result stays in dictionary enumeration order. Only a single-ID
            // query is sorted by ascending Cost.
            switch (nodeID)
            {
                // Save memory and time by not checking the cost
                case 0: break;

                // Save memory and time by not checking the cost
                case 0xFFFF: break;

                default:
                    if (results.Count > 1)
                    {
                        // Lower cost nodes to the top of the list
                        results.Sort(CompareCost);
                    }
                    break;
            }

            return results.ToArray();
        }

        /// <summary>
        /// Returns the first node that matches a specific node ID.
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public IQNetNode FirstNodeByID(UInt16 nodeID)
        {
            lock (_nodes)
            {
                // "First" means first in dictionary enumeration order, not the lowest cost. Use
                // NodesByID when the order matters.
                foreach (IQNetNode n in _nodes.Values)
                {
                    if (n.NodeAddr == nodeID) return n;
                }
            }
            return null;
        }

        /// <summary>
        /// returns the number of nodes in the collection matching the specified node ID
        /// </summary>
        /// <param name="nodeID"></param>
        /// <returns></returns>
        public int Count(UInt16 nodeID)
        {
            int count = 0;
            lock (_nodes)
            {
                foreach (IQNetNodeKey key in _nodes.Keys)
                {
                    if (key.NodeID == nodeID) count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Lookup a node based on key
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public IQNetNode NodeByKey(IQNetNodeKey key)
        {
            lock (_nodes)
            {
                // A match needs both the NodeID and all six MAC bytes to be equal.
                if (_nodes.ContainsKey(key)) return _nodes[key];
            }
            return null;
        }

        /// <summary>
        /// Clears the entire collection
        /// </summary>
        public void Clear()
        {
            lock (_nodes)
            {
                _nodes.Clear();
            }
        }
    }
}
