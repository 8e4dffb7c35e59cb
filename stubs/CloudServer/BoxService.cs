// Stand-in for Box (2012-2013) as BoxProvider calls it: the v1 REST API of www.box.com (get_ticket,
// get_auth_token with the XML user), the sign-in page for a ticket, and the v2 JSON API of
// api.box.com (folder objects, folder creation, uploads to files/content) authorised with
// "BoxAuth api_key=...&auth_token=...". One user; its root folder "0" ("All Files") always exists.
// Auth tokens do not expire.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

namespace CloudServer
{
    public static class BoxService
    {
        private const string Web = "www.box.com";
        private const string Api = "api.box.com";
        /// <summary>The callback address registered for the app; the sign-in page returns there.</summary>
        private const string Callback = "http://localhost/";
        private const string UserId = "181757";
        private const string Login = "photo2cloud@example.com";
        private const long Quota = 5368709120;

        public static void Register(Server s)
        {
            s.On(Web, "GET", "/api/1\\.0/rest", call => Rest(s, call));
            s.On(Web, "*", "/api/1\\.0/auth/(?<ticket>[^/]+)", call => SignIn(s, call));
            s.On(Api, "GET", "/2\\.0/folders/(?<id>[^/]+)", call => GetFolder(s, call));
            s.On(Api, "POST", "/2\\.0/folders", call => CreateFolder(s, call));
            s.On(Api, "POST", "/2\\.0/files/content", call => Upload(s, call));
        }

        /// <summary>The service's data, with the user's root folder made on first use.</summary>
        private static ServiceData Data(Server s)
        {
            ServiceData data = s.Store["box"];
            if (data.Find("0") == null)
            {
                data.Add(new Node { Id = "0", Name = "All Files", IsFolder = true, User = UserId });
                s.Store.Save();
            }
            return data;
        }

        private static void Xml(Call call, string status, string inner = "")
        {
            call.Reply(200, "text/xml", "<?xml version='1.0' encoding='UTF-8' ?><response><status>" + status + "</status>" + inner + "</response>");
        }

        private static void Rest(Server s, Call call)
        {
            ServiceData data = Data(s);
            if (string.IsNullOrEmpty(call.Query["api_key"]))
            {
                Xml(call, "application_restricted");
                return;
            }
            switch (call.Query["action"])
            {
                case "get_ticket":
                    Xml(call, "get_ticket_ok", "<ticket>" + data.Issue("ticket", null, TimeSpan.FromMinutes(10)).Token + "</ticket>");
                    s.Store.Save();
                    return;
                case "get_auth_token":
                    Grant ticket = data.Find("ticket", call.Query["ticket"] ?? "");
                    if (ticket == null || ticket.User == null)
                    {
                        Xml(call, "not_logged_in");
                        return;
                    }
                    long used = data.Nodes.Where(n => n.User == ticket.User && !n.IsFolder).Sum(n => n.Size);
                    Xml(call, "get_auth_token_ok", "<auth_token>" + ticket.Extra["auth_token"] + "</auth_token><user><login>" + Login
                        + "</login><email>" + Login + "</email><access_id>" + ticket.User + "</access_id><user_id>" + ticket.User
                        + "</user_id><space_amount>" + Quota + "</space_amount><space_used>" + used + "</space_used><max_upload_size>"
                        + 26214400 + "</max_upload_size></user>");
                    return;
                default:
                    Xml(call, "wrong_input");
                    return;
            }
        }

        /// <summary>
        /// The sign-in page approves at once: the ticket is bound to the user and given an auth
        /// token, and the browser goes back to the registered callback with both.
        /// </summary>
        private static void SignIn(Server s, Call call)
        {
            Grant ticket = Data(s).Find("ticket", call.Route["ticket"]);
            if (ticket == null)
            {
                call.Reply(404, "text/html", "<html><body>This ticket is not valid or has expired.</body></html>");
                return;
            }
            if (call.Param("choice") == "deny")
            {
                call.Redirect(Callback + "?error=access_denied");
                return;
            }
            ticket.User = UserId;
            ticket.Extra["auth_token"] = Data(s).Issue("access", UserId).Token;
            s.Store.Save();
            call.Redirect(Callback + "?ticket=" + ticket.Token + "&auth_token=" + ticket.Extra["auth_token"]);
        }

