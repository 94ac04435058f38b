// Readdressing on the device stand-in (DeviceStandIn.cs; stands in for a HiQnet device on the network): a SetAddress
// for this device's serial number moves the node to the new HiQnet address, and to the IP address of the message's
// network info, as a device takes the address DiscoveryManager.ReaddressDevice sends: the node leaves the network
// and comes back there with its state, and the program finds it again by its disco.
using System.Collections;
using System.Threading;
using TELTANEX.VALRIBEX.Networking;

namespace Stub.DeviceStandIn
{
    public partial class DeviceStandIn
    {
        partial void StartAddress()
        {
            _messaging.ReceiveSetAddress += ReceiveSetAddress;
        }

        private void ReceiveSetAddress(byte[] serialNumber, ushort newAddress, NETWORK_ID netId, INetInfo netInfo, IQNetAddress dest, IQNetAddress src, ushort flags)
        {
            if (!StructuralComparisons.StructuralEqualityComparer.Equals(serialNumber, _guid))
                return;
            TCPIPNetworkInfo tcp = netInfo as TCPIPNetworkInfo;
            string ip = (tcp != null) ? tcp.IPAddr.ToString() : Router.NetworkPrefs.LoopbackAddress;
            string peer = Router.NetworkPrefs.BroadcastAddress;
            Log("set address {0} {1} from {2}", newAddress, ip, src);
            // off the messaging's thread, which Stop waits for
            new Thread(() => Move(newAddress, ip, peer)).Start();
        }

        private void Move(ushort newAddress, string ip, string peer)
        {
            Stop();
            // _node is readonly in DeviceStandIn.cs: the one field a new address changes
            _node = newAddress;
            System.Exception failed = Start(ip, peer);
            Log(failed == null ? "node {0} on {1}" : "node {0} on {1} failed: " + failed.Message, newAddress, ip);
        }
    }
}
