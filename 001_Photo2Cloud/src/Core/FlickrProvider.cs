using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Photo2Cloud.Core.Models.Structures;
using Microsoft.Phone.BackgroundTransfer;
using Photo2Cloud.BL;
using Microsoft.Phone.Net.NetworkInformation;

namespace Photo2Cloud.Core
{
    /// <summary>
    /// Implements ICloudProvider for Flickr with its authentication API: the mobile sign-in page
    /// hands back a frob, flickr.auth.getToken turns it into a token that never expires, and every
    /// call is signed with api_sig. Folder ids: "0" is the root (collections, sets and the photos
    /// in no set), a collection id carries a "-" ("12345678-72157..."), any other id is a set.
    /// Results reach callers only through the events; only the last request can be aborted.
    /// </summary>
    public class FlickrProvider : ICloudProvider
    {
        private const string RestUrl = "http://api.flickr.com/services/rest/";
        private const string UploadUrl = "http://api.flickr.com/services/upload/";

        private string _authorizationCode = "";
        public string Name { get { return "Flickr"; } }
        public string AuthorizationCode { get { return _authorizationCode; } set { _authorizationCode = value; } }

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
        private HttpWebRequest request;

        /// <summary>
        /// The mobile sign-in page of the registered application; after approval Flickr sends the
        /// browser to the application's callback with ?frob=...
        /// </summary>
        public void RequestAuthUrl()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            if (_NavigateToUrl != null)
                _NavigateToUrl(this, new Uri(Constants._Flickr_Auth));
        }

