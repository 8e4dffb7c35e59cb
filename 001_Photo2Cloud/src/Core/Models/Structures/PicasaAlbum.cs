/*
 * Data contracts for a Picasa JSON feed, nested as PicasaRoot, its data block, that block's item
 * list, and each item's media with one image. No DataMember here carries a Name, so each property
 * name must match its JSON key exactly, which is why the names are lower camel case. Renaming a
 * property silently stops it from being filled.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class PicasaImage
    {
        [DataMember]
        public string url { get; set; }
        [DataMember]
        public string type { get; set; }
    }
    [DataContract]
    public class PicasaMedia
    {
        [DataMember]
        public PicasaImage image { get; set; }
        /// <summary>
        /// Thumbnails are plain strings rather than PicasaImage objects.
        /// </summary>
        [DataMember]
        public List<string> thumbnails { get; set; }
    }
    [DataContract]
    public class PicasaItem
    {
        [DataMember]
        public string kind { get; set; }
        [DataMember]
        public string etag { get; set; }
        [DataMember]
        public string author { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string title { get; set; }
        [DataMember]
        public string description { get; set; }
        [DataMember]
        public string username { get; set; }
        [DataMember]
        public string published { get; set; }
        [DataMember]
        public string updated { get; set; }
        [DataMember]
        public string access { get; set; }
        [DataMember]
        public string bytesUsed { get; set; }
        [DataMember]
        public string location { get; set; }
        [DataMember]
        public string name { get; set; }
        /// <summary>
        /// The two photo counts are ints, while other numeric or time fields such as bytesUsed and
        /// timestamp stay strings.
        /// </summary>
        [DataMember]
        public int numPhotos { get; set; }
        [DataMember]
        public int numPhotosRemaining { get; set; }
        [DataMember]
        public string timestamp { get; set; }
        [DataMember]
        public string type { get; set; }
        [DataMember]
        public string feedLink { get; set; }
        [DataMember]
        public string alternateLink { get; set; }
        [DataMember]
        public string selfLink { get; set; }
        [DataMember]
        public string editLink { get; set; }
        [DataMember]
        public string aclLink { get; set; }

        /// <summary>
        /// Holds the image URL and type plus the thumbnail strings; absent media leaves this null.
        /// </summary>
        [DataMember]
        public PicasaMedia media { get; set; }


    }
    [DataContract]
    public class PicasaData
    {
        [DataMember]
        public string kind { get; set; }
        [DataMember]
        public string title { get; set; }
        [DataMember]
        public string etag { get; set; }
        [DataMember]
        public string id { get; set; }
        [DataMember]
        public string author { get; set; }
        [DataMember]
        public string updated { get; set; }
        [DataMember]
        public int totalItems { get; set; }
        [DataMember]
        public int startIndex { get; set; }
        [DataMember]
        public int itemsPerPage { get; set; }
        [DataMember]
        public string icon { get; set; }
        [DataMember]
        public string feedLink { get; set; }
        [DataMember]
        public string alternateLink { get; set; }
        [DataMember]
        public string selfLink { get; set; }
        [DataMember]
        public string postLink { get; set; }
        /// <summary>
        /// Each entry is one PicasaItem; a feed without an items key leaves this null, not an empty
        /// list.
        /// </summary>
        [DataMember]
        public List<PicasaItem> items { get; set; }
    }
    [DataContract]
    public class PicasaRoot
    {
        /// <summary>
        /// Top-level wrapper holding the API version string and the data block.
        /// </summary>
        [DataMember]
        public string apiVersion { get; set; }
        [DataMember]
        public PicasaData data { get; set; }
    }
}
