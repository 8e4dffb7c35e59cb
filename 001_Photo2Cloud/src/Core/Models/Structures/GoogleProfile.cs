/*
 * Data contract for a Google user-info profile, binding snake_case JSON keys such as given_name
 * and verified_email to PascalCase properties.
 */
using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class GoogleProfile
    {
        [DataMember(Name = "family_name")]
        public string FamilyName { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "locale")]
        public string Locale { get; set; }

        [DataMember(Name = "gender")]
        public string Gender { get; set; }

        [DataMember(Name = "email")]
        public string Email { get; set; }

        [DataMember(Name = "link")]
        public string Link { get; set; }

        [DataMember(Name = "given_name")]
        public string GivenName { get; set; }

        [DataMember(Name = "id")]
        public string Id { get; set; }

        /// <summary>
        /// Nullable, so a response without verified_email leaves this null rather than false.
        /// </summary>
        [DataMember(Name = "verified_email")]
        public bool? VerifiedEmail { get; set; }
    }
}
