// Stand-in for the phone's IsolatedStorageSettings.ApplicationSettings: the application's key/value
// settings, kept in memory and written by Save() to a file in the isolated store, with the types of
// their values (bool, int, string, ...) kept across a restart. Loaded again when the store moves.
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageSettings
    {
        private static readonly object gate = new object();
        private static IsolatedStorageSettings current;

        private readonly string file;
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        private IsolatedStorageSettings(string file)
        {
            this.file = file;
            if (File.Exists(file))
            {
                using (FileStream stream = File.OpenRead(file))
                    values = (Dictionary<string, object>)Serializer().ReadObject(stream);
            }
        }

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (gate)
                {
                    string file = Path.Combine(IsolatedStorageFile.RootPath, "__ApplicationSettings");
                    if (current == null || current.file != file)
                        current = new IsolatedStorageSettings(file);
                    return current;
                }
            }
        }

        public bool Contains(string key)
        {
            lock (values)
                return values.ContainsKey(key);
        }

        public void Add(string key, object value)
        {
            lock (values)
                values.Add(key, value);
        }

        public object this[string key]
        {
            get { lock (values) return values[key]; }
            set { lock (values) values[key] = value; }
        }

        public void Save()
        {
            lock (values)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                using (FileStream stream = File.Create(file))
                    Serializer().WriteObject(stream, values);
            }
        }

        private static DataContractSerializer Serializer()
        {
            return new DataContractSerializer(typeof(Dictionary<string, object>));
        }
    }
}
