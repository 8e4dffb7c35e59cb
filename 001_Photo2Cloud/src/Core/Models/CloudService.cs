/*
 * Acts as a single front for a fixed set of six cloud providers: the constructor creates each one
 * and subscribes to its events, and the handlers raise this object's matching events with the
 * provider as sender. Folder listing and folder creation go to the first provider whose Name
 * compares equal to account.Type. If no provider matches, ProviderError is raised with a null
 * sender. Received items and ready accounts are stored in Items and Account before being passed
 * on, so these properties hold the latest result from any provider.
 */
using System.Collections.Generic;
using Cirrious.MvvmCross.Commands;

using Photo2Cloud.BL;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models.Structures;
using Photo2Cloud.Core.Models;
using System;


namespace Photo2Cloud.Core.Models
{
    public class CloudService : ICloudService
    {
      
        /// <summary>
        /// Kept in construction order; lookups stop at the first name match, so when two providers
        /// share a name only the earlier one is ever used.
        /// </summary>
        List<ICloudProvider> _providers;


        public event ProviderErrorHandler ProviderError;
        public event NavigateToUrlHandler NavigateToUrl;
        public event AccountReadyHandler AccountReady;
        public event ItemsReceivedHandler ItemsReceived;
        public event FolderCreatedHandler FolderCreated;

        public CloudService()
        {
            _providers = new List<ICloudProvider>();

            _providers.Add(new BoxProvider());
            // The provider just added is the last element, so each one is subscribed right after
            // insertion.
            SubscribeEvents(_providers[_providers.Count - 1]);

            _providers.Add(new DropboxProvider());
            SubscribeEvents(_providers[_providers.Count - 1]);

            _providers.Add(new FlickrProvider());
            SubscribeEvents(_providers[_providers.Count - 1]);

            _providers.Add(new PicasaProvider());
            SubscribeEvents(_providers[_providers.Count - 1]);

            _providers.Add(new SkydriveProvider());
            SubscribeEvents(_providers[_providers.Count - 1]);

            _providers.Add(new GoogleDriveProvider());
            SubscribeEvents(_providers[_providers.Count - 1]);



        }

        public void SubscribeEvents(ICloudProvider cloudService)
        {
            cloudService.AccountReady += new AccountReadyHandler(CloudService_AccountReady);
            cloudService.NavigateToUrl += new NavigateToUrlHandler(CloudService_NavigateToUrl);
            cloudService.ProviderError += new ProviderErrorHandler(cloudService_ProviderError);
            cloudService.ItemsReceived += new ItemsReceivedHandler(cloudService_ItemsReceived);
            cloudService.FolderCreated += new FolderCreatedHandler(cloudService_FolderCreated);
        }

       
     

        /// <summary>
        /// Passes the provider's sender and folder ID on unchanged, and only when someone listens.
        /// </summary>
        void cloudService_FolderCreated(object sender, string folderID)
        {
            if (FolderCreated != null)
            {
                FolderCreated(sender, folderID);
            }
           
        }

        /// <summary>
        /// Removal works with new delegate instances because delegates built from the same method
        /// and target compare equal, so this detaches exactly what SubscribeEvents attached.
        /// </summary>
        public void UnSubscribeEvents(ICloudProvider cloudService)
        {

            cloudService.AccountReady -= new AccountReadyHandler(CloudService_AccountReady);
            cloudService.NavigateToUrl -= new NavigateToUrlHandler(CloudService_NavigateToUrl);
            cloudService.ProviderError -= new ProviderErrorHandler(cloudService_ProviderError);
            cloudService.ItemsReceived -= new ItemsReceivedHandler(cloudService_ItemsReceived);
            cloudService.FolderCreated -= new FolderCreatedHandler(cloudService_FolderCreated);
        }








        public string FolderAccess { get; set; }

        public void ListFolderItems(string folderID, Account account)
        {
            bool result = false;
            // Setting result ends the loop: with providers named A, B, C and account.Type "B",
            // only index 1 is called.
            for (int i = 0; (i < _providers.Count) && (result == false); i++)
            {

                if (_providers[i].Name.CompareTo(account.Type) == 0)
                {
                    result = true;
                    _providers[i].ListFolderItems(folderID, account);
                }
            }

            // An unmatched type with no ProviderError listener does nothing at all.
            if (result == false && ProviderError != null)
            {
                ProviderError(null, "Provider not known!");

            }
        }

        /// <summary>
        /// Routes the request like ListFolderItems; the result comes back later through
        /// FolderCreated or ProviderError.
        /// </summary>
        public void CreateFolder(string folderID, Account account, string folderName, string access)
        {
            bool result = false;
            for (int i = 0; (i < _providers.Count) && (result == false); i++)
            {

                if (_providers[i].Name.CompareTo(account.Type) == 0)
                {
                    result = true;
                    _providers[i].CreateFolder(folderID, account, folderName, access);
                }
            }

            if (result == false && ProviderError != null)
            {
                ProviderError(null, "Provider not known!");

            }
        }



        

  




        void cloudService_ProviderError(object sender, string errorMessage)
        {
            if (this.ProviderError != null)
            {
                this.ProviderError(sender, errorMessage);
            }
        }

       

        void CloudService_NavigateToUrl(object sender, Uri uri)
        {

            if (this.NavigateToUrl != null)
                NavigateToUrl(sender, uri);
        }

        private void cloudService_ItemsReceived(object sender, List<Item> items, string folderID, Account account, string folderName)
        {
            // Cached before the listener check, so Items updates even when nobody is subscribed.
            Items = items;
          
                if (this.ItemsReceived != null)
                {
                    this.ItemsReceived(sender, items, folderID, account, folderName);
                   
                }
            
        }

      

        void CloudService_AccountReady(object sender, Account account)
        {
            // Overwritten by whichever provider reports readiness last.
            Account = account;
            if (this.AccountReady != null)
                AccountReady(sender, account);
        }



        

        ICloudProvider _selectedProvider;
        /// <summary>
        /// Routing in this class uses account.Type and never reads this property.
        /// </summary>
        public ICloudProvider SelectedProvider { get { return _selectedProvider; } set { _selectedProvider = value; } }

        public List<ICloudProvider> GetCloudProviders()
        {
            // Returns the internal list itself, so callers that add or remove providers change
            // routing, though new entries are not subscribed to.
            return _providers;
        }

        public Account Account { get; set; }

        List<Item> _Items;
        public List<Item> Items { get { return _Items; } set { _Items = value; } }

        public Album Album
        { get; set; }

        public string FolderName { get; set; }
    }
}
