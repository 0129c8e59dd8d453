// Stand-in for the project's servers: sign-in, cloud settings profiles, usage statistics, the
// update manifest and installer files. One small HTTP server on 127.0.0.1 that keeps everything
// in files of a data folder:
//   server.json         the one local user (login, organizations, service codes), statistics key,
//                       token lifetime; written with defaults on the first start
//   sessions.json       signed-in sessions (tokens); POST auth/desktop swaps a session's bearer
//                       for the site's session cookie
//   profiles/<id>.json  cloud profiles
//   statistics.jsonl    statistics rows, one per line
//   installers/<channel>/manifest.json and the files it names, served as they are
//   library/            the device library (007): users.json (token or signed-in login -> role), categories.json,
//                       vendors.json, descriptions.json, clipboardVersions.json (host version ->
//                       clipboard format), favorites.json (token -> device ids), devices/<id>.json,
//                       rst/<package id>/package.json (name, entity type, variants) and package.rst
//                       (the RST file: a zip holding parameters.json) for the warehouse (015) and
//                       the configurator (002)
//   export/ifc/         IFC export mapping files (003), served as they are
// Usage: mono LocalServer.exe <dataDir> [port]   (port defaults to 8790)
// The data folder that ships with it (stubs/Server/data, laid out by the build in build/server-data)
// holds a small library: the token of 007's seed settings and the local user, a category, a
// vendor, two devices and the RST package 3 (its package.rst/ folder is zipped into the file),
// and the IFC export mapping files (a type's IFC entity, a type's layer, no values).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LocalServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: LocalServer.exe <dataDir> [port]");
                return 2;
            }
            var server = new Server(Path.GetFullPath(args[0]));
            var prefix = $"http://127.0.0.1:{(args.Length > 1 ? int.Parse(args[1]) : 8790)}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"listening on {prefix}, data in {Path.GetFullPath(args[0])}");
            while (true)
                server.Handle(listener.GetContext());
        }
    }

    internal sealed class Reply
    {
        public int Status;
        public JToken Json;
        public string FilePath;
        public string Cookie;

        public static Reply Ok(JToken json, int status = 200) => new Reply { Status = status, Json = json };

        public static Reply Error(int status, string code, string message) =>
            new Reply { Status = status, Json = new JObject { ["error"] = code, ["message"] = message } };
    }

    internal sealed class Server
    {
        private readonly string dir;
        private readonly JObject config;
        private readonly HashSet<string> nonces = new HashSet<string>();

        public Server(string dataDir)
        {
            dir = dataDir;
            Directory.CreateDirectory(dir);
            var path = Path.Combine(dir, "server.json");
            if (!File.Exists(path))
            {
                File.WriteAllText(path, new JObject
                {
                    ["user"] = new JObject
                    {
                        ["login"] = "local",
                        ["displayName"] = "Локальный пользователь",
                        ["organizations"] = new JArray(new JObject
                        {
                            ["organizationId"] = Guid.NewGuid().ToString("D"),
                            ["name"] = "Локальная организация",
                            ["role"] = "owner",
                        }),
                        ["serviceCodes"] = new JArray(),
                    },
                    ["statApiKey"] = "YOUR_API_KEY",
                    ["tokenLifetimeMinutes"] = 60,
                }.ToString());
            }
            config = (JObject)Parse(File.ReadAllText(path));
        }

        private JObject User => (JObject)config["user"];

        private string Login => (string)User["login"];

        private static JToken Parse(string json) =>
            JsonConvert.DeserializeObject<JToken>(json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });

        private static string Now() => DateTime.UtcNow.ToString("o");

        public void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                reply = Route(req, body);
            }
            catch (Exception ex)
            {
                reply = Reply.Error(500, "server_error", ex.Message);
            }
            Console.WriteLine($"{req.HttpMethod} {req.RawUrl} -> {reply.Status}");

            var res = ctx.Response;
            res.StatusCode = reply.Status;
            if (reply.Cookie != null) res.AppendHeader("Set-Cookie", reply.Cookie);
            byte[] bytes = null;
            if (reply.FilePath != null)
            {
                res.ContentType = reply.FilePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "application/json" : "application/octet-stream";
                bytes = File.ReadAllBytes(reply.FilePath);
            }
            else if (reply.Json != null)
            {
                res.ContentType = "application/json; charset=utf-8";
                bytes = Encoding.UTF8.GetBytes(reply.Json.ToString(Formatting.None));
            }
            if (bytes != null)
            {
                res.ContentLength64 = bytes.Length;
                res.OutputStream.Write(bytes, 0, bytes.Length);
            }
            res.Close();
        }

        private Reply Route(HttpListenerRequest req, string body)
        {
            var method = req.HttpMethod.ToUpperInvariant();
            var seg = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var path = string.Join("/", seg);

            if (method == "GET" && path == "health") return Reply.Ok(new JObject { ["ok"] = true });
            if (method == "POST" && path == "auth/desktop/login") return SignIn();
            if (method == "POST" && path == "auth/refresh") return Refresh(body);
            if (method == "POST" && path == "auth/desktop") return SiteCookie(req);
            if (method == "GET" && path == "auth/me") return Me(req);
            if (method == "POST" && path == "auth/logout") return SignOut(req);
            if (method == "POST" && path == "statistic/stat/append") return StatAppend(req, body);
            if (method == "GET" && path == "statistic/stat/rows") return StatRows();
            if (method == "GET" && seg.Length >= 2 && seg[0] == "installers") return InstallerFile(seg.Skip(1).ToArray());
            if (seg.Length >= 5 && seg[0] == "api" && seg[1] == "plugin-settings" && seg[4] == "profiles")
            {
                if (seg.Length == 7 && seg[6] == "promote" && method == "POST")
                    return Promote(req, seg[2], seg[3], seg[5], body);
                if (seg.Length <= 6)
                    return Profiles(req, method, seg[2], seg[3], seg.Length == 6 ? seg[5] : null, body);
            }
            if (seg.Length >= 3 && seg[0] == "library" && seg[1] == "rst") return LibraryRst(method, seg.Skip(2).ToArray(), body);
            if (seg.Length >= 2 && seg[0] == "library") return Library(req, method, seg.Skip(1).ToArray(), body);
            if (seg.Length >= 2 && seg[0] == "editor") return Editor(method, seg.Skip(1).ToArray(), body);
            if (method == "GET" && seg.Length >= 3 && seg[0] == "export" && seg[1] == "ifc") return IfcMappingFile(seg.Skip(2).ToArray());
            return Reply.Error(404, "not_found", "No such endpoint");
        }

        // ---------------- sign-in ----------------

        private string SessionsPath => Path.Combine(dir, "sessions.json");

        private JArray LoadSessions() => File.Exists(SessionsPath) ? (JArray)Parse(File.ReadAllText(SessionsPath)) : new JArray();

        private void SaveSessions(JArray sessions) => File.WriteAllText(SessionsPath, sessions.ToString());

        private static string NewToken()
        {
            var bytes = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        private JObject IssueTokens(JArray sessions, string login)
        {
            var session = new JObject
            {
                ["login"] = login,
                ["accessToken"] = NewToken(),
                ["refreshToken"] = NewToken(),
                ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes((int?)config["tokenLifetimeMinutes"] ?? 60).ToUnixTimeSeconds(),
            };
            sessions.Add(session);
            SaveSessions(sessions);
            return (JObject)session.DeepClone();
        }

        /// <summary>The one configured local user is signed in.</summary>
        private Reply SignIn() => Reply.Ok(IssueTokens(LoadSessions(), Login));

        private Reply Refresh(string body)
        {
            var refreshToken = (string)(Parse(body) as JObject)?["refreshToken"];
            var sessions = LoadSessions();
            var old = sessions.FirstOrDefault(s => !string.IsNullOrEmpty(refreshToken) && (string)s["refreshToken"] == refreshToken);
            if (old == null) return Reply.Error(401, "unauthorized", "Unknown refresh token");
            old.Remove();
            return Reply.Ok(IssueTokens(sessions, (string)old["login"]));
        }

        /// <summary>Login of a valid bearer token, or null.</summary>
        private string Authenticate(HttpListenerRequest req)
        {
            var header = req.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            var token = header.Substring(7).Trim();
            var session = LoadSessions().FirstOrDefault(s => (string)s["accessToken"] == token);
            return session != null && (long)session["expiresAt"] > DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                ? (string)session["login"]
                : null;
        }

        /// <summary>The site's session cookie for a valid bearer: the session's access token</summary>
        private Reply SiteCookie(HttpListenerRequest req) => Authenticate(req) == null
            ? Reply.Error(401, "unauthorized", "Sign in first")
            : new Reply { Status = 204, Cookie = $"ziqqurat_session={req.Headers["Authorization"].Substring(7).Trim()}; Path=/; HttpOnly" };

        private Reply Me(HttpListenerRequest req)
        {
            if (Authenticate(req) == null) return Reply.Error(401, "unauthorized", "Sign in first");
            var me = (JObject)User.DeepClone();
            me["activeOrganizationId"] = me["activeOrganizationId"] ?? me["organizations"]?.FirstOrDefault()?["organizationId"];
            return Reply.Ok(me);
        }

        private Reply SignOut(HttpListenerRequest req)
        {
            var token = (req.Headers["Authorization"] ?? "").Replace("Bearer ", "").Trim();
            var sessions = LoadSessions();
            foreach (var s in sessions.Where(s => (string)s["accessToken"] == token).ToList()) s.Remove();
            SaveSessions(sessions);
            return new Reply { Status = 204 };
        }

        private bool IsMember(Guid orgId) =>
            User["organizations"]?.Any(o => Guid.TryParse((string)o["organizationId"], out var id) && id == orgId) == true;

        // ---------------- cloud profiles ----------------

        private string ProfilesDir => Path.Combine(dir, "profiles");

        private JObject LoadProfile(string id) =>
            Guid.TryParse(id, out var guid) && File.Exists(Path.Combine(ProfilesDir, guid.ToString("D") + ".json"))
                ? (JObject)Parse(File.ReadAllText(Path.Combine(ProfilesDir, guid.ToString("D") + ".json")))
                : null;

        private void SaveProfile(JObject record)
        {
            Directory.CreateDirectory(ProfilesDir);
            File.WriteAllText(Path.Combine(ProfilesDir, (string)record["id"] + ".json"), record.ToString());
        }

        private static JObject Summary(JObject record)
        {
            var summary = (JObject)record.DeepClone();
            summary.Remove("body");
            return summary;
        }

        private static Reply NotFound() => Reply.Error(404, "not_found", "Profile not found");

        /// <summary>Fields of a posted envelope written into a record, with a new etag.</summary>
        private static void Write(JObject record, JObject envelope)
        {
            record["displayName"] = (string)envelope["displayName"] ?? (string)record["displayName"] ?? "";
            record["profileKind"] = (string)envelope["profileKind"] ?? (string)record["profileKind"];
            record["schemaVersion"] = (int?)envelope["schemaVersion"] ?? (int?)record["schemaVersion"] ?? 1;
            record["formatVersion"] = (int?)envelope["formatVersion"] ?? 1;
            record["body"] = envelope["body"] as JObject ?? new JObject();
            record["etag"] = Guid.NewGuid().ToString("N");
            record["updatedAt"] = Now();
        }

        private Reply Profiles(HttpListenerRequest req, string method, string scope, string pluginId, string id, string body)
        {
            if (scope != "personal" && scope != "org" && scope != "community") return Reply.Error(404, "not_found", "Unknown scope");
            var login = Authenticate(req);
            if (login == null && !(scope == "community" && method == "GET")) return Reply.Error(401, "unauthorized", "Sign in first");
            Guid? orgId = Guid.TryParse(req.QueryString["orgId"], out var org) ? org : (Guid?)null;
            if (scope == "org" && (orgId == null || !IsMember(orgId.Value))) return Reply.Error(403, "forbidden", "Not a member of the organization");

            bool Visible(JObject r) =>
                (string)r["scope"] == scope && (string)r["pluginId"] == pluginId
                && (scope != "personal" || (string)r["ownerLogin"] == login)
                && (scope != "org" || (string)r["orgId"] == orgId?.ToString("D"));

            if (id == null)
            {
                if (method == "GET")
                {
                    var kind = req.QueryString["kind"];
                    var list = (Directory.Exists(ProfilesDir) ? Directory.GetFiles(ProfilesDir, "*.json") : Array.Empty<string>())
                        .Select(f => (JObject)Parse(File.ReadAllText(f)))
                        .Where(r => Visible(r) && (string.IsNullOrEmpty(kind) || (string)r["profileKind"] == kind))
                        .OrderByDescending(r => (string)r["updatedAt"], StringComparer.Ordinal)
                        .Select(Summary);
                    return Reply.Ok(new JArray(list));
                }
                if (method == "POST")
                {
                    var record = new JObject
                    {
                        ["id"] = Guid.NewGuid().ToString("D"),
                        ["scope"] = scope,
                        ["orgId"] = orgId?.ToString("D"),
                        ["pluginId"] = pluginId,
                        ["ownerLogin"] = login,
                        ["ownerDisplayName"] = (string)User["displayName"],
                        ["createdAt"] = Now(),
                    };
                    Write(record, Parse(body) as JObject ?? new JObject());
                    SaveProfile(record);
                    return Reply.Ok(record, 201);
                }
                return Reply.Error(405, "method_not_allowed", method);
            }

            var existing = LoadProfile(id);
            if (existing == null || !Visible(existing)) return NotFound();
            if (method == "GET") return Reply.Ok(existing);
            if (scope == "community" && (string)existing["ownerLogin"] != login) return Reply.Error(403, "forbidden", "Only the owner may change the profile");
            if (method == "PUT")
            {
                var ifMatch = (req.Headers["If-Match"] ?? "").Trim().Trim('"');
                if (ifMatch.Length > 0 && ifMatch != (string)existing["etag"]) return Reply.Error(412, "etag_mismatch", "Profile was changed by someone else");
                Write(existing, Parse(body) as JObject ?? new JObject());
                SaveProfile(existing);
                return Reply.Ok(existing);
            }
            if (method == "DELETE")
            {
                File.Delete(Path.Combine(ProfilesDir, (string)existing["id"] + ".json"));
                return new Reply { Status = 204 };
            }
            return Reply.Error(405, "method_not_allowed", method);
        }

        /// <summary>A personal profile copied (or moved) to an organization or the community.</summary>
        private Reply Promote(HttpListenerRequest req, string scope, string pluginId, string id, string body)
        {
            var login = Authenticate(req);
            if (login == null) return Reply.Error(401, "unauthorized", "Sign in first");
            var source = LoadProfile(id);
            if (scope != "personal" || source == null || (string)source["scope"] != "personal"
                || (string)source["pluginId"] != pluginId || (string)source["ownerLogin"] != login) return NotFound();
            var ifMatch = (req.Headers["If-Match"] ?? "").Trim().Trim('"');
            if (ifMatch.Length > 0 && ifMatch != (string)source["etag"]) return Reply.Error(412, "etag_mismatch", "Profile was changed by someone else");

            var request = Parse(body) as JObject ?? new JObject();
            var target = (string)request["target"];
            Guid? orgId = Guid.TryParse((string)request["orgId"], out var org) ? org : (Guid?)null;
            if (target != "org" && target != "community") return Reply.Error(400, "bad_request", "target must be org or community");
            if (target == "org" && (orgId == null || !IsMember(orgId.Value))) return Reply.Error(403, "forbidden", "Not a member of the organization");

            var copy = (JObject)source.DeepClone();
            copy["id"] = Guid.NewGuid().ToString("D");
            copy["scope"] = target;
            copy["orgId"] = target == "org" ? orgId?.ToString("D") : null;
            copy["createdAt"] = Now();
            copy["updatedAt"] = Now();
            copy["etag"] = Guid.NewGuid().ToString("N");
            SaveProfile(copy);
            if ((string)request["mode"] == "move") File.Delete(Path.Combine(ProfilesDir, (string)source["id"] + ".json"));
            return Reply.Ok(copy);
        }

        // ---------------- statistics ----------------

        private string StatisticsPath => Path.Combine(dir, "statistics.jsonl");

        private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();

        /// <summary>Rows signed as the plug-in's ApiSigner signs them: HMAC-SHA256 with the statistics key.</summary>
        private Reply StatAppend(HttpListenerRequest req, string body)
        {
            var key = (string)config["statApiKey"] ?? "";
            var timestamp = req.Headers["X-Timestamp"] ?? "";
            var nonce = req.Headers["X-Nonce"] ?? "";
            if (req.Headers["X-Api-Key"] != key) return Reply.Error(401, "unauthorized", "Unknown API key");
            if (!long.TryParse(timestamp, out var ts) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) > 300)
                return Reply.Error(401, "unauthorized", "Stale timestamp");
            if (nonce.Length == 0 || !nonces.Add(nonce)) return Reply.Error(401, "unauthorized", "Nonce reused");

            string contentHash = "";
            if (!string.IsNullOrEmpty(body))
                using (var sha = SHA256.Create()) contentHash = Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(body)));
            var url = "http://" + req.Headers["Host"] + req.RawUrl;
            var stringToSign = $"{req.HttpMethod.ToLowerInvariant()}\n{url}\n{timestamp}\n{nonce}\n{contentHash}";
            string expected;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key))) expected = Hex(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            if (!string.Equals(expected, req.Headers["X-Signature"], StringComparison.OrdinalIgnoreCase))
                return Reply.Error(401, "unauthorized", "Bad signature");

            if (!(Parse(body) is JArray rows)) return Reply.Error(400, "bad_request", "A JSON array of rows is expected");
            var lines = rows.OfType<JObject>().Select(r =>
            {
                r["receivedAt"] = Now();
                return r.ToString(Formatting.None);
            }).ToList();
            File.AppendAllLines(StatisticsPath, lines);
            return Reply.Ok(new JObject { ["appended"] = lines.Count });
        }

        private Reply StatRows() =>
            Reply.Ok(new JArray((File.Exists(StatisticsPath) ? File.ReadAllLines(StatisticsPath) : Array.Empty<string>())
                .Where(l => l.Trim().Length > 0).Select(Parse)));

        // ---------------- update manifest and installer files ----------------

        private Reply InstallerFile(string[] parts)
        {
            var root = Path.GetFullPath(Path.Combine(dir, "installers"));
            var file = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                return Reply.Error(404, "not_found", "No such file");
            return new Reply { Status = 200, FilePath = file };
        }

        // ---------------- device library (007) ----------------
        // Endpoints under /library/, the caller's token in "Authorization: Bearer <token>" (one of
        // users.json, or a signed-in session's with the role users.json gives its login):
        //   GET role; GET categories | vendors | descriptions; GET clipboard-versions/<host version>;
        //   POST devices/search {categories, vendors, places, text, verClipboard} (place 1: favourites);
        //   GET devices/<id>; GET devices/<id>/clipboard?ver=<host version>&count=true|false
        //   (Bin: base64 of the GZip-compressed data); POST devices (DeviceAdd; a known RengaGuid
        //   updates its device); DELETE devices/by-guid/<guid> (number deleted);
        //   PUT | DELETE favorites/<id>.

        private string LibraryDir => Path.Combine(dir, "library");

        private JArray LibraryList(string name)
        {
            var path = Path.Combine(LibraryDir, name + ".json");
            return File.Exists(path) ? (JArray)Parse(File.ReadAllText(path)) : new JArray();
        }

        private JObject LibraryMap(string name)
        {
            var path = Path.Combine(LibraryDir, name + ".json");
            return File.Exists(path) ? (JObject)Parse(File.ReadAllText(path)) : new JObject();
        }

        private void LibrarySave(string name, JToken value)
        {
            Directory.CreateDirectory(LibraryDir);
            File.WriteAllText(Path.Combine(LibraryDir, name + ".json"), value.ToString());
        }

        private string DevicesDir => Path.Combine(LibraryDir, "devices");

        private List<JObject> LibraryDevices() =>
            (Directory.Exists(DevicesDir) ? Directory.GetFiles(DevicesDir, "*.json") : Array.Empty<string>())
                .Select(f => (JObject)Parse(File.ReadAllText(f))).OrderBy(d => (int)d["DeviceId"]).ToList();

        private JObject LibraryDevice(string id) =>
            int.TryParse(id, out var n) && File.Exists(Path.Combine(DevicesDir, n + ".json"))
                ? (JObject)Parse(File.ReadAllText(Path.Combine(DevicesDir, n + ".json"))) : null;

        private void LibrarySaveDevice(JObject device)
        {
            Directory.CreateDirectory(DevicesDir);
            File.WriteAllText(Path.Combine(DevicesDir, (int)device["DeviceId"] + ".json"), device.ToString());
        }

        /// <summary>Clipboard format of a host version (clipboardVersions.json: ClipboardVersionId, VerClipboard, VerRenga)</summary>
        private JToken LibraryClipboardVersion(string verRenga) =>
            LibraryList("clipboardVersions").FirstOrDefault(v => (string)v["VerRenga"] == verRenga);

        private static byte[] Gzip(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionMode.Compress))
                    gzip.Write(data, 0, data.Length);
                return output.ToArray();
            }
        }

        private static List<int> Ids(JToken list) => list?.Type == JTokenType.Array ? list.Select(i => (int)i).ToList() : new List<int>();

        private Reply Library(HttpListenerRequest req, string method, string[] seg, string body)
        {
            var header = req.Headers["Authorization"] ?? "";
            var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim().ToLowerInvariant() : "";
            var users = LibraryList("users");
            // A registered token, or a signed-in session's token with its user's role
            var role = (string)users.FirstOrDefault(u => ((string)u["token"])?.ToLowerInvariant() == token)?["role"];
            var login = role == null ? Authenticate(req) : null;
            role ??= (string)users.FirstOrDefault(u => login != null && (string)u["login"] == login)?["role"];
            if (role == null) return Reply.Error(401, "unauthorized", "Unknown token");
            var path = string.Join("/", seg);
            var favorites = LibraryMap("favorites");
            var mine = Ids(favorites[token]);

            if (method == "GET" && path == "role") return Reply.Ok(new JObject { ["Role"] = role });
            if (method == "GET" && (path == "categories" || path == "vendors" || path == "descriptions")) return Reply.Ok(LibraryList(path));
            if (method == "GET" && seg.Length == 2 && seg[0] == "clipboard-versions")
            {
                var version = LibraryClipboardVersion(seg[1]);
                return version != null ? Reply.Ok(version) : Reply.Error(404, "not_found", "Unknown host version");
            }
            if (method == "POST" && path == "devices/search")
            {
                var q = Parse(body) as JObject ?? new JObject();
                List<int> categories = Ids(q["categories"]), vendors = Ids(q["vendors"]), places = Ids(q["places"]);
                var text = ((string)q["text"] ?? "").Trim();
                var format = q["verClipboard"]?.Type == JTokenType.Integer ? (string)LibraryClipboardVersion((string)q["verClipboard"])?["VerClipboard"] ?? "" : null;
                var found = LibraryDevices().Where(d =>
                    (categories.Count == 0 || categories.Contains((int)d["CategoryId"]))
                    && (vendors.Count == 0 || vendors.Contains((int)d["VendorId"]))
                    && (!places.Contains(1) || mine.Contains((int)d["DeviceId"]))
                    && (text.Length == 0 || ((string)d["DeviceName"] ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0
                        || ((string)d["Article"] ?? "").IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    && (format == null || d["Clipboards"]?[format] != null))
                    .Select(d => new JObject(d.Properties().Where(p => p.Name != "Clipboards" && p.Name != "Properties")));
                return Reply.Ok(new JArray(found));
            }
            if (method == "POST" && path == "devices") return LibraryAddDevice(role, Parse(body) as JObject);
            if (method == "DELETE" && seg.Length == 3 && seg[0] == "devices" && seg[1] == "by-guid")
            {
                if (role != "admin") return Reply.Error(403, "forbidden", "Only an admin deletes devices");
                var gone = LibraryDevices().Where(d => string.Equals((string)d["RengaGuid"], seg[2], StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var d in gone) File.Delete(Path.Combine(DevicesDir, (int)d["DeviceId"] + ".json"));
                return Reply.Ok(gone.Count);
            }
            if (seg.Length >= 2 && seg[0] == "devices" || seg.Length == 2 && seg[0] == "favorites")
            {
                var device = LibraryDevice(seg[1]);
                if (device == null) return Reply.Error(404, "not_found", "No such device");
                var id = (int)device["DeviceId"];
                if (seg[0] == "favorites" && (method == "PUT" || method == "DELETE"))
                {
                    mine.Remove(id);
                    if (method == "PUT") mine.Add(id);
                    favorites[token] = new JArray(mine);
                    LibrarySave("favorites", favorites);
                    return Reply.Ok(new JObject { ["DeviceId"] = id, ["Favorite"] = method == "PUT" });
                }
                if (method == "GET" && seg.Length == 2)
                {
                    var descriptions = LibraryList("descriptions");
                    var properties = (device["Properties"] as JObject ?? new JObject()).Properties().Select(p =>
                    {
                        var description = descriptions.FirstOrDefault(x => (string)x["DescriptionId"] == p.Name);
                        return new JObject { ["Val"] = p.Value.ToString(), ["Title"] = description?["Title"], ["Units"] = description?["Units"] };
                    });
                    return Reply.Ok(new JObject
                    {
                        ["DeviceId"] = id,
                        ["DeviceName"] = device["DeviceName"],
                        ["Category"] = LibraryList("categories").FirstOrDefault(c => (int)c["CategoryId"] == (int)device["CategoryId"])?["CategoryName"],
                        ["Vendor"] = LibraryList("vendors").FirstOrDefault(v => (int)v["VendorId"] == (int)device["VendorId"])?["VendorName"],
                        ["Article"] = device["Article"],
                        ["ImageIds"] = new JArray(),
                        ["Propertiesfks"] = new JArray(properties),
                        ["Version"] = string.Join(", ", (device["Clipboards"] as JObject ?? new JObject()).Properties().Select(p => p.Name)),
                        ["Favorite"] = mine.Contains(id),
                    });
                }
                if (method == "GET" && seg.Length == 3 && seg[2] == "clipboard")
                {
                    var format = (string)LibraryClipboardVersion(req.QueryString["ver"])?["VerClipboard"];
                    var bin = format != null ? (string)device["Clipboards"]?[format] : null;
                    if (bin == null) return Reply.Error(404, "not_found", "No clipboard data for this host version");
                    if (req.QueryString["count"] == "true")
                    {
                        device["Downloads"] = ((int?)device["Downloads"] ?? 0) + 1;
                        LibrarySaveDevice(device);
                    }
                    return Reply.Ok(new JObject { ["Bin"] = Convert.ToBase64String(Gzip(Convert.FromBase64String(bin))), ["Format"] = format });
                }
            }
            return Reply.Error(404, "not_found", "No such endpoint");
        }

        /// <summary>A device from the admin's upload: its clipboard under its format, properties by description id</summary>
        private Reply LibraryAddDevice(string role, JObject add)
        {
            if (role != "admin") return Reply.Error(403, "forbidden", "Only an admin adds devices");
            JObject Fail(string message) => new JObject { ["Status"] = "rollback", ["Operation"] = "none", ["MessageDescription"] = message };
            if (add == null) return Reply.Error(400, "bad_request", "A device is expected");
            if (!LibraryList("categories").Any(c => (int)c["CategoryId"] == ((int?)add["CategoryId"] ?? 0))) return Reply.Ok(Fail("Неизвестная категория"));
            if (!LibraryList("vendors").Any(v => (int)v["VendorId"] == ((int?)add["VendorId"] ?? 0))) return Reply.Ok(Fail("Неизвестный производитель"));
            var format = (string)add["VerClipboard"] ?? "";
            if (!LibraryList("clipboardVersions").Any(v => (string)v["VerClipboard"] == format)) return Reply.Ok(Fail("Неизвестный формат буфера обмена"));
            if (string.IsNullOrEmpty((string)add["Bin"])) return Reply.Ok(Fail("Нет данных буфера обмена"));

            var devices = LibraryDevices();
            var guid = (string)add["RengaGuid"];
            var device = guid != null ? devices.FirstOrDefault(d => string.Equals((string)d["RengaGuid"], guid, StringComparison.OrdinalIgnoreCase)) : null;
            var operation = device != null ? "update" : "insert";
            device ??= new JObject
            {
                ["DeviceId"] = devices.Count == 0 ? 1 : devices.Max(d => (int)d["DeviceId"]) + 1,
                ["RengaGuid"] = guid ?? Guid.NewGuid().ToString("D"),
                ["Clipboards"] = new JObject(),
            };
            foreach (var field in new[] { "DeviceName", "Article", "Code", "CategoryId", "VendorId", "Img", "UrlImages" })
                device[field] = add[field];
            device["Properties"] = add["Properties"] as JObject ?? new JObject();
            device["Clipboards"][format] = add["Bin"];
            LibrarySaveDevice(device);
            return Reply.Ok(new JObject
            {
                ["RengaGuid"] = device["RengaGuid"], ["DeviceId"] = device["DeviceId"], ["Status"] = "commit",
                ["Operation"] = operation, ["MessageDescription"] = $"Устройство {(int)device["DeviceId"]} записано",
            });
        }

        // ---------------- IFC export mapping files (003) ----------------
        // GET export/ifc/<file>: the mapping file from the data folder's export/ifc/, as it is.

        private Reply IfcMappingFile(string[] parts)
        {
            var root = Path.GetFullPath(Path.Combine(dir, "export", "ifc"));
            var file = Path.GetFullPath(Path.Combine(new[] { root }.Concat(parts).ToArray()));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
                return Reply.Error(404, "not_found", "No such file");
            return new Reply { Status = 200, FilePath = file };
        }

        // ---------------- RST packages and variants (015 Warehouse, 002 ControlPanel) ----------------
        // /library/rst/packages/<id>                GET: packageId, packageName, rstHash, parameters
        // /library/rst/packages/<id>/rst            GET: the RST file
        // /library/rst/packages/<id>/variants       POST {styleName, values}: a new variant
        // /library/rst/packages/<id>/variants/<v>   PATCH {styleName, values}
        // /library/rst/packages/<id>/variants/<v>/payload   GET: the variant as RstVariantPayload
        // /editor/libraries/library/packages/<id>/parameters  PUT {expectedRstHash, parametersJson}:
        //                                           parameters.json written into the RST file

        private string RstDir(string id) => int.TryParse(id, out var n) ? Path.Combine(LibraryDir, "rst", n.ToString()) : null;

        private JObject RstPackage(string id)
        {
            var path = RstDir(id) == null ? null : Path.Combine(RstDir(id), "package.json");
            return path != null && File.Exists(path) && File.Exists(Path.Combine(RstDir(id), "package.rst")) ? (JObject)Parse(File.ReadAllText(path)) : null;
        }

        private static string Sha256(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(bytes));
        }

        /// <summary>parameters.json of the RST file (a zip)</summary>
        private static JObject RstParameters(byte[] rst)
        {
            using (var zip = new System.IO.Compression.ZipArchive(new MemoryStream(rst), System.IO.Compression.ZipArchiveMode.Read))
            {
                var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "parameters.json", StringComparison.OrdinalIgnoreCase));
                if (entry == null) return new JObject();
                using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) return (JObject)Parse(reader.ReadToEnd());
            }
        }

        private static Dictionary<string, string> RstParameterTypes(JObject parameters) =>
            (parameters["styleParameters"] as JArray ?? new JArray()).SelectMany(g => g["params"] as JArray ?? new JArray())
                .GroupBy(p => (string)p["name"], StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => (string)g.First()["type"], StringComparer.OrdinalIgnoreCase);

        private Reply LibraryRst(string method, string[] seg, string body)
        {
            if (seg.Length < 2 || seg[0] != "packages") return Reply.Error(404, "not_found", "No such endpoint");
            var package = RstPackage(seg[1]);
            if (package == null) return Reply.Error(404, "not_found", "No such RST package");
            var rstPath = Path.Combine(RstDir(seg[1]), "package.rst");
            var rst = File.ReadAllBytes(rstPath);
            var parameters = RstParameters(rst);
            if (!(package["Variants"] is JArray variants)) package["Variants"] = variants = new JArray();
            JObject Variant(string id) => variants.OfType<JObject>().FirstOrDefault(v => (string)v["RstVariantId"] == id);
            JObject VariantReply(JObject v) => new JObject { ["rstVariantId"] = v["RstVariantId"], ["styleName"] = v["StyleName"], ["sortOrder"] = v["SortOrder"], ["validationStatus"] = v["ValidationStatus"] };

            if (seg.Length == 2 && method == "GET")
                return Reply.Ok(new JObject { ["packageId"] = package["PackageId"], ["packageName"] = package["PackageName"], ["rstHash"] = Sha256(rst), ["parameters"] = parameters["styleParameters"] ?? new JArray() });
            if (seg.Length == 3 && seg[2] == "rst" && method == "GET") return new Reply { Status = 200, FilePath = rstPath };
            if (seg.Length >= 3 && seg[2] == "variants")
            {
                var types = RstParameterTypes(parameters);
                JObject existing = seg.Length >= 4 ? Variant(seg[3]) : null;
                if (seg.Length >= 4 && existing == null) return Reply.Error(404, "not_found", "No such variant");
                if (seg.Length == 5 && seg[4] == "payload" && method == "GET")
                {
                    var values = existing["Values"] as JObject ?? new JObject();
                    return Reply.Ok(new JObject
                    {
                        ["RstPackageId"] = package["PackageId"], ["RstVariantId"] = existing["RstVariantId"], ["StyleName"] = existing["StyleName"],
                        ["EntityTypeId"] = package["EntityTypeId"], ["RstHash"] = Sha256(rst), ["RstVersion"] = package["RstVersion"],
                        ["RequiresPortRebuild"] = false,
                        ["ParameterValues"] = new JArray(values.Properties().Select(p => new JObject
                        {
                            ["ParameterName"] = p.Name, ["ParameterType"] = types.TryGetValue(p.Name, out var t) ? t : "String",
                            ["RawValue"] = p.Value.ToString(), ["ValueKind"] = "fixed",
                        })),
                        ["PropertyDefs"] = new JArray(), ["PropertyValues"] = new JArray(),
                    });
                }
                if ((seg.Length == 3 && method == "POST") || (seg.Length == 4 && method == "PATCH"))
                {
                    var request = Parse(body) as JObject ?? new JObject();
                    var styleName = ((string)request["styleName"] ?? (string)existing?["StyleName"] ?? "").Trim();
                    if (styleName.Length == 0) return Reply.Error(400, "bad_request", "styleName is required");
                    if (variants.OfType<JObject>().Any(v => v != existing && string.Equals((string)v["StyleName"], styleName, StringComparison.OrdinalIgnoreCase)))
                        return Reply.Error(409, "duplicate_style_name", "A variant with this style name exists");
                    var values = request["values"] as JObject ?? (JObject)existing?["Values"] ?? new JObject();
                    var unknown = values.Properties().Select(p => p.Name).Where(n => !types.ContainsKey(n)).ToList();
                    if (unknown.Count > 0) return Reply.Error(400, "unknown_parameter", "Unknown parameters: " + string.Join(", ", unknown));
                    var variant = existing ?? new JObject
                    {
                        ["RstVariantId"] = variants.Count == 0 ? 1 : variants.Max(v => (int)v["RstVariantId"]) + 1,
                        ["SortOrder"] = variants.Count + 1,
                    };
                    variant["StyleName"] = styleName;
                    variant["Values"] = values;
                    variant["ValidationStatus"] = "valid";
                    if (existing == null) variants.Add(variant);
                    File.WriteAllText(Path.Combine(RstDir(seg[1]), "package.json"), package.ToString());
                    return Reply.Ok(VariantReply(variant), existing == null ? 201 : 200);
                }
            }
            return Reply.Error(404, "not_found", "No such endpoint");
        }

        private Reply Editor(string method, string[] seg, string body)
        {
            if (!(method == "PUT" && seg.Length == 5 && seg[0] == "libraries" && seg[2] == "packages" && seg[4] == "parameters"))
                return Reply.Error(404, "not_found", "No such endpoint");
            if (seg[1] != "library" || RstPackage(seg[3]) == null) return Reply.Error(404, "not_found", "No such RST package");
            var rstPath = Path.Combine(RstDir(seg[3]), "package.rst");
            var request = Parse(body) as JObject ?? new JObject();
            var expected = (string)request["expectedRstHash"] ?? "";
            if (expected.Length > 0 && !string.Equals(expected, Sha256(File.ReadAllBytes(rstPath)), StringComparison.OrdinalIgnoreCase))
                return Reply.Error(409, "rst_hash_mismatch", "The RST file was changed by someone else");
            if (!(Parse((string)request["parametersJson"] ?? "") is JObject parameters)) return Reply.Error(400, "bad_request", "parametersJson must be a JSON object");
            using (var zip = new System.IO.Compression.ZipArchive(File.Open(rstPath, FileMode.Open), System.IO.Compression.ZipArchiveMode.Update))
            {
                var old = zip.Entries.FirstOrDefault(e => string.Equals(e.Name, "parameters.json", StringComparison.OrdinalIgnoreCase));
                var name = old?.FullName ?? "parameters.json";
                old?.Delete();
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) writer.Write(parameters.ToString());
            }
            return Reply.Ok(new JObject { ["rstHash"] = Sha256(File.ReadAllBytes(rstPath)) });
        }
    }
}
