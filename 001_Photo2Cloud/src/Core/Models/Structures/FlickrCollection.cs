/*
 * Serializable description of a collection with a string id, title, description and two icon
 * values; it holds data only and has no behavior.
 */
using System.Runtime.Serialization;
using Photo2Cloud.BL;


namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class FlickrCollection
    {
        /// <summary>
        /// Explicit Name values keep the serialized keys lowercase, so renaming a C# property does
        /// not change the wire format.
        /// </summary>
        [DataMember(Name = "id")]
        public string Id
        {
            get;
            set;
        }
        [DataMember(Name = "title")]
        public string Title
        {
            get;
            set;
        }        
        [DataMember(Name = "description")]
        public string Description
        {
            get;
            set;
        }
        [DataMember(Name = "iconlarge")]
        public string IconLarge
        {
            get;
            set;
        }
        [DataMember(Name = "iconsmall")]
        public string IconSmall
        {
            get;
            set;
        }
    }   
}
