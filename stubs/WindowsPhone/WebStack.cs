// Stand-in for the phone's web stack. WebRequest.Create on the phone buffers whole responses
// (AllowReadStreamBuffering), so the providers may seek in them. With the setting
// PHOTO2CLOUD_CLOUD=http://127.0.0.1:PORT every request goes to that server instead, with its
// original host as the first path segment; no request reaches a real service.
using System;
using System.Net;

namespace PhoneStandIn
{
    public static class WebStack
    {
        private static readonly object locker = new object();
        private static bool installed;

        /// <summary>Registers the http:// and https:// creators; the host and the tests call it once.</summary>
        public static void Install()
        {
            lock (locker)
            {
                if (installed)
                    return;
                WebRequest.RegisterPrefix("http://", new Creator());
                WebRequest.RegisterPrefix("https://", new Creator());
                installed = true;
            }
        }

        /// <summary>The address that a request for the given one is sent to.</summary>
        public static Uri Route(Uri uri)
        {
            string cloud = Environment.GetEnvironmentVariable("PHOTO2CLOUD_CLOUD");
            if (string.IsNullOrEmpty(cloud))
                return uri;
            return new Uri(cloud.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery);
        }

        /// <summary>The original address of a request that Route sent to the cloud server.</summary>
        public static Uri Unroute(Uri uri)
        {
            string cloud = Environment.GetEnvironmentVariable("PHOTO2CLOUD_CLOUD");
            if (string.IsNullOrEmpty(cloud) || !uri.AbsoluteUri.StartsWith(cloud.TrimEnd('/') + "/", StringComparison.Ordinal))
                return uri;
            string rest = uri.AbsoluteUri.Substring(cloud.TrimEnd('/').Length + 1);
            return new Uri("https://" + rest);
        }

        private sealed class Creator : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                // CreateHttp looks up the framework's own "http:" creator, not this one.
                HttpWebRequest request = WebRequest.CreateHttp(Route(uri));
                request.AllowReadStreamBuffering = true;
                return request;
            }
        }
    }
}
