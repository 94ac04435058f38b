/*
 * Wraps ArrayList so that outside callers who add, insert, remove or clear items get an exception,
 * while code that calls SpecialAdd can still append items one at a time. Each blocked mutator
 * throws the same plain Exception with the same message.
 */
using System;
using System.Collections;
using TELTANEX.VALRIBEX.TeltaNexApp;

namespace TELTANEX.VALRIBEX.Storage
{
    public class NodeArrayList : ArrayList
    {

        /// <summary>
        /// Appends by calling ArrayList.Add on the base directly, which skips the throwing override
        /// below; the index that base.Add returns is discarded.
        /// </summary>
        public void SpecialAdd(object value)
        {
            base.Add(value);
        }

        /// <summary>
        /// These mutators are virtual in ArrayList, so callers working through an ArrayList or
        /// IList reference also reach these throwing overrides.
        /// </summary>
        public override int Add(object value)
        {
            throw new Exception("NodeArrayList is Read Only");
        }

        public override void AddRange(ICollection c)
        {
            throw new Exception("NodeArrayList is Read Only");
        }

        public override void Clear()
        {
            throw new Exception("NodeArrayList is Read Only");
        }

        public override void Insert(int index, object value)
        {
            throw new Exception("NodeArrayList is Read Only");
        }

        public override void InsertRange(int index, ICollection c)
        {
            throw new Exception("NodeArrayList is Read Only");
        }

        public override void Remove(object obj)
        {
            throw new Exception("NodeArrayList is Read Only");
        }

        public override void RemoveAt(int index)
        {
            throw new Exception("NodeArrayList is Read Only");
        }

        public override void RemoveRange(int index, int count)
        {
            throw new Exception("NodeArrayList is Read Only");
        }
    }
}
