using System;
using System.Collections;

namespace TELTANEX.VALRIBEX.Storage {
    /// <summary>
    /// ChannelCollection Class
    /// </summary>
    /// <remarks>This is the <a href="http://en.wikipedia.org/wiki/Collection_Class">collection
    /// class</a> for the Channel.</remarks>
    public class ChannelCollection {
        /// <summary>
        /// Channels are keyed by the pair Number and Type. Add keeps at most one entry per pair,
        /// and every lookup here matches on that pair, never on the Channel instance.
        /// </summary>
        private ArrayList _Collection;

        /// <summary>
        /// ChannelCollection() Constructor
        /// </summary>
        public ChannelCollection() {
            _Collection = new ArrayList();
        }
        /// <summary>
        /// ChannelCollection(cc) Constructor
        /// </summary>
        /// <param name="cc"></param>
        public ChannelCollection(ChannelCollection cc) {
            _Collection = new ArrayList();
            // Each entry goes through Add. The new collection holds the same Channel objects as
            // cc, not copies, so changes to a Channel show in both.
            foreach (Channel c in cc.Collection)
                Add(c);
        }
        /// <summary>
        /// ChannelCollection.Clear()
        /// </summary>
        /// <remarks>Clears the ChannelCollection.</remarks>
        public void Clear() {
            _Collection.Clear();
        }
        /// <summary>
        /// ChannelCollection.Count
        /// </summary>
        public int Count {
            get {
                return _Collection.Count;
            }
        }
        /// <summary>
        /// ChannelCollection.Contains(Number, Type)
        /// </summary>
        /// <remarks>Checks to see if a channel is in the ChannelCollection by the specified number and type.</remarks>
        /// <param name="Number"></param>
        /// <param name="Type"></param>
        /// <returns>Boolean indicating whether the ChannelCollection contains the number and type.</returns>
        public bool Contains(int Number, eChannelType Type) {
            foreach (Channel c in _Collection)
                if (c.Number == Number && c.Type == Type)
                    return true;
            return false;
        }
        /// <summary>
        /// ChannelCollection.Remove(Channel rc)
        /// </summary>
        /// <remarks>Removes a channel from the ChannelCollection.</remarks>
        /// <param name="rc"></param>
        public void Remove(Channel rc) {
            // index counts the entries ahead of the first match. Only that entry is removed, and
            // rc only has to share its Number and Type. A channel that is not present is ignored.
            int index = 0;
            bool found = false;
            foreach (Channel c in _Collection) {
                if (rc.Number == c.Number && rc.Type == c.Type) {
                    found = true;
                    break;
                }
                index++;
            }
            if (found)
                _Collection.RemoveAt(index);
        }
        /// <summary>
        /// ChannelCollection.Replace(Channel c)
        /// </summary>
        /// <remarks>Replaces a channel in the ChannelCollection with a specified channel.</remarks>
        /// <param name="c"></param>
        public void Replace(Channel c) {
            if (!Contains(c.Number, c.Type))
                throw new Exception("Can't replace nonexsistant Channel");
            // Remove must run before Add, or Add would throw on the duplicate. The replacement is
            // appended, so the channel moves to the end of the list.
            Remove(c);
            Add(c);
        }
        /// <summary>
        /// ChannelCollection.Add(Channel c)
        /// </summary>
        /// <remarks>Adds a channel to the ChannelCollection.</remarks>
        /// <param name="c"></param>
        public void Add(Channel c) {
            if (Contains(c.Number, c.Type))
                throw new Exception("Can't add duplicate Channel");
            _Collection.Add(c);
        }
        /// <summary>
        /// ChannelCollection.AddOrReplace(Channel c)
        /// </summary>
        /// <remarks>Adds or replaces a Channle to the ChannelCollection, depending on if the channel already exists.</remarks>		
        /// <param name="c"></param>
        public void AddOrReplace(Channel c) {
            // A new channel is appended, and an existing one is replaced through Replace, so it
            // also moves to the end.
            if (!Contains(c.Number, c.Type))
                Add(c);
            else
                Replace(c);
        }
        /// <summary>
        /// ChannelCollection.SetChannelSV(Number, ChType, SvType, Csv)
        /// </summary>
        /// <remarks>Sets a ChannelSV of a Channel by its type.</remarks>			
        /// <param name="Number"></param>
        /// <param name="ChType"></param>
        /// <param name="SvType"></param>
        /// <param name="Csv"></param>
        public void SetChannelSV(int Number, eChannelType ChType, eChannelSvType SvType, ChannelSV Csv) {
            // The indexer returns null for a missing channel, so this check comes first.
            if (!Contains(Number, ChType))
                throw new Exception("Channel must exist");
            Channel c = this[Number, ChType];
            SetIt(SvType, Csv, c);
        }
        /// <summary>
        /// An eChannelSvType not listed here leaves the channel unchanged without any error.
        /// </summary>
        private void SetIt(eChannelSvType Type, ChannelSV Csv, Channel c) {
            switch (Type) {
                case eChannelSvType.Gain:
                    c.Gain = Csv;
                    break;
                case eChannelSvType.Meter:
                    c.Meter = Csv;
                    break;
                case eChannelSvType.Mute:
                    c.Mute = Csv;
                    break;
                case eChannelSvType.Solo:
                    c.Solo = Csv;
                    break;
                case eChannelSvType.Delay:
                    c.Delay = Csv;
                    break;
                case eChannelSvType.AC:
                    c.AC = Csv;
                    break;
                case eChannelSvType.Load:
                    c.Load = Csv;
                    break;
                case eChannelSvType.Thermal:
                    c.Thermal = Csv;
                    break;
            }
        }

        /// <summary>
        /// ChannelCollection[Number, Type]
        /// </summary>
        /// <remarks>Gets the Channel by its number and type.</remarks>
        /// <param name="Number"></param>
        /// <param name="Type"></param>
        public Channel this[int Number, eChannelType Type] {
            get {
                foreach (Channel c in _Collection)
                    if (c.Number == Number && c.Type == Type)
                        return c;
                return null;
            }
        }
        /// <summary>
        /// ChannelCollection.Collection
        /// </summary>
        public ArrayList Collection {
            get {
                // This returns the live list. Items added through it bypass the duplicate check in
                // Add.
                return _Collection;
            }
        }
        /// <summary>
        ///  ChannelCollection.GetEnumerator()
        /// </summary>
        public IEnumerator GetEnumerator() {
            return _Collection.GetEnumerator();
        }
    }
}
