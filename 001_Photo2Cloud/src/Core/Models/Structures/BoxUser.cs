/*
 * Binds a user XML element to properties for an account's login, identifiers and storage quota,
 * through XmlSerializer attributes.
 */
using System.Xml.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [XmlRoot("user")]
    public class BoxUser
    {
        [XmlElement("login")]
        public string login { get; set; }

        [XmlElement("email")]
        public string email { get; set; }

        [XmlElement("access_id")]
        public long access_id { get; set; }

        [XmlElement("user_id")]
        public long user_id { get; set; }

        /// <summary>
        /// These are typed long, so values beyond int range still deserialize.
        /// </summary>
        [XmlElement("space_amount")]
        public long space_amount { get; set; }

        [XmlElement("space_used")]
        public long space_used { get; set; }

        [XmlElement("max_upload_size")]
        public long max_upload_size { get; set; }
    }
}
