using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.IO.IsolatedStorage;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;
using System.Xml.Serialization;
using Photo2Cloud.Core.Models.Structures;
using Microsoft.Phone.BackgroundTransfer;
using Photo2Cloud.BL;
using Microsoft.Phone.Net.NetworkInformation;

namespace Photo2Cloud.Core
{
    /// <summary>
    /// Implements ICloudProvider for Box. Sign-in uses the v1 REST API: a ticket for the API key,
    /// the sign-in page for that ticket, then get_auth_token for the auth token and the user.
    /// Folders and uploads use the v2 JSON API, authorised with the API key and that auth token.
    /// The auth tokens do not expire. Results reach callers only through the events below.
    /// </summary>
    public class BoxProvider : ICloudProvider
    {
        private string _authorizationCode = "";
        public string Name { get { return "Box"; } }
        /// <summary>
        /// The ticket that the sign-in page sends back; empty when the user refused.
        /// </summary>
        public string AuthorizationCode { get { return _authorizationCode; } set { _authorizationCode = value; } }

        private string boundary;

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
        /// Every v2 call carries the API key and the account's auth token.
        /// </summary>
        private string Authorization(Account account)
        {
            return "BoxAuth api_key=" + Constants._Box_AppKey + "&auth_token=" + account.Token;
        }

        /// <summary>
        /// Asks for a ticket; its callback raises NavigateToUrl with the sign-in page of that ticket.
        /// </summary>
        public void RequestAuthUrl()
        {
            if (!DeviceNetworkInformation.IsNetworkAvailable)
            {
                if (_ProviderError != null)
                    _ProviderError(this, "No network available! Please connect the device to the internet.");
                return;
            }

            UriBuilder uri = new UriBuilder("https://www.box.com/api/1.0/rest");
            uri.Query = "action=get_ticket&api_key=" + HttpUtility.UrlEncode(Constants._Box_AppKey);

            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.Method = "GET";
            request.BeginGetResponse(new AsyncCallback(CallbackTicket), request);
        }

