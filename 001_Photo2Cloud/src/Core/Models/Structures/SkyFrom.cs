using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    /// <summary>
    /// A SkyDrive user as the "from" key of an entry and the "me" call give it.
    /// </summary>
    [DataContract]
    public class SkyFrom
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        public SkyFrom()
        {
        }
    }
}
