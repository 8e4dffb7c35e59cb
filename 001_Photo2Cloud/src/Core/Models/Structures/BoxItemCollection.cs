/*
 * Deserializes a data-contract listing into its total count and its entries, each bound to
 * BoxFolder.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class BoxItemCollection
    {
        [DataMember(Name = "total_count")]
        public int TotalCount { get; set; }
        /// <summary>
        /// The wire key is entries, not Items.
        /// </summary>
        [DataMember(Name = "entries")]
        public List<BoxFolder> Items { get; set; } 
    }
}
