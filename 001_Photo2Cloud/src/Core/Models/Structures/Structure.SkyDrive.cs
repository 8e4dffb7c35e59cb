/*
 * Data contracts for SkyDrive JSON, with each member mapped by its JSON field name. They cover a
 * folder listing, the fields of one folder or item, and a request body carrying only the name of a
 * folder to create.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using System;

namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class SkyDrive
    {

        // is a list of this
        [DataMember(Name = "data")]
        public List<SkyFolder> Folders { get; set; }

        public SkyDrive()
        {
        }

    }

    [DataContract]
    public class SkyFolder
    {
        [DataMember(Name = "count")]
        public int Count { get; set; }

        [DataMember(Name = "is_embeddable")]
        public bool IsEmbeddable { get; set; }
        
        [DataMember(Name = "id")]
        public string Id { get; set; }
        
        [DataMember(Name = "name")]
        public string Name { get; set; }
        
        [DataMember(Name = "from")]
        public SkyFrom From { get; set; }
        
        [DataMember(Name = "parent_id")]
        public string ParentId { get; set; }
        
        /// <summary>
        /// Filled from the JSON link field.
        /// </summary>
        [DataMember(Name = "link")]
        public string Url { get; set; }
        
        [DataMember(Name = "created_time")]
        public DateTime CreatedTime { get; set; }
        
        [DataMember(Name = "updated_time")]
        public DateTime UpdatedTime { get; set; }

        [DataMember(Name = "upload_location")]
        public string UploadLocation { get; set; }

        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "size")]
        public int Size { get; set; }
   
        public SkyFolder()
        {
        }

    }

    [DataContract]
    public class SkyNewFolder
    {
        /// <summary>
        /// Sent as the sole name field of the creation request.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        public SkyNewFolder()
        {
        }

    }


}
