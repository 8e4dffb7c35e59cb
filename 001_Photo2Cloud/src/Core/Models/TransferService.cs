/*
 * Keeps a local database of album photos in step with the device's media library and feeds those
 * photos, a few at a time, to the phone's background transfer service for upload to cloud
 * accounts. A one-shot timer fires every five seconds. Each beat runs UpdateServiceStatus, which
 * queues new uploads while the service runs. If the content index is not marked finished, the beat
 * also starts a time-limited RebuildContent merge. Transfer status events come back through
 * RemoveRequest, which records the result and deletes the temporary upload file. Every step takes
 * the same lock object, and the request Tag carries the database row ID between queuing and
 * completion.
 */
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Info;
using Microsoft.Phone.Net.NetworkInformation;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework.Media;
using Photo2Cloud.Core.Models.Structures;
using Cirrious.MvvmCross.ExtensionMethods;
using Photo2Cloud.BL;
using Photo2Cloud.Core.Interfaces;
using Album = Photo2Cloud.BL.Album;

namespace Photo2Cloud.Core.Models
{
    /// <summary>
    /// Acts as an MvvmCross service consumer so it can resolve the cloud and media-album services.
    /// Its background work runs on timer and thread-pool threads, not the UI thread, so event
    /// subscribers must marshal to the UI themselves.
    /// </summary>
    public class TransferService : ITransferService, IMvxServiceConsumer<IMediaAlbumService>, IMvxServiceConsumer<ICloudService>
    {
        /// <summary>
        /// Single monitor shared by the timer beat, transfer callbacks, rebuild and the public
        /// delete and save methods. Monitor locks are re-entrant, so nested calls such as
        /// RemoveRequest from inside a status handler, or StopTransferService from inside
        /// RemoveRequest, do not deadlock.
        /// </summary>
        private object locker = new object();
        #region Members

        /// <summary>
        /// Resolved again through GetService on every access rather than cached, so SaveAlbum reads
        /// Album and Items from whatever instance the container returns each time.
        /// </summary>
        public ICloudService Service
        {
            get { return this.GetService<ICloudService>(); }
        }

        public IMediaAlbumService MediaService
        {
            get { return this.GetService<IMediaAlbumService>(); }
        }

        /// <summary>
        /// Created disabled and always re-armed as a one-shot, so two beats can never overlap.
        /// </summary>
        private Timer serviceTimer;
        private bool _beating;
        /// <summary>
        /// True while uploads should be queued. It is cleared when the network is lost, when there
        /// is nothing left to send with an empty queue, or by StopTransferService.
        /// </summary>
        private bool _isTransferRunning;
        /// <summary>
        /// Wall-clock budget in seconds for one RebuildContent pass, measured from the moment it
        /// was requested, so time spent waiting for the lock counts against it.
        /// </summary>
        private int exitSeconds = 10;
        /// <summary>
        /// Both flags are recomputed on each UpdateServiceStatus pass before they are handed to the
        /// data layer's photo selection.
        /// </summary>
        private bool WiFiConnected;
        private bool PowerConnected;
        /// <summary>
        /// False means the media library still needs to be merged into the database. ServiceBeat
        /// keeps starting rebuilds until a pass completes within its time budget, and SaveAlbum
        /// resets it whenever an album changes.
        /// </summary>
        private bool finishedRebuild = false;
        /// <summary>
        /// Default of -1 is passed unchanged to GetNextPhotos unless a caller sets ManualID.
        /// </summary>
        private int manualID = -1;
        #endregion
        #region Events

        /// <summary>
        /// Raised with a null sender and either null or empty args, so handlers should not rely on
        /// either.
        /// </summary>
        public event EventHandler AlbumsRefreshed;

        public delegate void QueueChangedHandler(object sender, ModifyQueueArgs item);
        /// <summary>
        /// Carries per-request progress and status. The final ModifyQueueArgs argument is true only
        /// for the notification sent when a transfer completes.
        /// </summary>
        public event TransferService.QueueChangedHandler QueueChanged;

        #endregion
        #region Constructor

        /// <summary>
        /// The timer starts with infinite due time and period, so nothing runs until StartBeating
        /// arms it.
        /// </summary>
        public TransferService()
        {
            TimerCallback serviceBeat = new TimerCallback(ServiceBeat);
            serviceTimer = new Timer(serviceBeat, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// This function is called the the service beat is changed
        /// </summary>
        /// <param name="state"></param>
        private void ServiceBeat(object state)
        {
            // Disarms the timer first so a long beat cannot be followed immediately by another
            // one.
            serviceTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                // Exceptions from the status update or from starting a rebuild are swallowed, so
                // the re-arm below always runs and the beat keeps going.
                lock (locker)
                {
                    UpdateServiceStatus();
                    // RebuildContent only queues a thread-pool item and returns. The rebuild then
                    // waits for this lock and runs after the beat releases it.
                    if (!finishedRebuild)
                        RebuildContent();
                }
            }
            catch { }

            // Re-armed as a one-shot five seconds after the beat's work finishes, rather than on a
            // fixed period.
            serviceTimer.Change(5000, Timeout.Infinite);
        }

        /// <summary>
        /// Start beating the heart - update service status in order to execute pending tasks
        /// </summary>
        public void StartBeating()
        {
            // Runs its setup only while _beating is false. Nothing sets it to true.
            if (!_beating)
            {
                // Requests already registered with BackgroundTransferService are not known to this
                // instance's event handlers until they are attached here.
                foreach (BackgroundTransferRequest request in BackgroundTransferService.Requests)
                {
                    if (request.TransferStatus == TransferStatus.Completed)
                    {
                        // A request that finished while nothing was listening is recorded as sent,
                        // or as failed according to its status code, and then removed.
                        this.RemoveRequest(request, true);
                    }
                    else
                    {
                        // register to queue changes
                        if (QueueChanged != null)
                        {
                            // Announces each still-pending request so the UI can show it before
                            // any progress event arrives.
                            QueueChanged(this, new ModifyQueueArgs(request.RequestId, request.TransferStatus.ToString(), request.BytesSent, request.TotalBytesToSend, request.Tag, false));
                        }
                        // Without these subscriptions, pending transfers would never reach
                        // RemoveRequest and their rows would stay InQueue.
                        request.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
                        request.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);                        
                    }
                }
                // The first beat fires after one second. Later beats follow the five-second
                // cadence set in ServiceBeat.
                serviceTimer.Change(1000, Timeout.Infinite);
            }
        }
        #endregion

