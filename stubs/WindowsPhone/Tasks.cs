// Stand-in for the phone's Microsoft.Phone.Tasks launchers: Show() prints what the phone would open
// (the store's detail or review page, the web browser, a new e-mail).
using System;
using PhoneStandIn;

namespace Microsoft.Phone.Tasks
{
    public sealed class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show()
        {
            Device.Show("Marketplace: details of " + ContentIdentifier);
        }
    }

    public sealed class MarketplaceReviewTask
    {
        public void Show()
        {
            Device.Show("Marketplace: review of this application");
        }
    }

    public sealed class WebBrowserTask
    {
        public Uri Uri { get; set; }

        public void Show()
        {
            Device.Show("Web browser: " + Uri);
        }
    }

    public sealed class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }

        public void Show()
        {
            Device.Show("E-mail to " + To + ": " + Subject);
        }
    }
}
