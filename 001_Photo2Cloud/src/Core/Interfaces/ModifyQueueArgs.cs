using System;

namespace Photo2Cloud.Core.Interfaces
{
    /// <summary>
    /// One change of the upload queue: the request's state, or its removal when Remove is set.
    /// </summary>
    public class ModifyQueueArgs : EventArgs
    {
        public string Id { get; private set; }
        public string Status { get; private set; }
        public long BytesSent { get; private set; }
        public long TotalBytesToSend { get; private set; }
        public string Tag { get; private set; }
        public bool Remove { get; private set; }

        public ModifyQueueArgs(string id, string status, long bytesSent, long totalBytesToSend, string tag, bool remove)
        {
            Id = id;
            Status = status;
            BytesSent = bytesSent;
            TotalBytesToSend = totalBytesToSend;
            Tag = tag;
            Remove = remove;
        }
    }
}