        private static void Error(Call call, int status, string code, string message)
        {
            call.Json(status, JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["type"] = "error", ["status"] = status, ["code"] = code,
                ["help_url"] = "http://developers.box.com/docs/#errors", ["message"] = message,
                ["request_id"] = Guid.NewGuid().ToString("N").Substring(0, 12)
            }));
        }

        /// <summary>The user of the BoxAuth header's auth token, or null after a 401 answer.</summary>
        private static string User(Server s, Call call)
        {
            string header = call.Headers["Authorization"] ?? "";
            string token = header.StartsWith("BoxAuth ") ? HttpUtility.ParseQueryString(header.Substring(8))["auth_token"] : null;
            Grant grant = token == null ? null : Data(s).Find("access", token);
            if (grant == null)
                Error(call, 401, "unauthorized", "Unauthorized");
            return grant == null ? null : grant.User;
        }

        private static Node OwnFolder(Server s, string id, string user)
        {
            Node node = Data(s).Find(id ?? "");
            return node != null && node.IsFolder && node.User == user ? node : null;
        }

        private static string Date(DateTime time)
        {
            return DateTime.SpecifyKind(time, DateTimeKind.Utc).ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'");
        }

        private static Dictionary<string, object> Mini(Node n)
        {
            // Every item gets sequence_id and etag "0" in this stub and keeps them when it
            // changes, whereas Box changes both values when the item is modified.
            var o = new Dictionary<string, object> { ["type"] = n.IsFolder ? "folder" : "file", ["id"] = n.Id, ["sequence_id"] = "0", ["etag"] = "0" };
            if (!n.IsFolder)
                o["sha1"] = n.Extra.TryGetValue("sha1", out string sha1) ? sha1 : "";
            o["name"] = n.Name;
            return o;
        }

        private static Dictionary<string, object> Full(ServiceData data, Node n)
        {
            Dictionary<string, object> o = Mini(n);
            Node parent = n.ParentId == null ? null : data.Find(n.ParentId);
            // created_at here is the node's Modified time, the same as modified_at, whereas Box
            // keeps the creation time apart from the time of the last change.
            o["created_at"] = Date(n.Modified);
            o["modified_at"] = Date(n.Modified);
            o["size"] = n.IsFolder ? Descendants(data, n.Id).Sum(c => c.Size) : n.Size;
            o["parent"] = parent == null ? null : Mini(parent);
            if (n.IsFolder)
            {
                List<Node> entries = data.Children(n.Id).OrderBy(c => !c.IsFolder).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
                // The collection lists every child in this stub while it reports offset 0 and
                // limit 100, whereas Box returns only one page of at most the limit, so a folder
                // with more than 100 entries shows all of them here.
                o["item_collection"] = new Dictionary<string, object>
                {
                    ["total_count"] = entries.Count, ["entries"] = entries.Select(Mini).ToList(), ["offset"] = "0", ["limit"] = "100"
                };
            }
            return o;
        }

        private static IEnumerable<Node> Descendants(ServiceData data, string id)
        {
            return data.Children(id).SelectMany(c => new[] { c }.Concat(Descendants(data, c.Id)));
        }

        private static bool NameInUse(ServiceData data, string parentId, string name)
        {
            return data.Children(parentId).Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static void GetFolder(Server s, Call call)
        {
            string user = User(s, call);
            if (user == null)
                return;
            Node folder = OwnFolder(s, call.Route["id"], user);
            if (folder == null)
                Error(call, 404, "not_found", "Not Found");
            else
                call.Json(200, JsonSerializer.Serialize(Full(Data(s), folder)));
        }

        private static void CreateFolder(Server s, Call call)
        {
            string user = User(s, call);
            if (user == null)
                return;
            string name, parentId;
            try
            {
                JsonElement body = JsonDocument.Parse(call.BodyText).RootElement;
                name = body.GetProperty("name").GetString();
                parentId = body.GetProperty("parent").GetProperty("id").GetString();
            }
            catch (Exception)
            {
                Error(call, 400, "bad_request", "Could not parse JSON");
                return;
            }
            ServiceData data = Data(s);
            if (OwnFolder(s, parentId, user) == null)
                Error(call, 404, "not_found", "Not Found");
            else if (string.IsNullOrWhiteSpace(name))
                Error(call, 400, "bad_request", "Bad Request");
            else if (NameInUse(data, parentId, name))
                Error(call, 409, "item_name_in_use", "Item with the same name already exists");
            else
            {
                Node folder = data.Add(new Node { ParentId = parentId, Name = name, IsFolder = true, User = user });
                s.Store.Save();
                call.Json(201, JsonSerializer.Serialize(Full(data, folder)));
            }
        }

        /// <summary>
        /// A multipart form with folder_id and the file (field "filename"); answers 201 with the
        /// new file in a collection.
        /// </summary>
        private static void Upload(Server s, Call call)
        {
            string user = User(s, call);
            if (user == null)
                return;
            Dictionary<string, Part> form = call.Multipart();
            Part file = form.Values.FirstOrDefault(p => p.FileName != null);
            if (file == null)
            {
                Error(call, 400, "bad_request", "No file was uploaded");
                return;
            }
            string folderId = form.ContainsKey("folder_id") ? Encoding.UTF8.GetString(form["folder_id"].Data) : null;
            ServiceData data = Data(s);
            if (OwnFolder(s, folderId, user) == null)
                Error(call, 404, "not_found", "Not Found");
            else if (NameInUse(data, folderId, file.FileName))
                Error(call, 409, "item_name_in_use", "Item with the same name already exists");
            else
            {
                Node node = new Node { ParentId = folderId, Name = file.FileName, Size = file.Data.Length, Blob = s.Store.SaveBlob(file.Data), User = user };
                node.Extra["sha1"] = Convert.ToHexString(SHA1.HashData(file.Data)).ToLowerInvariant();
                data.Add(node);
                s.Store.Save();
                call.Json(201, JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["total_count"] = 1, ["entries"] = new[] { Full(data, node) }
                }));
            }
        }
    }
}
