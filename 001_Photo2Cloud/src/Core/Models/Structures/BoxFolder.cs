using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    /// <summary>
    /// A folder or file object of the v2 JSON API. A full folder carries its parent and its first
    /// page of entries; the entries themselves are mini objects (type, id, name).
    /// </summary>
    [DataContract]
    public class BoxFolder
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }
        [DataMember(Name = "id")]
        public string Id { get; set; }
        [DataMember(Name = "name")]
        public string Name { get; set; }
        /// <summary>
        /// Null for the root folder "0".
        /// </summary>
        [DataMember(Name = "parent")]
        public BoxFolder Parent { get; set; }
        [DataMember(Name = "item_collection")]
        public BoxItemCollection ItemCollection { get; set; }
    }
}
