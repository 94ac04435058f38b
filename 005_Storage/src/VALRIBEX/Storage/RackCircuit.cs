/*
 * Holds one rack circuit's bandpass channels, keyed by channel index, and pairs each of them with
 * a bandpass supplied from elsewhere. The constructor builds one untyped channel per ChannelData;
 * the ConfigureChannels overloads can later change channels in place or add new ones. The
 * Associate overloads find a target channel by type, index, instance or device and channel name,
 * then share one type check that a None-typed channel passes by taking the incoming type.
 * Selection changes raise CircuitChanged. A subscription to the node manager keeps device ids
 * current until Dispose removes it.
 */
using System.Collections.Generic;
using System.Linq;

namespace TELTANEX.VALRIBEX.Storage
{
    public class RackCircuit : ICircuit, System.IDisposable
    {
        /// <summary>
        /// Channel index to bandpass, filled only through ConfigureChannels; every lookup below
        /// reads this map.
        /// </summary>
        private Dictionary<int, RackBandpass> _bandpasses;

        private event CircuitStateChangedDelegate _circuitChanged;

        /// <summary>
        /// The dictionary must exist before ConfigureChannels runs, because that call adds one
        /// None-typed bandpass per channel (indices 0 to n-1).
        /// </summary>
        public RackCircuit(string containerPath, int id, List<ChannelData> channelData)
        {
            _bandpasses = new Dictionary<int, RackBandpass>();

            ContainerPath = containerPath;
            Id = id;
            ConfigureChannels(channelData);

            NodeCollectionManager.Instance.NodeAddressChanged += Instance_NodeAddressChanged;
        }

        /// <summary>
        /// Builds a new list on each call, sorted by key, so keys 2, 0, 1 come back as 0, 1, 2;
        /// editing the list does not change the circuit.
        /// </summary>
        public List<IBandpass> Bandpasses
        {
            get
            {
                List<IBandpass> bandposses = new List<IBandpass>();
                foreach (int key in _bandpasses.Keys.OrderBy(k => k))
                {
                    bandposses.Add(_bandpasses[key]);
                }
                return bandposses;
            }
        }

        public string ContainerPath
        {
            get;
            private set;
        }

        public event CircuitStateChangedDelegate CircuitChanged
        {
            add { _circuitChanged += value; }
            remove { _circuitChanged -= value; }
        }

        public bool HasAssociatedBandpasses
        {
            get { return _bandpasses.Any(item => item.Value.HasAssociation); }
        }

        public bool HasUnassociatedBandpasses
        {
            get { return UnassociatedBandpasses.Count > 0; }
        }

        public int Id
        {
            get;
            set;
        }

        public bool IsSelected
        {
            get;
            set;
        }

        public int NumberOfBandpasses
        {
            get { return _bandpasses.Count; }
        }

        /// <summary>
        /// Unlike Bandpasses, this keeps dictionary enumeration order and does not sort by index.
        /// </summary>
        public List<IBandpass> UnassociatedBandpasses
        {
            get
            {
                List<IBandpass> bandpasses = new List<IBandpass>();
                foreach (var bandpass in _bandpasses.Values)
                {
                    if (!bandpass.HasAssociation)
                    {
                        bandpasses.Add(bandpass);
                    }
                }
                return bandpasses;
            }
        }

        /// <summary>
        /// Picks the first free channel whose type equals the incoming type, so a None-typed
        /// channel is chosen only for a None-typed bandpass; returns null when no channel
        /// qualifies.
        /// </summary>
        public IBandpass Associate(IBandpass bandpass)
        {
            IBandpass assoc = GetUnassociatedBandpass(bandpass.Type);
            if ((assoc != null) && (AssociateBandpass((RackBandpass)assoc, bandpass)))
            {
                return assoc;
            }

            return null;
        }

        /// <summary>
        /// A missing index returns null; an untyped channel at that index takes the incoming type
        /// before the check.
        /// </summary>
        public IBandpass Associate(int index, IBandpass bandpass)
        {
            if (_bandpasses.ContainsKey(index))
            {
                IBandpass assoc = _bandpasses[index];
                if (AssociateBandpass((RackBandpass)assoc, bandpass))
                {
                    return assoc;
                }
            }

            return null;
        }

        /// <summary>
        /// Refuses any bandpass that is not one of this circuit's own instances.
        /// </summary>
        public bool Associate(IBandpass bandpass, IBandpass assocBandpass)
        {
            if (ContainsBandpass(bandpass))
            {
                return AssociateBandpass((RackBandpass)bandpass, assocBandpass);
            }

            return false;
        }

        /// <summary>
        /// Overwrites the matched channel's type with the incoming one, so the type check in
        /// AssociateBandpass always passes here.
        /// </summary>
        public bool Associate(ChannelData channel, IBandpass bandpass)
        {
            RackBandpass assoc = GetBandpass(channel);
            if (assoc != null)
            {
                assoc.Type = bandpass.Type;
                return Associate(assoc, bandpass);
            }

            return false;
        }

