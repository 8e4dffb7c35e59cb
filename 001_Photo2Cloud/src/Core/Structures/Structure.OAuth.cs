using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Structures
{
    /// <summary>
    /// Token response. The property names match the response field names because DataMember uses
    /// the member name as it stands.
    /// </summary>
    [DataContract]
    public class OAuth
    {
        /// <summary>
        /// oauth_token_secret parameter of the token response
        /// </summary>
        [DataMember]
        public string oauth_token_secret { get; set; }
        /// <summary>
        /// oauth_token parameter of the token response
        /// </summary>
        [DataMember]
        public string oauth_token { get; set; }


        public OAuth()
        {
        }
    }
}
