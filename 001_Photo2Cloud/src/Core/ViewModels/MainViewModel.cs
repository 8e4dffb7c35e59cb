/*
 * Drives the main phone page of a photo-upload app. It keeps a bindable copy of the transfer
 * queue, shows counters read from the local database, and lets the user start or pause the
 * transfer service, toggle idle detection and switch between two layouts. The constructor
 * subscribes to the transfer service's QueueChanged and AlbumsRefreshed events, and both handlers
 * pass their work to the UI thread. The shared _isStopped flag drives the start/pause button, the
 * status text, ServiceStarting and idle detection; ChangeServiceState, the IsStopped setter and
 * the AlbumsRefreshed handler all change it. For trial installs, starting is refused and a
 * purchase prompt is shown once today's sent-photo count reaches 5, both when the user presses
 * start and when the service stops on its own.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Cirrious.MvvmCross.Commands;
using Cirrious.MvvmCross.ExtensionMethods;
using Cirrious.MvvmCross.Interfaces.Commands;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using Cirrious.MvvmCross.ViewModels;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Photo2Cloud.BL;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.Core.Models.Structures;
using Photo2Cloud.Core.Wp.ViewModels;
using Photo2Cloud.DL;
using Telerik.Windows.Controls;

namespace Photo2Cloud.Core.ViewModels
{
    /// <summary>
    /// The two IMvxServiceConsumer interfaces let the GetService extension resolve ICloudService
    /// and ITransferService from the MvvmCross service registry, which the Service and
    /// TransferService properties rely on.
    /// </summary>
    public class MainViewModel : MvxViewModel,
                                 IMvxServiceConsumer<ICloudService>,
                                 IMvxServiceConsumer<ITransferService>
    {
        #region items binded to listbox

        /// <summary>
        /// Holds one TransferItem per transfer id reported by QueueChanged. It is only changed
        /// inside ModifyQueue, and that method runs on the UI thread because the event handler
        /// marshals to it before touching the collection bound to the listbox.
        /// </summary>
        private ObservableCollection<TransferItem> _queue = new ObservableCollection<TransferItem>();
        public ObservableCollection<TransferItem> Queue
        {
            get { return _queue; }
        }

        /// <summary>
        /// Finds the item by Id; if several items share an id, only the first is touched. An
        /// existing item is removed when Remove is set, otherwise its status and BytesSent are
        /// updated in place while TotalBytesToSend and ImageUri keep their first values. A remove
        /// for an unknown id adds nothing. An update for an unknown id creates a new item.
        /// </summary>
        private void ModifyQueue(ModifyQueueArgs item)
        {
            var exists = _queue.Where(i => i.Id == item.Id).FirstOrDefault();

            if (exists != null)
            {
                if (item.Remove)
                {
                    _queue.Remove(exists);
                }
                else
                {
                    exists.TransferStatus = item.Status;
                    exists.BytesSent = item.BytesSent;
                }
            }
            else if (!item.Remove)
            {
                // The thumbnail path uses the first and fifth backslash-separated segments of Tag,
                // so the tag must have at least five segments. For example, "a\b\c\d\e" gives
                // "/Thumbnails/a/e".
                var tagParts = item.Tag.Split('\\');
                var newItem = new TransferItem()
                                  {
                                      TotalBytesToSend = item.TotalBytesToSend,
                                      BytesSent = item.BytesSent,
                                      TransferStatus = item.Status,
                                      Id = item.Id,
                                      ImageUri = "/Thumbnails/" + tagParts[0] + "/" + tagParts[4],
                                  };
                _queue.Add(newItem);
            }

            // Raised after every call, including removals of unknown ids, in addition to the
            // collection's own change events.
            FirePropertyChanged(() => Queue);
        }
        #endregion

        #region buttons labels

        /// <summary>
        /// Each label field starts empty and is filled by the worker in UpdateLabels. The getters
        /// only read the fields, and the views learn of new values through FireLabelChanged.
        /// </summary>
        private string _lbl_accounts = "";
        public string LBL_Accounts
        {
            get { return _lbl_accounts; }
        }
        private string _lbl_mappings = "";
        public string LBL_Mappings
        {
            get { return _lbl_mappings; }
        }
        private string _lbl_bytessent = "";
        public string LBL_BytesSent
        {
            get { return _lbl_bytessent; }
        }
        private string _lbl_bytestosend = "";
        public string LBL_BytesToSend
        {
            get { return _lbl_bytestosend; }
        }
        private string _lbl_photostosend = "";
        public string LBL_PhotosToSend
        {
            get { return _lbl_photostosend; }
        }
        private string _lbl_photossent = "";
        public string LBL_PhotosSent
        {
            get { return _lbl_photossent; }
        }
        private string _lbl_photoserror = "";
        public string LBL_PhotosError
        {
            get { return _lbl_photoserror; }
        }
        private string _lbl_lastday = "";
        public string LBL_LastDay
        {
            get { return _lbl_lastday; }
        }
        private string _lbl_lasttime = "";
        public string LBL_LastTime
        {
            get { return _lbl_lasttime; }
        }
        #endregion

        #region labels

        /// <summary>
        /// First refreshes ServiceStarting on the UI thread. It then reads the account and album
        /// counts and the database summary on a thread-pool thread and formats them into the label
        /// fields. Finally it announces all labels in one batch back on the UI thread. Loaded and
        /// every AlbumsRefreshed event call it.
        /// </summary>
        private void UpdateLabels()
        {
            InvokeOnMainThread(() => FirePropertyChanged(() => ServiceStarting));

            ThreadPool.QueueUserWorkItem((a) =>
            {
                _lbl_accounts = Photo2Cloud.DL.Photo2Cloud.CountTable<Account>().ToString();
                _lbl_mappings = Photo2Cloud.DL.Photo2Cloud.CountTable<Album>().ToString();
                DBContent dbContent = Photo2Cloud.DL.Photo2Cloud.Global_GetDBContent();
                _lbl_bytessent = Converters.BytesToString(dbContent.BytesSent);
                var bytesToSend = dbContent.BytesToSend;
                // The summary reports a BytesToSend of -1 while the pending size is not yet known;
                // the label then shows "Updating" instead of a size.
                if(bytesToSend==-1)
                {
                    _lbl_bytestosend = "Updating";
                }
                else
                {
                    _lbl_bytestosend = Converters.BytesToString(bytesToSend);
                }
                _lbl_photostosend = dbContent.PhotosToSend.ToString();
                _lbl_photossent = dbContent.PhotosSent.ToString();
                _lbl_photoserror = dbContent.PhotosErrors.ToString();
                DateTime time = dbContent.LastPhoto;
                // DateTime.MinValue marks that no photo has been sent yet, and both date and time
                // labels are blanked. Otherwise the date is formatted as two-digit day, month and
                // four-digit year separated by dots, and the time as 24-hour hours and minutes.
                if (time != DateTime.MinValue)
                {
                    _lbl_lastday = time.ToString("dd.MM.yyyy");
                    _lbl_lasttime = time.ToString("HH:mm");
                }
                else
                {
                    _lbl_lastday = "";
                    _lbl_lasttime = "";
                }
                InvokeOnMainThread(() => FireLabelChanged());
            });
        }

        /// <summary>
        /// Announces all nine label properties, plus ErrorsVisibility because that property is
        /// computed from the error-count label.
        /// </summary>
        private void FireLabelChanged()
        {
            FirePropertyChanged(() => LBL_PhotosError);
            FirePropertyChanged(() => LBL_PhotosSent);
            FirePropertyChanged(() => LBL_PhotosToSend);
            FirePropertyChanged(() => LBL_BytesToSend);
            FirePropertyChanged(() => LBL_BytesSent);
            FirePropertyChanged(() => LBL_Mappings);
            FirePropertyChanged(() => LBL_Accounts);  
            FirePropertyChanged(() => LBL_LastDay);
            FirePropertyChanged(() => LBL_LastTime);  
            FirePropertyChanged(() => ErrorsVisibility);
        }

        /// <summary>
        /// Parses the error-count label and is Visible only when the count is above zero; for
        /// example "3" shows the error area and "0" hides it. Text that does not parse as an
        /// integer falls through the empty catch to Collapsed.
        /// </summary>
        public Visibility ErrorsVisibility
        {
            get
            {
                try
                {
                    int errorCount = int.Parse(_lbl_photoserror);

                    if (errorCount > 0)
                    {
                        return Visibility.Visible;
                    }
                    else
                    {
                        return Visibility.Collapsed;
                    }
                }
                catch
                {
                }

                return Visibility.Collapsed;
            }
        }
        #endregion

        #region service

        /// <summary>
        /// Resolved from the service registry on every access instead of being cached. Its Album
        /// property is how this page hands a chosen album, or none, to the log page.
        /// </summary>
        public ICloudService Service
        {
            get
            {
                return this.GetService<ICloudService>();
            }
        }
        /// <summary>
        /// Resolved on each access like Service. The constructor, both event handlers, the commands
        /// and currentStatus all go through it.
        /// </summary>
        public ITransferService TransferService
        {
            get
            {
                return this.GetService<ITransferService>();
            }
        }
        #endregion

        /// <summary>
        /// Assigning IsStopped through its setter, not the field, queues a StopTransferService call
        /// on the thread pool. Constructing the view model therefore always asks the transfer
        /// service to stop.
        /// </summary>
        public MainViewModel()
        {
            TransferService.AlbumsRefreshed += TransferService_AlbumsRefreshed;
            TransferService.QueueChanged+=TransferService_QueueChanged;
            IsStopped = true;
        }

        /// <summary>
        /// The transfer service may raise this event off the UI thread, so the queue change is
        /// applied on the main thread. ServiceStarting is refreshed as well because it depends on
        /// the queue being empty.
        /// </summary>
        void TransferService_QueueChanged(object sender, ModifyQueueArgs e)
        {
            InvokeOnMainThread(() =>
                                   {
                                       ModifyQueue(e);
                                       FirePropertyChanged(() => ServiceStarting);
                                   });
        }

        /// <summary>
        /// True means the user has paused, or has not started, the transfer service. It is read and
        /// written from the UI thread, thread-pool work items and event handlers.
        /// </summary>
        private bool _isStopped = true;
        /// <summary>
        /// Acts only when the service reports it is no longer running while this view model still
        /// believes it was started, that is, when the service stopped by itself. Setting _isStopped
        /// first keeps later refreshes from showing the message again. UpdateLabels runs on every
        /// refresh regardless.
        /// </summary>
        void TransferService_AlbumsRefreshed(object sender, EventArgs e)
        {
            if (!TransferService.IsRunning && !_isStopped)
            {
                _isStopped = true;
                // Same trial rule as in ChangeServiceState: with 5 or more photos sent today, the
                // purchase prompt replaces the stop explanation.
                if (TransferService.IsTrial && Photo2Cloud.DL.Photo2Cloud.GetTodaySentPhotos() >=
                    5)
                {
                    InvokeOnMainThread(() =>
                                           {
                                               UpdateStateLabels();
                                               TrialMessageLimitation();
                                           });
                }
                else
                {
                    // A non-null event argument is reported to the user as a lost internet
                    // connection.
                    InvokeOnMainThread(() =>
                                           {
                                               UpdateStateLabels();
                                               if (e == null) //if the event is null -> means no uploads
                                               {
                                                   MessageBox.Show(
                                                       "The synchronization service has been stopped because there are no new photos to send or none of the mappings meet the current synchronization conditions: enabled/disabled, wifi only or not, battery only or not!",
                                                       "Service stopped", MessageBoxButton.OK);
                                               }
                                               else
                                               {
                                                   MessageBox.Show(
                                                      "The synchronization service has been stopped because there is no internet connection available! Please connect to the internete and press start",
                                                      "Service stopped", MessageBoxButton.OK);
                                               }

                                           });
                }
            }
            UpdateLabels();
        }

        #region commands

        /// <summary>
        /// Each read of the property builds a new relay command. The Type argument is ignored and
        /// the command always navigates to the accounts page.
        /// </summary>
        public IMvxCommand AccountsCommand
        {
            get
            {
                return new MvxRelayCommand<Type>((Type type) => RequestNavigate(typeof(AccountsViewModel)));
            }
        }
        /// <summary>
        /// Same pattern as AccountsCommand, navigating to the albums page.
        /// </summary>
        public IMvxCommand AlbumsCommand
        {
            get
            {
                return new MvxRelayCommand<Type>((Type type) => RequestNavigate(typeof(AlbumsViewModel)));
            }
        }

        public IMvxCommand GotoLogCommand
        {
            get
            {
                // Clears the album when the command runs, so the log page shows every entry.
                return new MvxRelayCommand<Type>((Type type) => { Service.Album = null; RequestNavigate(typeof(LogViewModel)); });
            }
        }
        /// <summary>
        /// Bound to the list selection. Loaded sets it back to null so the page starts with nothing
        /// selected each time it loads.
        /// </summary>
        private Object _selectedItem;
        public Object SelectedItem
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                FirePropertyChanged(() => SelectedItem);
            }
        }
        public IMvxCommand LoadedCommand
        {
            get
            {
                return new MvxRelayCommand(Loaded);
            }
        }

        /// <summary>
        /// Starts the transfer service heartbeat, clears the selection, then refreshes the counters
        /// from the database.
        /// </summary>
        protected void Loaded()
        {
            TransferService.StartBeating();
            SelectedItem = null;
            UpdateLabels();
        }
        /// <summary>
        /// The setter stores the flag, then on a thread-pool thread raises ServiceStarting and
        /// starts or stops the transfer service to match. It announces only ServiceStarting; the
        /// button, icon and status properties are announced by UpdateStateLabels.
        /// </summary>
        public bool IsStopped
        {
            get
            {
                return _isStopped;
            }
            set
            {
                _isStopped = value;
                ThreadPool.QueueUserWorkItem((a) =>
                                                 {
                                                     FirePropertyChanged(()=>ServiceStarting);
                                                     if (!_isStopped)
                                                     {
                                                         TransferService.StartTransferService();
                                                     }
                                                     else
                                                     {
                                                         TransferService.StopTransferService();
                                                     }
                                                 });
            }
        }

        /// <summary>
        /// True only while the service has been started and no transfer has reached the queue yet.
        /// For example, running with two queued items gives false, and paused gives false whatever
        /// the queue holds.
        /// </summary>
        public bool ServiceStarting
        {
            get
            {
                if (_isStopped)
                {
                    return false;
                }
                if (_queue.Count > 0)
                {
                    return false;
                }
                return true;
            }
        }

        public IMvxCommand ChangeViewCommand
        {
            get
            {
                return new MvxRelayCommand(ChangeView);
            }
        }
        /// <summary>
        /// Flips the persisted layout setting; the SimpleViewMode setter then raises the text and
        /// both visibility properties.
        /// </summary>
        protected void ChangeView()
        {

            SimpleViewMode = !SimpleViewMode;
        }
        public string ViewText
        {
            get
            {
                if (SimpleViewMode)
                {
                    return "switch to advanced view";
                }
                else
                {
                    return "switch to basic view";
                }
            }
        }
        /// <summary>
        /// Visible when SimpleViewMode is false; AdvancedViewModeVisibility below is its exact
        /// complement, so only one of the two layouts shows at a time.
        /// </summary>
        public Visibility SimpleViewModeVisibility
        {
            get
            {
                if (!SimpleViewMode)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        public Visibility AdvancedViewModeVisibility
        {
            get
            {
                if (SimpleViewMode)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }
        /// <summary>
        /// Backed by the "MainViewSimple" key in the application's isolated storage settings. A
        /// missing key is created as true and true is returned, and a stored value that cannot be
        /// read as a bool also yields true. Storage errors are swallowed in both getter and setter.
        /// </summary>
        public bool SimpleViewMode
        {
            get
            {
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("MainViewSimple"))
                {
                    try
                    {
                        IsolatedStorageSettings.ApplicationSettings.Add("MainViewSimple", true);
                        IsolatedStorageSettings.ApplicationSettings.Save();
                    }
                    catch
                    { }
                    return true;
                }
                try
                {
                    return (bool)IsolatedStorageSettings.ApplicationSettings["MainViewSimple"];
                }
                catch
                {
                }
                return true;
            }
            set
            {
                if (!IsolatedStorageSettings.ApplicationSettings.Contains("MainViewSimple"))
                {
                    try
                    {
                        IsolatedStorageSettings.ApplicationSettings.Add("MainViewSimple", value);
                        IsolatedStorageSettings.ApplicationSettings.Save();
                    }
                    catch
                    { }
                }
                else
                {
                    try
                    {
                        IsolatedStorageSettings.ApplicationSettings["MainViewSimple"] = value;
                        IsolatedStorageSettings.ApplicationSettings.Save();
                    }
                    catch
                    {
                    }
                }
                // These notifications are raised whether or not the save succeeded, so the page
                // always redraws for the new value.
                FirePropertyChanged(() => ViewText);
                FirePropertyChanged(() => SimpleViewModeVisibility);
                FirePropertyChanged(() => AdvancedViewModeVisibility);
            }
        }

        public IMvxCommand SelectionChangedCommand
        {
            get
            {
                return new MvxRelayCommand<SelectionChangedEventArgs>(SelectionChanged);
            }
        }
        /// <summary>
        /// Only the first added item is used, and it must be an Album or the cast throws. An empty
        /// AddedItems, as when the selection is cleared, does nothing. Storing the album on Service
        /// before navigating is how the log page learns which album to show, the counterpart of
        /// GotoLogCommand clearing it.
        /// </summary>
        private void SelectionChanged(SelectionChangedEventArgs args)
        {
            if (args.AddedItems.Count > 0)
            {
                Service.Album = (Album)args.AddedItems[0];
                RequestNavigate(typeof(LogViewModel));
            }
        }

        public IMvxCommand ChangeServiceStateCommand
        {
            get
            {
                return new MvxRelayCommand(ChangeServiceState);
            }
        }

        /// <summary>
        /// Shows a two-button message box with custom button content. The callback identifies the
        /// pressed button by comparing the Title of its content with the titles in list, so those
        /// strings must stay identical in both places.
        /// </summary>
        public void TrialMessageLimitation()
        {
           

            var actions2 = new Action<MessageBoxClosedEventArgs>((args) =>
            {
                // A null ClickedButton means the box was closed without pressing a button, and
                // nothing happens.
                if(args.ClickedButton==null)
                {
                    return;
                }
                var content = (TrialHeaderedContentControl)((ContentControl)args.ClickedButton).Content;
                if (content.Title == "Buy now")
                {
                    // Errors from opening the marketplace page are ignored, leaving the user on
                    // the main page.
                    try
                    {
                        var marketPlaceDetailTask = new MarketplaceDetailTask
                        {
                            ContentIdentifier = "00000000-0000-0000-0000-000000000000"
                        };
                        marketPlaceDetailTask.Show();
                    }
                    catch
                    {
                    }
                }
                else if (content.Title == "Cancel")
                {
                    //nothing
                }
            });

            var list = new TrialHeaderedContentControl[2]
                           {
                               new TrialHeaderedContentControl()
                                   {
                                       Title = "Buy now",
                                       Message = "will take you to the marketplace to buy the application"
                                   },
                               new TrialHeaderedContentControl()
                                   {
                                       Title = "Cancel",
                                       Message = "you cannot send new photos till tomorrow"
                                   }
                           };
            // The limit text is built from 5, the same number used in the two trial checks, so
            // changing the limit means changing all three places.
            RadMessageBox.Show(list, "Restricted",
                               "    The trial/free version is limited to " +
                               5 +
                               " uploads daily. It is intended to demonstrate all the features that the full version has.",
                               null, false, true, HorizontalAlignment.Stretch, VerticalAlignment.Top, actions2);
        }

        /// <summary>
        /// Flips _isStopped at once, then checks and acts on a thread-pool thread. When starting
        /// with no albums configured, or with the trial limit reached, the worker resets the flag
        /// to stopped and redraws the state on the UI thread. Otherwise it starts or stops the
        /// transfer service.
        /// </summary>
        protected void ChangeServiceState()
        {
            _isStopped = !_isStopped;
             InvokeOnMainThread(() => FirePropertyChanged(() => ServiceStarting));
             ThreadPool.QueueUserWorkItem((a) =>
                                                 {
                                                     if (!_isStopped)
                                                     {
                                                         // An album count of zero means there is nothing to
                                                         // synchronise, so the start request is cancelled
                                                         // before the service is touched.
                                                         if (Photo2Cloud.DL.Photo2Cloud.CountTable<Album>() == 0)
                                                         {
                                                             _isStopped = true;
                                                             InvokeOnMainThread(
                                                                 () =>
                                                                 {
                                                                     MessageBox.Show(
                                                                      "You don't have any account or mapping configured! Please select the \"accounts\" menu in order to link to an existing cloud account and create a new mapping!",
                                                                      "Warning", MessageBoxButton.OK);
                                                                     UpdateStateLabels();
                                                                 });
                                                             return;
                                                         }

                                                         if (TransferService.IsTrial && Photo2Cloud.DL.Photo2Cloud.GetTodaySentPhotos() >=
                                                             5)
                                                         {
                                                             _isStopped = true;
                                                             InvokeOnMainThread(
                                                                 () =>
                                                                 {
                                                                     TrialMessageLimitation();
                                                                     UpdateStateLabels();
                                                                 });
                                                         }
                                                         else
                                                         {
                                                             TransferService.StartTransferService();
                                                         }
                                                     }
                                                     else
                                                     {
                                                         TransferService.StopTransferService();
                                                     }
                                                 });
            // Runs right after the work is queued, so the button shows the requested state
            // straight away. If the worker later cancels the start, it calls UpdateStateLabels
            // again to switch back.
            UpdateStateLabels();
        }
        /// <summary>
        /// Tracks whether user idle detection is disabled. UpdateStateLabels sets it from the
        /// running state, and ChangeIdleState lets the user flip it by hand.
        /// </summary>
        private bool _idleOff = false;
        /// <summary>
        /// While the service runs, user idle detection is disabled so the phone does not lock from
        /// inactivity during uploads; when stopped it is enabled again. It then announces every
        /// property that depends on _isStopped or _idleOff.
        /// </summary>
        private void UpdateStateLabels()
        {
            if (!_isStopped)
            {
                _idleOff = true;
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
            }
            else
            {
                _idleOff = false;
                PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
            }

            FirePropertyChanged(() => ServiceStartVis);
            FirePropertyChanged(() => ServiceStopVis);
            FirePropertyChanged(() => ServiceText);
            FirePropertyChanged(() => ServiceIcon);
            FirePropertyChanged(() => currentStatus);
            FirePropertyChanged(() => ServiceStarting);
            FirePropertyChanged(() => IdleOpacity);
            FirePropertyChanged(() => IdleText);
        }
        /// <summary>
        /// ServiceStartVis and ServiceStopVis are complements, so exactly one of the start and
        /// pause controls is visible.
        /// </summary>
        public Visibility ServiceStartVis
        {
            get { return _isStopped ? Visibility.Visible : Visibility.Collapsed; }
        }
        public Visibility ServiceStopVis
        {
            get { return _isStopped ? Visibility.Collapsed : Visibility.Visible; }
        }
        public string ServiceText
        {
            get { return _isStopped ? "start" : "pause"; }
        }
        /// <summary>
        /// Uses the play icon when stopped and the pause icon when running, matching ServiceText.
        /// </summary>
        public Uri ServiceIcon
        {
            get { 
                return _isStopped ? 
                    new Uri("/Images/Icons/Metro/play.png", UriKind.Relative)
                    :
                    new Uri("/Images/Icons/Metro/pause.png", UriKind.Relative); }
        }

        public IMvxCommand ChangeIdleStateCommand
        {
            get
            {
                return new MvxRelayCommand(ChangeIdleState);
            }
        }
        /// <summary>
        /// Returns "running" while started. When stopped with a positive ManualID, it looks up that
        /// album on every read; for example, an album named A with folder F gives "sync A to F". A
        /// missing album or a ManualID of zero or less gives "paused".
        /// </summary>
        public string currentStatus
        {
            get
            {
                if (!_isStopped)
                {
                    return "running";
                }
                else
                {
                    if (TransferService.ManualID > 0)
                    {
                        Album alb = Photo2Cloud.DL.Photo2Cloud.GetAlbum(TransferService.ManualID);
                        if (alb != null)
                        {
                            return "sync " + alb.AlbumName + " to " + alb.FolderName;
                        }
                        else
                        {
                            return "paused";
                        }
                    }
                    else
                    {
                        return "paused";
                    }
                }
            }
        }
        /// <summary>
        /// Flips idle detection without touching the service state. The mode is applied on a
        /// thread-pool thread while the notifications are raised at once. The next
        /// UpdateStateLabels call overrides this choice with the value tied to the running state.
        /// </summary>
        protected void ChangeIdleState()
        {
            _idleOff = !_idleOff;
            ThreadPool.QueueUserWorkItem((a)=>
                                             {
                                                 if (_idleOff)
                                                 {
                                                     PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Disabled;
                                                 }
                                                 else
                                                 {
                                                     PhoneApplicationService.Current.UserIdleDetectionMode = IdleDetectionMode.Enabled;
                                                 }
                                             });
            FirePropertyChanged(() => IdleOpacity);
            FirePropertyChanged(() => IdleText);
            FirePropertyChanged(() => currentStatus);
        }
        /// <summary>
        /// 0 when idle detection is off and 100 when it is on, paired with IdleText, which names
        /// the action the next toggle performs.
        /// </summary>
        public int IdleOpacity
        {
            get { return _idleOff ? 0 : 100; }
        }
        public string IdleText
        {
            get { return _idleOff ? "enable idle" : "disable idle"; }
        }
        #endregion
    }
}
