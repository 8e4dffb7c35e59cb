/*
 * Data contract for a Google OAuth token response. Each property binds to the snake_case JSON key
 * named in its DataMember attribute, and expires_in is kept as text rather than a number.
 */
using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class GoogleAuthorizationCode
    {
        [DataMember(Name = "access_token")]
        public string AccessToken { get; set; }

        [DataMember(Name = "id_token")]
        public string IdToken { get; set; }

        [DataMember(Name = "refresh_token")]
        public string RefreshToken { get; set; }

        [DataMember(Name = "token_type")]
        public string TokenType { get; set; }

        [DataMember(Name = "expires_in")]
        public string ExpiresIn { get; set; }
    }
}
