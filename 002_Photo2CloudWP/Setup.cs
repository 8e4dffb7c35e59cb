using Cirrious.MvvmCross.Application;
using Cirrious.MvvmCross.WindowsPhone.Platform;
using Microsoft.Phone.Controls;

namespace Photo2Cloud.WP
{
    /// <summary>
    /// The MvvmCross setup of the phone project: the core application shown in the root frame.
    /// </summary>
    public class Setup : MvxBaseWindowsPhoneSetup
    {
        public Setup(PhoneApplicationFrame rootFrame)
            : base(rootFrame)
        {
        }

        protected override MvxApplication CreateApp()
        {
            return new Photo2Cloud.Core.App();
        }
    }
}
