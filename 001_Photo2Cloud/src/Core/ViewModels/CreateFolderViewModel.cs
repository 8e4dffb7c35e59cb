/*
 * Collects a new folder's name and access level for the shared ICloudService and closes when done.
 * The name is stored on the service rather than in this view model. Confirm checks the name for
 * forbidden characters, maps the selected access index to "private" or "public" and closes. The
 * back key clears the name before closing.
 */
using System;
using Cirrious.MvvmCross.Interfaces.Commands;
using Cirrious.MvvmCross.Commands;
using System.Windows;
using Photo2Cloud.Core.Interfaces;
using Photo2Cloud.DL;
using Photo2Cloud.BL;

namespace Photo2Cloud.Core.ViewModels
{
    public class CreateFolderViewModel : Cirrious.MvvmCross.ViewModels.MvxViewModel,
                                         Cirrious.MvvmCross.Interfaces.ServiceProvider.IMvxServiceConsumer<ICloudService>
    {
        /// <summary>
        /// Selected access index: 0 maps to "private", any other value to "public" in Confirm.
        /// </summary>
        private int idxVis;

        public ICloudService Service
        {
            // Fetched from the MvvmCross service registry on every access.
            get { return this.GetService<ICloudService>(); }
        }

        public string FolderName
        {
            get { return Service.FolderName; }
            set
            {
                Service.FolderName = value;
                FirePropertyChanged(() => FolderName);
            }
        }

        public IMvxCommand BackKeyPressCommand
        {
            get { return new MvxRelayCommand(BackKeyPress); }
        }

        private void BackKeyPress()
        {
            // Clearing the name before closing means a cancelled dialog leaves an empty FolderName
            // on the service.
            Service.FolderName = "";
            RequestClose(this);
        }

        public int IdxVisibility
        {
            get { return idxVis; }
            set { idxVis = value; }
        }

        public Visibility AccessVisibility
        {
            get
            {
                // Case-sensitive match: only an account type of exactly "Picasa" shows the access
                // selector.
                if (Service.Account.Type == "Picasa")
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        public IMvxCommand ConfirmCommand
        {
            get { return new MvxRelayCommand(Confirm); }
        }

        private void Confirm()
        {
            // Rejects a name containing any of nine path-unsafe characters. The dialog then stays
            // open with the name unchanged, and FolderAccess is not set.
            if (FolderName.IndexOf("/") != -1 || FolderName.IndexOf("\\") != -1 || FolderName.IndexOf(":") != -1 || FolderName.IndexOf("*") != -1 || FolderName.IndexOf("?") != -1 || FolderName.IndexOf("\"") != -1 || FolderName.IndexOf(">") != -1 || FolderName.IndexOf("<") != -1 || FolderName.IndexOf("|") != -1)
            {
                MessageBox.Show("The folder name cannot contain the following characters: / \\ : * ? \" < > |", "Error", MessageBoxButton.OK);
            }
            else
            {
                if (IdxVisibility == 0) { Service.FolderAccess = "private"; }
                else { Service.FolderAccess = "public"; }

                RequestClose(this);
            }
        }
    }
}
