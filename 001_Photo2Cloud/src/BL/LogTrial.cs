/*
 * Stores a Sent count per Date string, with Date indexed for SQLite lookups.
 */
using Photo2Cloud.BL.Contracts;
using Photo2Cloud.DL.SQLite;

namespace Photo2Cloud.BL
{
    public class LogTrial : BusinessEntityBase
    {
        [Indexed]
        public string Date { get; set; }
        
        public int Sent { get; set; }
    }
}
