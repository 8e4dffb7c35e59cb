/*
 * Drives the accounts list screen: it loads the stored accounts on a thread-pool worker, publishes
 * them back on the main thread, and navigates to the account page once an account is chosen or
 * already set on the cloud service. The Loaded command must run first, because until it sets the
 * loaded flag the add-account hint stays hidden even when the list is empty. IsBusy is raised
 * around each load, and a shared lock keeps the list replacement in the initial load and in the
 * albums-refreshed handler from overlapping. The simple/advanced view choice is stored in isolated
 * storage settings so it survives restarts.
 */
using Cirrious.MvvmCross.Commands;
using System.Collections.Generic;
using Photo2Cloud.Core.Models.Structures;
using Cirrious.MvvmCross.Interfaces.Commands;
using System;
using Cirrious.MvvmCross.ExtensionMethods;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using Cirrious.MvvmCross.ViewModels;
using Photo2Cloud.Core.Interfaces;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Photo2Cloud.BL;
using System.IO.IsolatedStorage;
namespace Photo2Cloud.Core.ViewModels
{
	public class AccountsViewModel : MvxViewModel, IMvxServiceConsumer<ICloudService>, IMvxServiceConsumer<Photo2Cloud.Core.Interfaces.ITransferService>
    {		
        /// <summary>
        /// Resolved from the service registry on each access; its Account property carries the
        /// chosen account over to the account page.
        /// </summary>
        public ICloudService Service
        {
            get { return this.GetService<ICloudService>(); }
        }
        private bool _isBusy;
        /// <summary>
        /// _loaded stays false until Loaded runs, so the add-account label is hidden on first
        /// display rather than showing while the list is still empty.
        /// </summary>
        private bool _loaded;
        public AccountsViewModel()
        {             
        }
        /// <summary>
        /// Each load replaces this list with a new instance rather than changing it, and readers
        /// get whichever instance is current.
        /// </summary>
        private List<Account> _accounts = new List<Account>();
        public List<Account> Accounts
        {
            get
            {
                return this._accounts;;
            }
        }
		public Photo2Cloud.Core.Interfaces.ITransferService TransferService
		{
			get { return this.GetService<Photo2Cloud.Core.Interfaces.ITransferService>(); }
		}
        /// <summary>
        /// Reloads accounts off the UI thread, then raises change notifications and clears IsBusy
        /// on the main thread, where bound properties must be updated.
        /// </summary>
        private void TransferService_AlbumsRefreshed(object sender, EventArgs e)
        {
            
           this.InvokeOnMainThread(() => {this.IsBusy = true;});           
           ThreadPool.QueueUserWorkItem((a) =>
           {                   
			    // The lock stops this assignment of _accounts from overlapping with a concurrent
			    // load started by Loaded.
			    lock(locker)
				{
                this._accounts = Photo2Cloud.DL.Photo2Cloud.LoadAccounts();    
				}
                this.InvokeOnMainThread(() =>
                {
                   FirePropertyChanged(() => Accounts);
                   FirePropertyChanged(() => Label_AddAccount_Visibility);                                   
                   IsBusy = false;
                });
            });
        }
       
       #region Commands
      /// <summary>
      /// Visible only after loading has begun and when the list is empty; e.g. _loaded true with 0
      /// accounts gives Visible, 2 accounts gives Collapsed, and _loaded false always gives
      /// Collapsed.
      /// </summary>
      public System.Windows.Visibility Label_AddAccount_Visibility
      { 
          get 
          {
              if (this._accounts.Count > 0 || !this._loaded)
                  return Visibility.Collapsed;
              return Visibility.Visible;
          }
      }
        #region Properties
        /// <summary>
        /// Declared with new to hide the base IsBusy, so bindings on this type read this backing
        /// field and get its change notification.
        /// </summary>
        public new bool IsBusy
        {
            get { return this._isBusy; }
            set
            {
                this._isBusy = value;
                FirePropertyChanged(() => IsBusy);
            }
        }
      /// <summary>
      /// If the service already holds a selected account, loading is skipped and the view goes
      /// straight to the account page.
      /// </summary>
      protected void Loaded()
      {
          this._loaded = true;
          if(Service.Account != null)
          {
              this.RequestNavigate<AccountViewModel>();
              return;
          }
            this.IsBusy = true;
            ThreadPool.QueueUserWorkItem((a) =>
            {

                lock (locker)
                {
                    this._accounts = Photo2Cloud.DL.Photo2Cloud.LoadAccounts();
                }
                this.InvokeOnMainThread(() =>
                {
                    FirePropertyChanged(() => Accounts);
                    FirePropertyChanged(() => Label_AddAccount_Visibility);
                    IsBusy = false;
                });
            });

        } 
		/// <summary>
		/// A new relay command instance is returned on each access.
		/// </summary>
		public IMvxCommand LoadedCommand
		{
			get { return new MvxRelayCommand(Loaded); }
		}
		private object _selectedItem;
        private object locker = new object();
		public object SelectedItem
		{
			get { return this._selectedItem; }
			set
			{
				this._selectedItem = value;
				this.FirePropertyChanged(() => SelectedItem);
			}
		}
		public IMvxCommand SelectionChangedCommand
		{
            get { return new MvxRelayCommand<SelectionChangedEventArgs>(SelectionChanged); }
		}		
        /// <summary>
        /// Only the first added item is used, and a deselection with no added items does nothing;
        /// items are cast to Account, so the bound list must hold Account objects.
        /// </summary>
        private void SelectionChanged(SelectionChangedEventArgs args)
		{
			if (args.AddedItems.Count > 0)
			{
                Service.Account = (Account)args.AddedItems[0];
				this.RequestNavigate<AccountViewModel>();
			}
        }
        #endregion
       #region AddAccountCommand
        public IMvxCommand AddAccountCommand
        {
            get { return new MvxRelayCommand(AddAccount); }
        }
        public void AddAccount()
        {
            this.RequestNavigate<SelectTypeViewModel>();
        }
        #endregion

