/*
 * Describes the app-wide cloud facade: the same folder operations and five events as
 * ICloudProvider, a list of providers, and settable properties. These properties hold the current
 * provider, account, items, album, folder name and folder access, so pages can hand them to each
 * other. CreateFolder defaults access to "public".
 */
using System.Collections.Generic;
using Photo2Cloud.BL;
using Photo2Cloud.Core.Models.Structures;

namespace Photo2Cloud.Core.Interfaces
{    
    public interface ICloudService
    {
        void ListFolderItems(string folderID, Account account);
        void CreateFolder(string folderID, Account account,  string folderName, string access = "public");
        List<ICloudProvider> GetCloudProviders();
        ICloudProvider SelectedProvider { get; set; }
        Account Account { get; set; }
        List<Item> Items { get; set; }
        Album Album { get; set; }
        string FolderName { get; set; }
        string FolderAccess { get; set; }

        event ProviderErrorHandler ProviderError;
        event NavigateToUrlHandler NavigateToUrl;
        event AccountReadyHandler AccountReady;
        event ItemsReceivedHandler ItemsReceived;
        event FolderCreatedHandler FolderCreated;
    }
}
