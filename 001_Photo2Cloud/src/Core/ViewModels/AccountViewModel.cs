/*
 * Backs the page that edits one cloud account. It reads and writes the account through the shared
 * ICloudService, persists it with the Photo2Cloud.DL data layer, and lists the album mappings
 * stored for it. Adding or selecting a mapping places an Album in Service.Album and navigates to
 * SelectAlbumViewModel, which picks it up from there. Every exit path clears Service.Account, so
 * whoever opens this page must set it first. Getters such as AccountType, Albums and
 * DeleteCommandVisible read it without a null check. A stored setting switches between a basic and
 * an advanced layout.
 */
using System;
using System.Threading;
using Photo2Cloud.BL;
using Photo2Cloud.Core.Interfaces;
using System.Windows;
using Photo2Cloud.DL;
using System.Collections.Generic;
using Cirrious.MvvmCross.ViewModels;
using Photo2Cloud.Core.Models.Structures;
using Cirrious.MvvmCross.Commands;
using System.Windows.Controls;
using System.ComponentModel;
using System.Linq;
using Cirrious.MvvmCross.Interfaces.Commands;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using Cirrious.MvvmCross.ExtensionMethods;

namespace Photo2Cloud.Core.ViewModels
{
    /// <summary>
    /// Edits the account held in Service.Account and lists its album mappings. The constructor
    /// subscribes to AlbumsRefreshed, and SaveAccount, BackKeyPress and DeleteAccount unsubscribe
    /// before they close the view.
    /// </summary>
    public class AccountViewModel : MvxViewModel,
        IMvxServiceConsumer<ICloudService>, IMvxServiceConsumer<ITransferService>
    {
        bool _loaded;
        object _selectedItem;
        bool _isBusy;

        /// <summary>
        /// Resolved from the MvvmCross service registry on every access rather than cached.
        /// </summary>
        public ICloudService Service
        {
            get
            {
                return this.GetService<ICloudService>();
            }
        }
        public ITransferService TransferService
        {
            get
            {
                return this.GetService<ITransferService>();
            }
        }
        
        #region Commands

        /// <summary>
        /// Each read builds a new relay command; every command property below follows the same
        /// pattern.
        /// </summary>
        public IMvxCommand ChangeViewCommand
        {
            get
            {
                return new MvxRelayCommand(ChangeView);
            }
        }
        protected void ChangeView()
        {
            this.SimpleViewMode = !this.SimpleViewMode;
        }
        public string ViewText
        {
            get
            {
                if (SimpleViewMode)
                    return "switch to advanced view";
                return "switch to basic view";
            }
        }
        public bool SimpleViewMode
        {
            get
            {
                // A missing key is seeded with true, so basic view is the default on first use.
                // Storage errors are swallowed.
                if (!System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Contains("AlbumsViewSimple"))
                    try
                    {
                        System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Add("AlbumsViewSimple", true);
                        System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();
                    }
                    catch { }

                // If the stored value cannot be read or cast to bool, basic view is assumed.
                try
                {
                    return (bool)System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings["AlbumsViewSimple"];
                }
                catch { }
                return true;
            }
            set
            {
                // Adds the key when it is absent and overwrites it otherwise, saving in both
                // cases.
                if (!System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Contains("AlbumsViewSimple"))
                    try
                    {
                        System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Add("AlbumsViewSimple", value);
                        System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();
                    }
                    catch { }
                else
                    try
                    {
                        System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings["AlbumsViewSimple"] = value;
                        System.IO.IsolatedStorage.IsolatedStorageSettings.ApplicationSettings.Save();
                    }
                    catch { }
                // No notification is raised for SimpleViewMode itself; dependent bindings refresh
                // through ViewText and the two visibility properties.
                FirePropertyChanged(() => ViewText);
                FirePropertyChanged(() => SimpleViewModeVisibility);
                FirePropertyChanged(() => AdvancedViewModeVisibility);
            }
        }
        /// <summary>
        /// Shows the add-mapping hint only when the account has no mappings. Each read of Albums
        /// runs a data-layer query.
        /// </summary>
        public Visibility Label_AddMapping_Visibility
        {
            get
            {
                if (this.Albums.Count > 0)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility SimpleViewModeVisibility
        {
            get
            {
                if (SimpleViewMode)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }
        public Visibility AdvancedViewModeVisibility
        {
            get
            {
                if (!SimpleViewMode)
                    return Visibility.Visible;
                return Visibility.Collapsed;
            }
        }

        public string AccountType
        {
            get
            {
                return Service.Account.Type;
            }
        }
        public string AlbumCount
        {
            get
            {
                return Service.Account.AlbumCount;
            }
        }

        public string AlbumCountLabel
        {
            get
            {
                // Compares the count as text. "1" gives "1 mapping"; anything else gets a plural
                // suffix, so "3" gives "3 mappings" and "0" gives "0 mappings".
                if (Service.Account.AlbumCount == "1")
                    return "1 mapping";
                return Service.Account.AlbumCount + " mappings";
            }
        }
        public string AccountName
        {
            get
            {
                return Service.Account.Name;
            }
            set
            {
                // A value set while no account is loaded is ignored.
                if (Service.Account != null)
                {
                    Service.Account.Name = value;
                    FirePropertyChanged(() => AccountName);
                }
            }
        }
        public AccountViewModel()
        {
            // Without the matching removal on each exit path, TransferService would keep a
            // reference to this view model and keep raising into it after the page closes.
            TransferService.AlbumsRefreshed += TransferService_AlbumsRefreshed;
        }


        public IMvxCommand SaveCommand
        {
            get
            {
                return new MvxRelayCommand(SaveAccount);
            }
        }
        public void SaveAccount()
        {
            if (!AccountOk())
                return;
            
            // AccountOk may already have stored a new account. This save writes the current
            // fields, such as an edited Name, for both new and existing accounts.
            Photo2Cloud.DL.Photo2Cloud.SaveItem(Service.Account);
            TransferService.AlbumsRefreshed -= TransferService_AlbumsRefreshed;
            // The shared account is cleared only after the save, because the save reads it.
            Service.Account = null;
            RequestClose(this);
        }
        /// <summary>
        /// Rejects an empty name, and rejects a name that another account (same name, different ID)
        /// already uses. Re-saving under the account's own name passes because the IDs match. As a
        /// side effect it stores an account whose ID is still 0, so the account exists before any
        /// mapping is attached to it.
        /// </summary>
        bool AccountOk()
        {
            if (Service.Account.Name.CompareTo("")==0)
            {
                MessageBox.Show("Please give a name to the account!");
                return false;
            }
            foreach (var acc in Photo2Cloud.DL.Photo2Cloud.LoadAccounts())
                if (acc.Name.CompareTo(Service.Account.Name) == 0 && acc.ID!=Service.Account.ID)
                {
                    MessageBox.Show("Please change the name as it is used for another account!");
                    return false;
                }
            if (Service.Account.ID == 0)
                Photo2Cloud.DL.Photo2Cloud.SaveItem(Service.Account);
            return true;
        }

        public IMvxCommand AddAlbumCommand
        {
            get
            {
                return new MvxRelayCommand(AddAlbum);
            }
        }
        public void AddAlbum()
        {
            if (!AccountOk())
                return;

            // The new mapping is tied to this account's ID, which is why AccountOk must pass and
            // store the account first.
            Service.Album = new Album();
            Service.Album.AccountID = Service.Account.ID;
            // Flickr accounts start with folder ID "0", folder name "My Flickr" and an empty item
            // list. Other account types leave these unset.
            if (Service.Account.Type == "Flickr")
            {
                Service.Album.FolderID = "0";
                Service.Album.FolderName = "My Flickr";
                Service.Items = new List<Item>();
            }

            RequestNavigate(typeof(SelectAlbumViewModel));
        }
        public IMvxCommand BackKeyPressCommand
        {
            get
            {
                return new MvxRelayCommand<System.ComponentModel.CancelEventArgs>(BackKeyPress);
            }
        }
        /// <summary>
        /// Saves only when an account exists and has a non-empty name, so a new account left
        /// unnamed is dropped without a prompt. The event args are not used, and the page closes
        /// either way.
        /// </summary>
        void BackKeyPress(CancelEventArgs e)
        {
            if (Service.Account != null && Service.Account.Name.CompareTo("")!=0)
            {
                Photo2Cloud.DL.Photo2Cloud.SaveItem(Service.Account);
            }
            TransferService.AlbumsRefreshed -= TransferService_AlbumsRefreshed;
            Service.Account = null;
            RequestClose(this);
        }

        public IMvxCommand LoadedCommand
        {
            get
            {
                return new MvxRelayCommand(Loaded);
            }
        }
        /// <summary>
        /// Refreshes every album-dependent binding when the view is shown, because the list and
        /// counts come from the data layer and are not cached here.
        /// </summary>
        protected void Loaded()
        {
            FirePropertyChanged(() => Albums);
            FirePropertyChanged(() => AlbumCountLabel);
            FirePropertyChanged(() => AlbumCount);
            FirePropertyChanged(() => Label_AddMapping_Visibility);
            _loaded = true;
        }

        #endregion

        /// <summary>
        /// Only the list and the hint are refreshed; AlbumCount and AlbumCountLabel keep their
        /// values until Loaded runs again.
        /// </summary>
        void TransferService_AlbumsRefreshed(object sender, EventArgs e)
        {
            FirePropertyChanged(() => Albums);
            FirePropertyChanged(() => Label_AddMapping_Visibility);
        }

        #region Albums

        public List<Album> Albums
        {
            get
            {
                // An account with ID 0 has no stored mappings, so an empty list is returned
                // without a query. Otherwise each read fetches a fresh list.
                if (Service.Account.ID==0)
                    return new List<Album>();
                return Photo2Cloud.DL.Photo2Cloud.GetAlbums(Service.Account.ID).ToList();
            }
        }
        public object SelectedItem
        {
            get
            {
                return this._selectedItem;
            }
            set
            {
                _selectedItem = value;
                FirePropertyChanged(() => SelectedItem);
            }
        }

        public IMvxCommand SelectionChangedCommand
        {
            get
            {
                return new MvxRelayCommand<SelectionChangedEventArgs>(SelectionChanged);
            }
        }
        private void SelectionChanged(SelectionChangedEventArgs args)
        {
            {
                // Only the first newly selected item is used, and a change that adds nothing, such
                // as a cleared selection, is ignored. The selected Album goes into Service.Album
                // so that SelectAlbumViewModel receives this existing mapping.
                if (args.AddedItems.Count > 0)
                {
                    Service.Album = (Album)args.AddedItems[0];
                    RequestNavigate(typeof(SelectAlbumViewModel));
                }
            }
        }
        #endregion

        public Visibility DeleteCommandVisible
        {
            get
            {
                // Delete is hidden for an account that has never been stored.
                if (Service.Account.ID == 0)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }
        public IMvxCommand DeleteAccountCommand
        {
            get
            {
                return new MvxRelayCommand(DeleteAccount);
            }
        }
        public void DeleteAccount()
        {

            if (MessageBox.Show("Are you sure you want to delete this account?", "Confirm", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                IsBusy = true;
                // The deletion runs on a thread-pool thread while IsBusy is set.
                // Service.Account.ID is read there before the UI-thread callback clears
                // Service.Account, so this order must hold.
                ThreadPool.QueueUserWorkItem((a) =>
                {
                    TransferService.DeleteAccount(Service.Account.ID);
                    // Back on the UI thread, the busy flag is reset, the handler removed and the
                    // page closed, since bound properties and navigation are changed there.
                    this.InvokeOnMainThread(() =>
                    {
                        IsBusy = false;
                        TransferService.AlbumsRefreshed -= TransferService_AlbumsRefreshed;
                        Service.Account = null;
                        this.RequestClose(this);
                    });
                });
            }
        }

        public bool IsBusy
        {
            get
            {
                return this._isBusy;
            }
            set
            {
                // A change notification is raised on every set, even when the value is the same.
                _isBusy = value;
                FirePropertyChanged(() => IsBusy);
            }
        }
    }
}
