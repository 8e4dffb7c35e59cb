/*
 * Defines a data contract for one storage entry's metadata, such as path, size, revision and
 * flags. Data contract serializers match incoming member names to these lower-case property names
 * exactly, so renaming a property breaks that mapping.
 */
using System;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Telerik.Windows.Controls;
     
namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class DropBoxItem
    {
        [DataMember]
        public Boolean is_deleted { get; set; }
        [DataMember]
        public long revision { get; set; }
        [DataMember]
        public Boolean thumb_exists { get; set; }
        [DataMember]
        public long bytes { get; set; }
        [DataMember]
        public DateTime modified { get; set; }
        [DataMember]
        public string path { get; set; }
        [DataMember]
        public Boolean is_dir { get; set; }
        [DataMember]
        public string icon { get; set; }
        [DataMember]
        public string root { get; set; }
        /// <summary>
        /// The size text is stored alongside the numeric bytes value, and neither is derived from
        /// the other here.
        /// </summary>
        [DataMember]
        public string size { get; set; }

    }
}
