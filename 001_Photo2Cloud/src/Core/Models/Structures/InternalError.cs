using System.Runtime.Serialization;

namespace Photo2Cloud.Core.Models.Structures
{
    /// <summary>
    /// The "error" object of a SkydriveError reply; only its text is shown to the user.
    /// </summary>
    [DataContract]
    public class InternalError
    {
        [DataMember]
        public string message { get; set; }

        public InternalError()
        {
        }
    }
}
