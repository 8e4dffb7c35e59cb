/*
 * Signs a user in to a Google account with OAuth 2 and then lists, creates and uploads to photo
 * albums, all through chains of asynchronous HttpWebRequest callbacks. RequestAuthUrl raises
 * NavigateToUrl with the consent page. After the caller sets AuthorizationCode, GetAccountData
 * exchanges it for tokens, GetUserProfile fills in the user id and e-mail, and AccountReady
 * delivers the finished Account. ListFolderItems first refreshes an expired token, parking the
 * account and folder id in caccount and fId so the refresh callback can retry the listing, and
 * then raises ItemsReceived. CreateFolder posts an Atom album entry and raises FolderCreated, and
 * PrepareTransfer stages a photo in isolated storage for a background upload. Failures are
 * reported as text through ProviderError.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Text;
using System.Threading;
using Cirrious.MvvmCross.Interfaces.Commands;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Net.NetworkInformation;
using Photo2Cloud.BL;
using Photo2Cloud.Core.Models.Structures;
using Photo2Cloud.DL;
using System.Collections.Generic;
using Photo2Cloud.Core.Models;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Xml.Serialization;
using System.Globalization;

namespace Photo2Cloud.Core
{
    public class GoogleDriveProvider : ICloudProvider
    {
        /// <summary>
        /// Set only while ListFolderItems waits for a token refresh. When it is non-null,
        /// CallbackGetRefreshToken runs the listing again with it.
        /// </summary>
        private Account caccount;
        private string boundary;
        /// <summary>
        /// Backing delegates for the five events at the end of the class. Their add and remove
        /// accessors swap them atomically.
        /// </summary>
        private ProviderErrorHandler providerError;
        private NavigateToUrlHandler navigateToUrl;
        private AccountReadyHandler accountReady;
        private ItemsReceivedHandler itemsReceived;
        private FolderCreatedHandler folderCreated;
        /// <summary>
        /// Holds the most recently started request, because each method that starts an
        /// HttpWebRequest overwrites it. AbortRequest can therefore cancel only the latest request.
        /// </summary>
        private HttpWebRequest request;

        /// <summary>
        /// This fixed string is copied into Account.Type when CallbackRequestAccountToken builds a
        /// new account.
        /// </summary>
        public string Name
        {
            get { return "Drive"; }
        }

        string _authorizationCode = "";
        /// <summary>
        /// The caller sets this before GetAccountData. The empty default is reported as
        /// authorization denied, and only the empty string is treated that way.
        /// </summary>
        public string AuthorizationCode
        {
            get { return _authorizationCode;}
            set { _authorizationCode = value; }
        }

        OAuthBase auth = new OAuthBase();

        /// <summary>
        /// Builds the consent-page address and hands it to NavigateToUrl subscribers. With no
        /// network it reports an error instead, and with no NavigateToUrl subscriber it does
        /// nothing at all.
        /// </summary>
        public void RequestAuthUrl()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (this.providerError != null)
                {
                    this.providerError(this, "No network available! Please connect the device to the internet.");
                }
                return;
            }
            if (this.navigateToUrl != null)
            {
                // All scopes travel space-separated in one encoded parameter. response_type=code
                // asks for a code that CallbackAccountStream later exchanges, and it must send the
                // same client id and redirect_uri.
                List<string> parameters = new List<string>
                {
                    "scope=" + HttpUtility.UrlEncode("https://docs.google.com/feeds/ https://docs.googleusercontent.com/ https://www.googleapis.com/auth/userinfo.email https://www.googleapis.com/auth/userinfo.profile"),
                    "client_id=" + HttpUtility.UrlEncode("YOUR_CLIENT_ID.apps.googleusercontent.com"),
                    "response_type=code",
                    "redirect_uri=" + HttpUtility.UrlEncode("http://localhost")
                };
                UriBuilder uriBuilder = new UriBuilder("https://accounts.google.com/o/oauth2/auth");
                // The whole query is assigned at once, with parameters joined by '&', replacing
                // any query on the base address.
                uriBuilder.Query = string.Join("&", parameters.ToArray());

                if (this.navigateToUrl != null)
                {
                    this.navigateToUrl(this, uriBuilder.Uri);
                    return;
                }
            }
        }
        /// <summary>
        /// First step of sign-in: it opens a form POST to the token endpoint, and the body is
        /// written later in CallbackAccountStream once the request stream is ready. Network
        /// availability and a non-empty code are checked before anything is sent.
        /// </summary>
        public void GetAccountData()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (this.providerError != null)
                {
                    this.providerError(this, "No network available! Please connect the device to the internet.");
                }
                return;
            }
            if (AuthorizationCode.CompareTo("") == 0)
            {
                if (this.providerError != null)
                {
                    this.providerError(this, "Authorization denied by user!");
                }
                return;
            }
            UriBuilder uriBuilder = new UriBuilder("https://accounts.google.com/o/oauth2/token");
            this.request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            this.request.ContentType = "application/x-www-form-urlencoded";
            this.request.Method = "POST";
            this.request.BeginGetRequestStream(new AsyncCallback(this.CallbackAccountStream), this.request);
        }
        /// <summary>
        /// Writes the code-exchange form and starts reading the response. A WebException while
        /// getting the stream goes to HandleWebException, but only when a ProviderError subscriber
        /// exists, because HandleWebException invokes it unchecked.
        /// </summary>
        private void CallbackAccountStream(IAsyncResult result)
        {
            HttpWebRequest httpWebRequest = (HttpWebRequest)result.AsyncState;
            Stream requestStream;
            try
            {
                requestStream = httpWebRequest.EndGetRequestStream(result);
            }
            catch (WebException ex)
            {
                if (this.providerError != null)
                {
                    this.HandleWebException(ex);
                }
                return;
            }
            // The authorization code is sent with client id, redirect_uri, grant type and client
            // secret, each value URL-encoded, forming an application/x-www-form-urlencoded body.
            List<string> parameters = new List<string>
            {
                "code=" + HttpUtility.UrlEncode(this.AuthorizationCode),
                "client_id=" + HttpUtility.UrlEncode("YOUR_CLIENT_ID.apps.googleusercontent.com"),
                "redirect_uri=" + HttpUtility.UrlEncode("http://localhost"),
                "grant_type=" + HttpUtility.UrlEncode("authorization_code"),
                "client_secret=" + HttpUtility.UrlEncode("YOUR_CLIENT_SECRET")
            };
            byte[] bytes = Encoding.UTF8.GetBytes(string.Join("&", parameters.ToArray()));
            requestStream.Write(bytes, 0, bytes.Length);
            // The body has to be complete and its stream closed before BeginGetResponse can send
            // the request.
            requestStream.Close();
            httpWebRequest.BeginGetResponse(new AsyncCallback(this.CallbackRequestAccountToken), httpWebRequest);
        }
        /// <summary>
        /// Turns the token reply into a new Account and passes it to GetUserProfile, so
        /// AccountReady fires only after the profile arrives. A WebException goes to
        /// HandleWebException. Any other exception, such as a JSON or number parse failure, becomes
        /// the login prompt message.
        /// </summary>
        private void CallbackRequestAccountToken(IAsyncResult asyncResult)
        {
            try
            {
                object state = asyncResult.AsyncState;
                if (state == null)
                {
                    if (this.providerError != null)
                    {
                        this.providerError(this, "");
                    }
                    return;
                }
                WebRequest webRequest = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.EndGetResponse(asyncResult);
                StreamReader reader = new StreamReader(httpWebResponse.GetResponseStream());
                reader.ReadToEnd();
                // The buffered response is one stream: rewind it for the JSON read below.
                httpWebResponse.GetResponseStream().Seek(0L, SeekOrigin.Begin);

                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream responseStream = httpWebResponse.GetResponseStream())
                    {
                        DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(GoogleAuthorizationCode));
                        GoogleAuthorizationCode googleAuthorizationCode = dataContractJsonSerializer.ReadObject(responseStream) as GoogleAuthorizationCode;
                        Account account = new Account();
                        account.Type = this.Name;
                        account.Name = "";
                        account.Token = googleAuthorizationCode.AccessToken;
                        account.RefreshToken = googleAuthorizationCode.RefreshToken;
                        account.Secret = "";
                        // Expiry is relative to local time. For example, ExpiresIn "3600" at 10:00
                        // gives Expires 11:00, the value ListFolderItems compares with
                        // DateTime.Now. A non-numeric value makes int.Parse throw into the general
                        // catch.
                        account.Expires = DateTime.Now.Add(TimeSpan.FromSeconds(int.Parse(googleAuthorizationCode.ExpiresIn)));
                        this.GetUserProfile(account);
                    }
                    // Returning here skips the unexpected-error report below, which is reached
                    // only when the status is not OK.
                    return;
                }
            }
            catch (WebException ex)
            {
                if (this.providerError != null)
                {
                    this.HandleWebException(ex);
                }
                return;
            }
            catch (Exception)
            {
                if (this.providerError != null)
                {
                    this.providerError(this, "Please login into your account and then press the back/confirm button!");
                }
                return;
            }
            if (this.providerError != null)
            {
                this.providerError(this, "We have encountered an unexpected error! Please try again.");
            }
        }
        /// <summary>
        /// Second step of sign-in: a GET on the user-info endpoint authorized with the new access
        /// token. The Account travels in the async state so the callback fills the same object.
        /// </summary>
        private void GetUserProfile(Account acc)
        {
            UriBuilder uriBuilder = new UriBuilder("https://www.googleapis.com/oauth2/v1/userinfo");
            this.request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            this.request.Method = "GET";
            this.request.Headers["Authorization"] = "OAuth " + acc.Token;
            // CallbackUserProfile reads this array by index, request at 0 and account at 1, so the
            // order must stay in step.
            object[] state = new object[]
            {
                this.request,
                acc
            };
            this.request.BeginGetResponse(new AsyncCallback(this.CallbackUserProfile), state);
        }
        /// <summary>
        /// Copies the profile id and e-mail into the account and raises AccountReady. The account
        /// is filled only when an AccountReady subscriber exists. A non-OK status ends the method
        /// without any event or error.
        /// </summary>
        private void CallbackUserProfile(IAsyncResult asyncResult)
        {
            try
            {
                object[] state = (object[])asyncResult.AsyncState;
                if (state == null)
                {
                    this.providerError(this, "There was an error executing your request. Please try again!");
                    return;
                }
                WebRequest webRequest = (WebRequest)state[0];
                HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.EndGetResponse(asyncResult);
                if (httpWebResponse.StatusCode == HttpStatusCode.OK && httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream responseStream = httpWebResponse.GetResponseStream())
                    {
                        DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(GoogleProfile));
                        GoogleProfile GProfile = dataContractJsonSerializer.ReadObject(responseStream) as GoogleProfile;
                        Account account = (Account)state[1];
                        if (this.accountReady != null)
                        {
                            // UserID later lets CallbackMetaData tell the album root (folderId
                            // equal to UserID) from a single album.
                            account.UserID = GProfile.Id;
                            account.Name = GProfile.Email;
                            this.accountReady(this, account);
                        }
                    }
                    return;
                }
            }
            catch (WebException ex)
            {
                if (this.providerError != null)
                {
                    this.HandleWebException(ex);
                }
            }
            catch (Exception)
            {
                if (this.providerError != null)
                {
                    this.providerError(this, "There was an error executing your request. Please try again!");
                }
            }
        }
        /// <summary>
        /// Cancels only the request held in the shared field, which is the last one started.
        /// </summary>
        public void AbortRequest()
        {
            if (this.request != null)
            {
                this.request.Abort();
            }
        }
        /// <summary>
        /// Decompresses the whole GZip stream into a new MemoryStream in 32 KB reads until Read
        /// returns 0. It then rewinds the stream so the caller reads from the first byte.
        /// </summary>
        private MemoryStream UnzipStream(SharpGIS.ZLib.GZipStream decode)
        {
            MemoryStream memoryStream = new MemoryStream();
            byte[] buffer = new byte[32768];
            int count;
            do
            {
                count = decode.Read(buffer, 0, buffer.Length);
                if (count > 0)
                {
                    memoryStream.Write(buffer, 0, count);
                }
            }
            while (count > 0);
            memoryStream.Seek(0L, SeekOrigin.Begin);
            return memoryStream;
        }
        /// <summary>
        /// With an expired token it stores the account and folder id and refreshes first.
        /// CallbackGetRefreshToken then calls this method again, and the check passes. For example,
        /// Expires 10:00 with a clock of 10:05 takes the refresh path and sends no listing request
        /// yet.
        /// </summary>
        public void ListFolderItems(string folderId, Account account)
        {
            // Clearing first means a listing that needs no refresh leaves caccount null, so a
            // later direct RefreshToken call does not replay an old listing.
            this.caccount = null;
            if (account.Expires < DateTime.Now)
            {
                this.caccount = account;
                this.fId=folderId;
                this.RefreshToken(this.caccount);
                return;
            }
            
            UriBuilder uriBuilder = new UriBuilder("https://www.googleapis.com/drive/v1/files/" + folderId);
            this.request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            this.request.Method = "GET";
            this.request.Headers["Authorization"] = "Bearer " + account.Token;

            // CallbackMetaData reads this array by index: request 0, folderId 1, account 2.
            object[] state = new object[]
            {
                this.request,
                folderId,
                account
            };
            this.request.BeginGetResponse(new AsyncCallback(this.CallbackMetaData), state);
        }
        /// <summary>
        /// Converts the JSON reply into Items and raises ItemsReceived. At the root (folderId
        /// equals UserID) each entry becomes a folder sized from bytesUsed. Inside an album the
        /// entries become photos, preceded by a "..." back entry that points at the root.
        /// </summary>
        private void CallbackMetaData(IAsyncResult asyncResult)
        {
            try
            {
                object[] state = (object[])asyncResult.AsyncState;
                if (state == null)
                {
                    if (this.providerError != null)
                    {
                        this.providerError(this, "There was an error executing your request. Please try again!");
                    }
                    return;
                }
                WebRequest webRequest = (WebRequest)state[0];
                string folderId = (string)state[1];
                Account account = (Account)state[2];

                HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.EndGetResponse(asyncResult);
                if (httpWebResponse.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream responseStream = httpWebResponse.GetResponseStream())
                    {
                        // The text read here is discarded; the rewind on the next lines lets the
                        // deserializer start at the first byte.
                        StreamReader reader = new StreamReader(responseStream);
                        reader.ReadToEnd();
                        responseStream.Seek(0L, SeekOrigin.Begin);

                        DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(PicasaRoot));
                        PicasaRoot picasaRoot = dataContractJsonSerializer.ReadObject(responseStream) as PicasaRoot;
                        List<Item> items = new List<Item>();
                        if (folderId != account.UserID)
                        {
                            // The back entry uses the UserID as Id and Path, so opening it lists
                            // the root again.
                            items.Add(new Item
                            {
                                Id = account.UserID,
                                Name = "...",
                                Path = account.UserID,
                                Is_BackFolder = true,
                                Is_Folder = true

                            });
                            if (picasaRoot.data.items != null)
                            {
                                foreach (PicasaItem current in picasaRoot.data.items)
                                {
                                    // Photos carry no date or size here: Modified is
                                    // DateTime.MinValue and Bytes is -1.
                                    items.Add(new Item
                                    {
                                        Id = current.id,
                                        Name = current.title,
                                        Path = current.id,
                                        Is_BackFolder = false,
                                        Is_Folder = false,
                                        Modified = DateTime.MinValue,
                                        Bytes=-1
                                    }
                                    );
                                }

                            }
                        }
                        else
                        {
                            if (picasaRoot.data.items != null)
                            {
                                foreach (PicasaItem current in picasaRoot.data.items)
                                {
                                    // If bytesUsed is missing or not numeric, Int64.Parse throws,
                                    // the general catch reports an error, and ItemsReceived is not
                                    // raised.
                                    items.Add(new Item
                                    {
                                        Id = current.id,
                                        Name = current.title,
                                        Path = current.id,
                                        Is_BackFolder = false,
                                        Is_Folder = true,
                                        Modified = DateTime.MinValue,
                                        Bytes = Int64.Parse(current.bytesUsed)
                                    }
                                    );
                                }

                            }
                        }

                        // Ordering by a bool puts false first, so photos come before folders, each
                        // group sorted by name. For example, "...", "b.jpg" and "a.jpg" sort as
                        // a.jpg, b.jpg, "...".
                        items = items.OrderBy(x => x.Is_Folder).ThenBy(x => x.Name).ToList();

                        if(this.itemsReceived != null)
                        {
                            // The last argument is the album's own title, or the fixed root
                            // caption when the root is listed.
                            this.itemsReceived(this, items, folderId, account, (folderId!= account.UserID) ? picasaRoot.data.title: "My picasa albums");
                        }

                    }
                    return;
                }
            }
            catch (WebException ex)
            {
                if (this.providerError != null)
                {
                    this.HandleWebException(ex);
                }
            }
            catch
            {
                if (this.providerError != null)
                {
                    this.providerError(this, "There was an error executing your request. Please try again!");
                }
            }
        }
        /// <summary>
        /// Posts a refresh_token grant to the token endpoint, writing the body in
        /// CallbackRefreshStream. It can be called directly, and it re-runs a listing only when
        /// caccount is set.
        /// </summary>
        public void RefreshToken(Account account)
        {
            UriBuilder uriBuilder = new UriBuilder("https://accounts.google.com/o/oauth2/token");
            this.request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            this.request.ContentType = "application/x-www-form-urlencoded";
            this.request.Method = "POST";
            object[] state = new object[]
            {
                this.request,
                account
            };
            this.request.BeginGetRequestStream(new AsyncCallback(this.CallbackRefreshStream), state);
        }
        /// <summary>
        /// Puts the request from the state back into the shared field so AbortRequest applies to
        /// it. It then writes client credentials and the stored refresh token as a URL-encoded
        /// form.
        /// </summary>
        private void CallbackRefreshStream(IAsyncResult result)
        {
            object[] asyncState = (object[])result.AsyncState;
            this.request = (HttpWebRequest)asyncState[0];
            Account account = (Account)asyncState[1];
            Stream requestStream;
            try
            {
                requestStream = this.request.EndGetRequestStream(result);
            }
            catch (WebException ex)
            {
                if (this.providerError != null)
                {
                    this.HandleWebException(ex);
                }
                return;
            }
            List<string> parameters = new List<string>
            {
                "client_id=" + HttpUtility.UrlEncode("YOUR_CLIENT_ID.apps.googleusercontent.com"),
                "client_secret=" + HttpUtility.UrlEncode("YOUR_CLIENT_SECRET"),
                "refresh_token=" + HttpUtility.UrlEncode(account.RefreshToken),
                "grant_type=refresh_token"
            };
            byte[] bytes = Encoding.UTF8.GetBytes(string.Join("&", parameters.ToArray()));
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();
            object[] state = new object[]
            {
                this.request,
                account
            };
            this.request.BeginGetResponse(new AsyncCallback(this.CallbackGetRefreshToken), state);
        }
        /// <summary>
        /// Updates the access token and expiry on the same Account object and saves it through
        /// SaveItem, keeping the old refresh token. It then retries any pending listing.
        /// </summary>
        private void CallbackGetRefreshToken(IAsyncResult asyncResult)
        {
            try
            {
                object[] state = (object[])asyncResult.AsyncState;
                HttpWebRequest httpWebRequest = (HttpWebRequest)state[0];
                Account account = (Account)state[1];
                using (WebResponse webResponse = httpWebRequest.EndGetResponse(asyncResult))
                {
                    using (Stream responseStream = webResponse.GetResponseStream())
                    {
                        DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(GoogleAuthorizationCode));
                        GoogleAuthorizationCode gAutCode = dataContractJsonSerializer.ReadObject(responseStream) as GoogleAuthorizationCode;
                        account.Token = gAutCode.AccessToken;
                        account.Expires = DateTime.Now.Add(TimeSpan.FromSeconds(int.Parse(gAutCode.ExpiresIn)));
                        Photo2Cloud.DL.Photo2Cloud.SaveItem<Account>(account);
                        
                        // When the refresh came from ListFolderItems, caccount is the same object
                        // just updated, so the retried listing sees the new expiry.
                        if (this.caccount != null)
                        {
                            this.ListFolderItems(fId, this.caccount);
                        }

                    }
                }
                return;
            }
            catch (WebException ex)
            {
                if (this.providerError != null)
                {
                    this.HandleWebException(ex);
                }
                return;
            }
            catch (Exception)
            {
                if (this.providerError != null)
                {
                    this.providerError(this, "Please login into your account and then press the back/confirm button!");
                }
                return;
            }
            if (this.providerError != null)
            {
                this.providerError(this, "We have encountered an unexpected error! Please try again.");
            }
        }

        /// <summary>
        /// The folder id to list again once a refresh finishes; it is set together with caccount.
        /// </summary>
        string fId = "";
        /// <summary>
        /// Posts an Atom album entry to the user's album feed. The callback reads the state by
        /// index: request 0, name 3, access 4. access defaults to "public" and goes into the XML
        /// unencoded.
        /// </summary>
        public void CreateFolder(string folderId, Account account, string folderName, string access="public")
        {
            UriBuilder uriBuilder = new UriBuilder("https://picasaweb.google.com/data/feed/api/user/" + account.UserID);
            this.request = (HttpWebRequest)WebRequest.Create(uriBuilder.Uri);
            this.request.Method = "POST";
            this.request.Headers["Authorization"] = "OAuth " + account.Token;
            // Selects version 2 of the GData protocol for this request.
            this.request.Headers["GData-Version"] = "2";
            this.request.ContentType = "application/atom+xml";
            object[] state = new object[]
            {
                this.request,
                folderId,
                account,
                folderName,
                access
            };
            this.request.BeginGetRequestStream(new AsyncCallback(this.CallbackCreateFolderStream), state);
        }
        private void CallbackCreateFolderStream(IAsyncResult result)
        {
            object[] state = (object[])result.AsyncState;
            this.request = (HttpWebRequest)state[0];
            string folderName = (string)state[3];
            string access = (string)state[4];
            Stream requestStream;
            try
            {
                requestStream = this.request.EndGetRequestStream(result);
            }
            catch (WebException ex)
            {
                if (this.providerError != null)
                {
                    this.HandleWebException(ex);
                }
                return;
            }
            // The title is HTML-encoded so characters like '&' or '<' keep the XML well formed;
            // "A&B" becomes "A&amp;B". The timestamp comes from GenerateTimeStamp.
            string entry = "<entry xmlns='http://www.w3.org/2005/Atom' xmlns:media='http://search.yahoo.com/mrss/' xmlns:gphoto='http://schemas.google.com/photos/2007'><title type='text'>"
                +HttpUtility.HtmlEncode(folderName)
                +"</title><summary type='text'></summary><gphoto:location></gphoto:location><gphoto:access>"
                +access
                +"</gphoto:access><gphoto:timestamp>"
                +GenerateTimeStamp()
                +"</gphoto:timestamp><media:group><media:keywords></media:keywords></media:group><category scheme='http://schemas.google.com/g/2005#kind' term='http://schemas.google.com/photos/2007#album'></category></entry>";
            byte[] bytes = Encoding.UTF8.GetBytes(entry);
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();
            // Unlike the other calls, the state here is the request alone, and
            // CallbackCreateFolder casts AsyncState straight to WebRequest.
            this.request.BeginGetResponse(new AsyncCallback(this.CallbackCreateFolder), this.request);
        }
        /// <summary>
        /// Returns whole milliseconds since the Unix epoch in UTC as a string, cutting the
        /// fractional part at the dot. For example, 1234.5 total milliseconds gives "1234". The
        /// invariant culture guarantees '.' as the separator the cut looks for.
        /// </summary>
        public String GenerateTimeStamp()
        {
             // Default implementation of UNIX time of the current UTC time
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            string t = ts.TotalMilliseconds.ToString(CultureInfo.InvariantCulture);
            int intIndexOfDot = t.IndexOf(".");

            if (intIndexOfDot!=-1)
            {
                t = t.Substring(0, intIndexOfDot);
            }

            return t;  

        }
        /// <summary>
        /// Treats only 201 Created as success. It deserializes the XML reply into PicasaFolder and
        /// raises FolderCreated with its gid. Any other status ends without an event.
        /// </summary>
        private void CallbackCreateFolder(IAsyncResult asyncResult)
        {
            try
            {
                object state = asyncResult.AsyncState;
                if (state == null)
                {
                    this.providerError(this, "There was an error executing your request. Please try again!");
                    return;
                }
                WebRequest webRequest = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse httpWebResponse = (HttpWebResponse)webRequest.EndGetResponse(asyncResult);
                if (httpWebResponse.StatusCode == HttpStatusCode.Created)
                {
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(PicasaFolder));
                    PicasaFolder picasaFolder = (PicasaFolder)xmlSerializer.Deserialize(httpWebResponse.GetResponseStream());
                    if (this.folderCreated != null)
                    {
                        this.folderCreated(this, picasaFolder.gid);
                    }
                    return;
                }
            }
            catch (WebException ex)
            {
                if (this.providerError != null)
                {
                    this.HandleWebException(ex);
                }
            }
            catch (Exception)
            {
                if (this.providerError != null)
                {
                    this.providerError(this, "There was an error executing your request. Please try again!");
                }
            }
        }
        /// <summary>
        /// Chooses the most specific message: a non-empty HTTP error body first, then the
        /// exception's own message. Generic text is used when there is no HTTP response or stream.
        /// It invokes providerError without a null check, so callers test it first.
        /// </summary>
        protected void HandleWebException(WebException exception)
        {
            if (!(exception.Response is HttpWebResponse))
            {
                this.providerError(this, "There was an error executing your request. Please try again!");
                return;
            }
            WebResponse response = exception.Response;
            Stream responseStream = response.GetResponseStream();
            if (responseStream == null)
            {
                this.providerError(this, "There was an error executing your request. Please try again!");
                return;
            }
            string responseBody=new StreamReader(responseStream).ReadToEnd();
            if(responseBody.CompareTo("") != 0)
            {
                this.providerError(this, responseBody);
                return;
            }
            this.providerError(this, exception.Message);
        }
        /// <summary>
        /// Rewinds the input first, so it must be seekable, then copies in 32 KB chunks until Read
        /// returns 0. The output is neither flushed nor closed here.
        /// </summary>
        private void CopyStream(Stream input, IsolatedStorageFileStream output)
        {
            byte[] buffer = new byte[32768];
            input.Seek(0L, SeekOrigin.Begin);
            while (true)
            {
                int bytesRead = input.Read(buffer, 0, buffer.Length);
                if (bytesRead <= 0)
                {
                    break;
                }
                output.Write(buffer, 0, bytesRead);
            }
        }
        /// <summary>
        /// Copies the photo to /shared/transfers/&lt;album ID&gt;/&lt;escaped name&gt; in isolated
        /// storage, replacing an earlier copy. It builds a POST to the album feed that uploads from
        /// that file. The returned request is not added to the transfer service here.
        /// </summary>
        public BackgroundTransferRequest PrepareTransfer(Account account, Album album, string fileName, Stream file)
        {
            using (IsolatedStorageFile userStoreForApplication = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // EscapeDataString turns a name like "my photo.jpg" into "my%20photo.jpg". The
                // same escaped path is used for the delete, the create and UploadLocation, so they
                // always name one file.
                if (userStoreForApplication.FileExists("/shared/transfers/" + album.ID + "/" + Uri.EscapeDataString(fileName)))
                {
                    userStoreForApplication.DeleteFile("/shared/transfers/" + album.ID + "/" + Uri.EscapeDataString(fileName));
                }
                if (!userStoreForApplication.DirectoryExists("/shared/transfers/" + album.ID))
                {
                    userStoreForApplication.CreateDirectory("/shared/transfers/" + album.ID);
                }
                IsolatedStorageFileStream isolatedStorageFileStream = userStoreForApplication.CreateFile("/shared/transfers/" + album.ID + "/" + Uri.EscapeDataString(fileName));
                try
                {
                    this.CopyStream(file, isolatedStorageFileStream);
                }
                finally
                {
                    // Closing in finally releases the file even when the copy throws, though a
                    // partial file can remain.
                    isolatedStorageFileStream.Close();
                    isolatedStorageFileStream.Dispose();
                }
            }
            UriBuilder uriBuilder = new UriBuilder("https://picasaweb.google.com/data/feed/api/user/" + account.UserID + "/albumid/" + album.FolderID);
            BackgroundTransferRequest backgroundTransferRequest = new BackgroundTransferRequest(uriBuilder.Uri);
            backgroundTransferRequest.Method = "POST";
            backgroundTransferRequest.Headers["Authorization"] = "OAuth " + account.Token;
            backgroundTransferRequest.Headers["Content-Type"] = "image/jpeg";
            // The original file name is sent URL-encoded in the Slug header.
            backgroundTransferRequest.Headers["Slug"] = HttpUtility.UrlEncode(fileName);
            backgroundTransferRequest.UploadLocation = new Uri("/shared/transfers/" + album.ID + "/" + Uri.EscapeDataString(fileName), UriKind.RelativeOrAbsolute);
            // With neither flag set, both battery and cellular transfers are allowed. When both
            // flags are set, the WifiOnly branch wins.
            if (!album.WifiOnly && !album.ExternalPowerOnly)
            {
                backgroundTransferRequest.TransferPreferences = TransferPreferences.AllowBattery | TransferPreferences.AllowCellularAndBattery;
            }
            else
            {
                if (album.WifiOnly)
                {
                    backgroundTransferRequest.TransferPreferences = TransferPreferences.AllowBattery;
                }
                else
                {
                    backgroundTransferRequest.TransferPreferences = TransferPreferences.AllowCellular;
                }
            }
            return backgroundTransferRequest;
        }

        /// <summary>
        /// Lock-free subscribe: combine the new handler with a snapshot, then store it only if the
        /// field still holds that snapshot. Otherwise retry with the value another thread stored,
        /// so no concurrent change is lost.
        /// </summary>
        public event ProviderErrorHandler ProviderError
        {
            add
            {
                ProviderErrorHandler providerErrorHandler = this.providerError;
                ProviderErrorHandler original;
                do
                {
                    original = providerErrorHandler;
                    ProviderErrorHandler updated = (ProviderErrorHandler)Delegate.Combine(original, value);
                    providerErrorHandler = Interlocked.CompareExchange<ProviderErrorHandler>(ref this.providerError, updated, original);
                }
                while (providerErrorHandler != original);
            }
            // Removal runs the same compare-exchange loop with Delegate.Remove, and removing a
            // handler that was never added leaves the list unchanged.
            remove
            {
                ProviderErrorHandler providerErrorHandler = this.providerError;
                ProviderErrorHandler original;
                do
                {
                    original = providerErrorHandler;
                    ProviderErrorHandler updated = (ProviderErrorHandler)Delegate.Remove(original, value);
                    providerErrorHandler = Interlocked.CompareExchange<ProviderErrorHandler>(ref this.providerError, updated, original);
                }
                while (providerErrorHandler != original);
            }
        }
        /// <summary>
        /// Same compare-exchange pattern as ProviderError; subscribers receive the consent-page Uri
        /// from RequestAuthUrl.
        /// </summary>
        public event NavigateToUrlHandler NavigateToUrl
        {
            add
            {
                NavigateToUrlHandler navigateToUrlHandler = this.navigateToUrl;
                NavigateToUrlHandler original;
                do
                {
                    original = navigateToUrlHandler;
                    NavigateToUrlHandler updated = (NavigateToUrlHandler)Delegate.Combine(original, value);
                    navigateToUrlHandler = Interlocked.CompareExchange<NavigateToUrlHandler>(ref this.navigateToUrl, updated, original);
                }
                while (navigateToUrlHandler != original);
            }
            remove
            {
                NavigateToUrlHandler navigateToUrlHandler = this.navigateToUrl;
                NavigateToUrlHandler original;
                do
                {
                    original = navigateToUrlHandler;
                    NavigateToUrlHandler updated = (NavigateToUrlHandler)Delegate.Remove(original, value);
                    navigateToUrlHandler = Interlocked.CompareExchange<NavigateToUrlHandler>(ref this.navigateToUrl, updated, original);
                }
                while (navigateToUrlHandler != original);
            }
        }
        /// <summary>
        /// Same compare-exchange pattern; raised only from CallbackUserProfile with the completed
        /// Account.
        /// </summary>
        public event AccountReadyHandler AccountReady
        {
            add
            {
                AccountReadyHandler accountReadyHandler = this.accountReady;
                AccountReadyHandler original;
                do
                {
                    original = accountReadyHandler;
                    AccountReadyHandler updated = (AccountReadyHandler)Delegate.Combine(original, value);
                    accountReadyHandler = Interlocked.CompareExchange<AccountReadyHandler>(ref this.accountReady, updated, original);
                }
                while (accountReadyHandler != original);
            }
            remove
            {
                AccountReadyHandler accountReadyHandler = this.accountReady;
                AccountReadyHandler original;
                do
                {
                    original = accountReadyHandler;
                    AccountReadyHandler updated = (AccountReadyHandler)Delegate.Remove(original, value);
                    accountReadyHandler = Interlocked.CompareExchange<AccountReadyHandler>(ref this.accountReady, updated, original);
                }
                while (accountReadyHandler != original);
            }
        }
        /// <summary>
        /// Same compare-exchange pattern; raised from CallbackMetaData with the sorted items,
        /// folder id, account and title.
        /// </summary>
        public event ItemsReceivedHandler ItemsReceived
        {
            add
            {
                ItemsReceivedHandler itemsReceivedHandler = this.itemsReceived;
                ItemsReceivedHandler original;
                do
                {
                    original = itemsReceivedHandler;
                    ItemsReceivedHandler updated = (ItemsReceivedHandler)Delegate.Combine(original, value);
                    itemsReceivedHandler = Interlocked.CompareExchange<ItemsReceivedHandler>(ref this.itemsReceived, updated, original);
                }
                while (itemsReceivedHandler != original);
            }
            remove
            {
                ItemsReceivedHandler itemsReceivedHandler = this.itemsReceived;
                ItemsReceivedHandler original;
                do
                {
                    original = itemsReceivedHandler;
                    ItemsReceivedHandler updated = (ItemsReceivedHandler)Delegate.Remove(original, value);
                    itemsReceivedHandler = Interlocked.CompareExchange<ItemsReceivedHandler>(ref this.itemsReceived, updated, original);
                }
                while (itemsReceivedHandler != original);
            }
        }
        /// <summary>
        /// Same compare-exchange pattern; raised from CallbackCreateFolder with the new album's
        /// gid.
        /// </summary>
        public event FolderCreatedHandler FolderCreated
        {
            add
            {
                FolderCreatedHandler folderCreatedHandler = this.folderCreated;
                FolderCreatedHandler original;
                do
                {
                    original = folderCreatedHandler;
                    FolderCreatedHandler updated = (FolderCreatedHandler)Delegate.Combine(original, value);
                    folderCreatedHandler = Interlocked.CompareExchange<FolderCreatedHandler>(ref this.folderCreated, updated, original);
                }
                while (folderCreatedHandler != original);
            }
            remove
            {
                FolderCreatedHandler folderCreatedHandler = this.folderCreated;
                FolderCreatedHandler original;
                do
                {
                    original = folderCreatedHandler;
                    FolderCreatedHandler updated = (FolderCreatedHandler)Delegate.Remove(original, value);
                    folderCreatedHandler = Interlocked.CompareExchange<FolderCreatedHandler>(ref this.folderCreated, updated, original);
                }
                while (folderCreatedHandler != original);
            }
        }
    }
}
