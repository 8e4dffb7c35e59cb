// Stand-in for the Google services that the Picasa and Drive providers call: the OAuth 2 sign-in
// page and token endpoint (accounts.google.com), the profile (www.googleapis.com/oauth2/v1/userinfo),
// the Picasa Web Albums feeds (albums and photos as JSON-C, album creation and photo upload as
// Atom) and the Drive file listing, which the Drive provider reads in the same JSON-C form.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Web;

namespace CloudServer
{
    /// <summary>
    /// Registers the OAuth 2 sign-in and token handlers and the profile, listing, album-creation
    /// and upload handlers. Apart from the two OAuth handlers, each checks the token through
    /// Authorized and keeps albums and photos as nodes in the store's google data.
    /// </summary>
    public static class GoogleService
    {
        private const string User = "104000000000000000001";
        private const string Email = "photo.user@gmail.example";

        public static void Register(Server s)
        {
            s.On("accounts.google.com", "*", "/o/oauth2/auth", call => SignIn(s, call));
            s.On("accounts.google.com", "POST", "/o/oauth2/token", call => Token(s, call));
            s.On("www.googleapis.com", "GET", "/oauth2/v1/userinfo", call =>
            {
                if (Authorized(s, call) != null)
                    call.Json(200, JsonSerializer.Serialize(new { id = User, email = Email, verified_email = true, name = "Photo User", given_name = "Photo", family_name = "User", locale = "en" }));
            });
            s.On("picasaweb.google.com", "GET", "/data/feed/api/user/(?<user>[^/]+)", call => List(s, call, call.Route["user"]));
            s.On("picasaweb.google.com", "GET", "/data/feed/api/user/(?<user>[^/]+)/albumid/(?<album>[^/]+)", call => List(s, call, call.Route["album"]));
            s.On("www.googleapis.com", "GET", "/drive/v1/files/(?<id>[^/]+)", call => List(s, call, call.Route["id"]));
            s.On("picasaweb.google.com", "POST", "/data/feed/api/user/(?<user>[^/]+)", call => CreateAlbum(s, call));
            s.On("picasaweb.google.com", "POST", "/data/feed/api/user/(?<user>[^/]+)/albumid/(?<album>[^/]+)", call => Upload(s, call));
        }

        /// <summary>Approves at once and sends the browser back to redirect_uri with a code.</summary>
        private static void SignIn(Server s, Call call)
        {
            string back = call.Param("redirect_uri");
            if (call.Param("choice") == "deny")
            {
                call.Redirect(back + "?error=access_denied");
                return;
            }
            Grant code = s.Store["google"].Issue("code", User, TimeSpan.FromMinutes(10));
            code.Extra["redirect_uri"] = back;
            s.Store.Save();
            call.Redirect(back + "?code=" + code.Token);
        }

        private static void Token(Server s, Call call)
        {
            ServiceData google = s.Store["google"];
            Grant refresh;
            // Neither client_id nor client_secret is checked, where Google rejected a token
            // request from an unknown client.
            if (call.Param("grant_type") == "authorization_code")
            {
                Grant code = google.Find("code", call.Param("code"));
                if (code == null || code.Extra["redirect_uri"] != call.Param("redirect_uri"))
                {
                    call.Json(400, "{\"error\":\"invalid_grant\"}");
                    return;
                }
                google.Grants.Remove(code);
                refresh = google.Issue("refresh", code.User);
            }
            else
            {
                refresh = google.Find("refresh", call.Param("refresh_token"));
                if (refresh == null)
                {
                    call.Json(400, "{\"error\":\"invalid_grant\"}");
                    return;
                }
            }
            Grant access = google.Issue("access", refresh.User, TimeSpan.FromHours(1));
            s.Store.Save();
            // id_token is a random hex string, not the signed JWT Google issues.
            if (call.Param("grant_type") == "authorization_code")
                call.Json(200, JsonSerializer.Serialize(new { access_token = access.Token, token_type = "Bearer", expires_in = 3600, id_token = Guid.NewGuid().ToString("N"), refresh_token = refresh.Token }));
            else
                call.Json(200, JsonSerializer.Serialize(new { access_token = access.Token, token_type = "Bearer", expires_in = 3600 }));
        }

