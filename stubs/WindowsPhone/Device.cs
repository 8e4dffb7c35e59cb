// Stand-in for the phone itself: the device state that the network, power and status APIs report
// (settable, default: network available, Wi-Fi connected, external power), and the screen on
// which message boxes and launched tasks appear (printed, and reported to listeners).
using System;

namespace PhoneStandIn
{
    public static class Device
    {
        public static bool NetworkAvailable = true;
        public static bool WiFiConnected = true;
        public static bool ExternalPower = true;

        /// <summary>Raised with every text that the phone shows.</summary>
        public static event Action<string> Shown;

        public static void Show(string text)
        {
            Console.WriteLine(text);
            Action<string> shown = Shown;
            if (shown != null)
                shown(text);
        }
    }
}
