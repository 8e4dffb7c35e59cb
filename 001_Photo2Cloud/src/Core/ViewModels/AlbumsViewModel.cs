/*
 * Backs an albums list page that loads albums from the data layer on a thread-pool thread under a
 * lock, then raises change notifications on the main thread and clears the busy flag. Selecting an
 * album stores it and its account on the shared cloud service and navigates to the album page,
 * while the back key clears both and closes. A simple or advanced view toggle is kept in isolated
 * storage settings instead of the database.
 */
namespace Photo2Cloud.Core.ViewModels
{
	using System;
	using System.Threading;
	using System.Windows;
	using System.Windows.Controls;
	using Cirrious.MvvmCross.Commands;
	using Cirrious.MvvmCross.ExtensionMethods;
	using Cirrious.MvvmCross.Interfaces.Commands;
	using Cirrious.MvvmCross.Interfaces.ServiceProvider;
	using Cirrious.MvvmCross.ViewModels;
	using Photo2Cloud.BL;
	using Photo2Cloud.Core.Interfaces;
	using Photo2Cloud.DL;

	public class AlbumsViewModel : MvxViewModel, IMvxServiceConsumer<ICloudService>, IMvxServiceConsumer<ITransferService>
	{
		#region Fields

		/// <summary>
		/// Cleared in Loaded, so the list starts with no selection each time the page loads.
		/// </summary>
		private object _selectedItem = null;

		/// <summary>
		/// Set by Loaded, and until then the empty-list hint stays collapsed even though the list
		/// starts empty.
		/// </summary>
		private bool _loaded;

		private bool _isBusy;

		#endregion

		#region Properties

		public System.Collections.Generic.IEnumerable<Album> Albums
		{
			get { return this._albums; }
		}

		public ICloudService Service
		{
			get { return this.GetService<ICloudService>(); }
		}

		public ITransferService TransferService
		{
			get { return this.GetService<ITransferService>(); }
		}

		#endregion

		#region Methods

		private System.Collections.Generic.List<Album> _albums = new System.Collections.Generic.List<Album>();

		/// <summary>
		/// Serialises the background fetches so overlapping loads assign _albums one at a time.
		/// </summary>
		private readonly object locker = new object();

		private void TransferService_AlbumsRefreshed(object sender, EventArgs e)
		{
			base.InvokeOnMainThread(() =>
										{
											this.IsBusy = true;
										});
			ThreadPool.QueueUserWorkItem(a =>
											 {
												 lock (this.locker)
												 {
													 this._albums = Photo2Cloud.GetAllAlbums();
												 }

												 this.InvokeOnMainThread(this.ResultsAvailable);
											 });
		}

		public object SelectedItem
		{
			get { return _selectedItem; }
			set 
			{
				_selectedItem = value;
				FirePropertyChanged(() => SelectedItem);
			}
		}

		public IMvxCommand LoadedCommand
		{
			get { return new MvxRelayCommand(this.Loaded); }
		}

		public Visibility Label_AddMapping_Visibility
		{
			get
			{
				// The hint shows only after Loaded has run and the list came back empty. For
				// example, _loaded true with 0 albums gives Visible, and 3 albums gives Collapsed.
				if (_albums.Count > 0 || !_loaded)
					return Visibility.Collapsed;
				else
					return Visibility.Visible;
			}
		}

		public bool IsBusy
		{
			get { return _isBusy; }
			set
			{
				_isBusy = value;
				this.FirePropertyChanged(() => IsBusy);
			}
		}

		/// <summary>
		/// Runs from LoadedCommand. It marks busy, fetches albums off the UI thread, then
		/// AlbumsLoaded on the main thread raises notifications and clears busy.
		/// </summary>
		protected void Loaded()
		{
			SelectedItem = null;
			_loaded = true;

			IsBusy = true;

			ThreadPool.QueueUserWorkItem(a =>
			{
				lock (this.locker)
				{
				this._albums = Photo2Cloud.GetAllAlbums();
				}

				this.InvokeOnMainThread(this.AlbumsLoaded);
			});
		}

		public IMvxCommand BackKeyPressCommand
		{
			get { return new MvxRelayCommand(this.BackKeyPress); }
		}

		private void BackKeyPress()
		{
			Service.Account = null;
			Service.Album = null;
			this.RequestClose(this);
		}

		public IMvxCommand SelectionChangedCommand
		{
			get { return new MvxRelayCommand<SelectionChangedEventArgs>(this.SelectionChanged); }
		}

		private void SelectionChanged(SelectionChangedEventArgs args)
		{
			// Only additions are handled, so a deselection, such as SelectedItem being set to
			// null, has no added items and does nothing. The first added item is taken as the
			// album, and its account is looked up by AccountID before navigating.
			if (args.AddedItems.Count > 0)
			{
				Service.Album = (Album)args.AddedItems[0];
				Service.Account = Photo2Cloud.Album_GetAccount(Service.Album.AccountID);

				this.RequestNavigate<SelectAlbumViewModel>();
			}
		}

		public IMvxCommand ChangeViewCommand
		{
			get { return new MvxRelayCommand(this.ChangeView); }
		}

		protected void ChangeView()
		{
			SimpleViewMode = !SimpleViewMode;
		}

		public string ViewText
		{
			get 
			{ 
				if (SimpleViewMode)
					return "switch to advanced view";
				else
					return "switch to basic view";
			}
		}

		public bool SimpleViewMode
		{
			// Defaults to true. When the key is missing it is written as true and true is
			// returned, and a failing read or cast also yields true. Storage errors are swallowed.
			get
			{
				// let's keep this in isolated storage so we dont have to talk to the database
				if (!System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Contains("AlbumsViewSimple"))
				{
					try
					{
						System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Add("AlbumsViewSimple", true);
						System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();
					}
					catch { }
					return true;
				}
				else
				{
					try
					{
						var retval = (bool)System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings["AlbumsViewSimple"];
						return retval;
					}
					catch { }

					return true;
				}
			}
			set
			{
				if (!System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Contains("AlbumsViewSimple"))
				{
					try
					{
						System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Add("AlbumsViewSimple", value);
						System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();
					}
					catch { }
				}
				else
				{
					try
					{
						System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings["AlbumsViewSimple"] = value;
						System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();
					}
					catch { }
				}

				// These properties all derive from SimpleViewMode, so they are re-announced after
				// every set, even when the value is unchanged.
				this.FirePropertyChanged(() => ViewText);
				this.FirePropertyChanged(() => SimpleViewModeVisibility);
				this.FirePropertyChanged(() => AdvancedViewModeVisibility);
			}
		}

		public Visibility SimpleViewModeVisibility
		{
			get
			{
				if (SimpleViewMode)
					return Visibility.Visible;
				else
					return Visibility.Collapsed;
			}
		}

		public Visibility AdvancedViewModeVisibility
		{
			get
			{
				if (!SimpleViewMode)
					return Visibility.Visible;
				else
					return Visibility.Collapsed;
			}
		}

		private void ResultsAvailable()
		{
			this.FirePropertyChanged(() => Albums);
			this.FirePropertyChanged(() => Label_AddMapping_Visibility);

			IsBusy = false;
		}

		private void AlbumsLoaded()
		{
			this.FirePropertyChanged(() => Albums);
			this.FirePropertyChanged(() => Label_AddMapping_Visibility);

			IsBusy = false;
		}

		#endregion
	}
}
