using System;
using System.Collections.Generic;
using TELTANEX.VALRIBEX.Storage.Interfaces;
using System.Linq;


namespace TELTANEX.VALRIBEX.Storage.AVB
    {
    // we need to keep a list of streams that can be enumerated in order of slot.
    // The device AVB hardware spec calls for slots to read in order, but they arent always,
    // and not guaranteed in the future, so just to make sure we always enumerate in slot order
    // we keep a dictionary indexed by a ushort (slot) rather than using a list.
    public class AvbSignalList : System.Collections.Generic.IEnumerable<IEthernetAVBSignal>
        {
        protected Dictionary<ushort, IEthernetAVBSignal> _dictionary = null;

        private bool _disposed = false;

        public AvbSignalList(List<IEthernetAVBSignal> signals)
            {
            if (signals == null)
                signals = new List<IEthernetAVBSignal>();
            _dictionary = new Dictionary<ushort, IEthernetAVBSignal>(signals.Count);
            foreach (IEthernetAVBSignal signal in signals)
                {
                if ((signal != null) && (!_dictionary.ContainsKey(signal.Slot)))
                    _dictionary.Add(signal.Slot, signal);
                }
            }

        public System.Collections.Generic.IEnumerator<IEthernetAVBSignal> GetEnumerator()
            {
            return _dictionary.Values.OrderBy(x => x.Slot).GetEnumerator();
            }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
            return _dictionary.Values.OrderBy(x => x.Slot).GetEnumerator();
            }

        public bool TryGetValue(ushort slot, out IEthernetAVBSignal signal)
            {
            return _dictionary.TryGetValue(slot, out signal);
            }

        public void Dispose()
            {
            if (_disposed)
                return;
            foreach (IEthernetAVBSignal signal in _dictionary.Values)
                {
                if (signal is IDisposable)
                    (signal as IDisposable).Dispose();
                }
            _dictionary.Clear();
            _disposed = true;
            }
        }
    }
