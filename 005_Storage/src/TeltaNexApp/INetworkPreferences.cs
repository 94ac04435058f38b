using System;
using System.Collections.Generic;

namespace TELTANEX.VALRIBEX.TeltaNexApp
{
    /// <summary>
    /// The program's network settings that discovery and the device tree read.
    /// </summary>
    public interface INetworkPreferences
    {
        ushort AppIQNetAddrInfo { get; }
        Guid AppGuid { get; }
        bool GoOnlineCheckedInfo { get; }
        bool Tracing { get; }
        bool VenueView_AutoPopulateOnDisco { get; }
        int MeterSubscriptionRate { get; }
        IEnumerable<string> ComPortInfo { get; }
        List<string> USB20VendorID { get; }
        List<string> USB20ProductID { get; }
        List<string> USB20VersionNumber { get; }
        IEnumerable<string> EthernetInfo { get; }
        bool UseHiQnetListener { get; }
        int ConnectionTimeout { get; }
        List<string> ProxyInfo { get; }
        string BroadcastAddress { get; }
        string LoopbackAddress { get; }
        bool LoopbackOnly { get; }
    }
}
