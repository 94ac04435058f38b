using System;
using System.Collections;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.Storage
{
    /// <summary>
    /// The child Objects of an Object (or of a VirtualDevice), found by their address.
    /// </summary>
    public class ObjectCollection : IEnumerable<Object>, IDisposable
    {
        private readonly Object _owner;
        private readonly List<Object> _collection = new List<Object>();

        public ObjectCollection(Object owner)
        {
            _owner = owner;
        }

        public List<Object> Collection
        {
            get { return _collection; }
        }

        public int Count
        {
            get { return _collection.Count; }
        }

        public void Add(Object o)
        {
            if (o == null)
                throw (new Exception("Invalid object."));
            if (Contains(o.Address))
                throw (new Exception("Can't add duplicate Object."));
            _collection.Add(o);
        }

        public bool Contains(uint address)
        {
            return this[address] != null;
        }

        public Object this[uint address]
        {
            get { return _collection.Find(delegate(Object o) { return o.Address == address; }); }
        }

        /// <summary>
        /// The Objects of a HiQnet class (e.g. a device's PTP manager, class 234).
        /// </summary>
        public List<Object> FindObjectByClassId(ushort classID)
        {
            return _collection.FindAll(delegate(Object o) { return o.ClassID == classID; });
        }

        public IEnumerable<Object> AddressOrderedCollection
        {
            get
            {
                List<Object> sorted = new List<Object>(_collection);
                sorted.Sort(delegate(Object a, Object b) { return a.Address.CompareTo(b.Address); });
                return sorted;
            }
        }

        public IEnumerable<Object> NameOrderedCollection
        {
            get
            {
                List<Object> sorted = new List<Object>(_collection);
                sorted.Sort(delegate(Object a, Object b) { return string.Compare(a.Name, b.Name); });
                return sorted;
            }
        }

        public IEnumerator<Object> GetEnumerator()
        {
            return _collection.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
            foreach (Object o in _collection.ToArray())
                o.Dispose();
            _collection.Clear();
        }
    }
}
