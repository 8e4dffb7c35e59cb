// Stand-in for the cloud services' storage: what each service holds (folders, uploaded files and
// the grants it has given), kept in a folder so that it outlives a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace CloudServer
{
    public sealed class Store
    {
        private string folder;

        public Dictionary<string, ServiceData> Services { get; set; } = new Dictionary<string, ServiceData>();

        public static Store Open(string folder)
        {
            Directory.CreateDirectory(Path.Combine(folder, "blobs"));
            string file = Path.Combine(folder, "store.json");
            Store store = File.Exists(file) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(file)) : new Store();
            store.folder = folder;
            return store;
        }

        /// <summary>The data of one service ("box", "dropbox", ...), made on first use.</summary>
        public ServiceData this[string service]
        {
            get
            {
                ServiceData data;
                if (!Services.TryGetValue(service, out data))
                    Services[service] = data = new ServiceData();
                return data;
            }
        }

        public void Save()
        {
            File.WriteAllText(Path.Combine(folder, "store.json"), JsonSerializer.Serialize(this));
        }

        /// <summary>Keeps an uploaded file's bytes and returns the name to read them back by.</summary>
        public string SaveBlob(byte[] data)
        {
            string name = Guid.NewGuid().ToString("N");
            File.WriteAllBytes(Path.Combine(folder, "blobs", name), data);
            return name;
        }

        public byte[] ReadBlob(string name)
        {
            return File.ReadAllBytes(Path.Combine(folder, "blobs", name));
        }
    }

    public sealed class ServiceData
    {
        public List<Node> Nodes { get; set; } = new List<Node>();
        public List<Grant> Grants { get; set; } = new List<Grant>();
        public int NextId { get; set; } = 1000;

        public string NewId()
        {
            return (NextId++).ToString();
        }

        public Node Find(string id)
        {
            return Nodes.FirstOrDefault(n => n.Id == id);
        }

        public IEnumerable<Node> Children(string parentId)
        {
            return Nodes.Where(n => n.ParentId == parentId);
        }

        public Node Add(Node node)
        {
            if (node.Id == null)
                node.Id = NewId();
            if (node.Modified == default(DateTime))
                node.Modified = DateTime.UtcNow;
            Nodes.Add(node);
            return node;
        }

        /// <summary>
        /// Gives a new grant of the kind ("code", "access", "refresh", "request", "ticket", "frob"),
        /// with a random token (and secret), living for the given time or for ever.
        /// </summary>
        public Grant Issue(string kind, string user, TimeSpan? life = null)
        {
            Grant grant = new Grant
            {
                Kind = kind,
                User = user,
                Token = Guid.NewGuid().ToString("N"),
                Secret = Guid.NewGuid().ToString("N").Substring(0, 16),
                Expires = life.HasValue ? DateTime.UtcNow + life.Value : (DateTime?)null
            };
            Grants.Add(grant);
            return grant;
        }

        /// <summary>The grant of that kind with that token, or null when unknown or expired.</summary>
        public Grant Find(string kind, string token)
        {
            return Grants.FirstOrDefault(g => g.Kind == kind && g.Token == token && (g.Expires == null || g.Expires > DateTime.UtcNow));
        }
    }

    /// <summary>A folder or a stored file.</summary>
    public sealed class Node
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
        public DateTime Modified { get; set; }
        public string Blob { get; set; }
        public string User { get; set; }
        public Dictionary<string, string> Extra { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>Something the service handed out: a code, request token, access token, ticket or frob.</summary>
    public sealed class Grant
    {
        public string Kind { get; set; }
        public string Token { get; set; }
        public string Secret { get; set; }
        public string User { get; set; }
        public DateTime? Expires { get; set; }
        public Dictionary<string, string> Extra { get; set; } = new Dictionary<string, string>();
    }
}
