/*
 * Serializable data contract carrying one error string, mapped by its member name.
 */
using System.Runtime.Serialization;


namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class DropboxError
    {
        [DataMember]
        public string error
        {
            get;
            set;
        }
    }   
}
