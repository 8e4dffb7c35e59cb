/*
 * A user control whose bindable PhotoCount string is set in the constructor. The control is its
 * own data context, so its XAML binds straight to that property.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Shell;

namespace Photo2Cloud.WP
{
    public partial class LiveTile : UserControl
    {
        public string PhotoCount
        {
            get { return (string)GetValue(PhotoCountProperty); }
            set { SetValue(PhotoCountProperty, value); }
        }

        /// <summary>
        /// Registered as a dependency property so bindings see changes. Until a value is set, it
        /// holds the default given in the metadata.
        /// </summary>
        public static readonly DependencyProperty PhotoCountProperty =
            DependencyProperty.Register("PhotoCount", typeof(string), typeof(LiveTile), new PropertyMetadata("8393", OnPhotoCountPropertyChanged));
        public LiveTile(string photoCount)
        {
            InitializeComponent();
            PhotoCount = photoCount;
            this.DataContext = this;
        }

        private static void OnPhotoCountPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }
    }
}
