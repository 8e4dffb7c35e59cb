/*
 * Holds one photo's upload record, with its column attributes, and adds display values the UI
 * binds to. The Ignore-marked properties derive a border thickness and an icon visibility from the
 * error state. FolderName, AccountName and Image load lazily: the first read queues work on the
 * thread pool and returns a placeholder. The result then goes back through the UI dispatcher,
 * where PropertyChanged makes bindings read the property again. The event itself is updated with a
 * lock-free compare-and-swap loop, so subscribers can be added or removed from any thread.
 */
using System;
using System.Collections.Generic;

using Photo2Cloud.DL;
using Photo2Cloud.DL.SQLite;

using System.ComponentModel;

using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.IO;
using System.IO.IsolatedStorage;
using Photo2Cloud.Core;
using Photo2Cloud.BL.Contracts;
using System.Threading;

namespace Photo2Cloud.BL
{
    public class AlbumContent : BusinessEntityBase, INotifyPropertyChanged
    {
        private string _folderName = "";
        private string _accountName = "";

        /// <summary>
        /// Backing delegate for PropertyChanged; add and remove only replace it through
        /// Interlocked.CompareExchange.
        /// </summary>
        private PropertyChangedEventHandler _propertyChanged;
        /// <summary>
        /// Serializes LoadImage calls on this instance, since each Image read while no bitmap
        /// exists queues another load.
        /// </summary>
        private Object _imageLock = new Object();

        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler onChanged = _propertyChanged;
                PropertyChangedEventHandler prev;

                // CompareExchange writes newValue only if the field still equals prev and returns
                // what it found. If another thread changed the field in between, the loop retries
                // from that newer value, so no concurrent subscription is lost.
                do
                {
                    prev = onChanged;
                    PropertyChangedEventHandler newValue = (PropertyChangedEventHandler)System.Delegate.Combine(prev, value);
                    onChanged = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _propertyChanged, newValue, prev);
                } while (onChanged != prev);
            }
            remove
            {
                PropertyChangedEventHandler onRemoved = _propertyChanged;
                PropertyChangedEventHandler prev;

                // Same retry loop as add, using Delegate.Remove so a concurrent add or remove is
                // not overwritten.
                do
                {
                    prev = onRemoved;
                    PropertyChangedEventHandler newValue = (PropertyChangedEventHandler)System.Delegate.Remove(prev, value);
                    onRemoved = System.Threading.Interlocked.CompareExchange<PropertyChangedEventHandler>(ref _propertyChanged, newValue, prev);
                } while (onRemoved != prev);
            }
        }

        /// <summary>
        /// In this file it is called only from Dispatcher.BeginInvoke callbacks, so handlers run on
        /// the UI thread.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (_propertyChanged != null)
            {
                _propertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        [Ignore]
        public Thickness BorderErrorThickness
        {
            get
            {
                // && binds tighter than ||, so the border shows when SentError is true or
                // ErrorMessage is non-empty. SentError false with ErrorMessage "" gives a
                // thickness of 0.
                if (SentError || ErrorMessage != null && ErrorMessage.CompareTo("") != 0)
                {
                    return new Thickness(3);
                }
                else
                {
                    return new Thickness(0);
                }

            }
        }

        [Ignore]
        public Visibility LogImageSendVisibility
        {
            get
            {
                // Same condition as BorderErrorThickness, so the error border and the log icon
                // always appear together.
                if (SentError || ErrorMessage != null && ErrorMessage.CompareTo("") != 0)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        [Indexed]
        public int AlbumID { get; set; }

        [Collation("NOCASE"), Indexed]
        public string AlbumName { get; set; }

        [Indexed, Collation("NOCASE")]
        public string Name { get; set; }

        [Collation("NOCASE")]
        public string UploadName { get; set; }

        [Indexed]
        [Collation("NOCASE")]
        public string PhotoDateTime { get; set; }

        public DateTime SentDateTime { get; set; }

        public Int64 Bytes { get; set; }

        [Indexed]
        public bool New { get; set; }

        [Indexed]
        public bool Sent { get; set; }

        [Indexed]
        public int Height { get; set; }

        [Indexed]
        public int Width { get; set; }

        [Indexed]
        public bool InQueue { get; set; }

        [Indexed]
        public bool SentError { get; set; }

        public string ErrorMessage { get; set; }

        [Ignore]
        public string Size
        {
            get { return Converters.BytesToString(Bytes); }
        }

        /// <summary>
        /// Sets the flag before queuing the lookup, so more getter reads made before the worker
        /// finishes do not queue more lookups. If the album or account is missing, the fields keep
        /// their empty strings, but both notifications are still raised.
        /// </summary>
        private void UpdateValues()
        {
            _updatedFromDb = true;

            ThreadPool.QueueUserWorkItem((a) =>
            {
                Album _album = Photo2Cloud.DL.Photo2Cloud.GetAlbum(this.AlbumID);

                if (_album != null)
                {
                    _folderName = _album.FolderName;
                    Account _acc = Photo2Cloud.DL.Photo2Cloud.GetAccount(_album.AccountID);
                    if (_acc != null)
                    {
                        _accountName = _acc.Name;
                    }
                }
                // Raised on the dispatcher because the listeners are UI bindings.
                Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    NotifyPropertyChanged("FolderName");
                    NotifyPropertyChanged("AccountName");
                });
            });
        }

        [Ignore]
        public string FolderName
        {
            // The first read returns "" and starts the lookup. The read that follows the
            // notification returns the loaded name.
            get
            {
                if (!this._updatedFromDb)
                {
                    UpdateValues();
                }
                return _folderName;
            }
        }

        [Ignore]
        public string AccountName
        {
            get
            {
                if (!this._updatedFromDb)
                {
                    UpdateValues();
                }
                return _accountName;
            }
        }

        /// <summary>
        /// Never reset in this file, so each name is looked up at most once per instance.
        /// </summary>
        bool _updatedFromDb;

        /// <summary>
        /// Reads the whole file into memory on the worker thread and closes the file, then builds
        /// the BitmapImage on the dispatcher from the in-memory copy. If the file is missing,
        /// nothing is raised and _image stays null. Any exception is swallowed.
        /// </summary>
        private void LoadImage(String imageFile)
        {
            lock (_imageLock)
            {
                try
                {
                    using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (isoFile.FileExists(imageFile))
                        {
                            IsolatedStorageFileStream fileStream = isoFile.OpenFile(imageFile, FileMode.Open);
                            byte[] b = new byte[fileStream.Length];
                            fileStream.Read(b, 0, (int)fileStream.Length);
                            fileStream.Close();
                            fileStream.Dispose();

                            System.IO.MemoryStream ms = new System.IO.MemoryStream(b);

                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                _image = new BitmapImage();
                                // BackgroundCreation lets the bitmap decode without blocking the
                                // UI thread.
                                _image.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                                _image.SetSource(ms);

                                NotifyPropertyChanged("Image");
                            });
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        private BitmapImage _image = null;
        public BitmapImage Image
        {
            get
            {
                if (_image == null)
                {
                    // The path is built from AlbumID and UploadName, so AlbumID 5 with UploadName
                    // "a.jpg" reads "/Thumbnails/5/a.jpg". The caller gets null now and the real
                    // image after the "Image" notification.
                    ThreadPool.QueueUserWorkItem((object a) => LoadImage("/Thumbnails/" + AlbumID + "/" + UploadName));
                    return null;
                }
                else
                {
                    return _image;
                }
            }
        }
    }
}