        private void CallbackTicket(IAsyncResult asyncResult)
        {
            try
            {
                WebRequest request = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                // The v1 API answers 200 in every case; the status element tells success from
                // failure, and a failure's status is passed on as the message.
                XElement answer = XDocument.Load(response.GetResponseStream()).Root;
                string status = (string)answer.Element("status");
                if (status == "get_ticket_ok")
                {
                    if (_NavigateToUrl != null)
                        _NavigateToUrl(this, new Uri("https://www.box.com/api/1.0/auth/" + (string)answer.Element("ticket")));
                }
                else if (_ProviderError != null)
                    _ProviderError(this, status);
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
        /// Turns the approved ticket into an auth token and the user, then raises AccountReady.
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

            UriBuilder uri = new UriBuilder("https://www.box.com/api/1.0/rest");
            uri.Query = "action=get_auth_token&api_key=" + HttpUtility.UrlEncode(Constants._Box_AppKey) + "&ticket=" + HttpUtility.UrlEncode(this.AuthorizationCode);

            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.Method = "GET";
            request.BeginGetResponse(new AsyncCallback(CallbackAuthToken), request);
        }

        private void CallbackAuthToken(IAsyncResult asyncResult)
        {
            try
            {
                WebRequest request = (WebRequest)asyncResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asyncResult);

                XElement answer = XDocument.Load(response.GetResponseStream()).Root;
                string status = (string)answer.Element("status");
                if (status != "get_auth_token_ok")
                {
                    if (_ProviderError != null)
                        _ProviderError(this, status);
                    return;
                }

                XmlSerializer xs = new XmlSerializer(typeof(BoxUser));
                BoxUser user = (BoxUser)xs.Deserialize(answer.Element("user").CreateReader());

                // The token never expires, so Expires keeps the DateTime.MaxValue of a new
                // Account; there is no secret and no refresh token.
                Account acc = new Account() { Type = Name, Name = user.login, Token = (string)answer.Element("auth_token"),
                                              Secret = "", RefreshToken = "", UserID = user.user_id.ToString() };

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
        /// Reads the folder object, which carries its name, its parent and its entries. "0" is the
        /// root ("All Files").
        /// </summary>
        public void ListFolderItems(string folderId, Account account)
        {
            UriBuilder uri = new UriBuilder("https://api.box.com/2.0/folders/" + folderId);

            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.Method = "GET";
            request.Headers["Authorization"] = Authorization(account);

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
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BoxFolder));
                        BoxFolder folder = ser.ReadObject(stream) as BoxFolder;

                        // The entries are mini objects without size or date, hence -1 and MinValue.
                        List<Item> boxItems = new List<Item>();
                        if (folder.ItemCollection != null && folder.ItemCollection.Items != null)
                        {
                            foreach (var i in folder.ItemCollection.Items)
                            {
                                boxItems.Add(new Item()
                                {
                                    Id = i.Id,
                                    Name = i.Name,
                                    Path = i.Id,
                                    Is_BackFolder = false,
                                    Is_Folder = i.Type == "folder",
                                    Modified = DateTime.MinValue,
                                    Bytes = -1
                                });
                            }
                        }

                        // Folders first, then files, each by name; away from the root the "..."
                        // entry to the parent comes before them all.
                        boxItems = boxItems.OrderBy(x => !x.Is_Folder).ThenBy(x => x.Name).ToList();
                        if (folder.Parent != null)
                        {
                            boxItems.Insert(0, new Item()
                            {
                                Id = folder.Parent.Id,
                                Name = "...",
                                Path = folder.Parent.Id,
                                Is_BackFolder = true,
                                Is_Folder = true
                            });
                        }

                        if (_ItemsReceived != null)
                            _ItemsReceived(this, boxItems, folderId, account, folder.Name);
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
        /// Box auth tokens do not expire (Expires stays DateTime.MaxValue), so no caller reaches
        /// this and there is nothing to renew.
        /// </summary>
        public void RefreshToken(Account account)
        {
        }

        /// <summary>
        /// Creates folderName inside folderId. Box folders have no access setting, so access is
        /// not used.
        /// </summary>
        public void CreateFolder(string folderId, Account account, string folderName, string access)
        {
            UriBuilder uri = new UriBuilder("https://api.box.com/2.0/folders");

            request = (HttpWebRequest)WebRequest.Create(uri.Uri);
            request.Method = "POST";
            request.Headers["Authorization"] = Authorization(account);
            request.ContentType = "application/json";

            object[] Parameters = new object[] { request, folderId, folderName };

            request.BeginGetRequestStream(new AsyncCallback(CallbackCreateFolderStream), Parameters);
        }

        private void CallbackCreateFolderStream(IAsyncResult result)
        {
            object[] Parameters = (object[])result.AsyncState;
            request = (HttpWebRequest)Parameters[0];
            string folderId = (string)Parameters[1];
            string folderName = (string)Parameters[2];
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

            // CreateFolderViewModel refuses names with quotes or backslashes, so the name goes
            // into the JSON as it is.
            string json = "{\"name\":\"" + folderName + "\",\"parent\":{\"id\":\"" + folderId + "\"}}";
            byte[] byteArray = Encoding.UTF8.GetBytes(json);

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

                // 201 Created with the new folder object; its id is what the browser lists next.
                if (response.StatusCode == HttpStatusCode.Created)
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(BoxFolder));
                    BoxFolder folder = ser.ReadObject(response.GetResponseStream()) as BoxFolder;

                    if (_FolderCreated != null)
                        _FolderCreated(this, folder.Id);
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
        /// A non-empty response body (the v2 API's JSON error) is passed on as the message;
        /// otherwise the exception's own message is used.
        /// </summary>
        protected void HandleWebException(WebException exception)
        {
            if (!(exception.Response is HttpWebResponse))
            {
                _ProviderError(this, "There was an error executing your request. Please try again!");
                return;
            }

            WebResponse response = exception.Response as WebResponse;

            Stream stream = response.GetResponseStream();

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
        /// The v2 upload is a multipart form (folder_id and the file). A background transfer sends
        /// the file as it is, so the whole multipart body is written into the transfer file and
        /// its boundary goes into the Content-Type header.
        /// </summary>
        public BackgroundTransferRequest PrepareTransfer(Account account, Album album, string fileName, Stream file)
        {
            // The body names the file, so two photos prepared in the same hundredth of a second
            // must not share a transfer file: the tag goes down to the 100 ns tick.
            string tag = DateTime.Now.ToString("yyyyMMddHHmmssfffffff");
            boundary = "----------" + tag;

            byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\n"
                + "Content-Disposition: form-data; name=\"folder_id\"\r\n\r\n" + album.FolderID + "\r\n"
                + "--" + boundary + "\r\n"
                + "Content-Disposition: form-data; name=\"filename\"; filename=\"" + fileName + "\"\r\n"
                + "Content-Type: image/jpeg\r\n\r\n");
            byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");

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

                using (IsolatedStorageFileStream fileStream = isoStore.CreateFile("/shared/transfers/" + album.ID + "/" + tag))
                {
                    fileStream.Write(head, 0, head.Length);
                    CopyStream(file, fileStream);
                    fileStream.Write(tail, 0, tail.Length);
                }
            }

            UriBuilder uri = new UriBuilder("https://api.box.com/2.0/files/content");

            BackgroundTransferRequest transferRequest = new BackgroundTransferRequest(uri.Uri);
            transferRequest.Method = "POST";
            transferRequest.Headers["Authorization"] = Authorization(account);
            transferRequest.Headers["Content-Type"] = "multipart/form-data; boundary=" + boundary;

            transferRequest.UploadLocation = new Uri("/shared/transfers/" + album.ID + "/" + tag, UriKind.Relative);
            // As the other providers: WifiOnly drops cellular, ExternalPowerOnly drops battery,
            // and WifiOnly wins when both are set.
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
}
