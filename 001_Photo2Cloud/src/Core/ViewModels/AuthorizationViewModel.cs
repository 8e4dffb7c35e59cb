using System;
using Cirrious.MvvmCross.Commands;
using Cirrious.MvvmCross.ExtensionMethods;
using Cirrious.MvvmCross.Interfaces.Commands;
using Cirrious.MvvmCross.Interfaces.ServiceProvider;
using Cirrious.MvvmCross.ViewModels;
using Photo2Cloud.Core.Interfaces;

namespace Photo2Cloud.Core.ViewModels
{
    /// <summary>
    /// The sign-in page. Its browser shows Destination and reports every navigation here; the
    /// redirect that comes back from the service carries the code, token, frob or ticket, which is
    /// handed to the selected provider before the page closes. SelectTypeViewModel then asks the
    /// provider for the account on its Loaded.
    /// </summary>
    public class AuthorizationViewModel : MvxViewModel, IMvxServiceConsumer<ICloudService>
    {
        private bool _answered;

        public AuthorizationViewModel(string destination)
        {
            Destination = destination;
        }

        public ICloudService Service
        {
            get { return this.GetService<ICloudService>(); }
        }

        public string Destination { get; private set; }

        public IMvxCommand NavigatingCommand
        {
            get { return new MvxRelayCommand<Uri>(Navigating); }
        }

        /// <summary>
        /// The sign-in page itself may carry a token too (OAuth 1 passes the request token), so only
        /// the pages after it are read. A refusal (error or not_approved) hands on an empty code,
        /// which the provider reports as denied.
        /// </summary>
        private void Navigating(Uri uri)
        {
            if (_answered || uri.AbsoluteUri == new Uri(Destination).AbsoluteUri)
                return;

            string answer = null;
            bool refused = false;
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                if (key == "error" || key == "not_approved")
                    refused = true;
                else if (answer == null && (key == "code" || key == "oauth_token" || key == "frob" || key == "ticket"))
                    answer = value;
            }
            if (answer == null && !refused)
                return;

            _answered = true;
            if (Service.SelectedProvider != null)
                Service.SelectedProvider.AuthorizationCode = refused ? "" : answer;
            RequestClose(this);
        }
    }
}
