// Stand-in for the phone's Microsoft.Phone.Shell.PhoneApplicationService: the application's lifetime
// object (Launching, raised by the host through RaiseLaunching) and its idle detection mode.
using System;

namespace Microsoft.Phone.Shell
{
    public enum IdleDetectionMode
    {
        Enabled,
        Disabled
    }

    public sealed class LaunchingEventArgs : EventArgs
    {
    }

    public sealed class PhoneApplicationService
    {
        public PhoneApplicationService()
        {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }

        public event EventHandler<LaunchingEventArgs> Launching;

        public IdleDetectionMode UserIdleDetectionMode { get; set; }

        /// <summary>Stand-in only: the phone starting the application.</summary>
        public void RaiseLaunching()
        {
            EventHandler<LaunchingEventArgs> launching = Launching;
            if (launching != null)
                launching(this, new LaunchingEventArgs());
        }
    }
}
