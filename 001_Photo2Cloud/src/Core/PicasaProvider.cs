/*
 * Connects the app to Picasa Web Albums through Google OAuth 2.0 and the Picasa data API, using
 * asynchronous HttpWebRequest calls whose results come back through events, not return values.
 * Sign-in starts with RequestAuthUrl, which sends the user to Google's consent page. Once
 * AuthorizationCode is set from the redirect, GetAccountData exchanges it for tokens, and
 * GetUserProfile fills in the account before AccountReady fires. ListFolderItems lists albums or
 * photos, refreshing an expired token first and then calling itself again; CreateFolder posts an
 * Atom album entry, and PrepareTransfer stages a photo in isolated storage and builds a background
 * upload. Each HTTP call keeps its request in the shared request field, so AbortRequest cancels
 * only the most recent one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using Photo2Cloud.Core;
using Photo2Cloud.Core.Models;
using Photo2Cloud.Core.Models.Structures;
using System.Windows;
using SharpGIS;
using SharpGIS.ZLib;
using Microsoft.Phone.BackgroundTransfer;
using Photo2Cloud.BL;
using Microsoft.Phone.Net.NetworkInformation;
using Photo2Cloud.DL;

namespace Photo2Cloud.Core
{
    public class PicasaProvider : ICloudProvider
    {
        private OAuthBase auth = new OAuthBase();
        /// <summary>
        /// An empty code is what GetAccountData treats as the user refusing consent, so the default
        /// here reports a denial rather than sending a request.
        /// </summary>
        private string _authorizationCode = "";
        public string Name { get { return "Picasa"; } }
        public string AuthorizationCode { get { return _authorizationCode; } set { _authorizationCode = value; } }
        
        /// <summary>
        /// Account kept while a token refresh started by ListFolderItems is running, so
        /// CallbackGetRefreshToken knows to resume the listing; null means no listing is waiting.
        /// </summary>
        private Account caccount;
        private string boundary;

        /// <summary>
        /// Each event wraps a private delegate field so the class can test it for null and invoke
        /// it directly from its callbacks.
        /// </summary>
        private ProviderErrorHandler _ProviderError;
        public event ProviderErrorHandler ProviderError {
            add { _ProviderError += value; }
            remove { _ProviderError -= value; }
        }
        private NavigateToUrlHandler _NavigateToUrl;
        public event NavigateToUrlHandler NavigateToUrl {
            add { _NavigateToUrl += value; }
            remove { _NavigateToUrl -= value; }
        }
        private AccountReadyHandler _AccountReady;
        public event AccountReadyHandler AccountReady {
            add { _AccountReady += value; }
            remove { _AccountReady -= value; }
        }
		private ItemsReceivedHandler _ItemsReceived;
		public event ItemsReceivedHandler ItemsReceived {
            add { _ItemsReceived += value; }
            remove { _ItemsReceived -= value; }
        }
        private FolderCreatedHandler _FolderCreated;
        public event FolderCreatedHandler FolderCreated {
            add { _FolderCreated += value; }
            remove { _FolderCreated -= value; }
        }
        /// <summary>
        /// Replaced by every new HTTP call, so it always holds the latest request, which is the
        /// only one AbortRequest can reach.
        /// </summary>
        private HttpWebRequest request;

        /// <summary>
        /// Get an url and redirect the user to that URL
        /// </summary>
        public void RequestAuthUrl()
        {
            // Fails fast with a readable message instead of letting the web request fail later.
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            // The consent URL is useful only to a listener that can show it, so nothing is built
            // when no handler is attached.
            if (_NavigateToUrl != null)
            {
                List<String> parameters = new List<String>();
                // The scopes are space-separated in one encoded value; the two userinfo scopes are
                // what let GetUserProfile read the id and email later.
                parameters.Add("scope=" + HttpUtility.UrlEncode("https://picasaweb.google.com/data/ https://www.googleapis.com/auth/userinfo.email https://www.googleapis.com/auth/userinfo.profile"));
                parameters.Add("client_id=" + HttpUtility.UrlEncode("YOUR_GOOGLE_CLIENT_ID"));
                parameters.Add("response_type=code");
                // This redirect URI must match the one sent in the token exchange, or Google
                // rejects the code.
                parameters.Add("redirect_uri=" + HttpUtility.UrlEncode("http://localhost"));

                UriBuilder uri = new UriBuilder("https://accounts.google.com/o/oauth2/auth");
                // Joins the pairs as
                // "scope=...&client_id=...&response_type=code&redirect_uri=...", which UriBuilder
                // places after the "?".
                uri.Query = String.Join("&", parameters.ToArray());

                if (_NavigateToUrl != null)
                    _NavigateToUrl(this, uri.Uri);
            }
        }

        /// <summary>
        /// Step A: Validate AuthorizationCode (for OAuth)
        /// 1. Turns the AuthorizationCode into an Access Token
        /// </summary>
        public void GetAccountData()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            // An empty code means no code came back from the consent page, which is reported as a
            // denial.
            if (this.AuthorizationCode.CompareTo("") == 0)
            {
                // Authorization denied
                if (_ProviderError != null)
                    _ProviderError(this, "Authorization denied by user!");

                return;
            }

            UriBuilder uri = new UriBuilder("https://accounts.google.com/o/oauth2/token");

            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            // The form body can only be written once the request stream is ready, so the POST
            // continues in CallbackAccountStream.
            request.BeginGetRequestStream(new AsyncCallback(CallbackAccountStream), request);
        }

        private void CallbackAccountStream(IAsyncResult result)
        {
            HttpWebRequest request = (HttpWebRequest)result.AsyncState;
            Stream postStream;
            try
            {
                postStream = request.EndGetRequestStream(result);
            }
            catch (WebException exc)
            {
                // HandleWebException invokes ProviderError without checking it, so every caller
                // guards it first.
                if (_ProviderError != null)
                    HandleWebException(exc);
                return;
            }

            List<String> parameters = new List<String>();
            parameters.Add("code=" + HttpUtility.UrlEncode(this.AuthorizationCode));
            parameters.Add("client_id=" + HttpUtility.UrlEncode("YOUR_GOOGLE_CLIENT_ID"));
            parameters.Add("redirect_uri=" + HttpUtility.UrlEncode("http://localhost"));
            parameters.Add("grant_type=" + HttpUtility.UrlEncode("authorization_code"));
            parameters.Add("client_secret=" + HttpUtility.UrlEncode("YOUR_GOOGLE_CLIENT_SECRET"));
            // Each value is URL-encoded and the pairs are joined with "&", giving a standard form
            // body such as "code=...&client_id=...&grant_type=authorization_code".
            byte[] byteArray = Encoding.UTF8.GetBytes(String.Join("&", parameters.ToArray()));
            
            postStream.Write(byteArray, 0, byteArray.Length);
            postStream.Close();
            // Passing the request itself as state lets the callback call EndGetResponse on the
            // same object.
            request.BeginGetResponse(new AsyncCallback(CallbackRequestAccountToken), request);
        }

        private void CallbackRequestAccountToken(IAsyncResult asyncResult)
        {
            try
            {
                // With no state there is no request to finish, so an empty error is raised and the
                // exchange stops.
                var state = asyncResult.AsyncState;
                //return if page is unloaded
                if (state == null)
                {
                    if (_ProviderError != null)
                        _ProviderError(this, "");

                    return;
                }

                WebRequest request = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                String x = new StreamReader(response.GetResponseStream()).ReadToEnd();
                // The buffered response is one stream: rewind it for the JSON read below.
                response.GetResponseStream().Seek(0, SeekOrigin.Begin);

                // Any other status leaves the try block and reaches the generic error message at
                // the end of the method.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GoogleAuthorizationCode));
                        GoogleAuthorizationCode token = ser.ReadObject(stream) as GoogleAuthorizationCode;

                        // ExpiresIn arrives as a string of seconds, so "3600" sets Expires one
                        // hour from now; Name stays empty until the profile call fills it.
                        Account acc = new Account() { Type = Name, Name = "", Token = token.AccessToken, RefreshToken = token.RefreshToken,
                                                        Secret = "", Expires = DateTime.Now.Add(TimeSpan.FromSeconds(int.Parse(token.ExpiresIn))) };

                        // AccountReady is not raised here; the account is handed on and only
                        // announced after the profile lookup adds the user id and email.
                        GetUserProfile(acc);
                    }

                    return;
                }
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);

                return;
            }
            catch (Exception)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "Please login into your account and then press the back/confirm button!");
                return;
            }

            if (_ProviderError != null)
                _ProviderError(this, "We have encountered an unexpected error! Please try again.");
        }

        private void GetUserProfile(Account acc)
        {
            UriBuilder uri = new UriBuilder("https://www.googleapis.com/oauth2/v1/userinfo");
            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.Method = "GET";
            // Sends the new access token with the "OAuth" scheme, as every later Picasa call also
            // does.
            request.Headers["Authorization"] = "OAuth " + acc.Token;

            // The callback needs both the request and the account, so they travel together as
            // state; index 0 is the request and index 1 the account.
            object[] Parameters = new object[] { request, acc };

            request.BeginGetResponse(new AsyncCallback(CallbackUserProfile), Parameters);
        }

        private void CallbackUserProfile(IAsyncResult asyncResult)
        {
            try
            {
                var state = asyncResult.AsyncState;
                //return if page is unloaded
                if (state == null)
                {
                    _ProviderError(this, "There was an error executing your request. Please try again!");
                    return;
                }

                // Index 0 holds the request, matching the array built in GetUserProfile.
                WebRequest request = (WebRequest)((object[])asyncResult.AsyncState)[0];
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (Stream stream = response.GetResponseStream())
                        {
                            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GoogleProfile));
                            GoogleProfile gp = ser.ReadObject(stream) as GoogleProfile;

                            // The account built from the token response, carried through the state
                            // array.
                            Account acc = (Account)((object[])asyncResult.AsyncState)[1];

                            if (_AccountReady != null)
                            {
                                // Google's user id becomes UserID, which later forms the Picasa
                                // feed path and serves as the root folder id in ListFolderItems.
                                acc.UserID = gp.Id;
                                acc.Name = gp.Email;
                                _AccountReady(this, acc);
                            }
                        }
                    }
                }
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
            }
            catch (Exception ex)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "There was an error executing your request. Please try again!");
            }
        }

        /// <summary>
        /// Abort the current request
        /// </summary>
        public void AbortRequest()
        {
            // Aborting makes the pending End call throw a WebException, which then goes to
            // HandleWebException like any other network error.
            if (this.request != null)
                this.request.Abort();
        }

        /// <summary>
        /// Reads the decompressed data in 32 KB chunks until Read returns 0, then rewinds the copy
        /// so the caller reads from its start.
        /// </summary>
        private MemoryStream UnzipStream(GZipStream decode)
        {
            MemoryStream output = new MemoryStream();
            Byte[] temp = new Byte[32768];
            int iRead;
            do
            {
                iRead = decode.Read(temp, 0, temp.Length);
                if (iRead > 0)
                    output.Write(temp, 0, iRead);
            } while (iRead > 0);
            output.Seek(0, SeekOrigin.Begin);
            return output;
        }

        /// <summary>
        /// Folder to list once a token refresh finishes; read together with caccount in
        /// CallbackGetRefreshToken.
        /// </summary>
        private string fId = "";
        public void ListFolderItems(string folderId, Account account)
        {
            // Cleared on every entry, so a refresh only resumes a listing when this call itself
            // triggered it, and the resumed call does not refresh again.
            caccount = null;
            // With an expired token the account and folder are saved and a refresh starts;
            // CallbackGetRefreshToken updates this same account object and calls back here.
            if (account.Expires < DateTime.Now)
            {
                caccount = account;
                fId = folderId;
                RefreshToken(caccount);
                return;
            }

            UriBuilder uri;
            // A folder id equal to the user id means the root. For example, UserID "123" with
            // folderId "123" requests ".../user/123?alt=jsonc" (albums), while folderId "456"
            // requests ".../user/123/albumid/456?alt=jsonc" (photos).
            if (folderId == account.UserID)
                uri = new UriBuilder("https://picasaweb.google.com/data/feed/api/user/" + account.UserID + "?alt=jsonc");
            else
                uri = new UriBuilder("https://picasaweb.google.com/data/feed/api/user/" + account.UserID + "/albumid/" + folderId + "?alt=jsonc");

            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.Method = "GET";
            request.Headers["Authorization"] = "OAuth " + account.Token;
            // Both headers go on every Picasa data request; alt=jsonc asks for the JSON form that
            // PicasaRoot is read from.
            request.Headers["GData-Version"] = "2";

            // State order is request, folder id, account, which CallbackMetaData unpacks by index.
            object[] Parameters = new object[] { request, folderId, account };

            request.BeginGetResponse(new AsyncCallback(CallbackMetaData), Parameters);
        }

        private void CallbackMetaData(IAsyncResult asyncResult)
        {
            try
            {
                var state = asyncResult.AsyncState;
                //return if page is unloaded
                if (state == null)
                {
                    if (_ProviderError != null)
                        _ProviderError(this, "There was an error executing your request. Please try again!");

                    return;
                }

                WebRequest request = (WebRequest)((object[])asyncResult.AsyncState)[0];
                string folderId = (string)((object[])asyncResult.AsyncState)[1];
                Account account = (Account)((object[])asyncResult.AsyncState)[2];

                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        string st = new StreamReader(stream).ReadToEnd();

                        // The reader has consumed the stream, so it is rewound before the
                        // serializer reads it again.
                        stream.Seek(0, SeekOrigin.Begin);
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(PicasaRoot));
                        PicasaRoot root = ser.ReadObject(stream) as PicasaRoot;

                        List<Item> picItems = new List<Item>();
                        // Inside an album, the first entry is a "..." back folder whose Id is the
                        // user id, so opening it lists the root again.
                        if (folderId != account.UserID)
                        {
                            picItems.Add(new Item()
                            {
                                Id = account.UserID,
                                Name = "...",
                                Path = account.UserID,
                                Is_BackFolder = true,
                                Is_Folder = true
                            });
                            if (root.data.items != null)
                            {
                                foreach (var i in root.data.items)
                                {
                                    // Photos become non-folder items; their size and date are not
                                    // taken from the feed, so Bytes is -1 and Modified is
                                    // DateTime.MinValue.
                                    picItems.Add(new Item()
                                    {
                                        Id = i.id,
                                        Name = i.title,
                                        Path = i.id,
                                        Is_BackFolder = false,
                                        Is_Folder = false,
                                        Modified = DateTime.MinValue,
                                        Bytes = -1
                                    });
                                }
                            }
                        }
                        else
                        {
                            if (root.data.items != null)
                            {
                                foreach (var i in root.data.items)
                                {
                                    // At the root each album is a folder, and bytesUsed is parsed
                                    // with long.Parse; a value that is not a number throws and
                                    // ends in the generic error message.
                                    picItems.Add(new Item()
                                    {
                                        Id = i.id,
                                        Name = i.title,
                                        Path = i.id,
                                        Is_BackFolder = false,
                                        Is_Folder = true,
                                        Modified = DateTime.MinValue,
                                        Bytes = long.Parse(i.bytesUsed)
                                    });
                                }
                            }
                        }


                        // Ordering by a bool puts false first, so non-folder items come before
                        // folders, and each group is sorted by name.
                        picItems = picItems.OrderBy(x => x.Is_Folder).ThenBy(x => x.Name).ToList();
                        if (_ItemsReceived != null)
                            _ItemsReceived(this, picItems, folderId, account, folderId != account.UserID ? root.data.title : "My picasa albums");
                    }
                }
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
            }
            catch (Exception)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "There was an error executing your request. Please try again!");
            }
        }

        /// <summary>
        /// Step B: Refresh token (when expired)
        /// 1. Get a new Token based on refresh token
        /// </summary>
        public void RefreshToken(Account account)
        {
            UriBuilder uri = new UriBuilder("https://accounts.google.com/o/oauth2/token");

            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";
            // The account travels with the request so the callback can read its refresh token and
            // then update it.
            object[] Parameters = new object[] { request, account };

            request.BeginGetRequestStream(new AsyncCallback(CallbackRefreshStream), Parameters);
        }

        private void CallbackRefreshStream(IAsyncResult result)
        {
            object[] Parameters = (object[])result.AsyncState;
            // Stored in the field again so AbortRequest can cancel the refresh while it is
            // running.
            request = (HttpWebRequest)Parameters[0];
            Account account = (Account)Parameters[1];
            Stream postStream;
            try
            {
                postStream = request.EndGetRequestStream(result);
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
                return;
            }

            List<String> parameters = new List<String>();
            parameters.Add("client_id=" + HttpUtility.UrlEncode("YOUR_GOOGLE_CLIENT_ID"));
            parameters.Add("client_secret=" + HttpUtility.UrlEncode("YOUR_GOOGLE_CLIENT_SECRET"));
            parameters.Add("refresh_token=" + HttpUtility.UrlEncode(account.RefreshToken));
            // A refresh_token grant returns a new access token without asking the user again.
            parameters.Add("grant_type=refresh_token");
            byte[] byteArray = Encoding.UTF8.GetBytes(String.Join("&", parameters.ToArray()));

            postStream.Write(byteArray, 0, byteArray.Length);
            postStream.Close();

            object[] Parameters2 = new object[] { request, account };

            request.BeginGetResponse(new AsyncCallback(CallbackGetRefreshToken), Parameters2);
        }

        private void CallbackGetRefreshToken(IAsyncResult asyncResult)
        {

            try
            {
                object[] Parameters = (object[])asyncResult.AsyncState;
                HttpWebRequest request = (HttpWebRequest)Parameters[0];
                Account account = (Account)Parameters[1];
                using (WebResponse response = request.EndGetResponse(asyncResult))
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GoogleAuthorizationCode));
                        GoogleAuthorizationCode token = ser.ReadObject(stream) as GoogleAuthorizationCode;

                        // Only Token and Expires change; RefreshToken is left as it is, and the
                        // updated account is saved at once so the new token outlives this session.
                        account.Token = token.AccessToken;
                        account.Expires = DateTime.Now.Add(TimeSpan.FromSeconds(int.Parse(token.ExpiresIn)));
                        Photo2Cloud.DL.Photo2Cloud.SaveItem(account);

                        // Re-entering ListFolderItems with the now-valid account performs the
                        // listing that found the token expired.
                        if (caccount != null)
                            this.ListFolderItems(fId, caccount);
                    }
                }

                return;
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);

                return;
            }
            catch (Exception)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "Please login into your account and then press the back/confirm button!");

                return;
            }

            if (_ProviderError != null)
                _ProviderError(this, "We have encountered an unexpected error! Please try again.");
        }

        /// <summary>
        /// Access defaults to "public" and is written into the album entry as it is given.
        /// </summary>
        public void CreateFolder(string folderId, Account account, string folderName, string access = "public")
        {
            // A POST of an album entry to the user's feed creates a new album.
            UriBuilder uri = new UriBuilder("https://picasaweb.google.com/data/feed/api/user/" + account.UserID);

            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.Method = "POST";
            request.Headers["Authorization"] = "OAuth " + account.Token;
            request.Headers["GData-Version"] = "2";
            request.ContentType = "application/atom+xml";

            // State order is request, folder id, account, name, access, which
            // CallbackCreateFolderStream unpacks by index.
            object[] Parameters = new object[] { request, folderId, account, folderName, access };

            request.BeginGetRequestStream(new AsyncCallback(CallbackCreateFolderStream), Parameters);
        }

        private void CallbackCreateFolderStream(IAsyncResult result)
        {
            object[] Parameters = (object[])result.AsyncState;
            request = (HttpWebRequest)Parameters[0];
            string folderId = (string)Parameters[1];
            Account account = (Account)Parameters[2];
            string folderName = (string)Parameters[3];
            string access = (string)Parameters[4];
            Stream postStream;
            try
            {
                postStream = request.EndGetRequestStream(result);
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
                return;
            }

            // The name is HTML-encoded so characters such as < or & cannot break the XML; the
            // timestamp is milliseconds since the Unix epoch from GenerateTimeStamp.
            string xml = "<entry xmlns='http://www.w3.org/2005/Atom' xmlns:media='http://search.yahoo.com/mrss/' xmlns:gphoto='http://schemas.google.com/photos/2007'><title type='text'>" + HttpUtility.HtmlEncode(folderName) + "</title><summary type='text'></summary><gphoto:location></gphoto:location><gphoto:access>" + access + "</gphoto:access><gphoto:timestamp>" + GenerateTimeStamp() + "</gphoto:timestamp><media:group><media:keywords></media:keywords></media:group><category scheme='http://schemas.google.com/g/2005#kind' term='http://schemas.google.com/photos/2007#album'></category></entry>";

            byte[] byteArray = Encoding.UTF8.GetBytes(xml);

            postStream.Write(byteArray, 0, byteArray.Length);
            postStream.Close();

            // The request is passed alone as state, so CallbackCreateFolder casts it back
            // directly.
            request.BeginGetResponse(new AsyncCallback(CallbackCreateFolder), request);
        }

        public string GenerateTimeStamp()
        {
            // Measures from 1970-01-01 in UTC, giving Unix time in milliseconds.
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);

            // Truncate sub seconds
            string timeStamp = ts.TotalMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Invariant culture makes the decimal mark always ".", so 1500.25 ms becomes "1500"
            // after the cut.
            int idx = timeStamp.IndexOf(".");
            if (idx != -1)
            {
                timeStamp = timeStamp.Substring(0, idx);
            }
            return timeStamp;
        }

        private void CallbackCreateFolder(IAsyncResult asyncResult)
        {
            try
            {
                var state = asyncResult.AsyncState;
                //return if page is unloaded
                if (state == null)
                {
                    _ProviderError(this, "There was an error executing your request. Please try again!");
                    return;
                }

                WebRequest request = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                // Only 201 Created raises FolderCreated; any other status ends without an event.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    // The reply is the Atom entry of the new album, and its gid is the id handed
                    // to FolderCreated.
                    XmlSerializer xs = new XmlSerializer(typeof(PicasaFolder));
                    PicasaFolder albumResult = (PicasaFolder)xs.Deserialize(response.GetResponseStream());

                    if (_FolderCreated != null)
                        _FolderCreated(this, albumResult.gid);
                }
            }

            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
            }
            catch (Exception)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "There was an error executing your request. Please try again!");
            }
        }

        protected void HandleWebException(WebException exception)
        {
            // We need to check if the reponse was an error
            if (!(exception.Response is HttpWebResponse))
            {
                _ProviderError(this, "There was an error executing your request. Please try again!");
                return;
            }

            WebResponse response = exception.Response;

            Stream stream = response.GetResponseStream();

            if (stream == null)
            {
                _ProviderError(this, "There was an error executing your request. Please try again!");
                return;
            }

            // The server's error body is passed on word for word; only an empty body falls back to
            // the exception's own message.
            string err = new StreamReader(stream).ReadToEnd();
            if (err.CompareTo("") != 0)
                _ProviderError(this, err);
            else
                _ProviderError(this, exception.Message);
        }

        private void CopyStream(Stream input, IsolatedStorageFileStream output)
        {
            byte[] buffer = new byte[32768];
            // The input is rewound first, so it must be seekable, and a stream that has already
            // been read is still copied whole.
            input.Seek(0, SeekOrigin.Begin);
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                output.Write(buffer, 0, read);
            }
        }

        public BackgroundTransferRequest PrepareTransfer(Account account, Album album, string fileName, Stream file)
        {
            DateTime x = DateTime.Now;
            // The tag is the local time to the tenth of a microsecond, 21 digits in all. It names
            // both the stored file and the transfer, so each upload gets a path of its own.
            string tag = x.ToString("yyyyMMddHHmmssfffffff");

            using (var isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A leftover file at the same path is removed so the copy below starts from an
                // empty file.
                if (isoStore.FileExists("/shared/transfers/" + album.ID + "/" + tag))
                {
                    isoStore.DeleteFile("/shared/transfers/" + album.ID + "/" + tag);
                }

                // Each album gets its own folder under /shared/transfers, the storage area
                // background transfers read uploads from.
                if (!(isoStore.DirectoryExists("/shared/transfers/" + album.ID)))
                {
                    isoStore.CreateDirectory("/shared/transfers/" + album.ID);
                }

                IsolatedStorageFileStream fileStream = isoStore.CreateFile("/shared/transfers/" + album.ID + "/" + tag);
                try
                {
                    CopyStream(file, fileStream);
                }
                finally
                {
                    // The file is closed even if the copy fails, so the transfer service can open
                    // it later.
                    fileStream.Close();
                    fileStream.Dispose();
                }
            }

            // album.FolderID is the Picasa album id in the upload URL, while album.ID only names
            // the local storage folder.
            UriBuilder uri = new UriBuilder("https://picasaweb.google.com/data/feed/api/user/" + account.UserID + "/albumid/" + album.FolderID);

            BackgroundTransferRequest transferRequest = new BackgroundTransferRequest(uri.Uri);
            transferRequest.Method = "POST";
            
            /**************** API PARAMETRS *********************/
            transferRequest.Headers["Authorization"] = "OAuth " + account.Token;
            transferRequest.Headers["Content-Type"] = "image/jpeg";// MIME type of the file
            // Slug carries the encoded file name, which Picasa uses as the photo's name.
            transferRequest.Headers["Slug"] = HttpUtility.UrlEncode(fileName);
            /****************************************************/

            //store image in the transfers location
            transferRequest.UploadLocation = new Uri("/shared/transfers/" + album.ID + "/" + tag, UriKind.Relative);
            // Neither flag set allows cellular and battery. WifiOnly set, with or without
            // ExternalPowerOnly, gives AllowBattery, which still needs Wi-Fi. ExternalPowerOnly
            // alone gives AllowCellular, which still needs external power.
            if (album.WifiOnly == false && album.ExternalPowerOnly == false)
                transferRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
            else if (album.WifiOnly == true)
                transferRequest.TransferPreferences = TransferPreferences.AllowBattery;
            else
                transferRequest.TransferPreferences = TransferPreferences.AllowCellular;

            //unique tag to identify
            transferRequest.Tag = tag;
            // The request is only built here; nothing in this method adds it to the background
            // transfer queue.
            return transferRequest;
        }
    }
}
