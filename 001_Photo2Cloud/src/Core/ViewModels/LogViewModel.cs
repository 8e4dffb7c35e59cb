/*
 * Shows the upload log of AlbumContent rows one page at a time, either every entry or only failed
 * ones. It covers the current album, or passes -1 in place of an album ID when none is selected.
 * Three fields hold the state: _currentPage, _maxPageNumber and _showAll. Loaded and Refresh
 * recount the pages and reset to page 1, while NextPage and PreviousPage move within
 * 1..MaxPageNumber. Log has no cache and queries the data layer on each read, so every
 * FirePropertyChanged for Log triggers a fresh query. CleanLog and ResendPhoto change stored rows
 * and then re-raise Log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cirrious.MvvmCross.Interfaces.Commands;
using Cirrious.MvvmCross.Commands;
using System.Windows;
using Photo2Cloud.Core.Interfaces;
using System.IO.IsolatedStorage;
using Photo2Cloud.DL;
using Photo2Cloud.BL;

namespace Photo2Cloud.Core.ViewModels
{
    public class LogViewModel : Cirrious.MvvmCross.ViewModels.MvxViewModel,
                                Cirrious.MvvmCross.Interfaces.ServiceProvider.IMvxServiceConsumer<ICloudService>,
                                Cirrious.MvvmCross.Interfaces.ServiceProvider.IMvxServiceConsumer<ITransferService>
    {
        /// <summary>
        /// Page count from the data layer; starts at 1 until Loaded or Refresh runs.
        /// </summary>
        private int _maxPageNumber = 1;
        private int _currentPage = 1;
        /// <summary>
        /// true lists every entry; false lists errors only. ChangeLogFilter toggles it.
        /// </summary>
        public bool _showAll = true;

        public ICloudService Service
        {
            get { return this.GetService<ICloudService>(); }
        }

        public ITransferService TransferService
        {
            get { return this.GetService<ITransferService>(); }
        }

        public int CurrentPage
        {
            get { return _currentPage; }
            set
            {
                _currentPage = value;
            }
        }

        public int MaxPageNumber
        {
            get
            {
                return _maxPageNumber;
            }
            set
            {
                _maxPageNumber = value;
            }
        }

        /// <summary>
        /// Chooses one of four queries from the filter and whether an album is selected, for the
        /// current page only.
        /// </summary>
        public List<AlbumContent> Log
        {
            get
            {
                if (Service.Album != null)
                {
                    if (_showAll)
                    {
                        return Photo2Cloud.DL.Photo2Cloud.GetLog(Service.Album.ID, _currentPage).ToList();
                    }
                    else
                    {
                        return Photo2Cloud.DL.Photo2Cloud.GetLogError(Service.Album.ID, _currentPage).ToList();
                    }
                }
                else
                {
                    if (_showAll)
                    {
                        return Photo2Cloud.DL.Photo2Cloud.GetLog(-1, _currentPage).ToList();
                    }
                    else
                    {
                        return Photo2Cloud.DL.Photo2Cloud.GetLogError(-1, _currentPage).ToList();
                    }
                }
            }
        }

        public string ShowLogText
        {
            get
            {
                // The label names the mode the button switches to, not the current one.
                if (_showAll) { return "show errors"; }
                else { return "show all"; }
            }
        }

        public Visibility ShowLogErrorsOnlyVisibility
        {
            get
            {
                if (_showAll) { return Visibility.Visible; }
                else { return Visibility.Collapsed; }
            }
        }

        public Visibility ShowLogCompleteVisibility
        {
            get
            {
                if (_showAll) { return Visibility.Collapsed; }
                else { return Visibility.Visible; }
            }
        }

        public IMvxCommand RefreshLogCommand
        {
            get { return new MvxRelayCommand(Refresh); }
        }

        public IMvxCommand CleanLogCommand
        {
            get { return new MvxRelayCommand(CleanLog); }
        }

        private void CleanLog()
        {
            // Thumbnails under /Thumbnails/{ID} are deleted file by file before the folder,
            // because an isolated-storage directory must be empty to be deleted. With no album
            // selected, reading Service.Album.ID throws inside the try, the empty catch swallows
            // it, and control goes on to the data cleanup.
            if (MessageBox.Show("Are you sure you want to clean the log for this album?", "Confirm", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
            {
                try
                {
                    using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (isoStore.DirectoryExists("/Thumbnails/" + Service.Album.ID))
                        {
                            // GetFileNames returns bare names, so the directory prefix is added
                            // back before deleting.
                            string[] _files = isoStore.GetFileNames("/Thumbnails/" + Service.Album.ID + "/*");

                            foreach (string _file in _files)
                            {
                                isoStore.DeleteFile("/Thumbnails/" + Service.Album.ID + "/" + _file);
                            }
                            isoStore.DeleteDirectory("/Thumbnails/" + Service.Album.ID);
                        }
                    }
                }
                catch { }

                if (Service.Album == null)
                {
                    Photo2Cloud.DL.Photo2Cloud.CleanLog();
                }
                else
                {
                    Photo2Cloud.DL.Photo2Cloud.CleanLog(Service.Album.ID);
                }
                // Refresh resets to page 1 and recounts the pages, since the number of rows has
                // changed.
                Refresh();
            }
        }

        public IMvxCommand BackKeyPressCommand
        {
            get { return new MvxRelayCommand(BackKeyPress); }
        }

        private void BackKeyPress()
        {
            RequestClose(this);
        }

        public IMvxCommand ChangeLogFilterCommand
        {
            get { return new MvxRelayCommand(ChangeLogFilter); }
        }

        /// <summary>
        /// Clears the sent and error state so the row counts as unsent again, saves it, and
        /// re-queries the current page. The page count is not recalculated. Any failure is
        /// swallowed.
        /// </summary>
        public void ResendPhoto(AlbumContent content)
        {
            try
            {
                content.Sent = false;
                content.SentError = false;
                content.ErrorMessage = null;

                Photo2Cloud.DL.Photo2Cloud.SaveItem(content);

                FirePropertyChanged(() => Log);
            }
            catch { }
        }

        private void ChangeLogFilter()
        {
            _showAll = !_showAll;
            Refresh();
        }

        public Uri ShowLogIcon
        {
            get
            {
                if (_showAll) { return new Uri("/Images/Icons/Metro/log_error.png", UriKind.RelativeOrAbsolute); }
                else { return new Uri("/Images/Icons/Metro/log_all.png", UriKind.RelativeOrAbsolute); }
            }
        }

        /// <summary>
        /// Unlike Loaded, this also raises the filter icon, text, visibilities and Log, so it is
        /// used after the filter or the data change.
        /// </summary>
        private void Refresh()
        {
            CurrentPage = 1;

            if (Service.Album != null)
            {
                if (_showAll)
                {
                    MaxPageNumber = Photo2Cloud.DL.Photo2Cloud.GetLogPages(Service.Album.ID);
                }
                else
                {
                    MaxPageNumber = Photo2Cloud.DL.Photo2Cloud.GetLogErrorPages(Service.Album.ID);
                }
            }
            else
            {
                if (_showAll)
                {
                    MaxPageNumber = Photo2Cloud.DL.Photo2Cloud.GetLogPages(-1);
                }
                else
                {
                    MaxPageNumber = Photo2Cloud.DL.Photo2Cloud.GetLogErrorPages(-1);
                }
            }

            FirePropertyChanged(() => MaxPageNumber);
            FirePropertyChanged(() => CurrentPage);

            FirePropertyChanged(() => PanelChangePage);
            FirePropertyChanged(() => ShowLogIcon);
            FirePropertyChanged(() => ShowLogErrorsOnlyVisibility);
            FirePropertyChanged(() => ShowLogCompleteVisibility);
            FirePropertyChanged(() => ShowLogText);
            FirePropertyChanged(() => Log);
        }

        public Visibility PanelChangePage
        {
            get
            {
                // The pager shows only when there is more than one page.
                if (MaxPageNumber > 1) { return Visibility.Visible; }
                else { return Visibility.Collapsed; }
            }
        }

        public IMvxCommand PreviousPageCommand
        {
            get { return new MvxRelayCommand(PreviousPage); }
        }

        public IMvxCommand NextPageCommand
        {
            get { return new MvxRelayCommand(NextPage); }
        }

        public void NextPage()
        {
            // With MaxPageNumber 3, repeated calls go 1→2→3, and further calls do nothing.
            if (CurrentPage < MaxPageNumber)
            {
                CurrentPage++;

                FirePropertyChanged(() => CurrentPage);
                FirePropertyChanged(() => Log);
            }
        }

        public void PreviousPage()
        {
            // Stops at page 1; only a real move raises CurrentPage and re-queries Log.
            if (CurrentPage > 1)
            {
                CurrentPage--;

                FirePropertyChanged(() => CurrentPage);
                FirePropertyChanged(() => Log);
            }
        }

        public IMvxCommand LoadedCommand
        {
            get { return new MvxRelayCommand(Loaded); }
        }

        /// <summary>
        /// Same page count logic as Refresh, but it raises only the paging properties, not Log or
        /// the filter display.
        /// </summary>
        protected void Loaded()
        {
            CurrentPage = 1;

            if (Service.Album != null)
            {
                if (_showAll)
                {
                    MaxPageNumber = Photo2Cloud.DL.Photo2Cloud.GetLogPages(Service.Album.ID);
                }
                else
                {
                    MaxPageNumber = Photo2Cloud.DL.Photo2Cloud.GetLogErrorPages(Service.Album.ID);
                }
            }
            else
            {
                if (_showAll)
                {
                    MaxPageNumber = Photo2Cloud.DL.Photo2Cloud.GetLogPages(-1);
                }
                else
                {
                    MaxPageNumber = Photo2Cloud.DL.Photo2Cloud.GetLogErrorPages(-1);
                }
            }

            FirePropertyChanged(() => MaxPageNumber);
            FirePropertyChanged(() => CurrentPage);
            FirePropertyChanged(() => PanelChangePage);
        }
    }
}
