/*
 * Connects the app to Dropbox: it signs the user in with OAuth 1, lists and creates folders, and
 * prepares photo uploads that the phone's background transfer service carries out. Sign-in is a
 * chain of asynchronous calls. RequestAuthUrl gets a request token and raises NavigateToUrl. Once
 * the caller has set AuthorizationCode, GetAccountData trades it for an access token and reads the
 * account name before raising AccountReady. The request token's secret, kept in requestToken
 * between those calls, signs the exchange, so GetAccountData belongs after a completed
 * RequestAuthUrl on the same instance. Each call replaces the shared request field, and failures
 * are reported through ProviderError when it has subscribers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Globalization;
using Photo2Cloud.Core.Models.Structures;
using Photo2Cloud.Core.Structures;
using Microsoft.Phone.BackgroundTransfer;
using Photo2Cloud.BL;
using Microsoft.Phone.Net.NetworkInformation;

namespace Photo2Cloud.Core
{
    /// <summary>
    /// Implements ICloudProvider for Dropbox (API v1, OAuth 1 with PLAINTEXT signatures over
    /// HTTPS). Folder IDs are paths, "/" being the root. Every network call is asynchronous and
    /// results reach callers only through the events below. Dropbox tokens do not expire, so
    /// Expires stays DateTime.MaxValue.
    /// </summary>
    public class DropboxProvider : ICloudProvider
    {
        /// <summary>
        /// Supplies the URL encoding, timestamp, nonce and plaintext signature used by OAuthHeader,
        /// EncodePath, the create-folder body and the upload query.
        /// </summary>
        private OAuthBase auth = new OAuthBase();
        private string _authorizationCode = "";
        public string Name { get { return "Dropbox"; } }
        /// <summary>
        /// Set by the caller before GetAccountData runs; GetAccountData sends it as oauth_token and
        /// treats an empty value as a refusal by the user.
        /// </summary>
        public string AuthorizationCode { get { return _authorizationCode; } set { _authorizationCode = value; } }

        /// <summary>
        /// The request token of the running sign-in. Its secret signs the access token call.
        /// </summary>
        private OAuth requestToken;
        /// <summary>
        /// Multipart boundary of the latest PrepareTransfer; each call overwrites it and uses it
        /// only within that same call, for both the body and the Content-Type header.
        /// </summary>
        private string boundary;

        /// <summary>
        /// Each event is backed by a private delegate that the callbacks check for null before
        /// raising, and HandleWebException relies on its callers having done that check; with no
        /// subscriber, a result or error is dropped silently.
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
        /// The most recently started request; each new call replaces it, so AbortRequest can stop
        /// only the latest one, while callbacks work on the request handed to them in AsyncState.
        /// </summary>
        private HttpWebRequest request;

        /// <summary>
        /// The OAuth parameters in an Authorization header. The token is empty while asking for a
        /// request token; the PLAINTEXT signature does not depend on the address, so one header
        /// also serves a background upload.
        /// </summary>
        private string OAuthHeader(string token, string tokenSecret)
        {
            // A fresh timestamp and nonce go into every header, so two headers built here differ
            // even for the same token; the quoted values are joined with comma and space after the
            // OAuth scheme name.
            List<String> parameters = new List<String>();
            parameters.Add("oauth_version=\"1.0\"");
            parameters.Add("oauth_signature_method=\"PLAINTEXT\"");
            parameters.Add("oauth_consumer_key=\"" + auth.UrlEncode(Constants._Dropbox_AppKey) + "\"");
            if (token != "")
                parameters.Add("oauth_token=\"" + auth.UrlEncode(token) + "\"");
            parameters.Add("oauth_timestamp=\"" + auth.GenerateTimeStamp() + "\"");
            parameters.Add("oauth_nonce=\"" + auth.GenerateNonce() + "\"");
            // The signature is built from the app secret and tokenSecret alone: tokenSecret is
            // empty for the request-token call, the request token's secret for the access-token
            // call and the account secret afterwards.
            parameters.Add("oauth_signature=\"" + auth.UrlEncode(auth.GeneratePlaintextSignature(Constants._Dropbox_AppSecret, tokenSecret)) + "\"");
            return "OAuth " + String.Join(", ", parameters.ToArray());
        }

        /// <summary>
        /// A path with each segment encoded, so "/My Photos" gives "/My%20Photos" and "/" stays
        /// "/".
        /// </summary>
        private string EncodePath(string path)
        {
            // Splitting "/Photos/2012" gives "", "Photos" and "2012", so the empty first segment
            // brings the leading slash back on join; a trailing slash likewise survives as an
            // empty last segment.
            return String.Join("/", path.Split('/').Select(s => auth.UrlEncode(s)).ToArray());
        }

        /// <summary>
        /// Reads a form-encoded token answer, e.g. "oauth_token_secret=s&amp;oauth_token=t&amp;uid=1".
        /// </summary>
        private Dictionary<string, string> ReadForm(string text)
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            // A pair without "=" or with nothing before it is skipped, and a repeated key keeps
            // its last value; only the values are unescaped, not the keys.
            foreach (string pair in text.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    values[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return values;
        }

        /// <summary>
        /// Step 1 of OAuth 1: asks for a request token, then sends the user to the authorize page
        /// with it. The page redirects to oauth_callback with oauth_token (or not_approved=true).
        /// </summary>
        public void RequestAuthUrl()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            // Without a NavigateToUrl subscriber, nobody could show the sign-in page.
            if (_NavigateToUrl != null)
            {
                // Forgets any earlier sign-in's request token before a new one is asked for;
                // CallbackRequestToken sets it again when the answer arrives.
                requestToken = null;
                request = (HttpWebRequest)WebRequest.Create(new Uri("https://api.dropbox.com/1/oauth/request_token"));
                request.Method = "POST";
                request.Headers["Authorization"] = OAuthHeader("", "");
                request.BeginGetResponse(new AsyncCallback(CallbackRequestToken), request);
            }
        }

        private void CallbackRequestToken(IAsyncResult asyncResult)
        {
            try
            {
                WebRequest request = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    Dictionary<string, string> values = ReadForm(new StreamReader(response.GetResponseStream()).ReadToEnd());
                    // A missing oauth_token or oauth_token_secret throws KeyNotFoundException,
                    // which the general catch below turns into the retry message.
                    requestToken = new OAuth() { oauth_token = values["oauth_token"], oauth_token_secret = values["oauth_token_secret"] };

                    List<String> parameters = new List<String>();
                    parameters.Add("oauth_token=" + auth.UrlEncode(requestToken.oauth_token));
                    // Only the request token and the callback address go into the query; the
                    // authorize page is opened in a browser and carries no OAuth header.
                    parameters.Add("oauth_callback=" + auth.UrlEncode("http://localhost"));
                    UriBuilder uri = new UriBuilder("https://www.dropbox.com/1/oauth/authorize");
                    uri.Query = String.Join("&", parameters.ToArray());

                    if (_NavigateToUrl != null)
                        _NavigateToUrl(this, uri.Uri);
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
                    _ProviderError(this, "There was an error executing your request. Please try again!");
                return;
            }

            // Reached only when the answer was not 200 and raised no exception.
            if (_ProviderError != null)
                _ProviderError(this, "We have encountered an unexpected error! Please try again.");
        }

        /// <summary>
        /// Step 2: the approved request token (the AuthorizationCode) becomes an access token,
        /// then account/info gives the name.
        /// </summary>
        public void GetAccountData()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            // An empty authorization code means the user refused access on the sign-in page.
            if (this.AuthorizationCode.CompareTo("") == 0)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "Authorization denied by user!");
                return;
            }

            request = (HttpWebRequest)WebRequest.Create(new Uri("https://api.dropbox.com/1/oauth/access_token"));
            request.Method = "POST";
            // The approved request token is the token here, and its secret signs the call; if no
            // request token is held, as on a fresh instance, an empty secret is sent.
            request.Headers["Authorization"] = OAuthHeader(this.AuthorizationCode, requestToken != null ? requestToken.oauth_token_secret : "");
            request.BeginGetResponse(new AsyncCallback(CallbackAccessToken), request);
        }

        private void CallbackAccessToken(IAsyncResult asyncResult)
        {
            try
            {
                WebRequest request = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    // uid becomes UserID; Name stays empty until account/info answers in
                    // CallbackUserProfile.
                    Dictionary<string, string> values = ReadForm(new StreamReader(response.GetResponseStream()).ReadToEnd());
                    // The token and its secret sign every later call; they never expire.
                    Account acc = new Account() { Type = Name, Name = "", Token = values["oauth_token"], Secret = values["oauth_token_secret"],
                                                  RefreshToken = "", UserID = values["uid"], Expires = DateTime.MaxValue };
                    // The request token has been traded in, so it is cleared before the profile
                    // call.
                    requestToken = null;
                    // AccountReady is raised from the profile callback, not here, so if the
                    // profile call fails, ProviderError is raised and no account is delivered.
                    GetUserProfile(acc);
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
            request = (HttpWebRequest)WebRequest.Create(new Uri("https://api.dropbox.com/1/account/info"));
            request.Method = "GET";
            // The new access token and its secret sign this call; the Account travels with the
            // request in AsyncState so the callback can complete it.
            request.Headers["Authorization"] = OAuthHeader(acc.Token, acc.Secret);

            object[] Parameters = new object[] { request, acc };
            request.BeginGetResponse(new AsyncCallback(CallbackUserProfile), Parameters);
        }

        private void CallbackUserProfile(IAsyncResult asyncResult)
        {
            try
            {
                WebRequest request = (WebRequest)((object[])asyncResult.AsyncState)[0];
                Account acc = (Account)((object[])asyncResult.AsyncState)[1];
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DropboxAccountInfo));
                        DropboxAccountInfo info = ser.ReadObject(stream) as DropboxAccountInfo;

                        // Without an AccountReady subscriber, the answer is read and then
                        // discarded.
                        if (_AccountReady != null)
                        {
                            acc.Name = info.display_name;
                            _AccountReady(this, acc);
                        }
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
        /// Abort the current request
        /// </summary>
        public void AbortRequest()
        {
            // Aborting a request in flight makes its callback's End call throw a WebException
            // without a response, which HandleWebException reports with the generic retry message.
            if (this.request != null)
                this.request.Abort();
        }

        /// <summary>
        /// Lists a folder by its path with the metadata call. Away from the root a "..." back
        /// entry comes first; its Path is the listed folder, which the folder browser cuts back to
        /// the parent.
        /// </summary>
        public void ListFolderItems(string folderId, Account account)
        {
            // list=true asks for the folder's entries as well as its own metadata; for the root
            // "/", the address ends in metadata/dropbox/.
            request = (HttpWebRequest)WebRequest.Create(new Uri("https://api.dropbox.com/1/metadata/dropbox" + EncodePath(folderId) + "?list=true"));
            request.Method = "GET";
            request.Headers["Authorization"] = OAuthHeader(account.Token, account.Secret);

            // folderId and account ride along in AsyncState and are handed back unchanged to
            // ItemsReceived.
            object[] Parameters = new object[] { request, folderId, account };
            request.BeginGetResponse(new AsyncCallback(CallbackMetaData), Parameters);
        }

        private void CallbackMetaData(IAsyncResult asyncResult)
        {
            try
            {
                WebRequest request = (WebRequest)((object[])asyncResult.AsyncState)[0];
                string folderId = (string)((object[])asyncResult.AsyncState)[1];
                Account account = (Account)((object[])asyncResult.AsyncState)[2];

                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        DropboxFolder folder = ReadMetadata(stream) as DropboxFolder;

                        List<Item> items = new List<Item>();
                        // For "/Photos/2012" the back entry's Id is "/Photos"; for "/Photos" the
                        // last slash is at index 0, which fails the > 0 test, so the Id becomes
                        // the root "/".
                        if (folder.path != "/")
                        {
                            items.Add(new Item()
                            {
                                Id = folder.path.LastIndexOf("/") > 0 ? folder.path.Substring(0, folder.path.LastIndexOf("/")) : "/",
                                Name = "...",
                                Path = folder.path,
                                Is_BackFolder = true,
                                Is_Folder = true
                            });
                        }
                        // contents is null when the answer carries no entry list; then only the
                        // back entry, if there is one, is sent.
                        if (folder.contents != null)
                        {
                            // Each entry's Path is the listed folder and its Name the last part of
                            // its own path, which the folder browser joins back together.
                            foreach (DropBoxItem i in folder.contents.Where(c => !c.is_deleted))
                            {
                                // An entry "/Photos/a.jpg" becomes Id "/Photos/a.jpg" and Name
                                // "a.jpg"; entries flagged is_deleted were filtered out by the
                                // Where above.
                                items.Add(new Item()
                                {
                                    Id = i.path,
                                    Name = i.path.Substring(i.path.LastIndexOf("/") + 1),
                                    Path = folder.path,
                                    Is_BackFolder = false,
                                    Is_Folder = i.is_dir,
                                    Modified = i.modified,
                                    Bytes = i.bytes
                                });
                            }
                        }

                        // The back entry first, then the folders, then the files, each by name.
                        items = items.OrderByDescending(x => x.Is_BackFolder).ThenByDescending(x => x.Is_Folder).ThenBy(x => x.Name).ToList();
                        // The folder's own path from the answer goes in the last argument, while
                        // folderId is passed back as it was requested.
                        if (_ItemsReceived != null)
                            _ItemsReceived(this, items, folderId, account, folder.path);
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
        /// Reads a metadata answer; its dates look like "Sat, 21 Aug 2010 22:31:20 +0000".
        /// </summary>
        private DropBoxItem ReadMetadata(Stream stream)
        {
            // InvariantCulture makes the English day and month names parse whatever language the
            // phone is set to.
            DataContractJsonSerializerSettings settings = new DataContractJsonSerializerSettings();
            settings.DateTimeFormat = new DateTimeFormat("ddd, dd MMM yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture);
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DropboxFolder), settings);
            // The answer is read as a DropboxFolder here, so the same reader serves both a listing
            // and the single folder that create_folder returns.
            return ser.ReadObject(stream) as DropboxFolder;
        }

        /// <summary>
        /// Dropbox tokens do not expire: there is nothing to refresh.
        /// </summary>
        public void RefreshToken(Account account)
        {
        }

        /// <summary>
        /// Creates folderName inside the folder at folderId; FolderCreated gets the new folder's
        /// path, which the folder browser lists next. access has no meaning for Dropbox.
        /// </summary>
        public void CreateFolder(string folderId, Account account, string folderName, string access)
        {
            request = (HttpWebRequest)WebRequest.Create(new Uri("https://api.dropbox.com/1/fileops/create_folder"));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            request.Headers["Authorization"] = OAuthHeader(account.Token, account.Secret);

            // One slash joins parent and name: "/" and "New" give "/New", while "/Photos" and
            // "New" give "/Photos/New".
            object[] Parameters = new object[] { request, folderId + (folderId.EndsWith("/") ? "" : "/") + folderName };
            request.BeginGetRequestStream(new AsyncCallback(CallbackCreateFolderStream), Parameters);
        }

        private void CallbackCreateFolderStream(IAsyncResult result)
        {
            object[] Parameters = (object[])result.AsyncState;
            // The field is set again to this request, so AbortRequest still reaches it while the
            // body is being written.
            request = (HttpWebRequest)Parameters[0];
            string path = (string)Parameters[1];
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

            // root=dropbox makes the path count from the top of the whole Dropbox, and the joined
            // path is encoded as a single form value.
            byte[] byteArray = Encoding.UTF8.GetBytes("root=dropbox&path=" + auth.UrlEncode(path));
            postStream.Write(byteArray, 0, byteArray.Length);
            postStream.Close();

            request.BeginGetResponse(new AsyncCallback(CallbackCreateFolder), request);
        }

        private void CallbackCreateFolder(IAsyncResult asyncResult)
        {
            try
            {
                WebRequest request = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                // The answer is the new folder's metadata.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    DropBoxItem folder = ReadMetadata(response.GetResponseStream());
                    if (_FolderCreated != null)
                        _FolderCreated(this, folder.path);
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
        /// Passes on the error text of a DropboxError body, any other non-empty body as it is, or
        /// else the exception's own message. Callers check _ProviderError first.
        /// </summary>
        protected void HandleWebException(WebException exception)
        {
            // A failure without an HTTP response, such as a failed connection or an aborted
            // request, gets the generic message.
            if (!(exception.Response is HttpWebResponse))
            {
                _ProviderError(this, "There was an error executing your request. Please try again!");
                return;
            }

            Stream stream = exception.Response.GetResponseStream();
            if (stream == null)
            {
                _ProviderError(this, "There was an error executing your request. Please try again!");
                return;
            }

            string err = new StreamReader(stream).ReadToEnd();
            if (err.CompareTo("") == 0)
            {
                _ProviderError(this, exception.Message);
                return;
            }

            try
            {
                // A body that is not JSON makes ReadObject throw; the empty catch then keeps err
                // as the raw body.
                DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(DropboxError));
                DropboxError error = ser.ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(err))) as DropboxError;
                if (error != null && error.error != null)
                    err = error.error;
            }
            catch (Exception)
            {
            }
            _ProviderError(this, err);
        }

        /// <summary>
        /// Writes the text as UTF-8, so a non-ASCII file name in the part header takes several
        /// bytes per character.
        /// </summary>
        private void WriteText(Stream output, string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            output.Write(bytes, 0, bytes.Length);
        }

        private void CopyStream(Stream input, IsolatedStorageFileStream output)
        {
            byte[] buffer = new byte[32768];
            // Rewinds first, so the whole photo is copied even if the stream was read before; the
            // input stream must therefore support seeking.
            input.Seek(0, SeekOrigin.Begin);
            while (true)
            {
                // Read returns 0 at the end of the stream, which ends the copy; at most 32 KB of
                // the photo is held in memory at a time.
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// Builds a POST to the content server's files call for the album's folder. Background
        /// transfers send a file as it is, so the photo is stored as the whole multipart body,
        /// and the boundary goes in the Content-Type header.
        /// </summary>
        public BackgroundTransferRequest PrepareTransfer(Account account, Album album, string fileName, Stream file)
        {
            // The 21-digit tag, down to the 100 ns tick, names the transfer file and later becomes
            // Tag.
            string tag = DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
            // The boundary comes from a second clock read, written in hex, so it need not match
            // the tag; it only has to stay out of the photo bytes.
            boundary = "----------" + DateTime.Now.Ticks.ToString("x");

            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoStore.FileExists("/shared/transfers/" + album.ID + "/" + tag))
                {
                    isoStore.DeleteFile("/shared/transfers/" + album.ID + "/" + tag);
                }

                // The per-album directory is created on first use, so the transfer files of
                // different albums never share a directory.
                if (!(isoStore.DirectoryExists("/shared/transfers/" + album.ID)))
                {
                    isoStore.CreateDirectory("/shared/transfers/" + album.ID);
                }

                // Background uploads may only read files under /shared/transfers.
                using (IsolatedStorageFileStream fileStream = isoStore.CreateFile("/shared/transfers/" + album.ID + "/" + tag))
                {
                    // The single form part, named "file", carries the photo; the file name is also
                    // given in the URL query below.
                    WriteText(fileStream, "--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: image/jpeg\r\n\r\n");
                    CopyStream(file, fileStream);
                    WriteText(fileStream, "\r\n--" + boundary + "--\r\n");
                }
            }

            // The album's folder path goes into the URL, so the upload lands in that folder under
            // fileName.
            UriBuilder uri = new UriBuilder("https://api-content.dropbox.com/1/files/dropbox" + EncodePath(album.FolderID));
            uri.Query = "file=" + auth.UrlEncode(fileName);

            BackgroundTransferRequest transferRequest = new BackgroundTransferRequest(uri.Uri);
            transferRequest.Method = "POST";
            // The header is built now, timestamp and nonce included, and is sent whenever the
            // transfer service later runs the request.
            transferRequest.Headers["Authorization"] = OAuthHeader(account.Token, account.Secret);
            transferRequest.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;
            transferRequest.UploadLocation = new Uri("/shared/transfers/" + album.ID + "/" + tag, UriKind.Relative);
            // As for the other providers: WifiOnly wins over ExternalPowerOnly.
            if (album.WifiOnly == false && album.ExternalPowerOnly == false)
                transferRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
            else if (album.WifiOnly == true)
                transferRequest.TransferPreferences = TransferPreferences.AllowBattery;
            else
                transferRequest.TransferPreferences = TransferPreferences.AllowCellular;

            // Tag equals the transfer file's name, so the file under the album's directory can be
            // found from the request.
            transferRequest.Tag = tag;
            return transferRequest;
        }

        /// <summary>
        /// A metadata answer for a folder: its own fields and, with list=true, its entries.
        /// </summary>
        [DataContract]
        public class DropboxFolder : DropBoxItem
        {
            /// <summary>
            /// Null when the answer lists no entries, a case CallbackMetaData checks for.
            /// </summary>
            [DataMember]
            public List<DropBoxItem> contents { get; set; }
        }

        /// <summary>
        /// The part of the account/info answer that is used.
        /// </summary>
        [DataContract]
        public class DropboxAccountInfo
        {
            /// <summary>
            /// Only display_name is read; the serializer ignores the other fields of the answer.
            /// </summary>
            [DataMember]
            public string display_name { get; set; }
        }
    }
}
