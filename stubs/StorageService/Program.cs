// Stand-in for the remote storage service: one process plays portal, service gateway, info relay and web relay
// (HTTPS on localhost) and does the real work on a folder of files, one sub-folder per user.
// Start: mono StorageService.exe <settings file> <port>   (port 0 = any free port; the port is printed)
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace StorageService
{
    /// <summary>
    /// Every routed request runs under one lock: Handle finds the first known area in the path,
    /// reloads changed settings, answers with any configured failure that still has uses left,
    /// checks the signature for most commands, then passes the request to the member, info relay,
    /// web relay or REST handler. Signing in yields in-memory tokens that the other handlers look
    /// up. A path gets a numeric id the first time it is seen, and Repath keeps these ids in step
    /// with moves and removals. Upload transactions fill a temporary file that finishbinaryupload
    /// moves into place.
    /// </summary>
    public static class Program
    {
        class Tx { public string Tmp, FileId, Parent, Name; }

        static readonly string[] Areas = { "member", "folder", "file", "find", "fsentry", "groupawareentry", "webrelay", "rest" };
        /// <summary>Folder ids that are not numeric, and the user's folder each stands for ("" = the user's own folder).</summary>
        static readonly Dictionary<string, string> Virtual = new Dictionary<string, string>
        {
            { "-5", "" }, { "0", "MyCollection" }, { "-3", "RecycleBin" }, { "co", "Collaboration" }, { "ps", "ProjectSpace" },
        };
        const string TeamFolder = "TeamFolder";
        static readonly object Gate = new object();
        static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
        /// <summary>Refresh tickets and the user each was issued to; second-step challenges (validateid) and their user.</summary>
        static readonly Dictionary<string, string> Tickets = new Dictionary<string, string>(), Challenges = new Dictionary<string, string>();
        static readonly Dictionary<string, string> IdPath = new Dictionary<string, string>(), PathId = new Dictionary<string, string>();
        static readonly Dictionary<string, Tx> Txs = new Dictionary<string, Tx>();
        static readonly HashSet<string> Finished = new HashSet<string>();
        static long nextId = 1000, scrip = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        static string settingsPath;
        static DateTime settingsTime;
        static Settings cfg;
        static int port;

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: mono StorageService.exe <settings file> <port>");
                return 1;
            }
            settingsPath = args[0];
            Reload();
            port = Http.Listen(int.Parse(args[1]), Handle);
            Console.WriteLine("listening on https://localhost:" + port + "/");
            Console.Out.Flush();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Reads the settings file again when it has changed.</summary>
        static void Reload()
        {
            DateTime t = File.GetLastWriteTimeUtc(settingsPath);
            if (cfg != null && t == settingsTime) return;
            try
            {
                Settings s = Settings.Load(settingsPath);
                Directory.CreateDirectory(s.Files);
                cfg = s;
                settingsTime = t;
            }
            catch (Exception e) when (cfg != null && (e is IOException || e is FormatException))
            {
                // Half-written settings: keep the last good ones and try again on the next request.
            }
        }

        static Response Handle(Request req)
        {
            string[] seg = req.Path.Trim('/').Split('/');
            int k = Array.FindIndex(seg, s => Areas.Contains(s));
            if (k < 0 || seg.Length < k + 2) return new Response(404, "not found", "text/plain");
            string area = seg[k], cmd = seg[k + 1], extra = seg.Length > k + 2 ? seg[k + 2] : "";
            lock (Gate)
            {
                Reload();
                if (cfg.Fails.TryGetValue(cmd, out Fail fail) && fail.Left-- > 0) return Reply(Status(cmd, fail.Status));
                if (area == "rest") return Rest(req, cmd);
                if (cmd == "captcha") return Captcha(req.Query["validateid"]);
                if (!SignatureOk(req)) return new Response(401, "bad signature", "text/plain");
                if (area == "webrelay") return WebRelay(req, cmd, extra);
                XmlElement x;
                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(req.Text);
                    x = doc.DocumentElement;
                }
                catch (XmlException)
                {
                    return new Response(400, "bad XML", "text/plain");
                }
                if (area == "member") return Reply(Member(x, cmd));
                return Reply(InfoRelay(x, area, cmd));
            }
        }

        static Response Reply(string xml) => new Response(200, xml);

        static string F(XmlElement x, string name) => x.SelectSingleNode(name)?.InnerText ?? "";

        static string El(string name, object value) => "<" + name + ">" + SecurityElement.Escape(Convert.ToString(value)) + "</" + name + ">";

        static string Xml(string root, params string[] parts) => "<" + root + ">" + string.Concat(parts) + "</" + root + ">";

        static string Status(string root, string status) => Xml(root, El("status", status));

        static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

        static string UnB64(string b64)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
            catch (FormatException) { return ""; }
        }

        // ---- Authorization (HMAC-SHA1 over the url-encoded base string, signed with either program key) ----

        static string Enc(string v) => Regex.Replace(HttpUtility.UrlEncode(v), "%[0-9a-f]{2}", m => m.Value.ToUpperInvariant());

        static bool SignatureOk(Request req)
        {
            string auth = req.Header("Authorization");
            if (string.IsNullOrEmpty(auth) && !string.IsNullOrEmpty(req.Query["atrz"])) auth = UnB64(req.Query["atrz"]);
            if (string.IsNullOrEmpty(auth)) return true;
            var f = Regex.Matches(auth, "(\\w+)=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            if (!f.TryGetValue("signature", out var sig)) return false;
            f.TryGetValue("nonce", out var nonce);
            f.TryGetValue("timestamp", out var ts);
            string baseString = Enc("nonce=" + nonce + "&signature_method=HMAC-SHA1&timestamp=" + ts);
            foreach (string key in cfg.Keys)
            {
                using (var h = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
                {
                    if (Enc(Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(baseString)))) == sig) return true;
                }
            }
            return false;
        }

        // ---- Portal and service gateway ----

        static User FindUser(string name) => name != null && cfg.Users.TryGetValue(name, out var u) ? u : null;

        static User TokenUser(string token) => token != null && Tokens.TryGetValue(token, out var name) ? FindUser(name) : null;

        static string NewToken(User u)
        {
            string token = Guid.NewGuid().ToString("N");
            Tokens[token] = u.Name;
            return token;
        }

        /// <summary>symmetrypwd = Base64(3DES-ECB/PKCS7(UTF-8(password), key = UTF-8(first 24 characters of a program key))).</summary>
        static bool PasswordOk(User u, string symmetrypwd)
        {
            foreach (string key in cfg.Keys.Where(k => k.Length >= 24))
            {
                try
                {
                    using (var des = new TripleDESCryptoServiceProvider { Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7, Key = Encoding.UTF8.GetBytes(key.Substring(0, 24)) })
                    {
                        byte[] data = Convert.FromBase64String(symmetrypwd);
                        if (Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock(data, 0, data.Length)) == u.Password) return true;
                    }
                }
                catch (Exception e) when (e is CryptographicException || e is FormatException)
                {
                }
            }
            return false;
        }

        static string Package(User u) =>
            Xml("package", El("display", u.QuotaMiB + " MiB"), El("capacity", u.QuotaMiB), El("maxfilesize", u.MaxFileMiB), El("packageattrs", "00010"));

        static string Member(XmlElement x, string cmd)
        {
            string host = "localhost:" + port;
            switch (cmd)
            {
                case "requestservicegateway":
                    return Xml(cmd, El("status", 0), El("servicegateway", "https://" + host + "/"), El("wesservicegateway", "https://" + host + "/"));
                case "requesttoken":
                case "earntoken":
                    {
                        // Unknown account and wrong password: 2; locked account: 1533 (LDAP "account disabled");
                        // unknown refresh ticket: 31. A user with an otp code signs in in two steps (508, then
                        // validateid + otp) unless a token of an earlier sign-in is still live.
                        User u = FindUser(F(x, "userid"));
                        if (u == null) return Status("aaa", F(x, "refreshticket") != "" ? "31" : "2");
                        if (u.Locked) return Status("aaa", "1533");
                        string ticket = F(x, "refreshticket"), vid = F(x, "validateid");
                        if (ticket != "" && (!Tickets.TryGetValue(ticket, out var owner) || owner != u.Name)) return Status("aaa", "31");
                        bool second = vid != "" && Challenges.TryGetValue(vid, out var who) && who == u.Name && F(x, "otp") == u.Otp;
                        if (second) Challenges.Remove(vid);
                        else if (cmd == "requesttoken" && ticket == "")
                        {
                            bool retry = vid != "" && u.Otp != "";
                            if (!retry && !PasswordOk(u, F(x, "symmetrypwd"))) return Status("aaa", "2");
                            if (u.Otp != "" && (retry || !Tokens.ContainsValue(u.Name)))
                            {
                                vid = Guid.NewGuid().ToString("N");
                                Challenges[vid] = u.Name;
                                return Xml("aaa", El("status", 508), El("captchaURL", "https://" + host + "/member/captcha/"), El("validateid", vid));
                            }
                        }
                        if (u.Status != "") return Status("aaa", u.Status);
                        return Xml("aaa", El("status", 0), El("token", NewToken(u)), El("userid", u.Name),
                            El("inforelay", host), El("webrelay", host), Package(u));
                    }
                case "getinfo":
                    {
                        User u = TokenUser(F(x, "token"));
                        if (u == null) return Status(cmd, "2");
                        if (u.Status != "") return Status(cmd, u.Status);
                        long used = Size(Root(u));
                        return Xml(cmd, El("status", 0), El("freecapacity", Math.Max(0, u.Quota - used) >> 20), El("usedcapacity", used >> 20),
                            El("diskfreespace", u.QuotaMiB), Package(u), El("teamfolderid", IdOf(Team(u))), El("teamadmin", u.Name));
                    }
                case "releasetoken":
                    return Status(cmd, Tokens.Remove(F(x, "token")) ? "0" : "2");
                case "getrefreshticket":
                    {
                        User u = TokenUser(F(x, "token"));
                        if (u == null) return Status(cmd, "2");
                        string ticket = Guid.NewGuid().ToString("N");
                        Tickets[ticket] = u.Name;
                        return Xml(cmd, El("status", 0), El("refreshticket", ticket));
                    }
            }
            return Status(cmd, "1");
        }

        /// <summary>The second-step image of a challenge: the user's code drawn on it (PNG, the size of the client's picture box).</summary>
        static Response Captcha(string vid)
        {
            if (vid == null || !Challenges.TryGetValue(vid, out var name)) return new Response(404, "no such challenge", "text/plain");
            using (var bmp = new Bitmap(230, 50))
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, 22, FontStyle.Bold))
            using (var png = new MemoryStream())
            {
                g.Clear(Color.White);
                g.DrawString(FindUser(name)?.Otp ?? "", font, Brushes.DarkBlue, 10, 6);
                bmp.Save(png, ImageFormat.Png);
                return new Response(200) { Type = "image/png", Body = png.ToArray() };
            }
        }

        // ---- Files and ids ----

        static string Root(User u) => Path.Combine(cfg.Files, u.Name);

        static string Team(User u) => Dir(Path.Combine(Root(u), TeamFolder));

        static string Dir(string path)
        {
            Directory.CreateDirectory(path);
            return path;
        }

        static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

        /// <summary>The path of a folder or file id for this user, or null.</summary>
        static string Resolve(User u, string id)
        {
            if (Virtual.TryGetValue(id ?? "", out var sub)) return Dir(sub == "" ? Root(u) : Path.Combine(Root(u), sub));
            return id != null && IdPath.TryGetValue(id, out var path) && Exists(path) ? path : null;
        }

        static string ResolveDir(User u, string id)
        {
            string p = Resolve(u, id);
            return p != null && Directory.Exists(p) ? p : null;
        }

        static string IdOf(string path)
        {
            if (!PathId.TryGetValue(path, out var id))
            {
                id = (nextId++).ToString();
                PathId[path] = id;
                IdPath[id] = path;
            }
            return id;
        }

        /// <summary>Moves the ids of a path and everything below it to a new path (to == null forgets them).</summary>
        static void Repath(string from, string to)
        {
            foreach (var p in PathId.Keys.Where(p => p == from || p.StartsWith(from + "/")).ToList())
            {
                string id = PathId[p];
                PathId.Remove(p);
                IdPath.Remove(id);
                if (to == null) continue;
                string np = to + p.Substring(from.Length);
                PathId[np] = id;
                IdPath[id] = np;
            }
        }

        static User Owner(string path)
        {
            string rel = path.Substring(cfg.Files.Length).TrimStart('/');
            return FindUser(rel.Split('/')[0]);
        }

        /// <summary>A user's own folder and the folders that stand for the virtual ids cannot be removed or moved.</summary>
        static bool Protected(string path)
        {
            User o = Owner(path);
            return o != null && (path == Root(o) || Virtual.Values.Any(v => v != "" && path == Path.Combine(Root(o), v)));
        }

        static long Size(string path)
        {
            if (File.Exists(path)) return new FileInfo(path).Length;
            if (!Directory.Exists(path)) return 0;
            return Directory.GetFiles(path, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
        }

        static bool ValidName(string name) =>
            name != "" && name != "." && name != ".." && name.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;

        /// <summary>null when a file of this length may be stored at path; else 224 (over the owner's max file
        /// size) or 995 (over the owner's quota). A limit of 0 means none.</summary>
        static string Limit(string path, long length)
        {
            User o = Owner(path);
            if (o == null) return null;
            if (o.MaxFileMiB > 0 && length > o.MaxFile) return "224";
            long old = File.Exists(path) ? new FileInfo(path).Length : 0;
            if (o.QuotaMiB > 0 && Size(Root(o)) - old + length > o.Quota) return "995";
            return null;
        }

        static string Scrip() => (++scrip).ToString();

        static long Unix(DateTime utc) => (long)(utc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        static string Attribute(FileSystemInfo i)
        {
            long c = Unix(i.CreationTimeUtc), a = Unix(i.LastAccessTimeUtc), w = Unix(i.LastWriteTimeUtc);
            return Xml("attribute", El("creationtime", c), El("lastaccesstime", a), El("lastwritetime", w), El("createdtime", c), El("lastmodifiedtime", w));
        }

        static string Entry(string path)
        {
            bool folder = Directory.Exists(path);
            FileSystemInfo i = folder ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path);
            string size = folder ? El("treesize", Size(path)) : El("size", Size(path)) + El("filesize", Size(path));
            // A folder carries its owner's max file size as its limit on new files (-1: none).
            if (folder) size += El("filesizelimit", Owner(path)?.MaxFileMiB > 0 ? Owner(path).MaxFile : -1);
            return Xml(folder ? "folder" : "file", El("id", IdOf(path)), El("uid", Owner(path)?.Name), El("display", B64(i.Name)),
                El("isencrypted", 0), El("isharing", 0), size, Attribute(i), El("createdtime", i.CreationTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff")));
        }

        static IEnumerable<string> Children(string dir) =>
            Directory.GetDirectories(dir).OrderBy(p => p, StringComparer.Ordinal).Concat(Directory.GetFiles(dir).OrderBy(p => p, StringComparer.Ordinal));

        // ---- Info relay ----

        static string InfoRelay(XmlElement x, string area, string cmd)
        {
            User u = TokenUser(F(x, "token"));
            if (u == null) return Status(cmd, "2");
            switch (cmd)
            {
                case "browse":
                    {
                        string dir = ResolveDir(u, F(x, "id"));
                        if (dir == null) return Status(cmd, "1");
                        var items = Children(dir);
                        if (long.TryParse(F(x, "limit"), out var limit) && limit > 0) items = items.Take((int)Math.Min(limit, int.MaxValue));
                        return Xml(cmd, El("status", 0), El("scrip", scrip), Xml("parentfolder", El("name", B64(Path.GetFileName(dir))), El("id", F(x, "id"))),
                            string.Concat(items.Select(Entry)));
                    }
                case "getentryinfo":
                    {
                        string path = Resolve(u, F(x, "entryid"));
                        if (path == null) return Status(cmd, "1");
                        bool folder = Directory.Exists(path);
                        FileSystemInfo i = folder ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path);
                        string size = folder ? El("treesize", Size(path)) : El("filesize", Size(path)) + El("size", Size(path));
                        return Xml(cmd, El("status", 0), El("entryid", F(x, "entryid")), El("isfolder", folder ? 1 : 0), El("display", B64(i.Name)), size,
                            El("createdtime", i.CreationTimeUtc.ToString("yyyy-MM-dd HH:mm:ss.fff")), El("owner", Owner(path)?.Name),
                            El("isbackup", 0), El("isgroupaware", 0), Attribute(i), El("scrip", scrip));
                    }
                case "propfind":
                    {
                        string dir = ResolveDir(u, F(x, "parent"));
                        string name = UnB64(F(x, "find"));
                        if (dir == null || !ValidName(name)) return Status(cmd, "1");
                        string path = Path.Combine(dir, name);
                        if (!Exists(path)) return Status(cmd, "1");
                        return Xml(cmd, El("status", 0), El("scrip", scrip), El("type", Directory.Exists(path) ? "system.folder" : "system.file"),
                            El("id", IdOf(path)), El("uid", Owner(path)?.Name));
                    }
                case "listacls":
                    {
                        string dir = F(x, "type") == "projectspace" ? Resolve(u, "ps") : Team(u);
                        return Xml(cmd, El("status", 0), Xml("entry", El("entryid", IdOf(dir)), El("isfolder", 1), El("display", B64(Path.GetFileName(dir))),
                            El("used", Size(dir)), El("quota", u.Quota)));
                    }
                case "create":
                    {
                        string dir = ResolveDir(u, F(x, "parent"));
                        string name = UnB64(F(x, "display"));
                        if (dir == null || !ValidName(name)) return Status(cmd, "1");
                        string path = Path.Combine(dir, name);
                        if (File.Exists(path)) return Status(cmd, "214");
                        Directory.CreateDirectory(path);
                        return Xml(cmd, El("status", 0), El("scrip", Scrip()), El("id", IdOf(path)));
                    }
                case "remove":
                    {
                        string path = Resolve(u, F(x, "id"));
                        if (path == null) return Status(cmd, "1");
                        if (Protected(path)) return Status(cmd, "245");
                        if (Directory.Exists(path))
                        {
                            if (Directory.EnumerateFileSystemEntries(path).Any()) return Status(cmd, "220");
                            Directory.Delete(path);
                        }
                        else File.Delete(path);
                        Repath(path, null);
                        return Xml(cmd, El("status", 0), El("scrip", Scrip()));
                    }
                case "move":
                case "rename":
                    {
                        string path = Resolve(u, F(x, "id"));
                        string dir = cmd == "move" ? ResolveDir(u, F(x, "parent")) : Path.GetDirectoryName(path ?? "");
                        string name = cmd == "move" ? Path.GetFileName(path ?? "") : UnB64(F(x, "display"));
                        if (path == null || dir == null || !ValidName(name)) return Status(cmd, "1");
                        if (Protected(path)) return Status(cmd, "225");
                        string dest = Path.Combine(dir, name);
                        if (dest == path) return Xml(cmd, El("status", 0), El("scrip", scrip));
                        if (dest.StartsWith(path + "/")) return Status(cmd, "1");
                        if (Exists(dest)) return Status(cmd, "214");
                        if (Directory.Exists(path)) Directory.Move(path, dest);
                        else File.Move(path, dest);
                        Repath(path, dest);
                        return Xml(cmd, El("status", 0), El("scrip", Scrip()));
                    }
            }
            return Status(cmd, "1");
        }

        // ---- Web relay ----

        static Response WebRelay(Request req, string cmd, string pathToken)
        {
            var q = req.Query;
            User u = TokenUser(cmd == "directupload" || cmd == "directdownload" ? pathToken : q["tk"]);
            if (u == null) return Reply(Status(cmd, "2"));
            Tx tx = q["tx"] != null && Txs.TryGetValue(q["tx"], out var t) ? t : null;
            switch (cmd)
            {
                case "directupload":
                    {
                        var form = Http.Multipart(req, out string fileName, out byte[] data);
                        data = data ?? new byte[0];
                        string path = Resolve(u, form["fi"]);
                        if (path == null || !File.Exists(path))
                        {
                            string dir = ResolveDir(u, form["pa"]);
                            if (dir == null || !ValidName(fileName ?? "")) return Reply(Status(cmd, "1"));
                            path = Path.Combine(dir, fileName);
                            if (Exists(path)) return Reply(Status(cmd, "214"));
                        }
                        string limit = Limit(path, data.Length);
                        if (limit != null) return Reply(Status(cmd, limit));
                        File.WriteAllBytes(path, data);
                        Scrip();
                        return Reply(Xml(cmd, El("status", 0), El("fileid", IdOf(path))));
                    }
                case "initreplica":
                case "initbinaryupload":
                    {
                        bool whole = cmd == "initbinaryupload";
                        if (whole && tx != null) return Reply(Xml(cmd, El("status", 0), El("transid", q["tx"]), El("offset", new FileInfo(tx.Tmp).Length)));
                        string path = Resolve(u, q["fi"]);
                        if (path == null || !File.Exists(path))
                        {
                            string dir = ResolveDir(u, q["pa"]), name = UnB64(q["na"]);
                            if (dir == null || !ValidName(name)) return Reply(Status(cmd, "1"));
                            path = Path.Combine(dir, name);
                            if (Directory.Exists(path) || whole && File.Exists(path)) return Reply(Status(cmd, "214"));
                        }
                        if (whole && long.TryParse(q["fs"], out var fs) && Limit(path, fs) is string limit) return Reply(Status(cmd, limit));
                        string id = Guid.NewGuid().ToString("N");
                        string tmp = Path.Combine(Dir(Path.Combine(cfg.Files, ".transactions")), id);
                        if (File.Exists(path) && !whole) File.Copy(path, tmp);
                        else File.WriteAllBytes(tmp, new byte[0]);
                        Txs[id] = new Tx { Tmp = tmp, FileId = File.Exists(path) ? IdOf(path) : null, Parent = Path.GetDirectoryName(path), Name = Path.GetFileName(path) };
                        return Reply(whole ? Xml(cmd, El("status", 0), El("transid", id), El("offset", 0)) : Xml(cmd, El("status", 0), El("transactionid", id)));
                    }
                case "resumebinaryupload":
                case "setreplicalength":
                    {
                        if (tx == null) return Reply(Status(cmd, "251"));
                        User o = Owner(tx.Parent);
                        using (var f = new FileStream(tx.Tmp, FileMode.Open, FileAccess.ReadWrite))
                        {
                            long end = cmd == "setreplicalength" ? long.Parse(req.Header("X-Omni-Length") ?? "0")
                                : (long.TryParse(req.Header("X-Omni-Stream-Offset"), out var off) ? off : f.Length) + req.Body.Length;
                            if (o != null && o.MaxFileMiB > 0 && end > o.MaxFile) return Reply(Status(cmd, "224"));
                            if (cmd == "setreplicalength") f.SetLength(end);
                            else
                            {
                                f.Position = end - req.Body.Length;
                                f.Write(req.Body, 0, req.Body.Length);
                            }
                        }
                        return Reply(Status(cmd, "0"));
                    }
                case "readreplica":
                    {
                        if (tx == null) return new Response(410, "unknown transaction", "text/plain");
                        byte[] all = File.ReadAllBytes(tx.Tmp);
                        Match m = Regex.Match(req.Header("Range") ?? "", "bytes=(\\d+)-(\\d*)");
                        if (!m.Success) return new Response(200) { Type = "application/octet-stream", Body = all };
                        long a = long.Parse(m.Groups[1].Value), b = m.Groups[2].Value == "" ? all.Length - 1 : Math.Min(long.Parse(m.Groups[2].Value), all.Length - 1);
                        if (a >= all.Length || b < a) return new Response(416, "", "text/plain");
                        var r = new Response(206) { Type = "application/octet-stream", Body = all.Skip((int)a).Take((int)(b - a + 1)).ToArray() };
                        r.Headers["Content-Range"] = "bytes " + a + "-" + b + "/" + all.Length;
                        return r;
                    }
                case "finishbinaryupload":
                    {
                        if (tx == null) return Reply(Status(cmd, q["tx"] != null && Finished.Contains(q["tx"]) ? "250" : "251"));
                        string path = tx.FileId != null && IdPath.TryGetValue(tx.FileId, out var p) && File.Exists(p) ? p : Path.Combine(tx.Parent, tx.Name);
                        if (!Directory.Exists(Path.GetDirectoryName(path))) return Reply(Status(cmd, "1"));
                        string limit = Limit(path, new FileInfo(tx.Tmp).Length);
                        if (limit != null) return Reply(Status(cmd, limit));
                        if (File.Exists(path)) File.Delete(path);
                        File.Move(tx.Tmp, path);
                        Txs.Remove(q["tx"]);
                        Finished.Add(q["tx"]);
                        Scrip();
                        return Reply(Xml(cmd, El("status", 0), El("fileid", IdOf(path))));
                    }
                case "directdownload":
                    {
                        string path = Resolve(u, q["fi"]);
                        if (path == null || !File.Exists(path)) return new Response(404, "no such file", "text/plain");
                        long length = new FileInfo(path).Length, of = Math.Min(length, long.TryParse(q["of"], out var o) ? o : 0);
                        return new Response(200) { Type = "application/octet-stream", File = path, Offset = of, Count = length - of };
                    }
            }
            return new Response(404, "not found", "text/plain");
        }

        // ---- REST browse ----

        static string J(string s) => s == null ? "null" : "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        static Response Rest(Request req, string cmd)
        {
            if (!cfg.RestBrowse || cmd != "browsefolder") return new Response(404, "not found", "text/plain");
            User u = TokenUser(req.Header("x-asc-token"));
            if (u == null || !SignatureOk(req)) return new Response(401, "unauthorized", "text/plain");
            string body = req.Text;
            Func<string, string> num = name => Regex.Match(body, "\"" + name + "\"\\s*:\\s*\"?(-?\\w+)").Groups[1].Value;
            string parent = num("parent");
            string dir = ResolveDir(u, parent);
            if (dir == null) return new Response(200, "{\"status\":1,\"message\":\"no such folder\"}", "application/json");
            int pageNo = int.TryParse(num("pageNo"), out var pn) && pn > 0 ? pn : 1;
            int pageSize = int.TryParse(num("pageSize"), out var ps) && ps > 0 ? ps : int.MaxValue;
            var all = Children(dir).ToList();
            var page = all.Skip((int)Math.Min(int.MaxValue, (long)(pageNo - 1) * pageSize)).Take(pageSize).ToList();
            var entries = page.Select(path =>
            {
                bool folder = Directory.Exists(path);
                FileSystemInfo i = folder ? new DirectoryInfo(path) : (FileSystemInfo)new FileInfo(path);
                long size = Size(path);
                return "{\"entryId\":" + IdOf(path) + ",\"entryName\":" + J(B64(i.Name)) + ",\"isFolder\":" + (folder ? 1 : 0)
                    + ",\"hasChildren\":" + (folder && Directory.EnumerateFileSystemEntries(path).Any() ? 1 : 0)
                    + ",\"treesize\":" + (folder ? size : 0) + ",\"filesize\":" + (folder ? 0 : size)
                    + ",\"createdTimestampMillis\":" + Unix(i.CreationTimeUtc) * 1000 + ",\"lastModifiedTimestampMillis\":" + Unix(i.LastWriteTimeUtc) * 1000
                    + ",\"contributor\":" + J(Owner(path)?.Name) + ",\"entityMode\":{\"contributor\":31,\"teamMember\":31}" // 31: download, create, read, write, delete
                    + ",\"isShared\":0,\"nonmemberPrivilege\":0,\"isOrigDeleted\":0}";
            });
            string folderId = long.TryParse(parent, out _) ? parent : IdOf(dir);
            string json = "{\"status\":0,\"pageNo\":" + pageNo + ",\"pageSize\":" + page.Count + ",\"message\":\"\",\"hasNextPage\":"
                + ((long)pageNo * pageSize < all.Count ? 1 : 0)
                + ",\"folderId\":" + folderId + ",\"parent\":" + folderId + ",\"rootFolderId\":" + folderId
                + ",\"folderName\":" + J(B64(Path.GetFileName(dir))) + ",\"owner\":null,\"ownerNickname\":null,\"entries\":[" + string.Join(",", entries) + "]}";
            return new Response(200, json, "application/json");
        }
    }
}
