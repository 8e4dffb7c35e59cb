/*
 * Lets the user pick a destination folder for the current album on a cloud account, working
 * entirely through the shared ICloudService. The constructor subscribes to the service's events
 * and picks a per-provider root folder, and navigation writes the new folder ID into Service.Album
 * before asking the service to list it or create a folder in it. Results come back through events
 * that clear IsBusy and update Items and CurrentPath on the main thread. Back restores the folder
 * ID and name captured at construction, while Confirm keeps the current choice. Both unsubscribe
 * from the service's events and then close the view.
 */
using System;
using System.Collections.Generic;
using Photo2Cloud.BL;

namespace Photo2Cloud.Core.ViewModels
{
    using System.ComponentModel;
    using System.Windows;

    using Cirrious.MvvmCross.Commands;
    using Cirrious.MvvmCross.ExtensionMethods;
    using Cirrious.MvvmCross.Interfaces.Commands;
    using Cirrious.MvvmCross.Interfaces.ServiceProvider;
    using Cirrious.MvvmCross.Interfaces.ViewModels;
    using Cirrious.MvvmCross.ViewModels;

    using Photo2Cloud.Core.Interfaces;
    using Photo2Cloud.Core.Models.Structures;

    public class FolderBrowserViewModel
           : MvxViewModel
           , IMvxServiceConsumer<ICloudService>
    {
        #region Fields

        /// <summary>
        /// Album folder ID and name as they were after construction, written back when Back
        /// discards the browsing.
        /// </summary>
        private string _oldFolderID;
        private string _oldFolderName;
        private Item _selectedItem;
        private bool _isBusy;

        #endregion Fields

        #region Delegates

        /// <summary>
        /// Must be balanced by UnsubscribeProvider before the view closes, or the handlers stay
        /// attached to the service.
        /// </summary>
        private void SubscribeProvider()
        {
            Service.ItemsReceived += Service_ItemsReceived;
            Service.ProviderError += Service_ProviderError;
            Service.FolderCreated += Service_FolderCreated;
        }

        private void UnsubscribeProvider()
        {
            Service.ItemsReceived -= Service_ItemsReceived;
            Service.ProviderError -= Service_ProviderError;
            Service.FolderCreated -= Service_FolderCreated;
        }

        #endregion Delegates

        #region Constructor

        private List<Item> _items = new List<Item>();

        /// <summary>
        /// Subscribes before anything else so results from the first listing are not missed.
        /// </summary>
        public FolderBrowserViewModel()
        {
            this.SubscribeProvider();

            // An empty FolderID means no folder was chosen yet, so each provider gets its own
            // root: "/" for Dropbox, "0" for Box and Flickr, the user ID for Picasa and Drive.
            // Other account types keep the empty ID.
            if (Service.Album.FolderID.CompareTo("") == 0)
            {
                switch (Service.Account.Type)
                            {
                                case "Dropbox":
                                    Service.Album.FolderID = "/";
                                    break;
                                case "Box":
                                case "Flickr":
                                    Service.Album.FolderID = "0";
                                    break;
                                case "Skydrive":
                                    Service.Album.FolderID = "me/skydrive";
                                    break;
                                case "Picasa":
                                case "Drive":
                                    Service.Album.FolderID = Service.Account.UserID;
                                    break;
                            }
            }
            // Captured after the default root is applied, so Back restores that root rather than
            // the empty ID.
            _oldFolderID = Service.Album.FolderID;
            _oldFolderName = Service.Album.FolderName;
        }

        #endregion Constructor

        #region Events handlers

        /// <summary>
        /// Both handlers marshal to the main thread, because they touch bound properties and show a
        /// MessageBox.
        /// </summary>
        private void Service_ProviderError(object sender, string errorMessage)
        {
            this.InvokeOnMainThread(() =>
                {
                    this.IsBusy = false;
                    MessageBox.Show(errorMessage);
                });
        }

        /// <summary>
        /// Points the album at the new folder and refreshes. Service.FolderName was already
        /// cleared, so this refresh lists the new folder.
        /// </summary>
        private void Service_FolderCreated(object sender, string folderID)
        {
            Service.Album.FolderID = folderID;
            this.RefreshFolder();
        }

        /// <summary>
        /// Only items and folderName are used. The folder name goes through CurrentPath into
        /// Service.Album.FolderName.
        /// </summary>
        private void Service_ItemsReceived(object sender, List<Item> items, string folderID, Account account, string folderName)
        {
            this.InvokeOnMainThread(() =>
            {
                this.IsBusy = false;
                this.Items = items;
                this.CurrentPath = folderName;
            });
        }

        #endregion Events handlers

        #region Properties

        public List<Item> Items
        {
            get
            {
                return _items;
            }

            set
            {
                _items = value;
                this.FirePropertyChanged(() => this.Items);
            }
        }

        /// <summary>
        /// Resolved through GetService on every access.
        /// </summary>
        public ICloudService Service =>
            this.GetService<ICloudService>();

        public List<ICloudProvider> CloudProviders
        {
            get
            {
                return Service.GetCloudProviders();
            }
        }

        #endregion Properties

        #region CreateFolderCommand

        /// <summary>
        /// Each read returns a new command instance, as with the other command properties.
        /// </summary>
        public IMvxCommand CreateFolderCommand
        {
            get
            {
                return new MvxRelayCommand(this.CreateFolder);
            }
        }

        /// <summary>
        /// Picasa folders can only be created at the root, which is the folder whose ID equals the
        /// account's UserID. Clearing FolderName before opening CreateFolderViewModel resets the
        /// value that RefreshFolder treats as a pending create.
        /// </summary>
        public void CreateFolder()
        {
            if (Service.Account.Type == "Picasa" && Service.Album.FolderID != Service.Account.UserID)
            {
                MessageBox.Show("For Picasa you can only create an album at the root level!");
                return;
            }
            Service.FolderName = "";
            this.RequestNavigate(typeof(CreateFolderViewModel));
        }

        #endregion CreateFolderCommand

        #region BackKeyPressCommand

        public IMvxCommand BackKeyPressCommand
        {
            get
            {
                return
                    new MvxRelayCommand<CancelEventArgs>(
                        this.BackKeyPress);
            }
        }

        /// <summary>
        /// If a request is running, it is aborted first. The default back navigation is always
        /// cancelled, and the view is closed through RequestClose after restoring the saved folder.
        /// </summary>
        private void BackKeyPress(CancelEventArgs e)
        {
            if (this.IsBusy)
            {
                Service.SelectedProvider.AbortRequest();
                e.Cancel = true;
            }

            e.Cancel = true;
            this.UnsubscribeProvider();
            Service.Album.FolderID = _oldFolderID;
            Service.Album.FolderName = _oldFolderName;
            this.RequestClose(this);
            
        }

        #endregion BackKeyPressCommand

        #region RefreshFolder Command
        public IMvxCommand RefreshFolderCommand
        {
            get
            {
                return new MvxRelayCommand(this.RefreshFolder);
            }
        }

        /// <summary>
        /// A non-empty Service.FolderName is a pending create: a folder with that name and
        /// FolderAccess is created inside the current folder, instead of the current folder being
        /// listed. Clearing the name afterwards keeps the next refresh from creating it again.
        /// </summary>
        protected void RefreshFolder()
        {
            this.IsBusy = true;
            if (Service.FolderName == null || Service.FolderName == "")
            {
                Service.ListFolderItems(Service.Album.FolderID, Service.Account);
            }
            else
            {
                Service.CreateFolder(Service.Album.FolderID, Service.Account, Service.FolderName, Service.FolderAccess);
                Service.FolderName = "";
            }
        }

        #endregion

        #region SelectedItem

        public Item SelectedItem
        {
            get
            {
                return _selectedItem;
            }

            set
            {
                if (value != null)
                {
                    var selectedItem = value;
                    // Dropbox navigates by path and every other provider by item ID. For example,
                    // Path "/Photos" with Name "2012" gives "/Photos/2012", and Path "/" with Name
                    // "a" gives "/a".
                    switch (Service.Account.Type)
                    {
                        case "Dropbox":
                            if (!selectedItem.Is_BackFolder)
                            {
                                Service.Album.FolderID = selectedItem.Path + (selectedItem.Path.EndsWith("/") ? "" : "/") + selectedItem.Name;
                            }
                            else
                            {
                                // A back item drops the last path segment: "/Photos/2012" becomes
                                // "/Photos". For "/Photos", LastIndexOf returns 0, so the root "/"
                                // is used.
                                if (selectedItem.Path.LastIndexOf("/") > 0)
                                {
                                    Service.Album.FolderID = selectedItem.Path.Substring(0, selectedItem.Path.LastIndexOf("/"));
                                }
                                else
                                {
                                    Service.Album.FolderID = "/";
                                }
                            }
                            break;
                        default:
                            Service.Album.FolderID = selectedItem.Id;
                            break;
                    }
                    // A null value skips navigation but still raises the change notification.
                    this.IsBusy = true;
                    this.RefreshFolder();
                }
                this.FirePropertyChanged(() => this.SelectedItem);
            }
        }


        #endregion

        #region CurrentPath Properties
        public string CurrentPath
        {
            get
            {
                return Service.Album.FolderName;
            }
            set
            {
                Service.Album.FolderName = value;
                this.FirePropertyChanged(() => this.CurrentPath);
            }
        }
        #endregion

        #region IsBusy Properties
        public bool IsBusy
        {
            get
            {
                return _isBusy;
            }

            // Notifies NotBusy as well, because it is derived from the same field and has no
            // setter of its own.
            set
            {
                _isBusy = value;
                this.FirePropertyChanged(() => this.IsBusy);
                this.FirePropertyChanged(() => this.NotBusy);
            }
        }

        public bool NotBusy
        {
            get
            {
                return !_isBusy;
            }
        }

        #endregion

        #region CancelRequest Command
        public IMvxCommand CancelRequestCommand
        {
            get
            {
                return new MvxRelayCommand(this.CancelRequest);
            }
        }

        /// <summary>
        /// Does nothing when idle or when no provider is selected. The busy flag is cleared later,
        /// when the provider reports an error.
        /// </summary>
        private void CancelRequest()
        {
            if (this.IsBusy && Service.SelectedProvider != null)
            {
                Service.SelectedProvider.AbortRequest();
            }
        }

        #endregion

        #region ConfirmFolder Command
        public IMvxCommand ConfirmFolderCommand
        {
            get
            {
                return new MvxRelayCommand(this.ConfirmFolder);
            }
        }

        /// <summary>
        /// For Picasa the destination must be an album, so the root (UserID) is rejected. While a
        /// request is running, confirming does nothing. Otherwise the handlers are detached before
        /// closing, and the chosen folder stays in Service.Album.
        /// </summary>
        private void ConfirmFolder()
        {
            if (Service.Account.Type == "Picasa" && Service.Album.FolderID == Service.Account.UserID)
            {
                MessageBox.Show("For Picasa the destination must be an album. Select an existing album or create a new one!");
                return;
            }
            if (!this.IsBusy)
            {
                UnsubscribeProvider();
                this.RequestClose(this);
            }
        }
        #endregion


    }
}
