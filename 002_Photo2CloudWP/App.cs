using System.Windows;
using Cirrious.MvvmCross.ExtensionMethods;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using Cirrious.MvvmCross.Interfaces.ViewModels;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Photo2Cloud.Core.Interfaces;

namespace Photo2Cloud.WP
{
    /// <summary>
    /// The application class that the phone starts: it makes the MvvmCross setup (which creates
    /// Photo2Cloud.Core.App and its services), reads the licence and hands it to the transfer
    /// service, and starts navigation when the phone raises Launching.
    /// </summary>
    public class App : Application, IMvxServiceConsumer<IMvxStartNavigation>, IMvxServiceConsumer<ITransferService>
    {
        public PhoneApplicationFrame RootFrame { get; private set; }

        /// <summary>
        /// Read once from the store's licence; the About page and the transfer service use it.
        /// </summary>
        public bool IsTrial { get; private set; }

        public App()
        {
            RootFrame = new PhoneApplicationFrame();

            var setup = new Setup(RootFrame);
            setup.Initialize();

            IsTrial = new LicenseInformation().IsTrial();
            this.GetService<ITransferService>().IsTrial = IsTrial;

            var lifetime = new PhoneApplicationService();
            lifetime.Launching += Application_Launching;
            ApplicationLifetimeObjects.Add(lifetime);
        }

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            this.GetService<IMvxStartNavigation>().Start();
        }
    }
}
