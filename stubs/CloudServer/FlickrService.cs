// Stand-in for Flickr (2012-2013) with its old authentication API: the mobile sign-in page of a
// registered application (m.flickr.com/auth-ID), which sends the browser to the application's
// callback with a frob; the REST API (api.flickr.com/services/rest, format=json) with every call
// signed by api_sig; and the upload endpoint (api.flickr.com/services/upload, signed multipart
// POST, XML answer). Errors come with status 200 and stat "fail", as Flickr answered them. Tokens
// never expire. Photos, sets (with their photos) and collections live in the Store.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CloudServer
{
    /// <summary>
    /// Registers the sign-in page, a REST dispatcher and the upload handler, and every REST and
    /// upload call first passes Check on its merged parameters. getToken trades a frob for a token,
    /// and the other methods look up that token's user and read or add nodes kept as photos, sets
    /// and collections.
    /// </summary>
    public static class FlickrService
    {
        private const string AppKey = "YOUR_FLICKR_APP_KEY";
        private const string Secret = "YOUR_FLICKR_SECRET";
        private const string Callback = "http://localhost/";
        private const string Nsid = "35468159852@N01";
        private const string UserName = "photo2cloud";

        public static void Register(Server s)
        {
            ServiceData data = s.Store["flickr"];

            // The registered application's sign-in page: approved at once, back to its callback.
            s.On("m.flickr.com", "*", "/auth-YOUR_FLICKR_AUTH_ID", call =>
            {
                if (call.Param("choice") == "deny")
                {
                    call.Redirect(Callback + "?error=access_denied");
                    return;
                }
                Grant frob = data.Issue("frob", Nsid, TimeSpan.FromMinutes(60));
                s.Store.Save();
                call.Redirect(Callback + "?frob=" + frob.Token);
            });

            s.On("api.flickr.com", "*", "/services/rest/?", call =>
            {
                NameValueCollection args = new NameValueCollection(call.Query);
                if (call.Method == "POST")
                    args.Add(call.Form);
                Dictionary<string, string> p = args.AllKeys.Where(k => k != null).ToDictionary(k => k, k => args[k]);
                string message;
                int code = Check(p, out message);
                if (code != 0)
                {
                    call.Json(200, Fail(code, message));
                    return;
                }
                string method = Get(p, "method");
                if (method == "flickr.auth.getToken")
                {
                    Grant frob = data.Find("frob", Get(p, "frob"));
                    if (frob == null)
                    {
                        call.Json(200, Fail(108, "Invalid frob"));
                        return;
                    }
                    data.Grants.Remove(frob);
                    Grant token = data.Issue("token", frob.User);
                    s.Store.Save();
                    call.Json(200, Ok("auth", new
                    {
                        token = new { _content = token.Token },
                        perms = new { _content = "write" },
                        user = new { nsid = frob.User, username = UserName, fullname = "Photo2Cloud User" }
                    }));
                    return;
                }
                Grant grant = data.Find("token", Get(p, "auth_token"));
                if (grant == null)
                {
                    call.Json(200, Fail(98, "Invalid auth token"));
                    return;
                }
                string user = grant.User;
                bool dates = Get(p, "extras").Contains("date_upload");
                List<Node> sets = data.Nodes.Where(n => n.User == user && Kind(n) == "set").ToList();
                IEnumerable<Node> photos = data.Nodes.Where(n => n.User == user && !n.IsFolder).OrderByDescending(n => n.Modified);
                Node set = sets.FirstOrDefault(n => n.Id == Get(p, "photoset_id"));
                switch (method)
                {
                    case "flickr.collections.getTree":
                        string id = Get(p, "collection_id");
                        Node asked = data.Nodes.FirstOrDefault(n => n.User == user && Kind(n) == "collection" && n.Id == id);
                        if (id != "" && id != "0" && asked == null)
                        {
                            call.Json(200, Fail(1, "Collection not found"));
                            return;
                        }
                        IEnumerable<Node> top = asked != null ? new[] { asked } : data.Children("0").Where(n => n.User == user && Kind(n) == "collection");
                        call.Json(200, Ok("collections", new { collection = top.Select(n => Collection(data, n)).ToList() }));
                        return;
                    case "flickr.photosets.getList":
                        call.Json(200, Ok("photosets", new { page = 1, pages = 1, perpage = sets.Count, total = sets.Count, photoset = sets.Select(n => SetInfo(n)).ToList() }));
                        return;
                    case "flickr.photos.getNotInSet":
                        List<string> inSets = sets.SelectMany(n => Members(n)).ToList();
                        call.Json(200, Ok("photos", Page(photos.Where(n => !inSets.Contains(n.Id)), p, dates)));
                        return;
                    case "flickr.people.getPhotos":
                        call.Json(200, Ok("photos", Page(photos, p, dates)));
                        return;
                    case "flickr.photosets.getInfo":
                    case "flickr.photosets.getPhotos":
                        if (set == null)
                        {
                            call.Json(200, Fail(1, "Photoset not found"));
                            return;
                        }
                        if (method == "flickr.photosets.getInfo")
                        {
                            call.Json(200, Ok("photoset", SetInfo(set)));
                            return;
                        }
                        Dictionary<string, object> page = Page(photos.Where(n => Members(set).Contains(n.Id)), p, dates);
                        page["id"] = set.Id;
                        page["primary"] = set.Extra["primary"];
                        page["owner"] = user;
                        call.Json(200, Ok("photoset", page));
                        return;
                    case "flickr.photosets.create":
                        Node primary = photos.FirstOrDefault(n => n.Id == Get(p, "primary_photo_id"));
                        if (Get(p, "title") == "")
                            call.Json(200, Fail(1, "No title specified"));
                        else if (primary == null)
                            call.Json(200, Fail(2, "Photo not found"));
                        else
                        {
                            Node created = data.Add(new Node { ParentId = "0", Name = Get(p, "title"), IsFolder = true, User = user });
                            created.Extra["kind"] = "set";
                            created.Extra["primary"] = primary.Id;
                            created.Extra["photos"] = primary.Id;
                            created.Extra["description"] = Get(p, "description");
                            s.Store.Save();
                            call.Json(200, Ok("photoset", new { id = created.Id, url = "http://www.flickr.com/photos/" + user + "/sets/" + created.Id + "/" }));
                        }
                        return;
                }
                // Only the methods above exist here; any other Flickr method, such as adding a
                // photo to a set, answers code 112.
                call.Json(200, Fail(112, "Method \"" + method + "\" not found"));
            });

            s.On("api.flickr.com", "POST", "/services/upload/?", call =>
            {
                Dictionary<string, Part> form = call.Multipart();
                Dictionary<string, string> p = form.Where(f => f.Key != "photo").ToDictionary(f => f.Key, f => Encoding.UTF8.GetString(f.Value.Data));
                string message;
                int code = Check(p, out message);
                Grant grant = data.Find("token", Get(p, "auth_token"));
                if (code == 0 && grant == null)
                {
                    code = 98;
                    message = "Invalid auth token";
                }
                else if (code == 0 && !form.ContainsKey("photo"))
                {
                    code = 2;
                    message = "No photo specified";
                }
                if (code != 0)
                    call.Reply(200, "text/xml", Rsp("fail", "<err code=\"" + code + "\" msg=\"" + message + "\" />"));
                else
                {
                    byte[] photo = form["photo"].Data;
                    // Of the upload arguments only title is read; description, tags and the
                    // privacy flags that Flickr also accepted are ignored.
                    Node node = data.Add(new Node { ParentId = "0", Name = Get(p, "title"), Size = photo.Length, Blob = s.Store.SaveBlob(photo), User = grant.User });
                    node.Extra["kind"] = "photo";
                    s.Store.Save();
                    call.Reply(200, "text/xml", Rsp("ok", "<photoid>" + node.Id + "</photoid>"));
                }
            });
        }

        private static string Get(Dictionary<string, string> p, string name)
        {
            string value;
            return p.TryGetValue(name, out value) && value != null ? value : "";
        }

        private static string Kind(Node n)
        {
            string kind;
            return n.Extra.TryGetValue("kind", out kind) ? kind : "";
        }

        private static string[] Members(Node set)
        {
            return set.Extra["photos"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Checks the key and the signature of a call: 0 when right, else Flickr's error code.</summary>
        private static int Check(Dictionary<string, string> p, out string message)
        {
            message = null;
            string text = Secret + string.Concat(p.Where(a => a.Key != "api_sig").OrderBy(a => a.Key, StringComparer.Ordinal).Select(a => a.Key + a.Value));
            if (Get(p, "api_key") != AppKey)
                message = "Invalid API Key (Key not found)";
            else if (Get(p, "api_sig") == "")
                message = "Missing signature";
            else if (string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2"))) != Get(p, "api_sig"))
                message = "Invalid signature";
            return message == null ? 0 : message.StartsWith("Invalid API") ? 100 : message.StartsWith("Missing") ? 97 : 96;
        }

        /// <summary>
        /// Answers are always bare JSON, while Flickr wrapped format=json answers in
        /// jsonFlickrApi(...) unless nojsoncallback=1 was sent.
        /// </summary>
        private static string Ok(string name, object value)
        {
            return JsonSerializer.Serialize(new Dictionary<string, object> { { name, value }, { "stat", "ok" } });
        }

        private static string Fail(int code, string message)
        {
            return JsonSerializer.Serialize(new { stat = "fail", code = code, message = message });
        }

        private static string Rsp(string stat, string inner)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\" ?>\n<rsp stat=\"" + stat + "\">\n" + inner + "\n</rsp>\n";
        }

        private static object SetInfo(Node set)
        {
            return new
            {
                id = set.Id,
                owner = set.User,
                primary = set.Extra["primary"],
                photos = Members(set).Length,
                title = new { _content = set.Name },
                description = new { _content = set.Extra["description"] }
            };
        }

        /// <summary>A collection of the tree: its child collections, or else its sets.</summary>
        private static Dictionary<string, object> Collection(ServiceData data, Node n)
        {
            var entry = new Dictionary<string, object> { { "id", n.Id }, { "title", n.Name }, { "description", "" }, { "iconlarge", "/images/collection_default_l.gif" }, { "iconsmall", "/images/collection_default_s.gif" } };
            List<Node> children = data.Children(n.Id).ToList();
            if (children.Any(c => Kind(c) == "collection"))
                entry["collection"] = children.Where(c => Kind(c) == "collection").Select(c => Collection(data, c)).ToList();
            else
                entry["set"] = children.Where(c => Kind(c) == "set").Select(c => new { id = c.Id, title = c.Name, description = c.Extra["description"] }).ToList();
            return entry;
        }

        /// <summary>The first page (per_page, 100 by default, 500 at most), newest first.</summary>
        private static Dictionary<string, object> Page(IEnumerable<Node> photos, Dictionary<string, string> p, bool dates)
        {
            // The page argument is not read, so later pages cannot be fetched, unlike Flickr,
            // which returns the page asked for.
            int perPage;
            if (!int.TryParse(Get(p, "per_page"), out perPage) || perPage < 1)
                perPage = 100;
            perPage = Math.Min(perPage, 500);
            List<Node> all = photos.ToList();
            return new Dictionary<string, object>
            {
                { "page", 1 },
                { "pages", Math.Max(1, (all.Count + perPage - 1) / perPage) },
                { "perpage", perPage },
                { "total", all.Count.ToString() },
                { "photo", all.Take(perPage).Select(n => Photo(n, dates)).ToList() }
            };
        }

        private static Dictionary<string, object> Photo(Node n, bool dates)
        {
            // Privacy flags are fixed at 0 and no secret, server or farm is given. Flickr returned
            // these fields for each photo, and clients used them to build image links.
            var photo = new Dictionary<string, object> { { "id", n.Id }, { "owner", n.User }, { "title", n.Name }, { "ispublic", 0 }, { "isfriend", 0 }, { "isfamily", 0 } };
            // Only the date_upload extra is honoured; Flickr returned each extra named.
            if (dates)
                photo["dateupload"] = new DateTimeOffset(DateTime.SpecifyKind(n.Modified, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString();
            return photo;
        }
    }
}