        /// <summary>The user of the "OAuth" or "Bearer" token, else a 401 as the service gave.</summary>
        private static string Authorized(Server s, Call call)
        {
            string header = call.Headers["Authorization"] ?? "";
            Grant access = s.Store["google"].Find("access", header.Substring(header.IndexOf(' ') + 1));
            if (access == null)
            {
                call.Reply(401, "text/html", "Token invalid - Invalid token: Token not found");
                return null;
            }
            return access.User;
        }

        /// <summary>The user's albums (folder = the user ID) or an album's photos, as JSON-C.</summary>
        private static void List(Server s, Call call, string folder)
        {
            string user = Authorized(s, call);
            if (user == null)
                return;
            ServiceData google = s.Store["google"];
            Node album = google.Find(folder);
            if (folder != user && (album == null || !album.IsFolder))
            {
                call.Reply(404, "text/plain", "No album found.");
                return;
            }
            // All children come back in one answer: start-index and max-results are not read,
            // unlike Picasa, which paged its feeds.
            var items = google.Children(folder).OrderBy(n => n.Name).Select(n => new
            {
                kind = n.IsFolder ? "album" : "photo",
                id = n.Id,
                title = n.Name,
                updated = n.Modified.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"),
                bytesUsed = (n.IsFolder ? google.Children(n.Id).Sum(c => c.Size) : n.Size).ToString(),
                numPhotos = google.Children(n.Id).Count(),
                access = n.Extra.ContainsKey("access") ? n.Extra["access"] : null
            }).ToList();
            call.Json(200, JsonSerializer.Serialize(new
            {
                apiVersion = "2.0",
                data = new { title = folder == user ? Email : album.Name, totalItems = items.Count, startIndex = 1, itemsPerPage = 1000, items }
            }));
        }

        private static void CreateAlbum(Server s, Call call)
        {
            string user = Authorized(s, call);
            if (user == null)
                return;
            var entry = System.Xml.Linq.XElement.Parse(call.BodyText);
            System.Xml.Linq.XNamespace atom = "http://www.w3.org/2005/Atom", photos = "http://schemas.google.com/photos/2007";
            Node album = s.Store["google"].Add(new Node { ParentId = user, Name = (string)entry.Element(atom + "title"), IsFolder = true, User = user });
            album.Extra["access"] = (string)entry.Element(photos + "access") ?? "public";
            s.Store.Save();
            call.Reply(201, "application/atom+xml", Entry(user, album));
        }

        private static void Upload(Server s, Call call)
        {
            string user = Authorized(s, call);
            if (user == null)
                return;
            Node album = s.Store["google"].Find(call.Route["album"]);
            if (album == null || !album.IsFolder)
            {
                call.Reply(404, "text/plain", "No album found.");
                return;
            }
            Node photo = s.Store["google"].Add(new Node
            {
                ParentId = album.Id,
                Name = HttpUtility.UrlDecode(call.Headers["Slug"] ?? "photo.jpg"),
                Size = call.Body.Length,
                Blob = s.Store.SaveBlob(call.Body),
                User = user
            });
            s.Store.Save();
            call.Reply(201, "application/atom+xml", Entry(user, photo));
        }

        private static string Entry(string user, Node node)
        {
            return "<entry xmlns='http://www.w3.org/2005/Atom' xmlns:gphoto='http://schemas.google.com/photos/2007'>"
                + "<id>https://picasaweb.google.com/data/entry/api/user/" + user + "/albumid/" + node.Id + "</id>"
                + "<title type='text'>" + WebUtility.HtmlEncode(node.Name) + "</title>"
                + "<gphoto:id>" + node.Id + "</gphoto:id></entry>";
        }
    }
}
