using System;
using Photo2Cloud.Core.Models;

namespace Photo2Cloud.Core.Interfaces
{
    /// <summary>
    /// The upload service as the view models and the phone app see it.
    /// </summary>
    public interface ITransferService
    {
        event EventHandler AlbumsRefreshed;
        event TransferService.QueueChangedHandler QueueChanged;

        bool IsRunning { get; }
        bool IsTrial { get; set; }
        int ManualID { get; }

        void StartBeating();
        void StartTransferService();
        void StopTransferService();
        int SaveAlbum(bool overwrite);
        void DeleteAlbum(int albumID);
        void DeleteAccount(int accountID);
    }
}
