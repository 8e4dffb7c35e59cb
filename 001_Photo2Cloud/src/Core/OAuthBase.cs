using System;
using System.Globalization;
using System.Text;

namespace Photo2Cloud.Core
{
    /// <summary>
    /// The OAuth 1.0 pieces that signed requests need: nonce, timestamp, the PLAINTEXT signature
    /// (sent over HTTPS only) and the percent-encoding of RFC 3986 that OAuth requires.
    /// </summary>
    public class OAuthBase
    {
        private const string Unreserved = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-._~";

        private Random random = new Random();

        /// <summary>
        /// Encodes every byte of the UTF-8 form except the unreserved characters, with upper-case
        /// hex digits, e.g. "a b/c" gives "a%20b%2Fc".
        /// </summary>
        public string UrlEncode(string value)
        {
            StringBuilder result = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                if (Unreserved.IndexOf((char)b) != -1)
                    result.Append((char)b);
                else
                    result.Append('%').Append(b.ToString("X2"));
            }
            return result.ToString();
        }

        /// <summary>
        /// Seconds since the Unix epoch in UTC.
        /// </summary>
        public string GenerateTimeStamp()
        {
            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return Convert.ToInt64(Math.Floor(ts.TotalSeconds)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A random number that, with the timestamp, makes each request unique.
        /// </summary>
        public string GenerateNonce()
        {
            lock (random)
                return random.Next(123400, 9999999).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The PLAINTEXT signature: both secrets encoded and joined by "&amp;". The token secret is
        /// empty while asking for a request token.
        /// </summary>
        public string GeneratePlaintextSignature(string consumerSecret, string tokenSecret)
        {
            return UrlEncode(consumerSecret) + "&" + UrlEncode(tokenSecret);
        }
    }
}