        /// <summary>
        /// Turns the frob into the token and the user (flickr.auth.getToken).
        /// </summary>
        public void GetAccountData()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            // An empty frob means the user refused access on the sign-in page.
            if (this.AuthorizationCode.CompareTo("") == 0)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "Authorization denied by user!");

                return;
            }

            Dictionary<string, string> parameters = RestParameters("flickr.auth.getToken", null);
            parameters.Add("frob", this.AuthorizationCode);

            request = (HttpWebRequest)WebRequest.Create(new Uri(RestUrl + "?" + SignedQuery(parameters)));
            request.Method = "GET";
            request.BeginGetResponse(new AsyncCallback(CallbackAccountToken), request);
        }

        private void CallbackAccountToken(IAsyncResult asyncResult)
        {
            try
            {
                WebRequest request = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                FlickrResponse answer = ReadAnswer(response);
                if (answer == null)
                    return;

                // Flickr tokens have no secret (calls are signed with the application's secret),
                // need no refresh and do not expire.
                Account acc = new Account() { Type = Name, Name = answer.Auth.User.UserName, Token = answer.Auth.Token.Content,
                                              Secret = "", RefreshToken = "", UserID = answer.Auth.User.Nsid, Expires = DateTime.MaxValue };
                if (_AccountReady != null)
                    _AccountReady(this, acc);
            }
            catch (WebException exc)
            {
                if (_ProviderError != null)
                    HandleWebException(exc);
            }
            catch (Exception)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "Please login into your account and then press the back/confirm button!");
            }
        }

        /// <summary>
        /// Abort the current request
        /// </summary>
        public void AbortRequest()
        {
            if (this.request != null)
                this.request.Abort();
        }

        /// <summary>
        /// A listing takes one call per step: the root reads the collection tree, the sets and the
        /// photos in no set; a collection reads its part of the tree; a set reads its title, then
        /// its photos. The items of every step are gathered and raised together.
        /// </summary>
        public void ListFolderItems(string folderId, Account account)
        {
            ListStep(folderId, account, new List<Item>(), "My Flickr", 0);
        }

        private string[] ListMethods(string folderId)
        {
            if (folderId == "0")
                return new string[] { "flickr.collections.getTree", "flickr.photosets.getList", "flickr.photos.getNotInSet" };
            if (folderId.Contains("-"))
                return new string[] { "flickr.collections.getTree" };
            return new string[] { "flickr.photosets.getInfo", "flickr.photosets.getPhotos" };
        }

        private void ListStep(string folderId, Account account, List<Item> items, string title, int step)
        {
            string method = ListMethods(folderId)[step];
            Dictionary<string, string> parameters = RestParameters(method, account);
            switch (method)
            {
                case "flickr.collections.getTree":
                    parameters.Add("collection_id", folderId);
                    parameters.Add("user_id", account.UserID);
                    break;
                case "flickr.photosets.getList":
                    parameters.Add("user_id", account.UserID);
                    break;
                case "flickr.photosets.getInfo":
                    parameters.Add("photoset_id", folderId);
                    break;
                default:
                    if (method == "flickr.photosets.getPhotos")
                        parameters.Add("photoset_id", folderId);
                    parameters.Add("extras", "date_upload");
                    parameters.Add("per_page", "500");
                    break;
            }

            request = (HttpWebRequest)WebRequest.Create(new Uri(RestUrl + "?" + SignedQuery(parameters)));
            request.Method = "GET";

            object[] Parameters = new object[] { request, folderId, account, items, title, step };

            request.BeginGetResponse(new AsyncCallback(CallbackListStep), Parameters);
        }

        private void CallbackListStep(IAsyncResult asyncResult)
        {
            try
            {
                // Array order must match ListStep: request, folderId, account, items, title, step.
                object[] state = (object[])asyncResult.AsyncState;
                WebRequest request = (WebRequest)state[0];
                string folderId = (string)state[1];
                Account account = (Account)state[2];
                List<Item> items = (List<Item>)state[3];
                string title = (string)state[4];
                int step = (int)state[5];

                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);
                FlickrResponse answer = ReadAnswer(response);
                if (answer == null)
                    return;

                if (answer.Collections != null && answer.Collections.Collection != null)
                {
                    List<FlickrCollectionNode> collections = answer.Collections.Collection;
                    // Below the root the tree starts at the asked collection itself.
                    if (folderId != "0" && collections.Count > 0)
                    {
                        title = collections[0].Title;
                        if (collections[0].Set != null)
                            items.AddRange(collections[0].Set.Select(s => Folder(s.Id, s.Title)));
                        collections = collections[0].Collection ?? new List<FlickrCollectionNode>();
                    }
                    items.AddRange(collections.Select(c => Folder(c.Id, c.Title)));
                }
                if (answer.Photosets != null && answer.Photosets.Photoset != null)
                    items.AddRange(answer.Photosets.Photoset.Select(s => Folder(s.Id, s.Title.Content)));
                if (answer.Photoset != null && answer.Photoset.Title != null)
                    title = answer.Photoset.Title.Content;
                List<FlickrPhoto> photos = answer.Photos != null ? answer.Photos.Photo : (answer.Photoset != null ? answer.Photoset.Photo : null);
                if (photos != null)
                {
                    foreach (FlickrPhoto p in photos)
                    {
                        items.Add(new Item()
                        {
                            Id = p.Id,
                            Name = p.Title,
                            Path = p.Id,
                            Is_BackFolder = false,
                            Is_Folder = false,
                            // Flickr gives no size; the upload date is seconds since 1970 (UTC).
                            Modified = p.DateUpload == null ? DateTime.MinValue : new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(long.Parse(p.DateUpload)).ToLocalTime(),
                            Bytes = -1
                        });
                    }
                }

                if (step + 1 < ListMethods(folderId).Length)
                {
                    ListStep(folderId, account, items, title, step + 1);
                    return;
                }

                // Away from the root a "..." entry leads back to it.
                if (folderId != "0")
                    items.Add(new Item() { Id = "0", Name = "...", Path = "0", Is_BackFolder = true, Is_Folder = true });

                items = items.OrderByDescending(x => x.Is_BackFolder).ThenByDescending(x => x.Is_Folder).ThenBy(x => x.Name).ToList();
                if (_ItemsReceived != null)
                    _ItemsReceived(this, items, folderId, account, title);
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

        private Item Folder(string id, string name)
        {
            return new Item() { Id = id, Name = name, Path = id, Is_BackFolder = false, Is_Folder = true, Modified = DateTime.MinValue, Bytes = -1 };
        }

        /// <summary>
        /// Flickr tokens do not expire, so there is nothing to refresh.
        /// </summary>
        public void RefreshToken(Account account)
        {
        }

        /// <summary>
        /// The API creates sets only (flickr.photosets.create), outside any collection, and a set
        /// needs a primary photo: the newest photo of the user is taken. Without any photo the
        /// service's own refusal is passed on. The access value does not apply to sets.
        /// </summary>
        public void CreateFolder(string folderId, Account account, string folderName, string access)
        {
            Dictionary<string, string> parameters = RestParameters("flickr.people.getPhotos", account);
            parameters.Add("user_id", account.UserID);
            parameters.Add("per_page", "1");

            request = (HttpWebRequest)WebRequest.Create(new Uri(RestUrl + "?" + SignedQuery(parameters)));
            request.Method = "GET";

            object[] Parameters = new object[] { request, account, folderName };

            request.BeginGetResponse(new AsyncCallback(CallbackPrimaryPhoto), Parameters);
        }

        private void CallbackPrimaryPhoto(IAsyncResult asyncResult)
        {
            try
            {
                object[] state = (object[])asyncResult.AsyncState;
                WebRequest request = (WebRequest)state[0];
                Account account = (Account)state[1];
                string folderName = (string)state[2];

                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);
                FlickrResponse answer = ReadAnswer(response);
                if (answer == null)
                    return;

                Dictionary<string, string> parameters = RestParameters("flickr.photosets.create", account);
                parameters.Add("title", folderName);
                parameters.Add("primary_photo_id", answer.Photos.Photo != null && answer.Photos.Photo.Count > 0 ? answer.Photos.Photo[0].Id : "");

                this.request = (HttpWebRequest)WebRequest.Create(new Uri(RestUrl));
                this.request.Method = "POST";
                this.request.ContentType = "application/x-www-form-urlencoded";

                object[] Parameters = new object[] { this.request, SignedQuery(parameters) };

                this.request.BeginGetRequestStream(new AsyncCallback(CallbackCreateFolderStream), Parameters);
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

        private void CallbackCreateFolderStream(IAsyncResult result)
        {
            object[] Parameters = (object[])result.AsyncState;
            HttpWebRequest request = (HttpWebRequest)Parameters[0];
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

            byte[] byteArray = Encoding.UTF8.GetBytes((string)Parameters[1]);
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

                FlickrResponse answer = ReadAnswer(response);
                if (answer == null)
                    return;

                // The new set's id: the folder browser lists it next.
                if (_FolderCreated != null)
                    _FolderCreated(this, answer.Photoset.Id);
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
        /// Flickr answers its errors with status 200 and stat "fail": the body is then passed on as
        /// the message and null returned.
        /// </summary>
        private FlickrResponse ReadAnswer(HttpWebResponse response)
        {
            Stream stream = response.GetResponseStream();
            string body = new StreamReader(stream).ReadToEnd();
            stream.Seek(0, SeekOrigin.Begin);

            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(FlickrResponse));
            FlickrResponse answer = ser.ReadObject(stream) as FlickrResponse;
            if (answer.Stat == "ok")
                return answer;

            if (_ProviderError != null)
                _ProviderError(this, body);
            return null;
        }

        /// <summary>
        /// The parameters every REST call carries; the token only for calls on behalf of the user.
        /// </summary>
        private Dictionary<string, string> RestParameters(string method, Account account)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("method", method);
            parameters.Add("api_key", Constants._Flickr_AppKey);
            parameters.Add("format", "json");
            parameters.Add("nojsoncallback", "1");
            if (account != null)
                parameters.Add("auth_token", account.Token);
            return parameters;
        }

        /// <summary>
        /// api_sig is the MD5 (lowercase hex) of the secret followed by every name and value,
        /// sorted by name; it is added to the parameters, which are returned URL-encoded.
        /// </summary>
        private string SignedQuery(Dictionary<string, string> parameters)
        {
            parameters["api_sig"] = Signature(parameters);
            return String.Join("&", parameters.Select(p => p.Key + "=" + HttpUtility.UrlEncode(p.Value)).ToArray());
        }

        private string Signature(Dictionary<string, string> parameters)
        {
            StringBuilder text = new StringBuilder(Constants._Flickr_Secret);
            foreach (KeyValuePair<string, string> p in parameters.OrderBy(p => p.Key, StringComparer.Ordinal))
                text.Append(p.Key).Append(p.Value);

            using (MD5 md5 = MD5.Create())
                return String.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Select(b => b.ToString("x2")).ToArray());
        }

        /// <summary>
        /// A non-empty response body is passed on as the message; otherwise the exception's own
        /// message is used.
        /// </summary>
        protected void HandleWebException(WebException exception)
        {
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
            if (err.CompareTo("") != 0)
                _ProviderError(this, err);
            else
                _ProviderError(this, exception.Message);
        }

        private void CopyStream(Stream input, IsolatedStorageFileStream output)
        {
            byte[] buffer = new byte[32768];
            input.Seek(0, SeekOrigin.Begin);
            while (true)
            {
                int read = input.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                    return;
                output.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A background transfer sends its file as the body, so the whole signed multipart form
        /// (the parameters, then the photo) is written into the transfer file, and the boundary
        /// goes into the Content-Type header. The photo goes to the user's photostream, titled
        /// with the file name.
        /// </summary>
        public BackgroundTransferRequest PrepareTransfer(Account account, Album album, string fileName, Stream file)
        {
            DateTime x = DateTime.Now;
            string tag = x.ToString("yyyyMMddHHmmssfffffff");
            string boundary = "---------------------------" + x.Ticks.ToString("x");

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            parameters.Add("api_key", Constants._Flickr_AppKey);
            parameters.Add("auth_token", account.Token);
            parameters.Add("title", fileName);
            parameters.Add("api_sig", Signature(parameters));

            StringBuilder head = new StringBuilder();
            foreach (KeyValuePair<string, string> p in parameters)
                head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"" + p.Key + "\"\r\n\r\n" + p.Value + "\r\n");
            head.Append("--" + boundary + "\r\nContent-Disposition: form-data; name=\"photo\"; filename=\"" + fileName + "\"\r\nContent-Type: image/jpeg\r\n\r\n");
            byte[] headBytes = Encoding.UTF8.GetBytes(head.ToString());
            byte[] tailBytes = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

            using (var isoStore = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoStore.FileExists("/shared/transfers/" + album.ID + "/" + tag))
                {
                    isoStore.DeleteFile("/shared/transfers/" + album.ID + "/" + tag);
                }

                if (!(isoStore.DirectoryExists("/shared/transfers/" + album.ID)))
                {
                    isoStore.CreateDirectory("/shared/transfers/" + album.ID);
                }

                // Background uploads may only read files under /shared/transfers.
                using (IsolatedStorageFileStream fileStream = isoStore.CreateFile("/shared/transfers/" + album.ID + "/" + tag))
                {
                    fileStream.Write(headBytes, 0, headBytes.Length);
                    CopyStream(file, fileStream);
                    fileStream.Write(tailBytes, 0, tailBytes.Length);
                }
            }

            BackgroundTransferRequest transferRequest = new BackgroundTransferRequest(new Uri(UploadUrl));
            transferRequest.Method = "POST";
            transferRequest.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;
            transferRequest.UploadLocation = new Uri("/shared/transfers/" + album.ID + "/" + tag, UriKind.Relative);
            // Neither option: cellular and battery. WifiOnly wins when both are set.
            if (album.WifiOnly == false && album.ExternalPowerOnly == false)
                transferRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
            else if (album.WifiOnly == true)
                transferRequest.TransferPreferences = TransferPreferences.AllowBattery;
            else
                transferRequest.TransferPreferences = TransferPreferences.AllowCellular;

            transferRequest.Tag = tag;
            return transferRequest;
        }
    }

    /// <summary>
    /// A reply of the REST API with format=json; each call fills only its own part.
    /// </summary>
    [DataContract]
    public class FlickrResponse
    {
        [DataMember(Name = "stat")]
        public string Stat { get; set; }
        [DataMember(Name = "auth")]
        public FlickrAuth Auth { get; set; }
        [DataMember(Name = "collections")]
        public FlickrCollections Collections { get; set; }
        [DataMember(Name = "photosets")]
        public FlickrPhotosets Photosets { get; set; }
        [DataMember(Name = "photoset")]
        public FlickrPhotoset Photoset { get; set; }
        [DataMember(Name = "photos")]
        public FlickrPhotoset Photos { get; set; }
    }

    /// <summary>A text value, given by the API as {"_content": "..."}.</summary>
    [DataContract]
    public class FlickrContent
    {
        [DataMember(Name = "_content")]
        public string Content { get; set; }
    }

    [DataContract]
    public class FlickrAuth
    {
        [DataMember(Name = "token")]
        public FlickrContent Token { get; set; }
        [DataMember(Name = "user")]
        public FlickrUser User { get; set; }
    }

    [DataContract]
    public class FlickrUser
    {
        [DataMember(Name = "nsid")]
        public string Nsid { get; set; }
        [DataMember(Name = "username")]
        public string UserName { get; set; }
    }

    [DataContract]
    public class FlickrCollections
    {
        [DataMember(Name = "collection")]
        public List<FlickrCollectionNode> Collection { get; set; }
    }

    /// <summary>A collection of the tree with its child collections or its sets.</summary>
    [DataContract]
    public class FlickrCollectionNode : FlickrCollection
    {
        [DataMember(Name = "collection")]
        public List<FlickrCollectionNode> Collection { get; set; }
        [DataMember(Name = "set")]
        public List<FlickrCollection> Set { get; set; }
    }

    [DataContract]
    public class FlickrPhotosets
    {
        [DataMember(Name = "photoset")]
        public List<FlickrPhotoset> Photoset { get; set; }
    }

    /// <summary>A set (getList, getInfo, create, getPhotos) or a page of photos.</summary>
    [DataContract]
    public class FlickrPhotoset
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "title")]
        public FlickrContent Title { get; set; }
        [DataMember(Name = "photo")]
        public List<FlickrPhoto> Photo { get; set; }
    }

    [DataContract]
    public class FlickrPhoto
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "title")]
        public string Title { get; set; }
        [DataMember(Name = "dateupload")]
        public string DateUpload { get; set; }
    }
}
