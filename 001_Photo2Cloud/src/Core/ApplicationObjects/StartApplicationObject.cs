/*
 * Starts the app by asking MvvmCross to navigate to MainViewModel when Start is called, and
 * reports that the application can open bookmarks.
 */
using Cirrious.MvvmCross.Interfaces.ViewModels;
using Cirrious.MvvmCross.ViewModels;
using Photo2Cloud.Core.Models;
using Photo2Cloud.Core.ViewModels;

namespace Photo2Cloud.Core.ApplicationObjects
{
    public class StartApplicationObject : MvxApplicationObject, IMvxStartNavigation
    {
        #region IMvxStartNavigation Members

        public void Start()
        {
            RequestNavigate<MainViewModel>();
        }

        #endregion

        public bool ApplicationCanOpenBookmarks
        {
            get { return true; }
        }
    }
}
