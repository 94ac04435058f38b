using System;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The network preferences, kept in the &lt;NetworkPreferences&gt; element of Preferences.xml. By default the program
    /// starts offline, answers at HiQnet address 0xFF00 (above the addresses the venue gives its devices) and, when it
    /// goes online, uses the loopback adapter 127.0.0.1 (the code's "All Adapters" would take every adapter).
    /// </summary>
    public class NetworkPreferences : INetworkPreferences
    {
        public NetworkPreferences()
        {
            AppIQNetAddrInfo = 0xFF00;
            AppGuid = Guid.NewGuid();
            MeterSubscriptionRate = 500;
            ConnectionTimeout = 5;
            ComPortInfo = new List<string>();
            USB20VendorID = new List<string>();
            USB20ProductID = new List<string>();
            USB20VersionNumber = new List<string>();
            EthernetInfo = new List<string>();
            ProxyInfo = new List<string>();
            BroadcastAddress = "255.255.255.255";
            LoopbackAddress = "127.0.0.1";
        }

        public ushort AppIQNetAddrInfo { get; set; }
        public Guid AppGuid { get; set; }
        public bool GoOnlineCheckedInfo { get; set; }
        public bool Tracing { get; set; }
        public bool VenueView_AutoPopulateOnDisco { get; set; }
        public int MeterSubscriptionRate { get; set; }
        public List<string> ComPortInfo { get; set; }
        public List<string> USB20VendorID { get; set; }
        public List<string> USB20ProductID { get; set; }
        public List<string> USB20VersionNumber { get; set; }
        public List<string> EthernetInfo { get; set; }
        public bool UseHiQnetListener { get; set; }
        public int ConnectionTimeout { get; set; }
        public List<string> ProxyInfo { get; set; }
        /// <summary>
        /// Where HiQnet broadcasts (discovery, address negotiation) are sent.
        /// </summary>
        public string BroadcastAddress { get; set; }
        /// <summary>
        /// The address the loopback adapter is listed with among the network adapters.
        /// </summary>
        public string LoopbackAddress { get; set; }
        /// <summary>
        /// Only the loopback adapter is listed, and address negotiation runs on it (not on the others).
        /// </summary>
        public bool LoopbackOnly { get; set; }

        IEnumerable<string> INetworkPreferences.ComPortInfo { get { return ComPortInfo; } }
        /// <summary>
        /// The adapters to open; none listed means the loopback adapter (at the address it is listed with).
        /// </summary>
        IEnumerable<string> INetworkPreferences.EthernetInfo
        {
            get { return EthernetInfo.Count > 0 ? EthernetInfo : new List<string>(new string[] { LoopbackAddress }); }
        }
    }
}
