/*
 * Registers one shared instance each of the cloud, media album and transfer services, and the
 * start navigation object, with the MvvmCross service locator when the application object is
 * built, so view models can fetch them by interface.
 */
namespace Photo2Cloud.Core
{
	using Cirrious.MvvmCross.Application;
	using Cirrious.MvvmCross.Exceptions;
	using Cirrious.MvvmCross.ExtensionMethods;
	using Cirrious.MvvmCross.Interfaces.ServiceProvider;
	using Cirrious.MvvmCross.Interfaces.ViewModels;
	using Cirrious.MvvmCross.IoC;
	using Photo2Cloud.Core.ApplicationObjects;
	using Photo2Cloud.Core.Interfaces;
	using Photo2Cloud.Core.Models;

	public class App
		: MvxApplication
		, IMvxServiceProducer<IMvxStartNavigation>
		, IMvxServiceProducer<ICloudService>
		, IMvxServiceProducer<ITransferService>
		, IMvxServiceProducer<IMediaAlbumService>
	{
		public App()
		{
			// Each service is registered as a single instance, so every consumer calling
			// GetService gets the same object and state.
			var cs = new CloudService();
			this.RegisterServiceInstance<ICloudService>(cs);

			var mac = new MediaAlbumService();
			this.RegisterServiceInstance<IMediaAlbumService>(mac);

			var cts = new TransferService();
			this.RegisterServiceInstance<ITransferService>(cts);

			var startApplicationObject = new StartApplicationObject();
			this.RegisterServiceInstance<IMvxStartNavigation>(startApplicationObject);
		}
	}
}
