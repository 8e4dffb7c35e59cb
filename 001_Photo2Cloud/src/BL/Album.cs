/*
 * Persisted album settings, the DBContent statistics record, and a type pairing an album with its
 * content. Album follows the same lazy pattern as Account: the first statistics getter calls
 * UpdateValues. On a pool thread, UpdateValues reads the album's DBContent and looks up the owning
 * account by AccountID to fill in ProviderType. On the UI dispatcher it swaps in the result and
 * raises notifications for every statistic. Each sync flag has a Visibility counterpart for
 * binding.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Threading;
using Photo2Cloud.BL.Contracts;
using Photo2Cloud.BL.Managers;
using Photo2Cloud.DL.SQLite;
using Photo2Cloud.Core;

namespace Photo2Cloud.BL
{
    public class Album : BusinessEntityBase, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(info));
        }
        #endregion

        #region Class proprties

        /// <summary>
        /// Marks that a load has been requested; it guards both the statistics getters and the
        /// IsBusy setter.
        /// </summary>
        private bool _updatedFromDb;

        /// <summary>
        /// Ignored until UpdateValues has run, so the busy indicator stays on from construction
        /// until the load completes; the notification fires regardless.
        /// </summary>
        private bool _isBusy = true;
        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_updatedFromDb)
                    _isBusy = value;

                NotifyPropertyChanged("IsBusy");
            }
        }

        /// <summary>
        /// Links the album to its Account row; UpdateValues uses it to look up the provider type.
        /// </summary>
        public int AccountID { get; set; }

        /// <summary>
        /// The Cloud provider assigned album ID
        /// </summary>
        [Collation("NOCASE")]
        public string FolderID { get; set; }

        [Collation("NOCASE")]
        public string FolderName { get; set; }

        [Collation("NOCASE")]
        public string AlbumName { get; set; }

        /// <summary>
        /// Album-level upload conditions; each one drives one of the Visibility properties below.
        /// </summary>
        public bool WifiOnly { get; set; }
        public bool ExternalPowerOnly { get; set; }
        public bool DontSync { get; set; }


        // Non-Persistent Properties for UI
        [Ignore]
        public Visibility NoCellDataVisible
        {
            get { return this.WifiOnly ? Visibility.Visible : Visibility.Collapsed; }
        }

        [Ignore]
        public Visibility NoBatteryVisible
        {
            get { return this.ExternalPowerOnly ? Visibility.Visible : Visibility.Collapsed; }
        }

        [Ignore]
        public Visibility DontSyncVisible
        {
            get { return this.DontSync ? Visibility.Visible : Visibility.Collapsed; }
        }
        #endregion

        #region Implement

        /// <summary>
        /// Starts as a default DBContent, so getters return placeholders before the load completes:
        /// -1 bytes, 0 counts and an empty provider.
        /// </summary>
        [Ignore]
        private DBContent _albumContent = new DBContent();
        [Ignore]
        public DBContent AlbumContent { get { return _albumContent; } set { _albumContent = value; } }

        public void UpdateValues()
        {
            // Set before the work item is queued, so a getter read during the query does not start
            // another one.
            _updatedFromDb = true;
            // Get content
            ThreadPool.QueueUserWorkItem(a =>
            {
                var content = Photo2Cloud.DL.Photo2Cloud.Album_GetDBContent(this.ID);
                var account = Photo2Cloud.DL.Photo2Cloud.Album_GetAccount(this.AccountID);
                // With no matching account, ProviderType keeps the empty default from DBContent.
                if (account != null)
                    content.ProviderType = account.Type;

                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Update content
                    this.AlbumContent = content;
                    // Notify update
                    NotifyPropertyChanged("Sent");
                    NotifyPropertyChanged("ToSend");
                    NotifyPropertyChanged("ProviderType");
                    NotifyPropertyChanged("PhotosSent");
                    NotifyPropertyChanged("PhotosErrors");
                    NotifyPropertyChanged("PhotosToSend");
                    NotifyPropertyChanged("PhotosInQueue");
                    NotifyPropertyChanged("ErrorsVisibility");
                    // Busy is cleared only after all values are in place; the write is accepted
                    // because _updatedFromDb is already true.
                    this.IsBusy = false;
                });
            });
        }

        [Ignore]
        public string Sent
        {
            get 
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                // -1 means not loaded yet; a loaded value, even 0, is formatted by
                // Converters.BytesToString.
                if (AlbumContent.BytesSent == -1)
                    return "Updating";
                else return Converters.BytesToString(AlbumContent.BytesSent);
            }
        }

        [Ignore]
        public string ToSend
        {
            get
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                if (AlbumContent.BytesToSend == -1)
                    return "Updating";
                else return Converters.BytesToString(AlbumContent.BytesToSend);
            }
        }

        [Ignore]
        public string ProviderType
        {
            get
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                // Empty until the load finishes, and it stays empty if the account lookup found
                // nothing.
                return AlbumContent.ProviderType;
            }
        }

        [Ignore]
        public int PhotosSent
        {
            get
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                return AlbumContent.PhotosSent;
            }
        }

        [Ignore]
        public int PhotosErrors 
        {
            get
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                return AlbumContent.PhotosErrors;
            }
        }

        /// <summary>
        /// Does not trigger a load. It shows errors only once loaded content reports at least one,
        /// and returns Collapsed if reading the content throws.
        /// </summary>
        public Visibility ErrorsVisibility
        {
            get
            {
                try
                {
                    if (AlbumContent.PhotosErrors > 0)
                        return Visibility.Visible;
                    else
                        return Visibility.Collapsed;
                }
                catch
                {
                }
                return Visibility.Collapsed;
            }
        }

        [Ignore]
        public int PhotosToSend 
        {
            get
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                return AlbumContent.PhotosToSend;
            }
        }

        [Ignore]
        public int PhotosInQueue
        {
            get
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                return AlbumContent.PhotosInQueue;
            }
        }

        [Ignore]
        public bool IsNew
        {
            get
            {
                // An ID of 0 is taken as an album not yet stored; any other value means it already
                // has a row.
                if (this.ID == 0) 
                    return true;
                return false;
            }
        }

        #endregion

        #region Constructor
        public Album()
        {
            ExternalPowerOnly = false;
            WifiOnly = false;
            DontSync = false;

            // fix nulls in storgae
            FolderName = "";
            FolderID = "";
            AlbumName = "";
        }
        #endregion


    }

    /// <summary>
    /// Holds an Album and an AlbumContent together in one object; both stay null until assigned.
    /// </summary>
    public class JoinAlbumContent
    {
        public Album album { get; set; }
        public AlbumContent content { get; set; }

        public JoinAlbumContent()
        {
        }
    }

    /// <summary>
    /// Upload statistics for an album or account as read from the database. The constructor's
    /// values are placeholders: -1 in both byte totals is what the Sent and ToSend getters test to
    /// show "Updating". Photo counts start at 0.
    /// </summary>
    public class DBContent
    {
        private long _bytesSent;
        public long BytesSent { get { return _bytesSent; } set { _bytesSent = value; } }

        private long _bytesToSend;
        public long BytesToSend { get { return _bytesToSend; } set { _bytesToSend = value; } }

        private string _providerType;
        public string ProviderType { get { return _providerType; } set { _providerType = value; } }

        private int _photosSent;
        public int PhotosSent { get { return _photosSent; } set { _photosSent = value; } }

        private int _photosErrors;
        public int PhotosErrors { get { return _photosErrors; } set { _photosErrors = value; } }

        private int _photosToSend;
        public int PhotosToSend { get { return _photosToSend; } set { _photosToSend = value; } }

        private int _photosInQueue;
        public int PhotosInQueue { get { return _photosInQueue; } set { _photosInQueue = value; } }

        private DateTime _lastPhoto;
        public DateTime LastPhoto { get { return _lastPhoto; } set { _lastPhoto = value; } }

        public DBContent()
        {
            this._bytesSent = -1;
            this._bytesToSend = -1;
            this._providerType = "";
            this._photosSent = 0;
            this._photosErrors = 0;
            this._photosToSend = 0;
            this._photosInQueue = 0;
            // DateTime.MinValue until set, so no photo date is assumed.
            this._lastPhoto = DateTime.MinValue;
        }
    }
}
