/*
 * An about page that shows the assembly version and build date. It offers buttons that open the
 * store review page, the store detail page, a web page, a support e-mail and a feedback page, each
 * through a phone launcher task. Purchase controls appear only when the app reports trial mode.
 */
using System;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Reflection;

namespace Photo2Cloud.WP.Views
{
    public partial class About_new : PhoneApplicationPage
    {
        public About_new()
        {
            InitializeComponent();
            // In trial mode the buy button and a demo label show. Otherwise both are collapsed and
            // the label is emptied.
            if (((App)App.Current).IsTrial)
            {
                buy.Visibility = System.Windows.Visibility.Visible;
                versionType.Visibility = System.Windows.Visibility.Visible;
                versionType.Text = "- demo version -";
            }
            else
            {
                buy.Visibility = System.Windows.Visibility.Collapsed;
                versionType.Visibility = System.Windows.Visibility.Collapsed;
                versionType.Text = "";
            }
        }

        private void PhoneApplicationPage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            var assemblyObj = new System.Reflection.AssemblyName(System.Reflection.Assembly.GetExecutingAssembly().FullName);

            DateTime buildDate = new DateTime(2000, 1, 1);
            buildDate = buildDate.AddDays(assemblyObj.Version.Build);
            buildDate = buildDate.AddSeconds(assemblyObj.Version.Revision * 2);
            txtVersion.Text = "Version " + assemblyObj.Version.Major + "." + assemblyObj.Version.Minor + " (" + buildDate.ToString("yyyy.MM.dd") + ")";
        }

        private void ReviewMe_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Each launcher call here and below is wrapped so that an exception from Show is
            // discarded.
            try
            {
                // opens Windows Phone Market
                new MarketplaceReviewTask().Show();
            }
            catch { } 
        }

        private void btnBuy_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // start the Windows Phone Market 
                MarketplaceDetailTask WinPhoneCenter = new MarketplaceDetailTask();
                WinPhoneCenter.ContentIdentifier = "00000000-0000-0000-0000-000000000000";
                WinPhoneCenter.Show();
            }
            catch { } 
        }

        private void btnTweet_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                WebBrowserTask webBrowserTask = new WebBrowserTask();
                webBrowserTask.Uri = new Uri("http://www.twitter.com/exampleaccount", UriKind.Absolute);
                webBrowserTask.Show();
            }
            catch { } 
        }

        private void btnSupport_Click(object sender, System.Windows.RoutedEventArgs e)
        {

            try
            {
                EmailComposeTask emailComposeTask = new EmailComposeTask();
                emailComposeTask.To = "info@support.example";
                // Only the recipient and subject are filled in; the user writes the body.
                emailComposeTask.Subject = "Photo2Cloud Support Request";
                emailComposeTask.Show();
            }
            catch { } 
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                WebBrowserTask webBrowserTask = new WebBrowserTask();
                webBrowserTask.Uri = new Uri("http://feedback.example/", UriKind.Absolute);
                webBrowserTask.Show();
            }
            catch { } 
        }
    }
}
