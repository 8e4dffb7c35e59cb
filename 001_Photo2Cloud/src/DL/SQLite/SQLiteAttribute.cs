/*
 * Marker attributes with no members. The SQLite mapping recognises them by type on entity
 * properties, as on BusinessEntityBase.ID and the members marked Ignore.
 */
using System;

namespace Photo2Cloud.DL.SQLite
{
    public class PrimaryKeyAttribute : Attribute
    {
        public PrimaryKeyAttribute()
        {
        }
    }

    public class AutoIncrementAttribute : Attribute
    {
        public AutoIncrementAttribute()
        {
        }
    }

    public class IndexedAttribute : Attribute
    {
        public IndexedAttribute()
        {
        }
    }

    public class IgnoreAttribute : Attribute
    {
        public IgnoreAttribute()
        {
        }
    }

}
