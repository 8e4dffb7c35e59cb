/*
 * User control showing a title and a message; its two string properties pass straight through to
 * the Text of the named title and message elements and hold no state of their own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Photo2Cloud.Core.Wp.ViewModels
{   
    public partial class TrialHeaderedContentControl : UserControl
    {
        public TrialHeaderedContentControl()
        {
            // InitializeComponent creates the title and message elements, so the properties below
            // depend on it having run.
            InitializeComponent();
        }
        public string Title
        {
            get
            {
                return this.title.Text;
            }
            set
            {
                this.title.Text = value;
            }
        }
        public string Message
        {
            get
            {
                return this.message.Text;
            }
            set
            {
                this.message.Text = value;
            }
        }
    }
}
