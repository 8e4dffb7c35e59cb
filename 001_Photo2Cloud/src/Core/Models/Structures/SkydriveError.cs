/*
 * Deserialization target whose single member, error, holds a response's nested error object.
 */
using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    [DataContract]
    public class SkydriveError
    {
        [DataMember]
        public InternalError error { get; set; }

        public SkydriveError()
        {
        }
    }
}
