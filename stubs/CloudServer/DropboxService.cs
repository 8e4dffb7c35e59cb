// Stand-in for Dropbox's API v1 (2012-2013): OAuth 1 request and access tokens with PLAINTEXT
// signatures (api.dropbox.com/1/oauth), the authorize page (www.dropbox.com), account/info,
// metadata, fileops/create_folder and uploads by POST to the content server
// (api-content.dropbox.com/1/files). Folders and files live in the Store; paths are matched
// without regard to case, as Dropbox did. Tokens never expire.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CloudServer
{
    /// <summary>
    /// Registers handlers for the OAuth 1 token steps, account info, metadata listing, folder
    /// creation and file upload. Each handler checks the OAuth header through Signed before it
    /// reads or changes the per-user node tree in the store's dropbox data.
    /// </summary>
    public static class DropboxService
    {
        private const string AppKey = "YOUR_DROPBOX_APP_KEY";
        private const string AppSecret = "YOUR_DROPBOX_APP_SECRET";
        private const string Uid = "12345678";
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Register(Server s)
        {
            ServiceData data = s.Store["dropbox"];

            s.On("api.dropbox.com", "POST", "/1/oauth/request_token", call =>
            {
                if (Signed(data, call, "") == null)
                    return;
                Grant grant = data.Issue("request", null);
                s.Store.Save();
                call.Reply(200, "text/plain", "oauth_token_secret=" + grant.Secret + "&oauth_token=" + grant.Token);
            });

            // GET shows the page (approved at once here); its Allow and Deny buttons POST back.
            s.On("www.dropbox.com", "*", "/1/oauth/authorize", call =>
            {
                Grant grant = data.Find("request", call.Param("oauth_token") ?? "");
                string callback = call.Param("oauth_callback");
                if (grant == null)
                {
                    call.Reply(400, "text/html", "<html><body>This request token is not valid.</body></html>");
                    return;
                }
                string back = callback == null ? null : callback + (callback.Contains("?") ? "&" : "?");
                if (call.Param("choice") == "deny")
                {
                    if (back != null)
                        call.Redirect(back + "not_approved=true");
                    else
                        call.Reply(200, "text/html", "<html><body>The app was not allowed.</body></html>");
                    return;
                }
                grant.User = Uid;
                s.Store.Save();
                if (back != null)
                    call.Redirect(back + "uid=" + Uid + "&oauth_token=" + grant.Token);
                else
                    call.Reply(200, "text/html", "<html><body>Success! You may close this window.</body></html>");
            });

            s.On("api.dropbox.com", "POST", "/1/oauth/access_token", call =>
            {
                Grant request = Signed(data, call, "request");
                if (request == null)
                    return;
                if (request.User == null)
                {
                    call.Json(403, Error("Request token has not been authorized."));
                    return;
                }
                data.Grants.Remove(request);
                Grant access = data.Issue("access", request.User);
                s.Store.Save();
                call.Reply(200, "text/plain", "oauth_token_secret=" + access.Secret + "&oauth_token=" + access.Token + "&uid=" + access.User);
            });

            // Apart from the summed file sizes in normal, the profile and the 2 GB quota are fixed
            // values, unlike Dropbox, which reports the signed-in account's own.
            s.On("api.dropbox.com", "GET", "/1/account/info", call =>
            {
                Grant access = Signed(data, call, "access");
                if (access == null)
                    return;
                long used = data.Nodes.Where(n => n.User == access.User && !n.IsFolder).Sum(n => n.Size);
                call.Json(200, JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    { "referral_link", "https://www.dropbox.com/referrals/r1a2n3d4m5s6t7" },
                    { "display_name", "Photo Owner" },
                    { "uid", long.Parse(access.User) },
                    { "country", "US" },
                    { "email", "owner@example.com" },
                    { "quota_info", new Dictionary<string, long> { { "shared", 0 }, { "quota", 2147483648 }, { "normal", used } } }
                }, Plain));
            });

            s.On("api.dropbox.com", "GET", "/1/metadata/dropbox(?<path>/.*)", call =>
            {
                Grant access = Signed(data, call, "access");
                if (access == null)
                    return;
                string path = Uri.UnescapeDataString(call.Route["path"]);
                Node node = Resolve(data, access.User, path);
                if (node == null)
                {
                    call.Json(404, Error("Path '" + path + "' not found"));
                    return;
                }
                Dictionary<string, object> meta = Metadata(data, node);
                if (node.IsFolder && call.Query["list"] != "false")
                    meta["contents"] = data.Children(node.Id).OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase).Select(n => Metadata(data, n)).ToList();
                call.Json(200, JsonSerializer.Serialize(meta, Plain));
            });

            s.On("api.dropbox.com", "POST", "/1/fileops/create_folder", call =>
            {
                Grant access = Signed(data, call, "access");
                if (access == null)
                    return;
                string path = "/" + (call.Form["path"] ?? "").Trim('/');
                int cut = path.LastIndexOf('/');
                Node parent = Resolve(data, access.User, cut == 0 ? "/" : path.Substring(0, cut));
                if (call.Form["root"] != "dropbox" && call.Form["root"] != "sandbox" || path == "/" || parent == null || !parent.IsFolder)
                {
                    call.Json(parent == null ? 404 : 400, Error("Path '" + path + "' not found or not valid"));
                    return;
                }
                if (Resolve(data, access.User, path) != null)
                {
                    call.Json(403, Error("There is already a folder at the given destination " + path));
                    return;
                }
                Node folder = data.Add(new Node { ParentId = parent.Id, Name = path.Substring(cut + 1), IsFolder = true, User = access.User });
                s.Store.Save();
                call.Json(200, JsonSerializer.Serialize(Metadata(data, folder), Plain));
            });

            s.On("api-content.dropbox.com", "POST", "/1/files/dropbox(?<path>/.*)", call =>
            {
                Grant access = Signed(data, call, "access");
                if (access == null)
                    return;
                string path = Uri.UnescapeDataString(call.Route["path"]);
                Node folder = Resolve(data, access.User, path);
                Part part;
                call.Multipart().TryGetValue("file", out part);
                byte[] bytes = part == null ? null : part.Data;
                string fileName = call.Query["file"] ?? (part == null ? null : part.FileName);
                if (bytes == null || string.IsNullOrEmpty(fileName))
                {
                    call.Json(400, Error("Expected a multipart/form-data body with a 'file' part"));
                    return;
                }
                if (folder == null || !folder.IsFolder)
                {
                    call.Json(404, Error("Path '" + path + "' not found"));
                    return;
                }
                // overwrite defaults to true: a file of the same name is replaced.
                Node old = data.Children(folder.Id).FirstOrDefault(n => string.Equals(n.Name, fileName, StringComparison.OrdinalIgnoreCase));
                // The overwrite parameter is never read, so the file is replaced even when a
                // client passes overwrite=false. For that case Dropbox kept both files by renaming
                // the new one.
                if (old != null)
                    data.Nodes.Remove(old);
                Node file = data.Add(new Node { ParentId = folder.Id, Name = fileName, Size = bytes.Length, Blob = s.Store.SaveBlob(bytes), User = access.User });
                s.Store.Save();
                call.Json(200, JsonSerializer.Serialize(Metadata(data, file), Plain));
            });
        }

        private static string Error(string message)
        {
            return JsonSerializer.Serialize(new Dictionary<string, string> { { "error", message } }, Plain);
        }

        /// <summary>
        /// Checks the OAuth header: the app key, the token of the kind asked for ("" for none)
        /// and the PLAINTEXT signature "appsecret&amp;tokensecret". Answers the failure itself and
        /// gives null; else the token's grant (or an empty one when no token is asked for).
        /// </summary>
        private static Grant Signed(ServiceData data, Call call, string kind)
        {
            Dictionary<string, string> oauth = new Dictionary<string, string>();
            string header = call.Headers["Authorization"] ?? "";
            if (header.StartsWith("OAuth ", StringComparison.Ordinal))
            {
                foreach (string part in header.Substring(6).Split(','))
                {
                    string[] pair = part.Trim().Split(new[] { '=' }, 2);
                    if (pair.Length == 2)
                        oauth[pair[0]] = Uri.UnescapeDataString(pair[1].Trim('"'));
                }
            }
            string value;
            if (!oauth.TryGetValue("oauth_consumer_key", out value) || value != AppKey)
            {
                call.Json(401, Error("Unauthorized"));
                return null;
            }
            Grant grant = new Grant { Secret = "" };
            if (kind != "")
            {
                grant = oauth.TryGetValue("oauth_token", out value) ? data.Find(kind, value) : null;
                if (grant == null)
                {
                    call.Json(401, Error("Token is invalid."));
                    return null;
                }
            }
            // Only the PLAINTEXT method is checked: a request signed with HMAC-SHA1, which
            // Dropbox's OAuth 1 endpoints also accepted, fails here with Invalid signature.
            string expected = Uri.EscapeDataString(AppSecret) + "&" + Uri.EscapeDataString(grant.Secret);
            if (!oauth.TryGetValue("oauth_signature", out value) || value != expected)
            {
                call.Json(401, Error("Invalid signature."));
                return null;
            }
            return grant;
        }

        /// <summary>The user's node at the path ("/" = the user's root, made on first use).</summary>
        private static Node Resolve(ServiceData data, string user, string path)
        {
            Node node = data.Nodes.FirstOrDefault(n => n.User == user && n.ParentId == null);
            if (node == null)
                node = data.Add(new Node { Name = "", IsFolder = true, User = user });
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node = data.Children(node.Id).FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
                if (node == null)
                    return null;
            }
            return node;
        }

        private static string PathOf(ServiceData data, Node node)
        {
            string path = "";
            for (; node.ParentId != null; node = data.Find(node.ParentId))
                path = "/" + node.Name + path;
            return path == "" ? "/" : path;
        }

        private static Dictionary<string, object> Metadata(ServiceData data, Node node)
        {
            // Every file is described as a JPEG picture with a thumbnail, and revision stays 1.
            // Dropbox derived mime_type, icon and thumb_exists from the file and raised the
            // revision on each change.
            Dictionary<string, object> meta = new Dictionary<string, object>
            {
                { "size", Size(node.Size) },
                { "rev", node.Id + "0000000" },
                { "revision", 1 },
                { "thumb_exists", !node.IsFolder },
                { "bytes", node.Size },
                { "modified", node.Modified.ToUniversalTime().ToString("ddd, dd MMM yyyy HH:mm:ss +0000", CultureInfo.InvariantCulture) },
                { "path", PathOf(data, node) },
                { "is_dir", node.IsFolder },
                { "icon", node.IsFolder ? "folder" : "page_white_picture" },
                { "root", "dropbox" }
            };
            if (!node.IsFolder)
                meta["mime_type"] = "image/jpeg";
            return meta;
        }

        private static string Size(long bytes)
        {
            if (bytes < 1024)
                return bytes + " bytes";
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
            return (bytes / 1048576.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
