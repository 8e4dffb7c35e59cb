// Stand-in for SkyDrive through Live Connect (2012-2013): the OAuth 2 sign-in page and token
// endpoint of oauth.live.com (authorization code, refresh token; access tokens live an hour) and
// the REST API v5.0 of apis.live.net: "me", an entry by id ("me/skydrive" is the user's root),
// a folder's files, folder creation by POST {"name": ...} to the parent and uploads by multipart
// POST to a folder's files. Errors answer as the service did: {"error":{"code","message"}} from
// the API, {"error","error_description"} from the token endpoint.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CloudServer
{
    public static class SkyDriveService
    {
        /// <summary>
        /// Only this fixed client id and secret are accepted in this stub, whereas Live Connect
        /// checks them against the applications registered with it.
        /// </summary>
        private const string ClientId = "YOUR_SKYDRIVE_CLIENT_ID";
        private const string ClientSecret = "YOUR_SKYDRIVE_CLIENT_SECRET";
        private const string Desktop = "https://oauth.live.com/desktop";
        /// <summary>
        /// Every sign-in in this stub yields this one user, whereas Live Connect signs in whichever
        /// account the person enters.
        /// </summary>
        private const string User = "8c8ce076ca27823f";
        private const string UserName = "Live User";
        private const string Entry = "/v5\\.0/(?<id>me/skydrive|[^/]+)";
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        public static void Register(Server s)
        {
            ServiceData data = s.Store["skydrive"];
            if (data.Find("folder." + User) == null)
            {
                Add(data, new Node { Id = "folder." + User, Name = "SkyDrive", IsFolder = true, User = User });
                s.Store.Save();
            }

            s.On("oauth.live.com", "*", "/authorize", call =>
            {
                string back = call.Query["redirect_uri"] ?? Desktop;
                back += back.Contains("?") ? "&" : "?";
                if (call.Query["client_id"] != ClientId)
                    call.Redirect(back + "error=invalid_client&error_description=" + Uri.EscapeDataString("The client does not exist."));
                else if (call.Param("choice") == "deny")
                    call.Redirect(back + "error=access_denied&error_description=" + Uri.EscapeDataString("The user has denied access to the scope requested by the client application."));
                else
                {
                    // This stub hands out a code at once, with no sign-in or consent page as Live
                    // Connect shows. Refusal is imitated only by a "choice=deny" parameter.
                    Grant code = data.Issue("code", User, TimeSpan.FromMinutes(5));
                    code.Extra["redirect_uri"] = call.Query["redirect_uri"] ?? Desktop;
                    // The scope is only stored and echoed back by the token endpoint. No call in
                    // this stub checks it, unlike Live Connect, which limits access to the scopes
                    // granted.
                    code.Extra["scope"] = string.Join(" ", (call.Query["scope"] ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                    s.Store.Save();
                    call.Redirect(back + "code=" + code.Token);
                }
            });

            s.On("oauth.live.com", "POST", "/token", call =>
            {
                var form = call.Form;
                Grant from = null;
                if (form["client_id"] != ClientId || form["client_secret"] != ClientSecret)
                    TokenError(call, "invalid_client", "The client does not exist.");
                else if (form["grant_type"] == "authorization_code")
                {
                    from = data.Find("code", form["code"] ?? "");
                    if (from == null || from.Extra["redirect_uri"] != form["redirect_uri"])
                        TokenError(call, "invalid_grant", "The provided value for the input parameter 'code' is not valid.");
                    else
                        data.Grants.Remove(from);
                }
                else if (form["grant_type"] == "refresh_token")
                {
                    from = data.Find("refresh", form["refresh_token"] ?? "");
                    if (from == null)
                        TokenError(call, "invalid_grant", "The provided value for the input parameter 'refresh_token' is not valid.");
                }
                else
                    TokenError(call, "unsupported_grant_type", "The provided value for the input parameter 'grant_type' is not valid.");
                if (call.Answered)
                    return;

                Grant access = data.Issue("access", from.User, TimeSpan.FromHours(1));
                Grant refresh = data.Issue("refresh", from.User);
                refresh.Extra["scope"] = access.Extra["scope"] = from.Extra["scope"];
                s.Store.Save();
                Json(call, 200, new Dictionary<string, object> { ["token_type"] = "bearer", ["expires_in"] = 3600, ["scope"] = access.Extra["scope"], ["access_token"] = access.Token, ["refresh_token"] = refresh.Token });
            });

            s.On("apis.live.net", "GET", "/v5\\.0/me", call =>
            {
                string user = Caller(data, call);
                // This stub always answers with the same profile values instead of the signed-in
                // account's own data.
                if (user != null)
                    Json(call, 200, new Dictionary<string, object> { ["id"] = user, ["name"] = UserName, ["first_name"] = "Live", ["last_name"] = "User", ["link"] = "https://profile.live.com/", ["gender"] = null, ["locale"] = "en_US", ["updated_time"] = Time(DateTime.UtcNow) });
            });

            s.On("apis.live.net", "GET", Entry + "/files", call =>
            {
                Node folder = Folder(data, call);
                if (folder != null)
                    Json(call, 200, new Dictionary<string, object> { ["data"] = data.Children(folder.Id).Select(n => Describe(data, n)).ToList() });
            });

            s.On("apis.live.net", "GET", Entry, call =>
            {
                Node node = Find(data, call);
                if (node != null)
                    Json(call, 200, Describe(data, node));
            });

            s.On("apis.live.net", "POST", Entry, call =>
            {
                Node parent = Folder(data, call);
                if (parent == null)
                    return;
                string name = null;
                try { name = JsonDocument.Parse(call.BodyText).RootElement.GetProperty("name").GetString(); } catch { }
                if (string.IsNullOrEmpty(name))
                    ApiError(call, 400, "request_body_invalid", "The request entity body is missing the required parameter: 'name'.");
                else if (Named(data, parent, name) != null)
                    ApiError(call, 400, "resource_already_exists", "The resource couldn't be created because a resource named '" + name + "' already exists.");
                else
                {
                    Node folder = Add(data, new Node { Id = NewId(data, "folder", parent.User), ParentId = parent.Id, Name = name, IsFolder = true, User = parent.User });
                    s.Store.Save();
                    Json(call, 201, Describe(data, folder));
                }
            });

            s.On("apis.live.net", "POST", Entry + "/files", call =>
            {
                Node parent = Folder(data, call);
                if (parent == null)
                    return;
                // This stub takes the first part that carries a file name and ignores the part's
                // field name.
                Part upload = call.Multipart().Values.FirstOrDefault(part => part.FileName != null);
                if (upload == null)
                {
                    ApiError(call, 400, "request_body_invalid", "The request entity body isn't a valid multipart/form-data request with a file.");
                    return;
                }
                Node file = Named(data, parent, upload.FileName);
                if (file != null && file.IsFolder)
                {
                    ApiError(call, 400, "resource_already_exists", "The resource couldn't be created because a resource named '" + file.Name + "' already exists.");
                    return;
                }
                if (file == null)
                    file = Add(data, new Node { Id = NewId(data, "file", parent.User), ParentId = parent.Id, Name = upload.FileName, User = parent.User });
                byte[] bytes = upload.Data;
                file.Blob = s.Store.SaveBlob(bytes);
                file.Size = bytes.Length;
                file.Modified = DateTime.UtcNow;
                s.Store.Save();
                // The "source" address is built from the stored blob name under a fixed host name,
                // not from a download address issued by the service.
                Json(call, 201, new Dictionary<string, object> { ["id"] = file.Id, ["name"] = file.Name, ["source"] = "https://public.bay.livefilestore.com/" + file.Blob + "/" + Uri.EscapeDataString(file.Name) });
            });
        }

        private static Node Add(ServiceData data, Node node)
        {
            node.Extra["created"] = Time(DateTime.UtcNow);
            return data.Add(node);
        }

        private static string NewId(ServiceData data, string kind, string user)
        {
            return kind + "." + user + "." + user.ToUpperInvariant() + "!" + data.NewId();
        }

        private static string Time(DateTime utc)
        {
            return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'+0000'");
        }

        private static Node Named(ServiceData data, Node parent, string name)
        {
            return data.Children(parent.Id).FirstOrDefault(n => string.Equals(n.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The user that the request's Bearer token belongs to; else answers 401 and gives null.</summary>
        private static string Caller(ServiceData data, Call call)
        {
            string header = call.Headers["Authorization"] ?? "";
            string token = header.StartsWith("Bearer ") ? header.Substring(7) : "";
            Grant access = data.Find("access", token);
            if (access != null)
                return access.User;
            if (token == "")
                ApiError(call, 401, "request_token_missing", "This request requires an access token, but none was provided.");
            else if (data.Grants.Any(g => g.Kind == "access" && g.Token == token))
                ApiError(call, 401, "request_token_expired", "The provided access token has expired.");
            else
                ApiError(call, 401, "request_token_invalid", "The provided access token isn't valid.");
            return null;
        }

        /// <summary>The caller's entry named by the route's id; else answers 401 or 404 and gives null.</summary>
        private static Node Find(ServiceData data, Call call)
        {
            string user = Caller(data, call);
            if (user == null)
                return null;
            string id = Uri.UnescapeDataString(call.Route["id"]);
            Node node = data.Find(id == "me/skydrive" ? "folder." + user : id);
            if (node != null && node.User == user)
                return node;
            ApiError(call, 404, "resource_not_found", "The resource '" + id + "' doesn't exist.");
            return null;
        }

        private static Node Folder(ServiceData data, Call call)
        {
            Node node = Find(data, call);
            if (node != null && !node.IsFolder)
            {
                ApiError(call, 400, "request_url_invalid", "The URL contains the path 'files', which isn't supported for a file.");
                return null;
            }
            return node;
        }

        private static Dictionary<string, object> Describe(ServiceData data, Node n)
        {
            string api = "https://apis.live.net/v5.0/" + n.Id;
            var entry = new Dictionary<string, object>
            {
                ["id"] = n.Id,
                ["from"] = new Dictionary<string, object> { ["name"] = UserName, ["id"] = n.User },
                ["name"] = n.Name,
                ["description"] = null,
                ["parent_id"] = n.ParentId,
                ["size"] = Size(data, n),
                ["link"] = "https://skydrive.live.com/redir.aspx?resid=" + n.Id,
                ["type"] = n.IsFolder ? "folder" : Regex.IsMatch(n.Name, "\\.(jpe?g|png|gif|bmp)$", RegexOptions.IgnoreCase) ? "photo" : "file",
                ["created_time"] = n.Extra["created"],
                ["updated_time"] = Time(n.Modified),
                ["is_embeddable"] = true
            };
            if (n.IsFolder)
            {
                entry["count"] = data.Children(n.Id).Count();
                entry["upload_location"] = api + "/files/";
            }
            else
                entry["upload_location"] = api + "/content/";
            return entry;
        }

        private static long Size(ServiceData data, Node n)
        {
            return n.IsFolder ? data.Children(n.Id).Sum(c => Size(data, c)) : n.Size;
        }

        private static void Json(Call call, int status, object value)
        {
            call.Json(status, JsonSerializer.Serialize(value, Options));
        }

        private static void ApiError(Call call, int status, string code, string message)
        {
            Json(call, status, new Dictionary<string, object> { ["error"] = new Dictionary<string, object> { ["code"] = code, ["message"] = message } });
        }

        private static void TokenError(Call call, string error, string description)
        {
            Json(call, 400, new Dictionary<string, object> { ["error"] = error, ["error_description"] = description });
        }
    }
}
