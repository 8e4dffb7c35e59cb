/*
 * XML mapping for an Atom entry element, read with XmlSerializer.
 */
using System.Xml.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [XmlRoot(ElementName = "entry", Namespace = "http://www.w3.org/2005/Atom")]
    public class PicasaFolder
    {
        [System.Xml.Serialization.XmlElement]
        public string id { get; set; }
        [System.Xml.Serialization.XmlElement]
        public string title { get; set; }
        /// <summary>
        /// Reads the id element in the photos namespace, which is separate from the Atom id bound
        /// to the property above.
        /// </summary>
        [System.Xml.Serialization.XmlElement(ElementName = "id", Namespace = "http://schemas.google.com/photos/2007")]
        public string gid { get; set; }
    }    
}
