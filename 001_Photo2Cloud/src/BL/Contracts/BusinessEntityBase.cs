/*
 * Gives each stored entity an autoincrementing integer primary key, excluded from XML
 * serialization.
 */
using Photo2Cloud.DL.SQLite;
using System.Xml.Serialization;

namespace Photo2Cloud.BL.Contracts
{
	public abstract class BusinessEntityBase : IBusinessEntity
    {
        public BusinessEntityBase()
        {
        }

		[XmlIgnore]
        [PrimaryKey, AutoIncrement]
        public int ID
		{
			get;
			set;
		}

    }
}
