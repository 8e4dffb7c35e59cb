// Stand-in for the SQLite ORM that the phone app's DL/SQLite attributes belong to (a sqlite-net style
// connection: tables from entity classes, insert/update/delete by primary key, queries mapped to
// objects). Only what Photo2Cloud.DL.Photo2Cloud calls, over Microsoft.Data.Sqlite; values always go
// in as parameters. Relative database paths are resolved under the phone's isolated store.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace Photo2Cloud.DL.SQLite
{
    [AttributeUsage(AttributeTargets.Property)]
    public class CollationAttribute : Attribute
    {
        public string Value { get; private set; }

        public CollationAttribute(string collation)
        {
            Value = collation;
        }
    }

    /// <summary>The stored columns of an entity type: public read/write properties without [Ignore].</summary>
    internal class TableMapping
    {
        private static readonly Dictionary<Type, TableMapping> mappings = new Dictionary<Type, TableMapping>();

        public string TableName;
        public PropertyInfo[] Columns;
        public PropertyInfo PK;
        public bool AutoIncrement;

        public static TableMapping Get(Type type)
        {
            lock (mappings)
            {
                TableMapping map;
                if (!mappings.TryGetValue(type, out map))
                {
                    map = new TableMapping { TableName = type.Name };
                    map.Columns = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                        .Where(p => p.CanRead && p.CanWrite && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0
                                    && p.GetCustomAttribute<IgnoreAttribute>() == null)
                        .ToArray();
                    map.PK = map.Columns.FirstOrDefault(p => p.GetCustomAttribute<PrimaryKeyAttribute>() != null);
                    map.AutoIncrement = map.PK != null && map.PK.GetCustomAttribute<AutoIncrementAttribute>() != null;
                    mappings[type] = map;
                }
                return map;
            }
        }

        public static string SqlType(Type t)
        {
            if (t == typeof(string)) return "TEXT";
            if (t == typeof(int) || t == typeof(long) || t == typeof(bool) || t == typeof(DateTime)) return "INTEGER";
            // Only string, int, long, bool and DateTime properties get a column type in this stub,
            // and any other type throws; sqlite-net also maps types such as double, float, byte[],
            // Guid and enums.
            throw new NotSupportedException("Column type " + t.Name);
        }

        public static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is bool) return (bool)value ? 1L : 0L;
            if (value is DateTime) return ((DateTime)value).Ticks;
            return value;
        }

        public static object FromDb(object value, Type t)
        {
            if (value == null || value is DBNull) return t == typeof(string) ? null : Activator.CreateInstance(t);
            if (t == typeof(bool)) return Convert.ToInt64(value) != 0;
            if (t == typeof(DateTime)) return new DateTime(Convert.ToInt64(value));
            if (t == typeof(int)) return Convert.ToInt32(value);
            if (t == typeof(long)) return Convert.ToInt64(value);
            return Convert.ToString(value);
        }
    }

    public class SQLiteConnection : IDisposable
    {
        private readonly SqliteConnection connection;
        private SqliteTransaction transaction;

        public string DatabasePath { get; private set; }

        public SQLiteConnection(string databasePath)
        {
            DatabasePath = Path.IsPathRooted(databasePath) ? databasePath : Path.Combine(IsolatedStorageFile.RootPath, databasePath);
            connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString());
            connection.Open();
        }

        private SqliteCommand Command(string sql, object[] args)
        {
            SqliteCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = transaction;
            for (int i = 0; i < args.Length; i++)
                cmd.Parameters.AddWithValue("?" + (i + 1), TableMapping.ToDb(args[i]));
            return cmd;
        }

        /// <summary>Runs a statement whose parameters are written ?1, ?2 ... in the order of args.</summary>
        public int Execute(string query, params object[] args)
        {
            using (SqliteCommand cmd = Command(query, args))
                return cmd.ExecuteNonQuery();
        }

        public T ExecuteScalar<T>(string query, params object[] args)
        {
            using (SqliteCommand cmd = Command(query, args))
                return (T)TableMapping.FromDb(cmd.ExecuteScalar(), typeof(T));
        }

        /// <summary>Maps each result row to a new T by column name; columns without a property are skipped.</summary>
        public List<T> Query<T>(string query, params object[] args) where T : new()
        {
            TableMapping map = TableMapping.Get(typeof(T));
            List<T> result = new List<T>();
            using (SqliteCommand cmd = Command(query, args))
            using (SqliteDataReader reader = cmd.ExecuteReader())
            {
                PropertyInfo[] props = new PropertyInfo[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                    props[i] = map.Columns.FirstOrDefault(p => string.Equals(p.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                while (reader.Read())
                {
                    T item = new T();
                    for (int i = 0; i < props.Length; i++)
                        if (props[i] != null)
                            props[i].SetValue(item, TableMapping.FromDb(reader.GetValue(i), props[i].PropertyType));
                    result.Add(item);
                }
            }
            return result;
        }

        public void CreateTable<T>()
        {
            TableMapping map = TableMapping.Get(typeof(T));
            string columns = string.Join(", ", map.Columns.Select(p =>
            {
                string col = "\"" + p.Name + "\" " + TableMapping.SqlType(p.PropertyType);
                if (p == map.PK) col += " PRIMARY KEY" + (map.AutoIncrement ? " AUTOINCREMENT" : "");
                CollationAttribute collation = p.GetCustomAttribute<CollationAttribute>();
                if (collation != null) col += " COLLATE " + collation.Value;
                return col;
            }));
            // A table that already exists is left as it is in this stub, so a property added to
            // the entity later gets no column; sqlite-net's CreateTable adds missing columns to an
            // existing table.
            Execute("CREATE TABLE IF NOT EXISTS \"" + map.TableName + "\" (" + columns + ")");
            foreach (PropertyInfo p in map.Columns.Where(c => c.GetCustomAttribute<IndexedAttribute>() != null))
                Execute("CREATE INDEX IF NOT EXISTS \"" + map.TableName + "_" + p.Name + "\" ON \"" + map.TableName + "\" (\"" + p.Name + "\")");
        }

        /// <summary>Inserts the row; an auto-increment key is left to the database and set on the object.</summary>
        public int Insert(object obj)
        {
            TableMapping map = TableMapping.Get(obj.GetType());
            PropertyInfo[] cols = map.Columns.Where(p => !(map.AutoIncrement && p == map.PK)).ToArray();
            int n = Execute("INSERT INTO \"" + map.TableName + "\" (" + string.Join(", ", cols.Select(p => "\"" + p.Name + "\"")) +
                            ") VALUES (" + string.Join(", ", cols.Select((p, i) => "?" + (i + 1))) + ")",
                            cols.Select(p => p.GetValue(obj)).ToArray());
            if (map.AutoIncrement)
                map.PK.SetValue(obj, (int)ExecuteScalar<long>("SELECT last_insert_rowid()"));
            return n;
        }

        public int Update(object obj)
        {
            TableMapping map = TableMapping.Get(obj.GetType());
            PropertyInfo[] cols = map.Columns.Where(p => p != map.PK).ToArray();
            object[] args = cols.Select(p => p.GetValue(obj)).Concat(new[] { map.PK.GetValue(obj) }).ToArray();
            return Execute("UPDATE \"" + map.TableName + "\" SET " + string.Join(", ", cols.Select((p, i) => "\"" + p.Name + "\" = ?" + (i + 1))) +
                           " WHERE \"" + map.PK.Name + "\" = ?" + args.Length, args);
        }

        public int Delete<T>(object primaryKey)
        {
            TableMapping map = TableMapping.Get(typeof(T));
            return Execute("DELETE FROM \"" + map.TableName + "\" WHERE \"" + map.PK.Name + "\" = ?1", primaryKey);
        }

        /// <summary>The row with that primary key, or null.</summary>
        public T Find<T>(object primaryKey) where T : new()
        {
            TableMapping map = TableMapping.Get(typeof(T));
            return Query<T>("SELECT * FROM \"" + map.TableName + "\" WHERE \"" + map.PK.Name + "\" = ?1", primaryKey).FirstOrDefault();
        }

        public void BeginTransaction()
        {
            transaction = connection.BeginTransaction();
        }

        public void Commit()
        {
            transaction.Commit();
            transaction.Dispose();
            transaction = null;
        }

        public void Dispose()
        {
            if (transaction != null)
                transaction.Dispose();
            connection.Dispose();
        }
    }
}