        /// <summary>
        /// When true, RemoveRequest stops the service once the data layer's sent count reaches 5.
        /// </summary>
        public bool IsTrial { get; set; }

        #region ITransferService Public Methods

        /// <summary>
        /// Start the transfer service
        /// </summary>
        public void StartTransferService()
        {
            // Only raises the flag. Queuing begins on the next beat, when UpdateServiceStatus sees
            // it set.
            if (_isTransferRunning)
                return;

            _isTransferRunning = true;
        }

        /// <summary>
        /// Stop the transfer service
        /// </summary>
        public void StopTransferService()
        {
            // Held across the loop so no beat can queue new requests while existing ones are being
            // cancelled.
            lock (locker)
            {
                if (!_isTransferRunning)
                    return;

                _isTransferRunning = false;
                // Passing false to RemoveRequest only clears InQueue, so cancelled photos become
                // eligible to be picked again later rather than being marked as sent.
                foreach (BackgroundTransferRequest request in BackgroundTransferService.Requests)
                {
                    RemoveRequest(request, false);
                }
            }
        }

        /// <summary>
        /// Delete an album from this service
        /// </summary>
        /// <param name="albumID">Id of the album to be deleted</param>
        public void DeleteAlbum(int albumID)
        {
            // Each of the three steps has its own try, so thumbnails and the album row are still
            // removed even if deleting the content rows throws.
            lock (locker)
            {
                try
                {
                    Photo2Cloud.DL.Photo2Cloud.DeleteContent(albumID);
                }
                catch { }

                try
                {
                    // Thumbnails live under /Thumbnails/{albumID}. Files are deleted before the
                    // folder because isolated storage refuses to delete a directory that still has
                    // files in it.
                    using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (storage.DirectoryExists("/Thumbnails/" + albumID))
                        {
                            string[] files = storage.GetFileNames("/Thumbnails/" + albumID + "/*");
                            foreach (string file in files)
                            {
                                storage.DeleteFile("/Thumbnails/" + albumID + "/" + file);
                            }
                            storage.DeleteDirectory("/Thumbnails/" + albumID);
                        }
                    }
                }
                catch { }

                // The album row is deleted last, after its content rows and thumbnails.
                try
                {
                    Photo2Cloud.DL.Photo2Cloud.DeleteItem<Album>(albumID);
                }
                catch { }
            }
        }

