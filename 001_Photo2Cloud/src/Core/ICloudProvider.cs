/*
 * Defines the contract each cloud storage back end fills, plus an AccountType enum naming three
 * services. The operation methods return nothing, and their outcomes come back through the events.
 * For example, ItemsReceived carries the same folder ID and Account that ListFolderItems takes.
 * Only PrepareTransfer returns a value: a phone BackgroundTransferRequest built from an account,
 * an album, a file name and a stream.
 */
using Photo2Cloud.BL;
using Photo2Cloud.Core.Models.Structures;
using Microsoft.Phone.BackgroundTransfer;
using System.IO;

namespace Photo2Cloud.Core
{
    public enum AccountType
    {
        Dropbox,
        Box,
        Skydrive
    }

    public interface ICloudProvider
    {
        string Name { get; }
        string AuthorizationCode { get; set; }

        void RequestAuthUrl();
        void AbortRequest();

        void GetAccountData();
        void ListFolderItems(string folderId, Account account);
        void RefreshToken(Account account);
        void CreateFolder(string folderId, Account account, string folderName, string access);
        BackgroundTransferRequest PrepareTransfer(Account account, Album album, string fileName, Stream file);

        event ProviderErrorHandler ProviderError;
        event NavigateToUrlHandler NavigateToUrl;
        event AccountReadyHandler AccountReady;
        event ItemsReceivedHandler ItemsReceived;
        event FolderCreatedHandler FolderCreated;
    }
}
