using System.Collections.Generic;
using TELTANEX.VALRIBEX.Storage.Interfaces;

namespace TELTANEX.VALRIBEX.Storage.AVB
{
    public class AvbChannelGroup
    {
        #region Fields

        private string _name;
        private List<IEthernetAVBChannel> _channels;
        private List<AvbChannelGroup> _groups;
        #endregion

        #region Initialization

        /// <summary>
        /// Creates a new Channel Group object that stores 
        /// EthernetAVBChannels and channel group info.  This 
        /// is mostly for display purposes. 
        /// </summary>
        /// <param name="name">The display name of the channel group</param>
        /// <param name="groups">The sub-groups to add in to the group</param>
        public AvbChannelGroup(string name, List<AvbChannelGroup> groups)
        {
            // A null or empty name is replaced, so Name is never null or empty.
            if (string.IsNullOrEmpty(name))
            {
                name = "No Group Name Specified";
            }
            this._name = name;
            
            if (groups == null)
            {
                groups = new List<AvbChannelGroup>();
            }

            // A group built from sub-groups starts with no channels of its own.
            _channels = new List<IEthernetAVBChannel>();
            // The caller's list is stored as is, not copied, so later changes to it through either
            // reference show up in Groups.
            _groups = groups;
        }

        public AvbChannelGroup(string name, IEnumerable<IEthernetAVBChannel> channels)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = "No Group Name Specified";
            }
            this._name = name;

            if (channels == null)
            {
                channels = new List<IEthernetAVBChannel>();
            }

            // Channels are copied into a new list, so later changes to the source sequence do not
            // affect this group.
            _channels = new List<IEthernetAVBChannel>(channels);
            _groups = new List<AvbChannelGroup>();

        }
        #endregion

        #region Properties

        public string Name
        {
            get { return this._name; }
        }

        public List<IEthernetAVBChannel> Channels
        {
            get { return this._channels; }
        }

        public List<AvbChannelGroup> Groups
        {
            get { return this._groups; }
        }
        #endregion
    }
}
