/*
 * Implements ICloudProvider for SkyDrive by chaining asynchronous HttpWebRequest calls, each
 * callback starting the next and handing state along in an object array. Sign-in sends the user to
 * the authorize page, trades the returned code for tokens in PostToken, then reads "me" before
 * raising AccountReady. Folder listing reads the folder, then its files, and raises ItemsReceived;
 * an expired account is refreshed first and the listing is resumed from CallbackToken through the
 * caccount and fId fields. PrepareTransfer does no network call itself but builds a background
 * upload request around a multipart file written to isolated storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;
using Photo2Cloud.Core.Models.Structures;
using Microsoft.Phone.BackgroundTransfer;
using Photo2Cloud.BL;
using Microsoft.Phone.Net.NetworkInformation;

namespace Photo2Cloud.Core
{
    /// <summary>
    /// Implements ICloudProvider for SkyDrive through Live Connect (OAuth 2). Calls are
    /// asynchronous and report only through the events. "me/skydrive" is the root folder; every
    /// other folder is addressed by the id the service gave it. Access tokens expire, so a listing
    /// with an expired account refreshes it first.
    /// </summary>
    public class SkydriveProvider : ICloudProvider
    {
        /// <summary>
        /// Checked by GetAccountData; an empty code counts as the user refusing access.
        /// </summary>
        private string _authorizationCode = "";
        public string Name { get { return "Skydrive"; } }
        public string AuthorizationCode { get { return _authorizationCode; } set { _authorizationCode = value; } }

        /// <summary>
        /// Holds the account of a listing waiting on a token refresh; it is non-null only between
        /// ListFolderItems finding the account expired and CallbackToken resuming the listing.
        /// </summary>
        private Account caccount;
        /// <summary>
        /// Folder id of the listing waiting on that refresh.
        /// </summary>
        private string fId = "";
        /// <summary>
        /// Written and read within one PrepareTransfer call: the same value separates the parts in
        /// the file and appears in the Content-Type header.
        /// </summary>
        private string boundary;

        /// <summary>
        /// Callers test this for null before calling HandleWebException, which raises it without
        /// checking.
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
        /// The most recent request made by PostToken or ApiRequest, so AbortRequest cancels only
        /// the call in flight at that moment.
        /// </summary>
        private HttpWebRequest request;

        /// <summary>
        /// The service writes dates as "2012-10-10T12:00:00+0000", which the default JSON reader
        /// does not accept.
        /// </summary>
        private DataContractJsonSerializer Serializer(Type type)
        {
            return new DataContractJsonSerializer(type, new DataContractJsonSerializerSettings { DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-dd'T'HH:mm:sszzz") });
        }

        /// <summary>
        /// Sends the user to the Live sign-in page; it comes back to the desktop redirect address
        /// with ?code=... (or ?error=access_denied).
        /// </summary>
        public void RequestAuthUrl()
        {
            // With no network, the error event is raised at once and no request is started.
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            // Without a NavigateToUrl listener nothing is built and nothing happens.
            if (_NavigateToUrl != null)
            {
                List<String> parameters = new List<String>();
                parameters.Add("client_id=" + HttpUtility.UrlEncode(Constants._Skydrive_ClientId));
                parameters.Add("scope=" + HttpUtility.UrlEncode(Constants._Skydrive_scopes));
                parameters.Add("response_type=code");
                parameters.Add("redirect_uri=" + HttpUtility.UrlEncode(Constants._Skydrive_RedirectUri));

                UriBuilder uri = new UriBuilder(Constants._Skydrive_OAuthAuthorizeUri);
                // UriBuilder adds the leading "?", giving a query such as
                // ?client_id=...&scope=...&response_type=code&redirect_uri=....
                uri.Query = String.Join("&", parameters.ToArray());
                _NavigateToUrl(this, uri.Uri);
            }
        }

        /// <summary>
        /// Turns the code into an access and refresh token, then asks "me" for the user.
        /// </summary>
        public void GetAccountData()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            if (this.AuthorizationCode.CompareTo("") == 0)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "Authorization denied by user!");
                return;
            }

            // The code is URL-encoded because it goes into the form body that PostToken completes.
            PostToken(null, "code=" + HttpUtility.UrlEncode(this.AuthorizationCode) + "&grant_type=authorization_code");
        }

        /// <summary>
        /// Step B: a new access token from the refresh token. Called by ListFolderItems for an
        /// expired account (which then lists again) and by the transfer service.
        /// </summary>
        public void RefreshToken(Account account)
        {
            PostToken(account, "refresh_token=" + HttpUtility.UrlEncode(account.RefreshToken) + "&grant_type=refresh_token");
        }

        /// <summary>
        /// Both token calls post the client's id, secret and redirect address with the grant.
        /// A null account means sign-in.
        /// </summary>
        private void PostToken(Account account, string grant)
        {
            // Assigning the shared field lets AbortRequest cancel a token call as well.
            request = (HttpWebRequest)WebRequest.Create(new Uri(Constants._Skydrive_GetToken));
            request.ContentType = "application/x-www-form-urlencoded";
            request.Method = "POST";

            string body = "client_id=" + HttpUtility.UrlEncode(Constants._Skydrive_ClientId)
                + "&redirect_uri=" + HttpUtility.UrlEncode(Constants._Skydrive_RedirectUri)
                + "&client_secret=" + HttpUtility.UrlEncode(Constants._Skydrive_ClientSecret)
                + "&" + grant;
            // Slots read by the callbacks: 0 the request, 1 the account (null for sign-in), 2 the
            // form body.
            object[] Parameters = new object[] { request, account, body };

            // The chain is CallbackTokenStream, which writes the body, then CallbackToken, which
            // reads the reply.
            request.BeginGetRequestStream(new AsyncCallback(CallbackTokenStream), Parameters);
        }

        private void CallbackTokenStream(IAsyncResult result)
        {
            object[] Parameters = (object[])result.AsyncState;
            HttpWebRequest request = (HttpWebRequest)Parameters[0];
            try
            {
                // Only a WebException is handled here, and only reported when a ProviderError
                // listener exists.
                Stream postStream = request.EndGetRequestStream(result);
                byte[] byteArray = Encoding.UTF8.GetBytes((string)Parameters[2]);
                postStream.Write(byteArray, 0, byteArray.Length);
                postStream.Close();
                // The same parameter array goes on so CallbackToken still knows which account, if
                // any, is being refreshed.
                request.BeginGetResponse(new AsyncCallback(CallbackToken), Parameters);
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
            }
        }

        private void CallbackToken(IAsyncResult asyncResult)
        {
            try
            {
                object[] Parameters = (object[])asyncResult.AsyncState;
                HttpWebRequest request = (HttpWebRequest)Parameters[0];
                Account account = (Account)Parameters[1];
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                using (Stream stream = response.GetResponseStream())
                {
                    WindowsLiveAuthorizationCode token = Serializer(typeof(WindowsLiveAuthorizationCode)).ReadObject(stream) as WindowsLiveAuthorizationCode;
                    // expires_in is a count of seconds from now; "3600" read at 10:00 local time
                    // gives 11:00, the value ListFolderItems compares against DateTime.Now.
                    DateTime expires = DateTime.Now.Add(TimeSpan.FromSeconds(int.Parse(token.ExpiresIn)));

                    // A null account can only come from GetAccountData, so this branch is the
                    // first sign-in.
                    if (account == null)
                    {
                        // Sign-in: the account is announced once "me" has given its user.
                        GetUserProfile(new Account() { Type = Name, Name = "", Token = token.AccessToken, RefreshToken = token.RefreshToken, Secret = "", Expires = expires });
                        return;
                    }

                    // Live hands out a new refresh token with each refresh.
                    account.Token = token.AccessToken;
                    // The stored refresh token is replaced so the next refresh uses the one just
                    // issued.
                    account.RefreshToken = token.RefreshToken;
                    account.Expires = expires;
                    // Saving here keeps the refreshed token for later runs; a new sign-in account
                    // is not saved by this class.
                    Photo2Cloud.DL.Photo2Cloud.SaveItem(account);

                    // Set only when ListFolderItems postponed a listing; resuming it through
                    // ListFolderItems clears the field again.
                    if (caccount != null)
                        this.ListFolderItems(fId, caccount);
                }
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
            }
            catch (Exception)
            {
                // Any other failure, such as a reply without a token or an unreadable expires_in,
                // ends with this message.
                if (_ProviderError != null)
                    _ProviderError(this, "Please login into your account and then press the back/confirm button!");
            }
        }

        private HttpWebRequest ApiRequest(string path, Account account)
        {
            // The path is appended to the API base as it stands: "me", a folder id such as
            // "me/skydrive", or an id followed by "/files".
            request = (HttpWebRequest)WebRequest.Create(new Uri(Constants._Skydrive_ApiServiceUri + path));
            // Live Connect takes the OAuth 2 access token as a Bearer header.
            request.Headers["Authorization"] = "Bearer " + account.Token;
            return request;
        }

        private void GetUserProfile(Account acc)
        {
            HttpWebRequest request = ApiRequest("me", acc);
            request.Method = "GET";
            object[] Parameters = new object[] { request, acc };
            // CallbackUserProfile fills in the account's user id and name and then announces it.
            request.BeginGetResponse(new AsyncCallback(CallbackUserProfile), Parameters);
        }

        private void CallbackUserProfile(IAsyncResult asyncResult)
        {
            try
            {
                object[] Parameters = (object[])asyncResult.AsyncState;
                HttpWebRequest request = (HttpWebRequest)Parameters[0];
                Account acc = (Account)Parameters[1];
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                using (Stream stream = response.GetResponseStream())
                {
                    SkyFrom me = Serializer(typeof(SkyFrom)).ReadObject(stream) as SkyFrom;
                    // The account was created with an empty name, so the user's name from "me"
                    // becomes its display name.
                    acc.UserID = me.Id;
                    acc.Name = me.Name;
                    if (_AccountReady != null)
                        _AccountReady(this, acc);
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

        public void AbortRequest()
        {
            // Does nothing if no request has been made yet; otherwise cancels the latest one,
            // whose callback then ends in its WebException handler.
            if (this.request != null)
                this.request.Abort();
        }

        /// <summary>
        /// Reads the folder first (its name titles the list, its parent_id is the back entry; the
        /// root has none), then its files.
        /// </summary>
        public void ListFolderItems(string folderId, Account account)
        {
            // Cleared first so a refresh started elsewhere, for example by the transfer service,
            // does not set off a listing.
            caccount = null;
            // Both sides use local time; with Expires 10:00 and now 10:05 the token is refreshed
            // and the listing resumes after it.
            if (account.Expires < DateTime.Now)
            {
                caccount = account;
                fId = folderId;
                RefreshToken(caccount);
                return;
            }

            HttpWebRequest request = ApiRequest(folderId, account);
            request.Method = "GET";
            // Slots: 0 request, 1 folder id, 2 account; CallbackFolder adds the folder as slot 3
            // for the second call.
            object[] Parameters = new object[] { request, folderId, account };
            request.BeginGetResponse(new AsyncCallback(CallbackFolder), Parameters);
        }

        private void CallbackFolder(IAsyncResult asyncResult)
        {
            try
            {
                object[] Parameters = (object[])asyncResult.AsyncState;
                HttpWebRequest request = (HttpWebRequest)Parameters[0];
                string folderId = (string)Parameters[1];
                Account account = (Account)Parameters[2];
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                SkyFolder folder;
                using (Stream stream = response.GetResponseStream())
                    folder = Serializer(typeof(SkyFolder)).ReadObject(stream) as SkyFolder;

                // The second call lists the entries; going through ApiRequest again keeps
                // AbortRequest able to cancel it.
                HttpWebRequest files = ApiRequest(folderId + "/files", account);
                files.Method = "GET";
                object[] Parameters2 = new object[] { files, folderId, account, folder };
                files.BeginGetResponse(new AsyncCallback(CallbackMetaData), Parameters2);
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

        private void CallbackMetaData(IAsyncResult asyncResult)
        {
            try
            {
                object[] Parameters = (object[])asyncResult.AsyncState;
                HttpWebRequest request = (HttpWebRequest)Parameters[0];
                string folderId = (string)Parameters[1];
                Account account = (Account)Parameters[2];
                SkyFolder folder = (SkyFolder)Parameters[3];
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                using (Stream stream = response.GetResponseStream())
                {
                    SkyDrive list = Serializer(typeof(SkyDrive)).ReadObject(stream) as SkyDrive;

                    // The list ends up as the back entry when present, then folders and albums,
                    // then other files, each group by name; files b.jpg, folder Zed and album
                    // Alpha come out Alpha, Zed, b.jpg.
                    List<Item> skyItems = new List<Item>();
                    // The root folder has no parent_id, so it gets no "..." entry.
                    if (!String.IsNullOrEmpty(folder.ParentId))
                    {
                        skyItems.Add(new Item()
                        {
                            Id = folder.ParentId,
                            Name = "...",
                            Path = folder.ParentId,
                            Is_BackFolder = true,
                            Is_Folder = true
                        });
                    }

                    // Folders and albums can be opened; photos and other files are the content.
                    skyItems.AddRange(list.Folders.Select(f => new Item()
                    {
                        Id = f.Id,
                        Name = f.Name,
                        Path = f.Id,
                        Is_BackFolder = false,
                        Is_Folder = f.Type == "folder" || f.Type == "album",
                        Modified = f.UpdatedTime,
                        Bytes = f.Size
                    }).OrderByDescending(x => x.Is_Folder).ThenBy(x => x.Name));

                    // The folder id passed on is the one requested, for example "me/skydrive", not
                    // the id inside the reply; the title is the folder's name from the first call.
                    if (_ItemsReceived != null)
                        _ItemsReceived(this, skyItems, folderId, account, folder.Name);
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
        /// Posts {"name": ...} to the parent folder; the service answers 201 with the new folder,
        /// whose id is passed on. SkyDrive has no access setting per folder here.
        /// </summary>
        public void CreateFolder(string folderId, Account account, string folderName, string access)
        {
            // The access argument plays no part; the folder's name is posted to its parent's own
            // address.
            HttpWebRequest request = ApiRequest(folderId, account);
            request.Method = "POST";
            request.ContentType = "application/json";
            // Slot 0 is the request and slot 1 the new folder's name, written as JSON by the
            // stream callback.
            object[] Parameters = new object[] { request, folderName };
            request.BeginGetRequestStream(new AsyncCallback(CallbackCreateFolderStream), Parameters);
        }

        private void CallbackCreateFolderStream(IAsyncResult result)
        {
            object[] Parameters = (object[])result.AsyncState;
            HttpWebRequest request = (HttpWebRequest)Parameters[0];
            try
            {
                Stream postStream = request.EndGetRequestStream(result);
                Serializer(typeof(SkyNewFolder)).WriteObject(postStream, new SkyNewFolder() { Name = (string)Parameters[1] });
                postStream.Close();
                // Only the request goes on, since the reply alone tells the new folder's id.
                request.BeginGetResponse(new AsyncCallback(CallbackCreateFolder), request);
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
            }
        }

        private void CallbackCreateFolder(IAsyncResult asyncResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                // Any other success status raises neither FolderCreated nor an error.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        SkyFolder folder = Serializer(typeof(SkyFolder)).ReadObject(stream) as SkyFolder;
                        if (_FolderCreated != null)
                            _FolderCreated(this, folder.Id);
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
        /// The API answers errors as {"error": {"code": ..., "message": ...}} and its message is
        /// shown; other bodies (the token endpoint's) are passed on as they are.
        /// </summary>
        protected void HandleWebException(WebException exception)
        {
            // A failure without an HTTP reply, such as a lost connection or an aborted request,
            // gets the generic message.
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

            // An empty body falls back to the exception's own text, such as a status description.
            string err = new StreamReader(stream).ReadToEnd();
            if (err.CompareTo("") == 0)
            {
                _ProviderError(this, exception.Message);
                return;
            }

            try
            {
                // Replies that are not in the error shape either fail to parse or give a null
                // error object; in both cases the raw body stays the message.
                SkydriveError error = Serializer(typeof(SkydriveError)).ReadObject(new MemoryStream(Encoding.UTF8.GetBytes(err))) as SkydriveError;
                if (error.error != null && !String.IsNullOrEmpty(error.error.message))
                    err = error.error.message;
            }
            catch (Exception)
            {
            }
            // By here err is either the service's error message or the reply body unchanged.
            _ProviderError(this, err);
        }

        private void CopyStream(Stream input, IsolatedStorageFileStream output)
        {
            byte[] buffer = new byte[32768];
            // The input is rewound, so it has to be seekable; a photo stream that has already been
            // read is still copied in full.
            input.Seek(0, SeekOrigin.Begin);
            while (true)
            {
                // Copies in 32 KB chunks until Read returns no more bytes.
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// The phone can only send a file as it is, so the multipart form that the service takes
        /// on POST .../files is written around the photo in the transfer file.
        /// </summary>
        public BackgroundTransferRequest PrepareTransfer(Account account, Album album, string fileName, Stream file)
        {
            // Local time down to ten-millionths of a second, so uploads started one after another
            // get separate file names.
            string tag = DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
            // The background transfer service reads upload files only from below
            // /shared/transfers; each album gets its own folder there.
            string path = "/shared/transfers/" + album.ID + "/" + tag;
            // A new boundary per file, made from the hex form of the current tick count and ten
            // dashes.
            boundary = "----------" + DateTime.Now.Ticks.ToString("x");

            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A file left at the same path is replaced, not added to.
                if (isoStore.FileExists(path))
                    isoStore.DeleteFile(path);

                if (!(isoStore.DirectoryExists("/shared/transfers/" + album.ID)))
                    isoStore.CreateDirectory("/shared/transfers/" + album.ID);

                using (IsolatedStorageFileStream fileStream = isoStore.CreateFile(path))
                {
                    // The file name is put into the part header as it is, and the service stores
                    // the photo under that name.
                    byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Disposition: form-data; name=\"file\"; filename=\"" + fileName + "\"\r\nContent-Type: application/octet-stream\r\n\r\n");
                    fileStream.Write(head, 0, head.Length);
                    CopyStream(file, fileStream);
                    // The closing boundary ends with "--", which marks the end of the form.
                    byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
                    fileStream.Write(tail, 0, tail.Length);
                }
            }

            // The upload goes to the files of the album's cloud folder, the same address a listing
            // reads.
            BackgroundTransferRequest transferRequest = new BackgroundTransferRequest(new Uri(Constants._Skydrive_ApiServiceUri + album.FolderID + "/files"));
            transferRequest.Method = "POST";
            // The token is copied in now, so the request carries the access token current at this
            // moment.
            transferRequest.Headers["Authorization"] = "Bearer " + account.Token;
            transferRequest.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;
            transferRequest.UploadLocation = new Uri(path, UriKind.Relative);

            // WifiOnly is checked before ExternalPowerOnly: with both set, AllowBattery is chosen,
            // and with only ExternalPowerOnly set, AllowCellular allows cellular data but still
            // needs external power.
            if (album.WifiOnly == false && album.ExternalPowerOnly == false)
                transferRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
            else if (album.WifiOnly == true)
                transferRequest.TransferPreferences = TransferPreferences.AllowBattery;
            else
                transferRequest.TransferPreferences = TransferPreferences.AllowCellular;

            // The tag both names the upload file and is the request's Tag, so a request can be
            // matched back to its file under the album's folder.
            transferRequest.Tag = tag;
            return transferRequest;
        }
    }
}
