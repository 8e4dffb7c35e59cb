/*
 * A user control with no logic of its own; it only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Photo2Cloud.WP
{
    public partial class LogImage : UserControl
    {
        public LogImage()
        {
            InitializeComponent();
        }
    }
}
