/*
 * Holds the progress, status, id and thumbnail of one transfer for data binding, and each setter
 * stores its value and then raises PropertyChanged. Changes to either byte count also raise a
 * change for Text, which formats TotalBytesToSend through Converters.BytesToString. Setting
 * ImageUri to a non-empty value queues LoadImage on the thread pool. LoadImage reads that file
 * from isolated storage into memory and passes the bytes to the UI dispatcher, which decodes them
 * into Image. Image has no setter, so LoadImage is the only code that changes it, and it raises
 * its own notice when it does.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Windows;
using System.Threading;
using System.Windows.Media.Imaging;

namespace Photo2Cloud.Core.Models.Structures
{
    public class TransferItem : INotifyPropertyChanged
    {
				/// <summary>
				/// Serializes LoadImage calls from thread-pool threads while they read isolated
				/// storage; the dispatched decoding runs later, outside this lock.
				/// </summary>
				object _imageLock = new object ();

        private long _bytesSent;
        private long _totalBytesToSend;
        private string _id;
        private string _transferStatus;
        private string _imageUri;
        private BitmapImage _image;

				public event PropertyChangedEventHandler PropertyChanged;
				void  NotifyPropertyChanged (string info)
				{
					if (PropertyChanged != null) {
						PropertyChanged (this, new PropertyChangedEventArgs (info));
					} 
				}

        private string TransformToText(long bytes)
        {
            return Converters.BytesToString(bytes);
        }
        /// <summary>
        /// Text shows only the total size, formatted from TotalBytesToSend, and BytesSent does not
        /// change its value.
        /// </summary>
        public string Text
        {
            get
            {
                return TransformToText(_totalBytesToSend);
            }
        }

        public long BytesSent
        {
            get { return _bytesSent; }
            set
            {
                _bytesSent = value;
                NotifyPropertyChanged("BytesSent");
                NotifyPropertyChanged("Text");


            }
        }
        public long TotalBytesToSend
        {
            get { return _totalBytesToSend; }
            set
            {
                _totalBytesToSend = value;
                NotifyPropertyChanged("TotalBytesToSend");
                NotifyPropertyChanged("Text");
            }
        }
        public string Id
        {
            get { return _id; }
            set
            {
                _id = value;
                NotifyPropertyChanged("Id");
            }
        }
        public string TransferStatus
        {
            get { return _transferStatus; }
            set
            {
                _transferStatus = value;
                NotifyPropertyChanged("TransferStatus");
            }
        }

        public string ImageUri
        {
            get { return _imageUri; }
            set
            {
                _imageUri = value;
                NotifyPropertyChanged("ImageUri");
                // A null value also passes this check and queues a load, while an empty string
                // queues nothing and leaves the previous Image in place.
                if (value != "")
                    ThreadPool.QueueUserWorkItem(a => LoadImage(value));
            }
        }

        public BitmapImage Image
        {
            get { return _image; }
        }

        private void LoadImage(string imageFile)
        {
            lock (_imageLock)
            {
                try
                {
                    using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // A missing file ends the load without any signal and leaves Image
                        // unchanged.
                        if (isolatedStorage.FileExists(imageFile))
                        {
                            IsolatedStorageFileStream isFile = isolatedStorage.OpenFile(imageFile, FileMode.Open);
                            // The whole file is copied into memory so the storage stream can be
                            // closed here, before the UI thread decodes the bytes later.
                            byte[] data = new byte[isFile.Length];
                            isFile.Read(data, 0, (int)isFile.Length);
                            
                            MemoryStream ms = new MemoryStream(data);
                            isFile.Close();isFile.Dispose();

                            // BitmapImage must be created and set on the UI thread, so decoding
                            // and the change notice are dispatched there. An image that does not
                            // decode leaves Image unchanged.
                            Deployment.Current.Dispatcher.BeginInvoke(()=>{
                                try
                                {
                                    BitmapImage image = new BitmapImage();
                                    // BackgroundCreation lets the decode itself run off the UI
                                    // thread once SetSource is called there.
                                    image.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                                    image.SetSource(ms);
                                    _image = image;
                                    NotifyPropertyChanged("Image");
                                }
                                catch (Exception)
                                { }
                            });
                        }
                    }
                }
                catch (Exception)
                { }

            }
        }
    }
}
