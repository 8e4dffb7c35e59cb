/*
 * OAuth token response fields, mapped by their JSON names. expires_in is kept as a string, so
 * callers must parse it to get a lifetime.
 */
using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class WindowsLiveAuthorizationCode
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }
        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }
        [DataMember(Name = "scope")]
        public string Scope { get; set; }
        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }
        [DataMember(Name = "expires_in")]
        public string ExpiresIn { get; set; }

        public WindowsLiveAuthorizationCode()
        {
        }

    }
}
