/*
 * Lets the user pick a cloud provider and drives its sign-in through the shared ICloudService.
 * Picking a provider makes it the service's SelectedProvider and asks it for an authorization URL.
 * The service answers through events: NavigateToUrl opens AuthorizationViewModel at that address,
 * ProviderError shows the message and resets, and AccountReady detaches and closes the view. When
 * the view loads with a provider still selected, it asks that provider for account data.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Cirrious.MvvmCross;
using Cirrious.MvvmCross.Commands;
using Cirrious.MvvmCross.ExtensionMethods;
using Cirrious.MvvmCross.ViewModels;
using Cirrious.MvvmCross.Interfaces.Commands;
using Photo2Cloud.Core.Interfaces;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using System;
using Photo2Cloud.BL;

namespace Photo2Cloud.Core.ViewModels
{
    public class SelectTypeViewModel
        : MvxViewModel, IMvxServiceConsumer<ICloudService>
    {

        #region Constructor
        /// <summary>
        /// These handlers stay attached to the service until removed, which AccountReady and
        /// BackKeyPress both do.
        /// </summary>
        public SelectTypeViewModel()
        {
            Service.AccountReady += new AccountReadyHandler(provider_AccountReady);
            Service.ProviderError += new ProviderErrorHandler(provider_ProviderError);
            Service.NavigateToUrl += new NavigateToUrlHandler(provider_NavigateToUrl);
        }
        #endregion

        #region Class properties
        /// <summary>
        /// Resolved from the service registry on every access rather than stored in a field.
        /// </summary>
        public ICloudService Service
        {
            get
            {
                return this.GetService<ICloudService>();
            }
        }

        public List<ICloudProvider> CloudProviders
        {
            get 
            { 
                return this.Service.GetCloudProviders();
            }
        }

        private object _selectedItem;
        public object SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                this.FirePropertyChanged(() => this.SelectedItem);
            }
        }
        #endregion

        #region SelectionChangedCommand
        public IMvxCommand SelectionChangedCommand
        {
            get
            {
                return new MvxRelayCommand<System.Windows.Controls.SelectionChangedEventArgs>(SelectionChanged);
            }
        }

        private void SelectionChanged(System.Windows.Controls.SelectionChangedEventArgs args)
        {
            // A change with no added items, such as the selection being cleared after an error or
            // navigation, does nothing.
            if (args.AddedItems.Count > 0)
            {
                this.IsBusy = true;
                // The chosen item must be an ICloudProvider, or the cast throws.
                this.Service.SelectedProvider = (ICloudProvider)args.AddedItems[0];
                this.Service.SelectedProvider.RequestAuthUrl();
            }
        }
        #endregion

        #region Service events
        void provider_AccountReady(object sender, Account account)
        {
            // Removing with a new delegate instance works because delegates compare equal by
            // target and method.
            this.Service.AccountReady -= new AccountReadyHandler(provider_AccountReady);
            this.Service.ProviderError -= new ProviderErrorHandler(provider_ProviderError);
            this.Service.NavigateToUrl -= new NavigateToUrlHandler(provider_NavigateToUrl);

            // Clearing the provider here stops Loaded from asking for account data again.
            this.Service.SelectedProvider = null;
            this.IsBusy = false;

            this.RequestClose(this);
        }

        void provider_ProviderError(object sender, string errorMessage)
        {
            this.Service.SelectedProvider = null;
            this.InvokeOnMainThread(() =>
                {
                    SelectedItem = null;
                    this.IsBusy = false;
                    MessageBox.Show(errorMessage);
                });
        }

        void provider_NavigateToUrl(object sender, Uri uri)
        {
            this.InvokeOnMainThread(() =>
                {
                    SelectedItem = null;
                    this.IsBusy = false;
                    var parameters = new Dictionary<string, string>();
                    parameters.Add("destination", uri.AbsoluteUri);
                    // The URL reaches AuthorizationViewModel under the key destination.
                    this.RequestNavigate<AuthorizationViewModel>(parameters);
                });
        }
        #endregion

        #region LoadedCommand
        public IMvxCommand LoadedCommand
        {
            get
            {
                return new MvxRelayCommand(Loaded);
            }
        }

        /// <summary>
        /// Retry connection if one was aborted.
        /// </summary>
        protected void Loaded()
        {
            // A provider still set here means sign-in began but no account or error has come back
            // yet, so this resumes it by fetching account data.
            if (Service.SelectedProvider != null)
            {
                this.IsBusy = true;
                Service.SelectedProvider.GetAccountData();
            }
        }
        #endregion

        #region BackKeyPressCommand
        public IMvxCommand BackKeyPressCommand
        {
            get
            {
                return new MvxRelayCommand<CancelEventArgs>(BackKeyPress);
            }
        }

        private void BackKeyPress(CancelEventArgs e)
        {
            // Clean up events
            Service.AccountReady -= new AccountReadyHandler(provider_AccountReady);
            Service.ProviderError -= new ProviderErrorHandler(provider_ProviderError);
            Service.NavigateToUrl -= new NavigateToUrlHandler(provider_NavigateToUrl);
            // Are we in the middle of something?
            if (IsBusy && Service.SelectedProvider != null)
            {
                // Issue a AbortRequest();
                Service.SelectedProvider.AbortRequest();
                e.Cancel = true;
            }
            // Clean empty account
            Service.Account = null;

            // Back navigation is always cancelled, so the view model closes itself through
            // RequestClose after any pending request is aborted and the account is cleared.
            e.Cancel = true;
            this.RequestClose(this);
        }

        private bool _isBusy;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                FirePropertyChanged(() => this.IsBusy);
            }
        }
        #endregion
    }
}
