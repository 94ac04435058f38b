/*
 * Keeps a list of delegates guarded by a lock on the instance. It can either call all of them with
 * the same arguments, or chain them so each one transforms the result of the one before. MultiCast
 * sends a delegate through BeginInvoke when its target is an ISynchronizeInvoke that needs a
 * thread switch. Otherwise the delegate runs at once on the calling thread while the lock is held.
 */
namespace TELTANEX.VALRIBEX.Storage
{
    using System;
    using System.Collections.Generic;
    using System.Timers;

    public class EventHandlerCollection : IDisposable
    {
        private List<Delegate> _Collection;

        public EventHandlerCollection()
        {
            _Collection = new List<Delegate>();
        }

        public int Count
        {
            get
            {
                lock (this)
                {
                    return _Collection.Count;
                }
            }
        }

        public void Add(Delegate d)
        {
            // A null delegate is silently ignored, so the list never holds nulls added here.
            if (d == null) return;
            lock (this)
            {
                _Collection.Add(d);
            }
        }

        public void Remove(Delegate d)
        {
            lock (this)
            {
                // Removing a delegate that is not in the list does nothing.
                _Collection.Remove(d);
            }
        }

        public bool Contains(Delegate d)
        {
            return _Collection.Contains(d);
        }

        public void MultiCast(params object[] args)
        {
            lock (this)
            {
                // Callers iterate over a snapshot array, so the live list is not enumerated
                // directly.
                Delegate[] delegates = _Collection.ToArray();

                foreach (Delegate d in delegates)
                {
                    System.ComponentModel.ISynchronizeInvoke si = d.Target as System.ComponentModel.ISynchronizeInvoke;
                    if (si != null && si.InvokeRequired)
                    {
                        si.BeginInvoke(d, args);
                    }
                    else
                    {
                        d.DynamicInvoke(args);
                    }
                }
            }
        }

        public object Transform(params object[] args)
        {
            lock (this)
            {
                // With no delegates, the first argument is returned unchanged. An empty args array
                // throws here.
                object transformable = args[0];

                if (_Collection.Count > 0)
                {
                    Delegate[] delegates = _Collection.ToArray();

                    foreach (Delegate d in delegates)
                    {
                        // delegates other than the first will be passed the transformed object.

                        if (d != null)
                        {
                            // The caller's args array is overwritten. For delegates f then g and
                            // args (x, y), the calls are f(x, y) giving a, then g(a, y), and g's
                            // result is returned.
                            args[0] = transformable;
                            transformable = d.Method.Invoke(d.Target, args);
                        }
                    }
                }
                return transformable;
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                _Collection.Clear();
            }
        }
    }
}
