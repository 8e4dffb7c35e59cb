// Stand-in for Cirrious.MvvmCross.WindowsPhone.Platform.MvxBaseWindowsPhoneSetup: creates the core
// application and shows navigation in the phone's root frame.
using Cirrious.MvvmCross.Application;
using Cirrious.MvvmCross.ViewModels;
using Microsoft.Phone.Controls;

namespace Cirrious.MvvmCross.WindowsPhone.Platform
{
    public abstract class MvxBaseWindowsPhoneSetup
    {
        private readonly PhoneApplicationFrame _rootFrame;

        protected MvxBaseWindowsPhoneSetup(PhoneApplicationFrame rootFrame)
        {
            _rootFrame = rootFrame;
        }

        public void Initialize()
        {
            MvxApplicationObject.Frame = _rootFrame;
            CreateApp();
        }

        protected abstract MvxApplication CreateApp();
    }
}
