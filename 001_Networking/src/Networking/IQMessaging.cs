/*
 * Buffers received SV sets between processing passes so that, for each combination of source,
 * destination and value IDs, only the latest set is kept. Two dictionaries hold these sets: one
 * for plain SV arrays and one for per-object SV lists. Each dictionary is keyed by a string built
 * from the addresses and the IDs in hex. The Add methods store or replace entries, and
 * ProcessSVsIntoStorage passes every buffered set whose array is non-null to the IQMessaging raise
 * methods, then empties both dictionaries. All public methods lock on the container, and once
 * Dispose nulls the messaging reference, adds and processing do nothing.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;

namespace TELTANEX.VALRIBEX.Networking
{
    public class MeterDataContainer : IDisposable
    {
        /// <summary>
        /// Receives the buffered sets when they are processed; it is null after Dispose, which
        /// turns the Add and Process methods into no-ops.
        /// </summary>
        private IQMessaging _messaging;
        #region Array Keys

        /// <summary>
        /// Appends the array length and then each element's ID, all as uppercase hex padded to at
        /// least four digits, so arrays with the same IDs in the same order give the same text.
        /// Example: IDs 16 and 171 give "0002001000AB", and a null or empty array gives "0000".
        /// </summary>
        public static void GenSVsKey(StringBuilder sb, SV_DATA_VAL[] sVs)
        {
            int sVslength = sVs == null ? 0 : sVs.Length;

            sb.Append(sVslength.ToString("X4"));
            for (int i = 0; i < sVslength; i++)
            {
                sb.Append(sVs[i].ID.ToString("X4"));
            }
        }
        #endregion

        /// <summary>
        /// Keyed by the sets' Key text; a newer set with an equal key overwrites the older one, so
        /// only the latest survives until the next processing pass.
        /// </summary>
        private Dictionary<string, MultiSvSetData> _multiSvSet = new Dictionary<string, MultiSvSetData>();
        private Dictionary<string, MultiObjectSvSetData> _multiObjectSvSet = new Dictionary<string, MultiObjectSvSetData>();

        #region Inner Classes

        /// <summary>
        /// Snapshot of one received flat SV set; its key is computed once in the constructor, and
        /// no member here changes the fields afterwards.
        /// </summary>
        private class MultiSvSetData
        {
            private SV_DATA_VAL[] _sVs;
            private IQNetAddress _dest;
            private IQNetAddress _src;
            private UInt16 _flags;
            private string _key;

            #region Accessors
            public SV_DATA_VAL[] SVs
            {
                get { return _sVs; }
            }

            public IQNetAddress Dest
            {
                get { return _dest; }
            }

            public IQNetAddress Src
            {
                get { return _src; }
            }

            public ushort Flags
            {
                get { return _flags; }
            }

            public string Key
            {
                get { return _key; }
            }
            #endregion

            public MultiSvSetData(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, UInt16 Flags)
            {
                _sVs = SVs;
                _dest = Dest;
                _src = Src;
                _flags = Flags;
                _key = GenerateKey();
            }

            /// <summary>
            /// The key is the source text, then the destination text, then the SV key. Flags is
            /// left out, so sets that differ only in flags replace each other.
            /// </summary>
            private string GenerateKey()
            {
                StringBuilder keyBuilder = new StringBuilder();

                keyBuilder.Append(_src.ToString());
                keyBuilder.Append(_dest.ToString());

                MeterDataContainer.GenSVsKey(keyBuilder, _sVs);

                return keyBuilder.ToString();
            }
        }

        private class MultiObjectSvSetData
        {
            private OBJ_SV_LIST[] _sVs;
            private IQNetAddress _dest;
            private IQNetAddress _src;
            private UInt16 _flags;
            private string _key;

            #region Accessors
            public OBJ_SV_LIST[] SVs
            {
                get { return _sVs; }
            }

            public IQNetAddress Dest
            {
                get { return _dest; }
            }

            public IQNetAddress Src
            {
                get { return _src; }
            }

            public ushort Flags
            {
                get { return _flags; }
            }

            public string Key
            {
                get { return _key; }
            }
            #endregion

            public MultiObjectSvSetData(OBJ_SV_LIST[] SVs, IQNetAddress Dest, IQNetAddress Src, UInt16 Flags)
            {
                _sVs = SVs;
                _dest = Dest;
                _src = Src;
                _flags = Flags;
                _key = GenerateKey();
            }

            /// <summary>
            /// Same layout as the flat key, except that each object adds its address in at least
            /// six hex digits followed by its own SV list key. Example: one object at address
            /// 0x1234 holding ID 5 adds "0001", "001234", "0001", "0005" after the address texts.
            /// </summary>
            private string GenerateKey()
            {
                StringBuilder keyBuilder = new StringBuilder();

                keyBuilder.Append(_src.ToString());
                keyBuilder.Append(_dest.ToString());

                int sVslength = _sVs == null ? 0 : _sVs.Length;

                keyBuilder.Append(sVslength.ToString("X4"));
                for (int i = 0; i < sVslength; i++)
                {
                    keyBuilder.Append(_sVs[i].ObjAddress.ToString("X6"));
                    MeterDataContainer.GenSVsKey(keyBuilder, _sVs[i].SvList);
                }

                return keyBuilder.ToString();
            }
        }
        #endregion

        public MeterDataContainer(IQMessaging messaging)
        {
            _messaging = messaging;
        }

        #region Process Methods

        public void AddReceiveMultiSvSet(SV_DATA_VAL[] SVs, IQNetAddress Dest, IQNetAddress Src, UInt16 Flags)
        {
            lock (this)
            {
                // Skipped after Dispose, so sets that arrive late are dropped rather than stored.
                if( _messaging != null )
                {
                    MultiSvSetData multiSvSetData = new MultiSvSetData(SVs, Dest, Src, Flags);
                    _multiSvSet[multiSvSetData.Key] = multiSvSetData;
                }
            }
        }

        public void AddReceiveMultiObjectSvSet(OBJ_SV_LIST[] SVs, IQNetAddress Dest, IQNetAddress Src, UInt16 Flags)
        {
            lock (this)
            {
                if( _messaging != null )
                {
                    MultiObjectSvSetData multiObjectSvSetData = new MultiObjectSvSetData(SVs, Dest, Src, Flags);
                    _multiObjectSvSet[multiObjectSvSetData.Key] = multiObjectSvSetData;
                }
            }
        }

        /// <summary>
        /// Flat sets are raised before per-object sets. Entries whose array is null are not raised
        /// but are still discarded by Clear. Handlers run while the lock is held, so concurrent Add
        /// calls wait until every handler returns.
        /// </summary>
        public void ProcessSVsIntoStorage()
        {
            lock (this)
            {
                if( _messaging != null )
                {
                    foreach (MultiSvSetData multiSvSetData in _multiSvSet.Values)
                    {
                        if (multiSvSetData.SVs != null)
                        {
                            _messaging.RaiseReceiveMultiSvSet(multiSvSetData.SVs, multiSvSetData.Dest, multiSvSetData.Src, multiSvSetData.Flags);
                        }
                    }

                    foreach (MultiObjectSvSetData multiObjectSvSetData in _multiObjectSvSet.Values)
                    {
                        if (multiObjectSvSetData.SVs != null)
                        {
                            _messaging.RaiseReceiveMultiObjectSvSet(multiObjectSvSetData.SVs, multiObjectSvSetData.Dest, multiObjectSvSetData.Src, multiObjectSvSetData.Flags);
                        }
                    }

                    Clear();
                }
            }
        }

        /// <summary>
        /// Has no lock of its own; its callers here already hold the container lock.
        /// </summary>
        private void Clear()
        {
            _multiSvSet.Clear();
            _multiObjectSvSet.Clear();
        }
        #endregion


        #region IDisposable Members

        /// <summary>
        /// Clears under the same lock as the other methods, so a processing pass already under way
        /// finishes before the buffers are emptied.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                Clear();
                _messaging = null;
            }
        }

        #endregion
    }
}
