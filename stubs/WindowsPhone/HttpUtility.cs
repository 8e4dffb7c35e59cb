// Stand-in for the phone's System.Net.HttpUtility: URL encoding as the phone does it (spaces as "+",
// %XX in upper case, letters, digits and -_.!*() kept) and HTML encoding.
namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }

        public static string UrlDecode(string url)
        {
            return WebUtility.UrlDecode(url);
        }

        public static string HtmlEncode(string html)
        {
            return WebUtility.HtmlEncode(html);
        }
    }
}