        /// <summary>
        /// Delete an account from this service
        /// </summary>
        /// <param name="accountID">Id of the account to be deleted</param>
        public void DeleteAccount(int accountID)
        {
            lock (locker)
            {
                // Only the thumbnail cleanup is guarded here. An exception from DeleteContent or
                // DeleteItem leaves the loop, so the remaining albums and the account row are not
                // deleted.
                foreach (Album album in Photo2Cloud.DL.Photo2Cloud.GetAlbums(accountID))
                {
                    Photo2Cloud.DL.Photo2Cloud.DeleteContent(album.ID);
                    try
                    {
                        using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            if (storage.DirectoryExists("/Thumbnails/" + album.ID))
                            {
                                string[] files = storage.GetFileNames("/Thumbnails/" + album.ID + "/*");
                                foreach (string file in files)
                                {
                                    storage.DeleteFile("/Thumbnails/" + album.ID + "/" + file);
                                }
                                storage.DeleteDirectory("/Thumbnails/" + album.ID);
                            }
                        }
                    }
                    catch { }

                    Photo2Cloud.DL.Photo2Cloud.DeleteItem<Album>(album.ID);
                }

                // The account row is removed after all of its albums.
                Photo2Cloud.DL.Photo2Cloud.DeleteItem<Account>(accountID);
            }
        }
        #endregion

        #region ITransferService Private Methods

        /// <summary>
        /// This will remove a request from the background transfer request list
        /// </summary>
        /// <param name="request">The request to be removed</param>
        private void RemoveRequest(BackgroundTransferRequest request, bool updateStatus)
        {
            // Records the outcome of one transfer in its database row and takes it out of the
            // system queue. Pass updateStatus=true for a finished transfer and false for a
            // cancelled one.
            lock (locker)
            {
                string[] param = request.Tag.Split('\\');
                try
                {
                    // Handlers are detached before Remove so no further events for this request
                    // reach this instance.
                    request.TransferProgressChanged -= new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
                    request.TransferStatusChanged -= new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);
                    // Removal frees a slot that UpdateServiceStatus checks against MaxQueueSize on
                    // the next beat.
                    BackgroundTransferService.Remove(request);

                    using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // UploadLocation is the isolated-storage file the request uploads from. It
                        // is deleted only if it is still there.
                        if (storage.FileExists(request.UploadLocation.OriginalString))
                        {
                            // Delete the temporary file, if it exists
                            storage.DeleteFile(request.UploadLocation.OriginalString);
                        }
                    }

                    // An unparsable ID throws into the catch below after the request has already
                    // been removed, leaving the row unchanged.
                    AlbumContent content=Photo2Cloud.DL.Photo2Cloud.Album_Content_ById(Int32.Parse(param[3]));
                    if (content!=null)
                    {
                        // A finished transfer is marked Sent and New with the current time whether
                        // it succeeded or not. The status code decides only whether SentError is
                        // set as well.
                        if (updateStatus)
                        {
                            content.InQueue = false;
                            content.Sent = true;
                            content.SentDateTime = DateTime.Now;
                            content.New = true;
                            // Codes 200, 201 and 206 count as success. For example, a 401 marks
                            // the row as an error, with TransferError's message or "Unknown
                            // error!" when no error object is present.
                            if (request.StatusCode!=200 && request.StatusCode!=206 && request.StatusCode!=201)
                            {
                                content.SentError = true;
                                if (request.TransferError!=null)
                                    content.ErrorMessage = request.TransferError.Message;
                                else
                                    content.ErrorMessage = "Unknown error!";
                            }
                        }
                        else
                        {
                            // A cancelled request only leaves the queue. Sent stays as it was, so
                            // the photo can be picked again.
                            content.InQueue = false;
                        }
                        Photo2Cloud.DL.Photo2Cloud.SaveItem(content);

                        // Only successful sends count toward the trial limit. Failed transfers and
                        // cancellations do not call IncreaseSent.
                        if (IsTrial && updateStatus && !content.SentError)
                        {
                            // Once the returned count reaches 5, StopTransferService cancels every
                            // other pending request with updateStatus=false.
                            if (Photo2Cloud.DL.Photo2Cloud.IncreaseSent() >= 5)
                            {
                                // stop the service
                                if (this.IsRunning)
                                    this.StopTransferService();
                            }
                        }

                        // Raised once per removed request that has a matching row, including
                        // during StopTransferService's loop.
                        if (AlbumsRefreshed!=null)
                            AlbumsRefreshed(null, null);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// This function is triggered when the status of a background transfer changed
        /// </summary>
        private void transfer_TransferStatusChanged(object sender, BackgroundTransferEventArgs e)
        {
            // Handling moves to the thread pool so the background transfer's event thread is not
            // held while the lock is waited for and the database is written.
            System.Threading.ThreadPool.QueueUserWorkItem(a =>
            {
                lock (locker)
                {
                    // Only Completed ends a request. Waiting and transferring states are just
                    // reported to QueueChanged listeners.
                    if (e.Request.TransferStatus == TransferStatus.Completed)
                    {
                        if (QueueChanged != null)
                        {
                            // Completion is reported before RemoveRequest, so listeners see the
                            // final byte counts while the request still exists.
                            QueueChanged(this, new ModifyQueueArgs(e.Request.RequestId, e.Request.TransferStatus.ToString(), e.Request.BytesSent, e.Request.TotalBytesToSend, e.Request.Tag, true));
                        }
                        RemoveRequest(e.Request, true);
                    }
                    else
                    {
                        if (QueueChanged != null)
                        {
                            QueueChanged(this, new ModifyQueueArgs(e.Request.RequestId, e.Request.TransferStatus.ToString(), e.Request.BytesSent, e.Request.TotalBytesToSend, e.Request.Tag, false));
                        }
                    }
                }
            });
        }
        /// <summary>
        /// Saves Service.Album and, for a new album, creates one row per distinct media photo.
        /// Returns how many of those photos already exist in the cloud folder.
        /// </summary>
        public int SaveAlbum(bool overwrite)
        {
            lock (locker)
            {
                int alreadyHave = 0;
                List<AlbumContent> contents = new List<AlbumContent>();

                // first save the album
                if (Service.Album.ID == 0)
                {
                    // A new album is detected by ID 0. The content rows below read
                    // Service.Album.ID after this save.
                    Photo2Cloud.DL.Photo2Cloud.SaveItem(Service.Album);

                    // Photos are matched to the media album by its name. An unknown name gives
                    // whatever list the media service returns for it.
                    List<Interfaces.Photo> photos = MediaService.GetAlbum(Service.Album.AlbumName);

                    // save the old content 
                    if (overwrite)
                    {
                        // In overwrite mode every distinct photo becomes an unsent row, ignoring
                        // what the cloud folder already holds.
                        for (int i = 0; i < photos.Count; i++)
                        {
                            contents.Add(new AlbumContent
                            {
                                AlbumID = Service.Album.ID,
                                AlbumName = Service.Album.AlbumName,
                                Bytes = photos[i].Bytes,
                                ErrorMessage = "",
                                InQueue = false,
                                Name = photos[i].Name,
                                UploadName = photos[i].Date.ToString("yyyyMMdd_HHmmss_") + photos[i].Name,
                                New = false,
                                PhotoDateTime = photos[i].Date.ToString("yyyyMMddHHmmssff"),
                                Height = photos[i].Height,
                                Width = photos[i].Width,
                                Sent = false,
                                SentDateTime = DateTime.MinValue,
                                SentError = false
                            });

                            // Collapses a run of adjacent photos that share both name and 16-digit
                            // timestamp into a single row. Two identical entries in a row produce
                            // one AlbumContent, and i ends on the last of the run.
                            for (int j = i + 1; j < photos.Count && photos[i].Name.CompareTo(photos[j].Name) == 0 && photos[i].Date.ToString("yyyyMMddHHmmssff").CompareTo(photos[j].Date.ToString("yyyyMMddHHmmssff")) == 0; j++)
                                i++;
                        }
                    }
                    else
                    {
                        // we must compare all images, get all the items already sent
                        List<Item> items = Service.Items.Where(item => item.Is_Folder == false).OrderBy(item => item.Name).ToList();

                        // k walks the media photos and m walks the cloud files sorted by name.
                        // Matches are found only when photos arrive in the same ascending
                        // upload-name order as items.
                        int k = 0, m = 0;
                        while (k < photos.Count)
                        {
                            // Finding IT taking the values tuntil it reaches an item in the media library
                            string uploadName = photos[k].Date.ToString("yyyyMMdd_HHmmss_") + photos[k].Name;
                            // Skips cloud files that sort before this photo's upload name, which
                            // is the eight-digit date, an underscore, the six-digit time, an
                            // underscore, then the file name.
                            while (m < items.Count && items[m].Name.CompareTo(uploadName) < 0)
                            {
                                m++;
                            }

                            // After the skip, items[m] is either equal to uploadName or greater
                            // than it, so only those two cases are tested.
                            if (m < items.Count)
                            {
                                // A cloud file sorting after the photo means the photo is not in
                                // the folder, so it is stored as a pending upload.
                                if (uploadName.CompareTo(items[m].Name) < 0)
                                {
                                    contents.Add(new AlbumContent
                                    {
                                        AlbumID = Service.Album.ID,
                                        AlbumName = Service.Album.AlbumName,
                                        Bytes = photos[k].Bytes,
                                        ErrorMessage = "",
                                        InQueue = false,
                                        Name = photos[k].Name,
                                        UploadName = uploadName,
                                        New = false,
                                        PhotoDateTime = photos[k].Date.ToString("yyyyMMddHHmmssff"),
                                        Height = photos[k].Height,
                                        Width = photos[k].Width,
                                        Sent = false,
                                        SentDateTime = DateTime.MinValue,
                                        SentError = false
                                    });
                                }
                                else if (uploadName.CompareTo(items[m].Name) == 0)
                                {
                                    // Counted and stored as already sent with SentError set, so it
                                    // is not uploaded again and the UI can show why.
                                    alreadyHave++;

                                    contents.Add(new AlbumContent
                                    {
                                        AlbumID = Service.Album.ID,
                                        AlbumName = Service.Album.AlbumName,
                                        Bytes = photos[k].Bytes,
                                        ErrorMessage = "A photo with the same name already exists in the destination folder",
                                        InQueue = false,
                                        Name = photos[k].Name,
                                        UploadName = uploadName,
                                        New = false,
                                        PhotoDateTime = photos[k].Date.ToString("yyyyMMddHHmmssff"),
                                        Height = photos[k].Height,
                                        Width = photos[k].Width,
                                        Sent = true,
                                        SentDateTime = items[m].Modified,
                                        SentError = true
                                    });
                                }
                                // ignore duplicate names
                                for (int j = k + 1; j < photos.Count && photos[k].Name.CompareTo(photos[j].Name) == 0 && photos[k].Date.ToString("yyyyMMddHHmmssff").CompareTo(photos[j].Date.ToString("yyyyMMddHHmmssff")) == 0; j++)
                                    k = j;
                                // Moves past the photo, or the last of its duplicate run, whether
                                // or not it matched.
                                k++;
                            }
                            else
                            {
                                // it's the last element in the array, so just add it
                                contents.Add(new AlbumContent
                                {
                                    AlbumID = Service.Album.ID,
                                    AlbumName = Service.Album.AlbumName,
                                    Bytes = photos[k].Bytes,
                                    ErrorMessage = "",
                                    InQueue = false,
                                    Name = photos[k].Name,
                                    UploadName = uploadName,
                                    New = false,
                                    PhotoDateTime = photos[k].Date.ToString("yyyyMMddHHmmssff"),
                                    Height = photos[k].Height,
                                    Width = photos[k].Width,
                                    Sent = false,
                                    SentDateTime = DateTime.MinValue,
                                    SentError = false
                                });

                                for (int j = k + 1; j < photos.Count && photos[k].Name.CompareTo(photos[j].Name) == 0 && photos[k].Date.ToString("yyyyMMddHHmmssff").CompareTo(photos[j].Date.ToString("yyyyMMddHHmmssff")) == 0; j++)
                                    k = j;
                                k++;
                            }
                        }

                    }
                }
                else
                {
                    Photo2Cloud.DL.Photo2Cloud.SaveItem(Service.Album);
                }

                // Rows are written in one SaveItems call, and only when there are some. For an
                // existing album, or a new one with no photos, just the album is saved.
                if (contents.Count > 0)
                    Photo2Cloud.DL.Photo2Cloud.SaveItems(contents);

                // cloud contents has changed
                finishedRebuild = false;

                return alreadyHave;
            }
        }
        #endregion

        /// <summary>
        /// Progress is only reported. Nothing is saved to the database until the status changes to
        /// Completed.
        /// </summary>
        private void transfer_TransferProgressChanged(object sender, BackgroundTransferEventArgs e)
        {
            if (QueueChanged != null)
            {
                QueueChanged(this, new ModifyQueueArgs(e.Request.RequestId, e.Request.TransferStatus.ToString(), e.Request.BytesSent, e.Request.TotalBytesToSend, e.Request.Tag, false));
            }
        }

        public int QueueSize
        {
            get
            {
                // Counts every request the application has registered, including ones not queued
                // by this instance.
                return BackgroundTransferService.Requests.Count();
            }
        }
        public int MaxQueueSize
        {
            get
            {
                // Fixed cap. UpdateServiceStatus compares against it when deciding whether to
                // add requests.
                return 5;
            }
        }

        /// <summary>
        /// One pass of queue filling, called from each beat. It may stop the service, and otherwise
        /// tops the system queue up to MaxQueueSize from the photos the data layer selects.
        /// </summary>
        public void UpdateServiceStatus()
        {
            {
                lock (locker)
                {
                    // A stopped service does nothing at all here, including the network check.
                    if (!_isTransferRunning)
                        return;

                    // Losing the network stops the service rather than waiting. It stays stopped
                    // until StartTransferService is called again.
                    if (!DeviceNetworkInformation.IsNetworkAvailable)
                    {
                        _isTransferRunning = false;
                        if (AlbumsRefreshed != null)
                            AlbumsRefreshed(null, new EventArgs());
                        return;
                    }

                    try
                    {
                        // New requests are added only while fewer than MaxQueueSize are registered. The
                        // inner loop checks the count again after each Add.
                        if (BackgroundTransferService.Requests.Count() < MaxQueueSize)
                        {
                            // Reset before detection so a failure in the try below leaves both
                            // false, meaning no Wi-Fi and no external power.
                            WiFiConnected = false;
                            PowerConnected = false;
                            try
                            {
                                // Any Wi-Fi interface in the Connected state sets WiFiConnected,
                                // whatever other interfaces exist.
                                NetworkInterfaceList nii = new NetworkInterfaceList();
                                foreach (NetworkInterfaceInfo ni in nii)
                                {
                                    if (ni.InterfaceType == NetworkInterfaceType.Wireless80211 || ni.InterfaceSubtype == NetworkInterfaceSubType.WiFi)
                                    {
                                        if (ni.InterfaceState == ConnectState.Connected)
                                        {
                                            WiFiConnected = true;
                                        }
                                    }
                                }
                                // PowerSource is compared by its enum name, so only the External
                                // value counts as charging.
                                PowerConnected = DeviceStatus.PowerSource.ToString().CompareTo("External") == 0;
                            }
                            catch { }

                            // this way the service will add internet connection selection him.
                            List<JoinAlbumContent> newContents = Photo2Cloud.DL.Photo2Cloud.GetNextPhotos(WiFiConnected, PowerConnected, ManualID, _isTransferRunning);
                            // The selected rows go through the loop below. An empty result with
                            // nothing in flight means all work is done.
                            if (newContents.Count > 0)
                            {
                                // Only the first available media source is searched for albums.
                                PictureAlbumCollection albums = new MediaLibrary(MediaSource.GetAvailableMediaSources()[0]).RootPictureAlbum.Albums;
                                // The loop stops once the system queue is full. Rows past that
                                // point are neither processed nor saved, so they can be selected
                                // again on a later beat.
                                for (int i = 0; i < newContents.Count && BackgroundTransferService.Requests.Count() < MaxQueueSize; i++)
                                {
                                    bool albumFound = false;
                                    // Albums are matched by exact name, and the first album with
                                    // that name is used.
                                    for (int j = 0; j < albums.Count && albumFound == false; j++)
                                    {
                                        if (albums[j].Name.CompareTo(newContents[i].album.AlbumName) == 0)
                                        {
                                            albumFound = true;

                                            bool photoFound = false;
                                            // A picture matches when its name and its 16-digit
                                            // timestamp equal the stored PhotoDateTime, the same
                                            // format used when the row was created.
                                            for (int k = 0; k < albums[j].Pictures.Count && photoFound == false; k++)
                                            {
                                                if (albums[j].Pictures[k].Name.CompareTo(newContents[i].content.Name) == 0)
                                                    if (albums[j].Pictures[k].Date.ToString("yyyyMMddHHmmssff").CompareTo(newContents[i].content.PhotoDateTime) == 0)
                                                    {
                                                        photoFound = true;

                                                        // this we should cache
                                                        try
                                                        {
                                                            // The thumbnail is saved under the upload name
                                                            // before the full image is opened. CreateThumbnail
                                                            // disposes the thumbnail stream.
                                                            CreateThumbnail(albums[j].Pictures[k].GetThumbnail(), newContents[i].album.ID, newContents[i].content.UploadName);
                                                            Stream file = albums[j].Pictures[k].GetImage();

                                                            // -1 marks a size not yet measured. Here it is
                                                            // filled in from the stream about to be uploaded.
                                                            if (newContents[i].content.Bytes == -1)
                                                                newContents[i].content.Bytes = file.Length;

                                                            long fileLength = file.Length;
                                                            BackgroundTransferRequest transferRequest;
                                                            try
                                                            {
                                                                // The media stream is closed in finally whatever
                                                                // GetTransfer does, so the provider has to copy what
                                                                // it needs during PrepareTransfer.
                                                                transferRequest = GetTransfer(newContents[i].album, newContents[i].content.UploadName, file);
                                                            }
                                                            finally
                                                            {
                                                                file.Close();
                                                                file.Dispose();
                                                            }

                                                            // A null request, from an unknown account type or a
                                                            // token that had just expired, leaves the row
                                                            // unqueued and unchanged so it can be tried again.
                                                            if (transferRequest != null)
                                                            {
                                                                transferRequest.TransferProgressChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferProgressChanged);
                                                                transferRequest.TransferStatusChanged += new EventHandler<BackgroundTransferEventArgs>(transfer_TransferStatusChanged);

                                                                // The provider's own Tag is kept as the sixth
                                                                // segment. RemoveRequest relies on the fourth
                                                                // segment being the content ID.
                                                                transferRequest.Tag = newContents[i].album.ID.ToString() + "\\" + albums[j].Pictures[k].Name + "\\" + fileLength.ToString() + "\\" + newContents[i].content.ID.ToString() + "\\" + newContents[i].content.UploadName + "\\" + transferRequest.Tag;
                                                                // Add happens only after the handlers are attached,
                                                                // so no status change can go unnoticed.
                                                                BackgroundTransferService.Add(transferRequest);
                                                                newContents[i].content.InQueue = true;
                                                            }
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            // Any failure reading the picture or building the
                                                            // request marks the row as sent with an error, so it
                                                            // is not retried.
                                                            newContents[i].content.Sent = true;
                                                            newContents[i].content.SentError = true;
                                                            newContents[i].content.ErrorMessage = ex.Message;
                                                        }
                                                    }
                                            }
                                            // The album exists but no picture matches name and
                                            // timestamp, for example when the photo was deleted
                                            // from the phone after it was indexed.
                                            if (photoFound == false)
                                            {
                                                newContents[i].content.Sent = true;
                                                newContents[i].content.SentError = true;
                                                newContents[i].content.ErrorMessage = "Could not find the photo in the specified album!";
                                            }
                                        }
                                    }
                                    // No media album has the stored album's name.
                                    if (albumFound == false)
                                    {
                                        newContents[i].content.Sent = true;
                                        newContents[i].content.SentError = true;
                                        newContents[i].content.ErrorMessage = "Could not find the album in the media library!";
                                    }
                                    // Each processed row is saved, whether it was queued, failed,
                                    // or left unchanged.
                                    Photo2Cloud.DL.Photo2Cloud.SaveItem(newContents[i].content);
                                }
                            }
                            else if (BackgroundTransferService.Requests.Count() == 0)
                            {
                                // Stops only when the data layer has nothing left and no transfer
                                // is still pending, so in-flight uploads still finish while the
                                // flag is set.
                                _isTransferRunning = false;
                                if (AlbumsRefreshed != null)
                                    AlbumsRefreshed(null, null);
                            }
                        }
                    }
                    catch (Exception ex)
                    {

                    }
                }
            }
        }
        public bool IsRunning 
        {
            get { return _isTransferRunning; }
        }
        /// <summary>
        /// Builds a provider-specific upload request for one picture, or returns null when the
        /// account is missing, its type is not recognised, or its token had to be refreshed.
        /// </summary>
        private BackgroundTransferRequest GetTransfer(Album album, string fileName, Stream picture)
        {
            Account account=Photo2Cloud.DL.Photo2Cloud.GetAccount(album.AccountID);
            if (account!=null)
            {
                ICloudProvider provider = null;
                // The account's Type string must match one of these six values exactly. Any other
                // value leaves provider null.
                switch (account.Type)
                {
                    case "Dropbox":
                        provider = new DropboxProvider();
                        break;
                    case "Box":
                        provider = new BoxProvider();
                        break;
                    case "Skydrive":
                        provider = new SkydriveProvider();
                        break;
                    case "Flickr":
                        provider = new FlickrProvider();
                        break;
                    case "Picasa":
                        provider = new PicasaProvider();
                        break;
                    case "Drive":
                        provider = new GoogleDriveProvider();
                        break;
                }
                if (provider != null)
                {
                    // An expired token is refreshed but no request is built on this call. The
                    // photo is picked up on a later beat once the refreshed account is valid.
                    if (account.Expires < DateTime.Now)
                    {
                        provider.RefreshToken(account);
                    }
                    else
                    {
                        return provider.PrepareTransfer(account, album, fileName, picture);
                    }
                }
            }
            // Every path that does not reach PrepareTransfer ends here.
            return null;
        }
        /// <summary>
        /// Copies the whole input from its start, whatever its current position. The input must be
        /// seekable. The output is left open for the caller to close.
        /// </summary>
        private void CopyStream(Stream input, IsolatedStorageFileStream output)
        {
            byte[] buffer = new byte[32768];

            input.Seek(0, SeekOrigin.Begin);
            for (; ; )
            {
                // Stops at the first read that returns zero or less, in 32 KB chunks. For example,
                // a 70,000-byte image takes three reads plus the final zero read.
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                output.Write(buffer, 0, read);
            }
        }
        /// <summary>
        /// Writes the full image, not a thumbnail, to /Thumbnails/{albumID}/{picture name} and
        /// returns the image length. Any failure returns 0, which RebuildContent records as an
        /// unreadable picture.
        /// </summary>
        private long PreparePicture(int albumID, Picture p)
        {
            long fileLength = 0;
            try
            {
                Stream picture = p.GetImage();

                try
                {
                    using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // An existing file with the same name is deleted first so CreateFile
                        // starts from an empty file.
                        if (storage.FileExists("/Thumbnails/" + albumID + "/" + p.Name))
                            storage.DeleteFile("/Thumbnails/" + albumID + "/" + p.Name);

                        if (!storage.DirectoryExists("/Thumbnails/" + albumID))
                            storage.CreateDirectory("/Thumbnails/" + albumID);

                        IsolatedStorageFileStream destination = storage.CreateFile("/Thumbnails/" + albumID + "/" + p.Name);

                        try
                        {
                            CopyStream(picture, destination);
                        }
                        finally
                        {
                            destination.Close();
                            destination.Dispose();
                        }
                    }
                }
                finally
                {
                    picture.Close();
                    picture.Dispose();
                }

                // The image is opened a second time only to read its length, since the first
                // stream was consumed by the copy.
                Stream file = p.GetImage();
                fileLength = file.Length;
                file.Close();
                file.Dispose();
            }
            catch { }
            return fileLength;
        }
        /// <summary>
        /// Stores a thumbnail under the upload name, which is the name the UI side looks for. A
        /// null source still creates an empty file. The source stream is disposed even when writing
        /// fails.
        /// </summary>
        private void CreateThumbnail(Stream source, int albumId, string uploadName)
        {
            try
            {
                using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (storage.FileExists("/Thumbnails/" + albumId + "/" + uploadName))
                        storage.DeleteFile("/Thumbnails/" + albumId + "/" + uploadName);

                    if (!storage.DirectoryExists("/Thumbnails/" + albumId))
                        storage.CreateDirectory("/Thumbnails/" + albumId);

                    IsolatedStorageFileStream destination = storage.CreateFile("/Thumbnails/" + albumId + "/" + uploadName);

                    // Without a source, the file is created and closed empty.
                    if (source != null)
                        CopyStream(source, destination);
                    destination.Close();
                    destination.Dispose();
                }
            }
            catch { }
            if (source != null) { source.Close(); source.Dispose(); }
        }

        /// <summary>
        /// Lets callers force or skip the next rebuild. Setting it false makes the next beat merge
        /// the media library again.
        /// </summary>
        public bool RebuiltFinished
        {
            get
            {
                return finishedRebuild;
            }
            set
            {
                finishedRebuild = value;
            }
        }

        /// <summary>
        /// Forwarded to GetNextPhotos on every status update.
        /// </summary>
        public int ManualID 
        {
            set { manualID = value; }
            get { return manualID; }
        }
        /// <summary>
        /// Merges the device's media library into the stored album contents on a thread-pool
        /// thread. It adds rows for new photos and measures sizes still marked -1, but never
        /// removes rows.
        /// </summary>
        public void RebuildContent()
        {
            // The start time is taken before the work is queued, so the ten-second budget includes
            // any wait for the lock.
            DateTime startTime = DateTime.Now;
            // Cleared before queuing so the beat keeps requesting rebuilds until a pass reaches
            // the end.
            finishedRebuild = false;

            System.Threading.ThreadPool.QueueUserWorkItem(a =>
            {
                lock (locker)
                {
                    // itemModified is used to find if some item was modified anywhere in service reading.
                    // This way we avoid the unused "save" operations on the tile content
                    bool itemModified = false;
                    try
                    {
                        // Every album on the first media source is visited, and ones with no
                        // stored counterpart are skipped.
                        PictureAlbumCollection initialAlbums = new MediaLibrary(MediaSource.GetAvailableMediaSources()[0]).RootPictureAlbum.Albums;
                        foreach (PictureAlbum album in initialAlbums)
                        {
                            // Several stored albums can share one media album name. Each is merged
                            // separately against the same sorted picture list.
                            List<Album> storedAlbums = Photo2Cloud.DL.Photo2Cloud.GetAlbums(album.Name).ToList();
                            if (storedAlbums.Count > 0)
                            {
                                // Ordered by upload name (date to the second, then name), the order
                                // of the stored rows. The merge below depends on both lists being in
                                // the same order.
                                List<Picture> mPhotos = album.Pictures.OrderBy(x => x.Date.ToString("yyyyMMdd_HHmmss_") + x.Name).ToList();

                                // mPhotos is shared across these albums, so its order must match
                                // the UploadName order that every stored list is sorted by.
                                foreach (Album storedAlbum in storedAlbums)
                                {
                                    // Rows are re-read and sorted for each stored album. Rows
                                    // inserted by an earlier, timed-out pass are already here, so
                                    // the walk effectively resumes where it stopped.
                                    List<AlbumContent> photos = Photo2Cloud.DL.Photo2Cloud.Album_Content(storedAlbum.ID).OrderBy(x => x.UploadName).ToList();
                                    int i = 0, j = 0;
                                    // Two-pointer merge: j walks media pictures and i walks stored
                                    // rows. Both only move forward, so each list is scanned once.
                                    while (j < mPhotos.Count)
                                    {
                                        // check the time limit
                                        if ((DateTime.Now - startTime).TotalSeconds > exitSeconds) // 10 seconds as the activity limit to findand rebuild the content
                                        {
                                            // quit if the limit is reached
                                            if (AlbumsRefreshed != null)
                                            {
                                                if (itemModified)
                                                    AlbumsRefreshed(null, null);
                                            }

                                            return;
                                        }

                                        // Moves i past stored rows that sort before this picture,
                                        // which may belong to photos no longer in the library.
                                        while (i < photos.Count && photos[i].UploadName.CompareTo(mPhotos[j].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[j].Name) < 0)
                                            i++;

                                        if (i < photos.Count)
                                        {
                                            // The stored row sorts after the picture, so the
                                            // picture has no row yet and one is inserted.
                                            if ((mPhotos[j].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[j].Name).CompareTo(photos[i].UploadName) < 0)
                                            {
                                                // we must insert the photo
                                                long fileLength = PreparePicture(storedAlbum.ID, mPhotos[j]);
                                                // A positive length means the image was copied and
                                                // read. Zero means PreparePicture failed, and the
                                                // row is stored as already sent with an error so it
                                                // is never queued.
                                                if (fileLength > 0)
                                                {
                                                    Photo2Cloud.DL.Photo2Cloud.SaveItem(new AlbumContent
                                                    {
                                                        AlbumID = storedAlbum.ID,
                                                        AlbumName = storedAlbum.AlbumName,
                                                        Bytes = fileLength,
                                                        ErrorMessage = "",
                                                        InQueue = false,
                                                        Name = mPhotos[j].Name,
                                                        UploadName = mPhotos[j].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[j].Name,
                                                        New = false,
                                                        PhotoDateTime = mPhotos[j].Date.ToString("yyyyMMddHHmmssff"),
                                                        Height = mPhotos[j].Height,
                                                        Width = mPhotos[j].Width,
                                                        Sent = false,
                                                        SentDateTime = DateTime.MinValue,
                                                        SentError = false
                                                    });
                                                    itemModified = true;
                                                }
                                                else
                                                {
                                                    // This row leaves SentDateTime at its minimum value,
                                                    // with the error message explaining why nothing was
                                                    // uploaded.
                                                    Photo2Cloud.DL.Photo2Cloud.SaveItem(new AlbumContent
                                                    {
                                                        AlbumID = storedAlbum.ID,
                                                        AlbumName = storedAlbum.AlbumName,
                                                        Bytes = fileLength,
                                                        InQueue = false,
                                                        Name = mPhotos[j].Name,
                                                        UploadName = mPhotos[j].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[j].Name,
                                                        New = false,
                                                        PhotoDateTime = mPhotos[j].Date.ToString("yyyyMMddHHmmssff"),
                                                        Height = mPhotos[j].Height,
                                                        Width = mPhotos[j].Width,
                                                        Sent = true,
                                                        SentDateTime = DateTime.MinValue,
                                                        SentError = true,
                                                        ErrorMessage = "Cannot read the picture from the media library."
                                                    });
                                                    itemModified = true;
                                                }
                                            }
                                            else
                                            {
                                                // see the the filesize is calculated or not
                                                if ((mPhotos[j].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[j].Name).CompareTo(photos[i].UploadName) == 0)
                                                    if (photos[i].Bytes == -1)
                                                    {
                                                        // Only an existing row with an unmeasured size is
                                                        // touched. Matching rows that already have a size
                                                        // need no save.
                                                        try
                                                        {
                                                            Stream file = mPhotos[j].GetImage();
                                                            photos[i].Bytes = file.Length;
                                                            file.Close();
                                                            file.Dispose();
                                                        }
                                                        catch
                                                        {
                                                            // file or data is corrupt, not much we can do
                                                            photos[i].Bytes = 0;
                                                            // A picture whose stream cannot be opened is
                                                            // recorded as failed with size 0, so the upload loop
                                                            // never picks it.
                                                            photos[i].Sent = true;
                                                            photos[i].SentError = true;
                                                            photos[i].ErrorMessage = "Cannot read the file from the media album.";
                                                        }
                                                        // Saved immediately, each row on its own, so
                                                        // progress survives if the time budget ends the
                                                        // pass.
                                                        Photo2Cloud.DL.Photo2Cloud.SaveItem(photos[i]);
                                                        itemModified = true;
                                                    }
                                            }

                                            // skip duplicates
                                            for (int k = j + 1; k < mPhotos.Count && (mPhotos[j].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[j].Name).CompareTo(mPhotos[k].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[k].Name) == 0; k++)
                                                j = k;
                                            // Advances past the picture, after the loop above has
                                            // moved j onto the last picture with the same upload
                                            // name.
                                            j++;
                                        }
                                        else
                                        {
                                            // there is nothing left here, the photo is new, insert it
                                            long fileLength = PreparePicture(storedAlbum.ID, mPhotos[j]);
                                            // Same insert rules as above, used when every stored
                                            // row sorts before this picture.
                                            if (fileLength > 0)
                                            {
                                                Photo2Cloud.DL.Photo2Cloud.SaveItem(new AlbumContent
                                                {
                                                    AlbumID = storedAlbum.ID,
                                                    AlbumName = storedAlbum.AlbumName,
                                                    Bytes = fileLength,
                                                    ErrorMessage = "",
                                                    InQueue = false,
                                                        Name = mPhotos[j].Name,
                                                    UploadName = mPhotos[j].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[j].Name,
                                                    New = false,
                                                    PhotoDateTime = mPhotos[j].Date.ToString("yyyyMMddHHmmssff"),
                                                    Height = mPhotos[j].Height,
                                                    Width = mPhotos[j].Width,
                                                    Sent = false,
                                                    SentDateTime = DateTime.MinValue,
                                                    SentError = false
                                                });
                                                itemModified = true;
                                            }
                                            else
                                            {
                                                Photo2Cloud.DL.Photo2Cloud.SaveItem(new AlbumContent
                                                {
                                                    AlbumID = storedAlbum.ID,
                                                    AlbumName = storedAlbum.AlbumName,
                                                    Bytes = fileLength,
                                                    InQueue = false,
                                                    Name = mPhotos[j].Name,
                                                    UploadName = mPhotos[j].Date.ToString("yyyyMMdd_HHmmss_") + mPhotos[j].Name,
                                                    New = false,
                                                    PhotoDateTime = mPhotos[j].Date.ToString("yyyyMMddHHmmssff"),
                                                    Height = mPhotos[j].Height,
                                                    Width = mPhotos[j].Width,
                                                    Sent = true,
                                                    SentDateTime = DateTime.MinValue,
                                                    SentError = true,
                                                    ErrorMessage = "Cannot read the file from the media album."
                                                });
                                                itemModified = true;
                                            }

                                            // skip duplicates
                                            for (int k = j + 1; k < mPhotos.Count && mPhotos[j].Name.CompareTo(mPhotos[k].Name) == 0 && mPhotos[j].Date.ToString("yyyyMMddHHmmssff").CompareTo(mPhotos[k].Date.ToString("yyyyMMddHHmmssff")) == 0; k++)
                                                j = k;
                                            // The duplicate run here is judged by name and
                                            // 16-digit timestamp rather than by upload name, then
                                            // j moves past it.
                                            j++;
                                        }
                                    }
                                }
                            }
                        }
                        // Reached only when every album was merged within the budget. Until then
                        // the beat keeps starting new passes.
                        finishedRebuild = true;

                        // Listeners are notified only when a row was added or changed, so an
                        // unchanged library causes no refresh.
                        if (AlbumsRefreshed != null)
                        {
                            if (itemModified)
                                AlbumsRefreshed(null, null);
                        }
                    }
                    catch (Exception ex)
                    { 
                    }
                }
            });
        }
    }
}
