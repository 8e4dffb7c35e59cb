// Stand-in for the cloud services (Box, Dropbox, Flickr, Picasa, SkyDrive, Google Drive): one
// loopback HTTP server on a free port. The phone's web stack sends every request here with the
// original host as the first path segment (http://127.0.0.1:PORT/api.box.com/2.0/...). Each
// service registers its routes from its own file; Store keeps what they hold.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace CloudServer
{
    public sealed class Server : IDisposable
    {
        private HttpListener listener = new HttpListener();
        private readonly List<Route> routes = new List<Route>();

        public string BaseUrl { get; private set; }
        public Store Store { get; private set; }

        /// <summary>
        /// Starts on a free loopback port with every service registered. The store lives under
        /// the user's local application data (set XDG_DATA_HOME to isolate it).
        /// </summary>
        public static Server Start()
        {
            Server server = new Server();
            server.Store = Store.Open(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Photo2CloudCloud"));
            Services.RegisterAll(server);
            var random = new Random();
            for (int attempt = 0; ; attempt++)
            {
                int port = random.Next(20000, 60000);
                try
                {
                    server.listener.Prefixes.Clear();
                    server.listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                    server.listener.Start();
                    server.BaseUrl = "http://127.0.0.1:" + port;
                    break;
                }
                catch (HttpListenerException) when (attempt < 50)
                {
                    // A failed start closes the listener: the next port needs a new one.
                    server.listener = new HttpListener();
                }
            }
            Task.Run(server.Loop);
            return server;
        }

        /// <summary>
        /// Adds a route: the service's host name, the HTTP method ("*" for any) and a regular
        /// expression that must match the whole path after the host (it starts with "/"); its
        /// named groups reach the handler as call.Route["name"].
        /// </summary>
        public void On(string host, string method, string pathPattern, Action<Call> handler)
        {
            routes.Add(new Route { Host = host, Method = method, Path = new Regex("^" + pathPattern + "$"), Handler = handler });
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            Call call = new Call(context);
            try
            {
                Route route = routes.FirstOrDefault(r => r.Host == call.Host && (r.Method == "*" || r.Method == call.Method) && r.Path.IsMatch(call.Path));
                if (route == null)
                {
                    call.Reply(404, "text/plain", "No such resource: " + call.Method + " " + call.Host + call.Path);
                    return;
                }
                Match match = route.Path.Match(call.Path);
                foreach (string name in route.Path.GetGroupNames())
                    call.Route[name] = match.Groups[name].Value;
                lock (Store)
                    route.Handler(call);
                if (!call.Answered)
                    call.Reply(500, "text/plain", "The service gave no answer");
            }
            catch (Exception ex)
            {
                if (!call.Answered)
                    call.Reply(500, "text/plain", ex.Message);
            }
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch { }
        }

        private sealed class Route
        {
            public string Host;
            public string Method;
            public Regex Path;
            public Action<Call> Handler;
        }
    }

    /// <summary>One part of a multipart/form-data body: its file name (null for a plain field) and bytes.</summary>
    public sealed class Part
    {
        public string FileName;
        public byte[] Data;
    }

    /// <summary>
    /// One request as the service sees it: its original host, the path after it, the query, the
    /// headers and the body; and the ways to answer it.
    /// </summary>
    public sealed class Call
    {
        private readonly HttpListenerContext context;

        public string Host { get; private set; }
        public string Path { get; private set; }
        public string Method { get; private set; }
        public NameValueCollection Query { get; private set; }
        public NameValueCollection Headers { get; private set; }
        public byte[] Body { get; private set; }
        public Dictionary<string, string> Route { get; private set; }
        public bool Answered { get; private set; }

        internal Call(HttpListenerContext context)
        {
            this.context = context;
            string raw = context.Request.Url.AbsolutePath;
            string[] parts = raw.TrimStart('/').Split(new[] { '/' }, 2);
            Host = parts[0];
            Path = "/" + (parts.Length > 1 ? parts[1] : "");
            Method = context.Request.HttpMethod;
            Query = HttpUtility.ParseQueryString(context.Request.Url.Query);
            Headers = context.Request.Headers;
            using (var buffer = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(buffer);
                Body = buffer.ToArray();
            }
            Route = new Dictionary<string, string>();
        }

        /// <summary>The address the client asked for, as it was before the web stack moved it here.</summary>
        public string OriginalUrl
        {
            get { return "https://" + Host + Path + context.Request.Url.Query; }
        }

        public string BodyText
        {
            get { return Encoding.UTF8.GetString(Body); }
        }

        /// <summary>The body read as an application/x-www-form-urlencoded form.</summary>
        public NameValueCollection Form
        {
            get { return HttpUtility.ParseQueryString(BodyText); }
        }

        /// <summary>A value from the query or, failing that, from a form body.</summary>
        public string Param(string name)
        {
            return Query[name] ?? Form[name];
        }

        /// <summary>The parts of a multipart/form-data body, by name.</summary>
        public Dictionary<string, Part> Multipart()
        {
            var parts = new Dictionary<string, Part>();
            Match boundary = Regex.Match(Headers["Content-Type"] ?? "", "boundary=\"?([^\";]+)");
            if (!boundary.Success)
                return parts;
            // Latin-1 keeps one char per byte, so each part's bytes come back unchanged.
            foreach (string part in Encoding.Latin1.GetString(Body).Split("--" + boundary.Groups[1].Value))
            {
                int end = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string head = end < 0 ? "" : part.Substring(0, end);
                Match name = Regex.Match(head, "\\bname=\"([^\"]*)\"");
                if (!name.Success)
                    continue;
                Match file = Regex.Match(head, "filename=\"([^\"]*)\"");
                string content = part.Substring(end + 4);
                if (content.EndsWith("\r\n", StringComparison.Ordinal))
                    content = content.Substring(0, content.Length - 2);
                parts[name.Groups[1].Value] = new Part
                {
                    FileName = file.Success ? Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(file.Groups[1].Value)) : null,
                    Data = Encoding.Latin1.GetBytes(content)
                };
            }
            return parts;
        }

        public void Reply(int status, string contentType, string body)
        {
            Reply(status, contentType, Encoding.UTF8.GetBytes(body ?? ""));
        }

        public void Reply(int status, string contentType, byte[] body)
        {
            if (Answered)
                return;
            Answered = true;
            var response = context.Response;
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.OutputStream.Close();
        }

        public void Json(int status, string json)
        {
            Reply(status, "application/json", json);
        }

        /// <summary>A 302 to the given address: how a sign-in page sends the browser back to the app.</summary>
        public void Redirect(string location)
        {
            if (Answered)
                return;
            Answered = true;
            context.Response.StatusCode = 302;
            context.Response.RedirectLocation = location;
            context.Response.ContentLength64 = 0;
            context.Response.OutputStream.Close();
        }
    }
}
