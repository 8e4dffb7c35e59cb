/*
 * Persisted cloud account record that also serves as a data-binding source for upload statistics.
 * The statistic getters share one lazy load: the first of them to run calls UpdateValues.
 * UpdateValues reads the account's DBContent on a thread-pool thread, hands it back through the UI
 * dispatcher, and raises change notifications so bound views re-read the getters. Until then the
 * getters read a default DBContent whose byte totals are -1, shown as "Updating". The album list
 * is loaded separately on first access.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Threading;
using Photo2Cloud.BL.Managers;
using Photo2Cloud.DL;
using Photo2Cloud.BL.Contracts;
using Photo2Cloud.DL.SQLite;
using Photo2Cloud.Core;

namespace Photo2Cloud.BL
{
    public class Account : BusinessEntityBase, INotifyPropertyChanged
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
        /// Starts true so views show busy before the first load; see the setter for when it can
        /// change.
        /// </summary>
        private bool _isBusy = true;
        public bool IsBusy
        {
            get { return _isBusy; }
            // Writes are dropped until UpdateValues has run, so the flag can only clear once a
            // load has been started; the notification is raised either way.
            set
            {
                if (_updatedFromDb) 
                    _isBusy = value;
                
                NotifyPropertyChanged("IsBusy");
            }
        }

        [Collation("NOCASE")]
        public string Type { get; set; }

        [Collation("NOCASE")]
        public string Name { get; set; }

        [Collation("NOCASE")]
        public string Token { get; set; }

        [Collation("NOCASE")]
        public string Secret { get; set; }

        [Collation("NOCASE")]
        public string RefreshToken { get; set; }

        /// <summary>
        /// Individual account user ID. i.e: Dropbox has user ID.
        /// </summary>
        [Collation("NOCASE")]
        public string UserID { get; set; }

        public DateTime Expires { get; set; }

        #endregion

        #region Implement

        /// <summary>
        /// Fetched through AccountManager on first read and cached; later reads return the same
        /// list without querying again.
        /// </summary>
        private List<BL.Album> _albums;

        [Ignore]
        public List<BL.Album> Albums
        {
            get 
            {
                if (_albums == null)
                    _albums = AccountManager.GetAccountAlbums(this.ID);
                return _albums; 
            }
        }

        /// <summary>
        /// Set when a load is started, not when it finishes, so getters read while the background
        /// query runs do not queue a second load.
        /// </summary>
        private bool _updatedFromDb;
        public void UpdateValues()
        {
            _updatedFromDb = true;
            // Get content
            ThreadPool.QueueUserWorkItem(a => 
            {
                // The database query runs on the pool thread; only its result crosses back to the
                // UI thread through the dispatcher.
                var content = Photo2Cloud.DL.Photo2Cloud.Account_GetDBContent(this.ID);
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    // Update content
                    this.AlbumContent = content;
                    // Notify update
                    NotifyPropertyChanged("Sent");
                    NotifyPropertyChanged("ToSend");
                    NotifyPropertyChanged("PhotosSent");
                    NotifyPropertyChanged("PhotosErrors");
                    NotifyPropertyChanged("PhotosNotSent");
                    NotifyPropertyChanged("PhotosToSend");
                    NotifyPropertyChanged("PhotosInQueue");
                    NotifyPropertyChanged("ErrorsVisibility");
                    // By now _updatedFromDb is already true, so this write is accepted and clears
                    // the busy state.
                    this.IsBusy = false;
                });
            });
        }

        [Ignore]
        private DBContent _albumContent = new DBContent();
        [Ignore]
        public DBContent AlbumContent { get { return _albumContent; } set { _albumContent = value; } }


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
        public string ToSend
        {
            get
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                // -1 is the DBContent default and means no value has been loaded; any loaded
                // total, including 0, is formatted by Converters.BytesToString.
                if (AlbumContent.BytesToSend == -1)
                    return "Updating";
                else return Converters.BytesToString(AlbumContent.BytesToSend);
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
        /// Reads the current content without starting a load. Before data arrives PhotosErrors is
        /// 0, so the result is Collapsed, and any exception also yields Collapsed. It is refreshed
        /// by the ErrorsVisibility notification from UpdateValues.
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
        public string Sent
        {
            get
            {
                if (!_updatedFromDb)
                    this.UpdateValues();
                if (AlbumContent.BytesSent == -1)
                    return "Updating";
                else return Converters.BytesToString(AlbumContent.BytesSent);
            }
        }

        [Ignore]
        public string AlbumCount
        {
            get
            {
                // Goes through Albums, so the first read triggers the album query.
                return Albums.Count.ToString();
            }
        }

        #endregion

        #region Constructor
        public Account()
        {
            // Defaults to an expiry of DateTime.MaxValue and to an empty UserID rather than null
            // for providers that have no user ID.
            Expires = DateTime.MaxValue;
            UserID = "";
        }
        #endregion
    }
}
