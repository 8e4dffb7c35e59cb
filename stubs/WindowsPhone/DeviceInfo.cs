// Stand-in for the phone's Microsoft.Phone.Info.DeviceStatus: the power source, read from the phone
// stand-in (PhoneStandIn.Device.ExternalPower).
using PhoneStandIn;

namespace Microsoft.Phone.Info
{
    public enum PowerSource
    {
        Battery,
        External
    }

    public static class DeviceStatus
    {
        public static PowerSource PowerSource
        {
            get { return Device.ExternalPower ? PowerSource.External : PowerSource.Battery; }
        }
    }
}