        #region BackKeyPressCommand
        public IMvxCommand BackKeyPressCommand
        {
            get { return new MvxRelayCommand(BackKeyPress); }
        }
        private void BackKeyPress()
        {
            this.RequestClose(this);
        }
        #endregion

        #region Change View
        public IMvxCommand ChangeViewCommand
        {
            get { return new MvxRelayCommand(ChangeView); }
        }
        /// <summary>
        /// Toggling goes through the SimpleViewMode setter, which saves the choice and refreshes
        /// the dependent text and visibilities.
        /// </summary>
        protected void ChangeView()
        {
            this.SimpleViewMode = !this.SimpleViewMode;
        }
        public string ViewText
        {
            get
            {
                if (this.SimpleViewMode)
                    return "switch to advanced view";
                else return "switch to basic view";
            }
        }
        /// <summary>
        /// Backed by the AccountsViewSimple isolated storage key; it defaults to simple (true) when
        /// the key is missing or the stored value cannot be read, and storage exceptions are caught
        /// and ignored.
        /// </summary>
        public bool SimpleViewMode
        {
            get
            {
                // The first read seeds the key with true so later reads find a stored value.
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("AccountsViewSimple"))
                {
                    try
                    {
                        IsolatedStorageSettings.ApplicationSettings.Add("AccountsViewSimple", true);
                        IsolatedStorageSettings.ApplicationSettings.Save();                       
                    }
				    catch 
                    {
                        
                    }
                    return true;
                }
                // The cast fails if something other than a bool is stored under the key, and the
                // code then falls through to return true.
                try
                {
                    return (bool)IsolatedStorageSettings.ApplicationSettings["AccountsViewSimple"];
                }
				catch
                {
                   
                }
                return true;
            }
            set
            {
                // Add is used only when the key is absent, because Add throws on an existing key;
                // otherwise the indexer overwrites the stored value.
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("AccountsViewSimple"))
                {
                    try
                    {
                        IsolatedStorageSettings.ApplicationSettings.Add("AccountsViewSimple", value);
                        IsolatedStorageSettings.ApplicationSettings.Save();                       
                    }
					catch
                    {
                      
                    }
                }
                else
                {
                    try
                    {
                        IsolatedStorageSettings.ApplicationSettings["AccountsViewSimple"] = value;
                        IsolatedStorageSettings.ApplicationSettings.Save();
                    }
					catch
                    {
                       
                    }
                }

                // These properties are computed from SimpleViewMode, so their notifications are
                // raised here; SimpleViewMode itself raises no notification.
                FirePropertyChanged(() => this.ViewText);
                FirePropertyChanged(() => this.SimpleViewModeVisibility);
                FirePropertyChanged(() => this.AdvancedViewModeVisibility);
            }
        }
        /// <summary>
        /// Exactly one of these two visibilities is Visible at any time, since both are derived
        /// from the same flag.
        /// </summary>
        public Visibility SimpleViewModeVisibility
        {
            get { if (this.SimpleViewMode) return Visibility.Visible; else return Visibility.Collapsed; }
        }
        public Visibility AdvancedViewModeVisibility
        {
            get { if (!this.SimpleViewMode) return Visibility.Visible; else return Visibility.Collapsed; }
        }
        #endregion
        #endregion
    }
}