        /// <summary>
        /// A None-typed channel adopts the incoming type first and then always matches. A channel
        /// with a different non-None type is left unchanged and returns false.
        /// </summary>
        private bool AssociateBandpass(RackBandpass bandpass, IBandpass assocBandpass)
        {
            if (bandpass.Type == BandpassChannelTypes.None)
            {
                bandpass.Type = assocBandpass.Type;
            }

            if (bandpass.Type == assocBandpass.Type)
            {
                bandpass.Associate(assocBandpass);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every channel starts as None so that its first association can set its type.
        /// </summary>
        private void ConfigureChannels(List<ChannelData> channelData)
        {
            List<string> config = new List<string>();
            for (int i = 0; i < channelData.Count; i++)
            {
                config.Add(BandpassChannelTypes.None.ToString());
            }

            ConfigureChannels(config, channelData);
        }

        /// <summary>
        /// Does nothing when the two lists differ in length or are empty; entry i of config goes to
        /// channel i.
        /// </summary>
        public void ConfigureChannels(List<string> config, List<ChannelData> channelData)
        {
            if ((config.Count == channelData.Count) && (config.Count > 0))
            {
                for (int i = 0; i < config.Count; i++)
                {
                    ConfigureChannels(i, config[i], channelData[i]);
                }
            }
        }

        /// <summary>
        /// An existing index is reconfigured in place, so references held elsewhere stay valid; an
        /// unknown index adds a new bandpass.
        /// </summary>
        public void ConfigureChannels(int channelIndex, string config, ChannelData channelData)
        {
            if (_bandpasses.ContainsKey(channelIndex))
            {
                _bandpasses[channelIndex].Reconfigure(channelData, config);
            }
            else
            {
                _bandpasses.Add(channelIndex, new RackBandpass(ContainerPath, channelData, channelIndex, config));
            }
        }

        public bool ContainsBandpass(IBandpass bandpass)
        {
            return bandpass is RackBandpass && _bandpasses.ContainsValue((RackBandpass)bandpass);
        }

        /// <summary>
        /// Copies come out in dictionary enumeration order, not sorted by index.
        /// </summary>
        public List<BandpassCopy> CopyChannels()
        {
            List<BandpassCopy> copies = new List<BandpassCopy>();
            foreach (RackBandpass bp in _bandpasses.Values)
            {
                copies.Add(bp.Copy());
            }

            return copies;
        }

        /// <summary>
        /// Unsubscribing matters because the node manager singleton would otherwise keep this
        /// circuit reachable and keep rewriting its device ids.
        /// </summary>
        public void Dispose()
        {
            foreach (var entry in _bandpasses)
            {
                entry.Value.Unassociate();
            }

            NodeCollectionManager.Instance.NodeAddressChanged -= Instance_NodeAddressChanged;
        }

        public IBandpass GetBandpass(int index)
        {
            if (_bandpasses.ContainsKey(index))
            {
                return _bandpasses[index];
            }

            return null;
        }

        /// <summary>
        /// Both DeviceId and ChannelName must match; the first match wins.
        /// </summary>
        public RackBandpass GetBandpass(ChannelData channelData)
        {
            foreach (var pass in _bandpasses)
            {
                if (pass.Value.ChannelData.DeviceId == channelData.DeviceId &&
                    pass.Value.ChannelData.ChannelName == channelData.ChannelName)
                {
                    return pass.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first match in enumeration order, which need not be the lowest index.
        /// </summary>
        public IBandpass GetUnassociatedBandpass(BandpassChannelTypes type)
        {
            foreach (var pass in _bandpasses)
            {
                if (pass.Value.Type == type && !pass.Value.HasAssociation)
                {
                    return pass.Value;
                }
            }
            return null;
        }

        public bool HasAssociation(int index)
        {
            return _bandpasses.ContainsKey(index) && _bandpasses[index].HasAssociation;
        }

        public bool HasUnassociatedType(BandpassChannelTypes type)
        {
            return GetUnassociatedBandpass(type) != null;
        }

        /// <summary>
        /// Uses UnassociateNotify, whereas Dispose uses Unassociate.
        /// </summary>
        public void RemoveAllAssociations()
        {
            foreach (var bp in _bandpasses)
            {
                bp.Value.UnassociateNotify();
            }
        }

        public void RemoveAssociation(int index)
        {
            if (_bandpasses.ContainsKey(index))
            {
                _bandpasses[index].UnassociateNotify();
            }
        }

        /// <summary>
        /// Raises CircuitChanged even when the circuit is already selected.
        /// </summary>
        public void Select()
        {
            IsSelected = true;
            if (_circuitChanged != null)
            {
                _circuitChanged(this);
            }
        }

        public void Unselect()
        {
            IsSelected = false;
            if (_circuitChanged != null)
            {
                _circuitChanged(this);
            }
        }

        /// <summary>
        /// Keeps GetBandpass(ChannelData) matching after a node is renumbered: channels on node 5
        /// become node 9 when old is 5 and new is 9.
        /// </summary>
        private void Instance_NodeAddressChanged(ushort nodeAddressOld, ushort nodeAddressNew)
        {
            foreach (RackBandpass bp in _bandpasses.Values)
            {
                if (bp.ChannelData.DeviceId == nodeAddressOld)
                {
                    bp.ChannelData.DeviceId = nodeAddressNew;
                }
            }
        }
    }
}
