// Stand-in for the phone's background transfer service (Microsoft.Phone.BackgroundTransfer). The
// requests of the app are sent one at a time by a worker thread: the file at UploadLocation in the
// isolated store goes out with the request's method and headers through WebRequest.Create (so through
// the phone web stack, PhoneStandIn.WebStack), and the request moves Waiting -> Transferring ->
// Completed, raising TransferStatusChanged and TransferProgressChanged. A request waits while the
// phone has no network, or lacks the Wi-Fi or external power that its TransferPreferences ask for.
// Completed requests stay in Requests until removed. Requests belong to the isolated store they were
// added from: Requests lists those of the current store only.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Threading;
using PhoneStandIn;

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferStatus
    {
        None,
        Transferring,
        Waiting,
        WaitingForWiFi,
        WaitingForExternalPower,
        Completed
    }

    public enum TransferPreferences
    {
        None = 0,
        AllowCellular = 1,
        AllowBattery = 2,
        AllowCellularAndBattery = 3
    }

    public sealed class BackgroundTransferEventArgs : EventArgs
    {
        internal BackgroundTransferEventArgs(BackgroundTransferRequest request)
        {
            Request = request;
        }

        public BackgroundTransferRequest Request { get; private set; }
    }

    public sealed class BackgroundTransferRequest
    {
        internal string StoreRoot;
        internal volatile bool Removed;

        public BackgroundTransferRequest(Uri requestUri)
        {
            RequestUri = requestUri;
            RequestId = Guid.NewGuid().ToString();
            Method = "GET";
            Headers = new Dictionary<string, string>();
        }

        public Uri RequestUri { get; private set; }
        public string RequestId { get; private set; }
        public string Method { get; set; }
        public IDictionary<string, string> Headers { get; private set; }
        public Uri UploadLocation { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public string Tag { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public long BytesSent { get; internal set; }
        public long TotalBytesToSend { get; internal set; }
        public long StatusCode { get; internal set; }
        public Exception TransferError { get; internal set; }

        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;

        internal void ChangeStatus(TransferStatus status)
        {
            TransferStatus = status;
            EventHandler<BackgroundTransferEventArgs> changed = TransferStatusChanged;
            if (changed != null && !Removed)
                changed(this, new BackgroundTransferEventArgs(this));
        }

        internal void Progress(long bytesSent)
        {
            BytesSent = bytesSent;
            EventHandler<BackgroundTransferEventArgs> changed = TransferProgressChanged;
            if (changed != null && !Removed)
                changed(this, new BackgroundTransferEventArgs(this));
        }
    }

    public static class BackgroundTransferService
    {
        private static readonly object gate = new object();
        private static readonly List<BackgroundTransferRequest> queue = new List<BackgroundTransferRequest>();
        private static Thread worker;

        /// <summary>The app's requests, completed ones included (a copy of the list).</summary>
        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get
            {
                string root = IsolatedStorageFile.Root();
                lock (gate)
                    return queue.Where(r => r.StoreRoot == root).ToList();
            }
        }

        /// <summary>The phone sends only GET and POST, and uploads only files under /shared/transfers.</summary>
        public static void Add(BackgroundTransferRequest request)
        {
            if (request.Method != "GET" && request.Method != "POST")
                throw new NotSupportedException("Background transfers support only GET and POST, not " + request.Method + ".");
            if (request.UploadLocation != null && !request.UploadLocation.OriginalString.Replace('\\', '/').TrimStart('/').StartsWith("shared/transfers/", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("The upload location must be under /shared/transfers.");
            lock (gate)
            {
                if (queue.Contains(request))
                    throw new InvalidOperationException("The request has already been added.");
                request.StoreRoot = IsolatedStorageFile.Root();
                request.TransferStatus = TransferStatus.Waiting;
                // This stub queues any number of requests, while the phone refuses to add more
                // than 25 for one app, completed ones included.
                queue.Add(request);
                if (worker == null)
                {
                    worker = new Thread(Work) { IsBackground = true, Name = "Background transfers" };
                    worker.Start();
                }
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>A request that is not (or no longer) in the queue is refused, as on the phone.</summary>
        public static void Remove(BackgroundTransferRequest request)
        {
            lock (gate)
            {
                if (!queue.Remove(request))
                    throw new InvalidOperationException("The request is not in the queue.");
                request.Removed = true;
            }
        }

        private static TransferStatus Readiness(BackgroundTransferRequest request)
        {
            if (!Device.NetworkAvailable)
                return TransferStatus.Waiting;
            if ((request.TransferPreferences & TransferPreferences.AllowCellular) == 0 && !Device.WiFiConnected)
                return TransferStatus.WaitingForWiFi;
            if ((request.TransferPreferences & TransferPreferences.AllowBattery) == 0 && !Device.ExternalPower)
                return TransferStatus.WaitingForExternalPower;
            return TransferStatus.Transferring;
        }

        private static void Work()
        {
            while (true)
            {
                BackgroundTransferRequest next = null;
                List<KeyValuePair<BackgroundTransferRequest, TransferStatus>> waiting = new List<KeyValuePair<BackgroundTransferRequest, TransferStatus>>();
                lock (gate)
                {
                    foreach (BackgroundTransferRequest request in queue.Where(r => r.TransferStatus != TransferStatus.Completed))
                    {
                        TransferStatus status = Readiness(request);
                        if (status == TransferStatus.Transferring)
                        {
                            if (next == null)
                                next = request;
                        }
                        else if (status != request.TransferStatus)
                            waiting.Add(new KeyValuePair<BackgroundTransferRequest, TransferStatus>(request, status));
                    }
                    if (next == null && waiting.Count == 0)
                    {
                        // The device state has no change notice, so it is read again now and then.
                        Monitor.Wait(gate, 100);
                        continue;
                    }
                }
                foreach (KeyValuePair<BackgroundTransferRequest, TransferStatus> change in waiting)
                    change.Key.ChangeStatus(change.Value);
                if (next != null)
                    Send(next);
            }
        }

        /// <summary>
        /// An HTTP error status completes the request with that StatusCode and a TransferError that
        /// gives the status and the body; a failure without an answer leaves StatusCode 0.
        /// </summary>
        private static void Send(BackgroundTransferRequest request)
        {
            request.StatusCode = 0;
            request.TransferError = null;
            try
            {
                byte[] body = request.UploadLocation == null ? null : File.ReadAllBytes(IsolatedStorageFile.Map(request.StoreRoot, request.UploadLocation.OriginalString));
                request.TotalBytesToSend = body == null ? 0 : body.Length;
                request.BytesSent = 0;
                request.ChangeStatus(TransferStatus.Transferring);

                WebRequest web = WebRequest.Create(request.RequestUri);
                web.Method = request.Method;
                foreach (KeyValuePair<string, string> header in request.Headers)
                {
                    if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        web.ContentType = header.Value;
                    else if (string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                        continue;
                    else if (web is HttpWebRequest && string.Equals(header.Key, "Accept", StringComparison.OrdinalIgnoreCase))
                        ((HttpWebRequest)web).Accept = header.Value;
                    else if (web is HttpWebRequest && string.Equals(header.Key, "User-Agent", StringComparison.OrdinalIgnoreCase))
                        ((HttpWebRequest)web).UserAgent = header.Value;
                    else
                        web.Headers[header.Key] = header.Value;
                }
                if (body != null && request.Method == "POST")
                {
                    web.ContentLength = body.Length;
                    using (Stream output = web.GetRequestStream())
                    {
                        for (int sent = 0; sent < body.Length; )
                        {
                            int count = Math.Min(16384, body.Length - sent);
                            output.Write(body, sent, count);
                            sent += count;
                            request.Progress(sent);
                        }
                    }
                }
                using (HttpWebResponse response = (HttpWebResponse)web.GetResponse())
                    request.StatusCode = (int)response.StatusCode;
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                HttpWebResponse response = (HttpWebResponse)ex.Response;
                string text;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    text = reader.ReadToEnd();
                request.StatusCode = (int)response.StatusCode;
                request.TransferError = new Exception("The server answered " + (int)response.StatusCode + " (" + response.StatusDescription + "): " + text, ex);
                response.Dispose();
            }
            catch (Exception ex)
            {
                request.StatusCode = 0;
                request.TransferError = ex;
            }
            request.ChangeStatus(TransferStatus.Completed);
        }
    }
}
