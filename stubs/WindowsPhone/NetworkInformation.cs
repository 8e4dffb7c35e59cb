// Stand-in for the phone's Microsoft.Phone.Net.NetworkInformation: network availability and the
// network interfaces (a Wi-Fi one and a cellular one), read from the phone stand-in
// (PhoneStandIn.Device.NetworkAvailable and WiFiConnected).
using System.Collections;
using System.Collections.Generic;
using PhoneStandIn;

namespace Microsoft.Phone.Net.NetworkInformation
{
    public enum NetworkInterfaceType
    {
        Wireless80211,
        MobileBroadbandGsm
    }

    public enum NetworkInterfaceSubType
    {
        WiFi,
        Cellular_3G
    }

    public enum ConnectState
    {
        Disconnected,
        Connected
    }

    public static class DeviceNetworkInformation
    {
        public static bool IsNetworkAvailable
        {
            get { return Device.NetworkAvailable; }
        }
    }

    public sealed class NetworkInterfaceInfo
    {
        internal NetworkInterfaceInfo(NetworkInterfaceType type, NetworkInterfaceSubType subtype, bool connected)
        {
            InterfaceType = type;
            InterfaceSubtype = subtype;
            InterfaceState = connected ? ConnectState.Connected : ConnectState.Disconnected;
        }

        public NetworkInterfaceType InterfaceType { get; private set; }
        public NetworkInterfaceSubType InterfaceSubtype { get; private set; }
        public ConnectState InterfaceState { get; private set; }
    }

    public sealed class NetworkInterfaceList : IEnumerable<NetworkInterfaceInfo>
    {
        private readonly List<NetworkInterfaceInfo> interfaces = new List<NetworkInterfaceInfo>();

        public NetworkInterfaceList()
        {
            bool network = Device.NetworkAvailable, wifi = Device.WiFiConnected;
            interfaces.Add(new NetworkInterfaceInfo(NetworkInterfaceType.Wireless80211, NetworkInterfaceSubType.WiFi, network && wifi));
            interfaces.Add(new NetworkInterfaceInfo(NetworkInterfaceType.MobileBroadbandGsm, NetworkInterfaceSubType.Cellular_3G, network && !wifi));
        }

        public IEnumerator<NetworkInterfaceInfo> GetEnumerator()
        {
            return interfaces.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
