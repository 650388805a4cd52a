// Stand-in for the workshop web service that SQOLWorkshopManager (src/SQOLWorkshopManager.cs) talks to;
// in the real set-up a web worker at the URL the user saves in the Workshop window's SERVER tab. A small
// HTTP service on 127.0.0.1 with JSON bodies shaped like the Workshop* models (src/UnitModeWorkshop.cs):
//   GET  /list              -> { ok, error, items: [summary without icon] }   newest first
//   POST /upload   {name, creator, tag, mods, desc, count, icon, data, secret}
//                           -> { ok, error, item, secret }  (a secret is made when none is sent)
//   GET  /download?id=ID    -> { ok, error, id, name, creator, tag, mods, desc, count, data }  counts a download
//   GET  /thumbnail?id=ID   -> the item's icon as PNG bytes (404 when it has none)
//   POST /like     {id}     -> { ok, error, item }  counts a like
//   POST /update   {id, secret, adminKey, name, creator, tag, mods, desc} -> { ok, error, item }
//   POST /delete   {id, secret, adminKey} -> { ok, error }
// Update and delete need the item's secret or the admin key the service was started with. Items live in
// memory, or in <folder>/items.json when a folder is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace WorkshopServer
{
    public class StoredItem
    {
        public string id = "";
        public string name = "";
        public string creator = "";
        public string tag = "Other";
        public string mods = "";
        public string desc = "";
        public int count = 0;
        public int downloads = 0;
        public int likes = 0;
        public string createdAt = "";
        public string icon = "";
        public string data = "";
        public string secret = "";
    }

    // One request shape for every route; each route reads the fields it needs.
    public class RequestBody
    {
        public string id = "";
        public string secret = "";
        public string adminKey = "";
        public string name = "";
        public string creator = "";
        public string tag = "Other";
        public string mods = "";
        public string desc = "";
        public int count = 0;
        public string icon = "";
        public string data = "";
    }

    public class Service
    {
        private const long MaxBodyBytes = 8 * 1024 * 1024;
        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };

        private readonly object sync = new object();
        private readonly List<StoredItem> items = new List<StoredItem>();
        private HttpListener listener;
        private string adminKey = "";
        private string folder;

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        /// <summary>Starts listening on 127.0.0.1:port (port 0 picks a free one). An empty admin key turns admin access off.</summary>
        public void Start(int port, string adminKey, string folder = null)
        {
            if (listener != null) throw new InvalidOperationException("Service already started.");
            this.adminKey = adminKey ?? "";
            this.folder = string.IsNullOrWhiteSpace(folder) ? null : folder;
            LoadItems();

            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            HttpListener l = listener;
            Task.Run(() => AcceptLoop(l));
        }

        public void Stop()
        {
            HttpListener l = listener;
            listener = null;
            if (l == null) return;
            try { l.Stop(); } catch (Exception) { }
            try { l.Close(); } catch (Exception) { }
        }

        private async Task AcceptLoop(HttpListener l)
        {
            while (l.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await l.GetContextAsync();
                }
                catch (Exception)
                {
                    break;
                }
                _ = Task.Run(() => Handle(ctx));
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/').ToLowerInvariant();
                string method = ctx.Request.HttpMethod.ToUpperInvariant();
                bool isGet = method == "GET";
                bool isPost = method == "POST";

                if (path == "/list" && isGet) List(ctx);
                else if (path == "/download" && isGet) Download(ctx, ctx.Request.QueryString["id"]);
                else if (path == "/thumbnail" && isGet) Thumbnail(ctx, ctx.Request.QueryString["id"]);
                else if (path == "/upload" && isPost) Upload(ctx, ReadBody(ctx));
                else if (path == "/like" && isPost) Like(ctx, ReadBody(ctx));
                else if (path == "/update" && isPost) Update(ctx, ReadBody(ctx));
                else if (path == "/delete" && isPost) Delete(ctx, ReadBody(ctx));
                else if (path == "/list" || path == "/download" || path == "/thumbnail" || path == "/upload" || path == "/like" || path == "/update" || path == "/delete") Fail(ctx, 405, "Method not allowed.");
                else Fail(ctx, 404, "Unknown route.");
            }
            catch (BadRequestException ex)
            {
                Fail(ctx, ex.Status, ex.Message);
            }
            catch (Exception ex)
            {
                Fail(ctx, 500, "Server error: " + ex.Message);
            }
        }

        private void List(HttpListenerContext ctx)
        {
            var list = new List<object>();
            lock (sync)
            {
                for (int i = items.Count - 1; i >= 0; i--) list.Add(Summary(items[i], false));
            }
            Send(ctx, 200, new { ok = true, error = "", items = list });
        }

        private void Upload(HttpListenerContext ctx, RequestBody r)
        {
            string name = (r.name ?? "").Trim();
            if (name.Length == 0) throw new BadRequestException(400, "A set needs a name.");
            if (string.IsNullOrWhiteSpace(r.data)) throw new BadRequestException(400, "The set has no data.");
            if (r.count < 0) throw new BadRequestException(400, "Bad item count.");
            if (!string.IsNullOrEmpty(r.icon) && DecodeIcon(r.icon) == null) throw new BadRequestException(400, "The icon is not base64.");

            var it = new StoredItem
            {
                name = name,
                creator = string.IsNullOrWhiteSpace(r.creator) ? "Anonymous" : r.creator.Trim(),
                tag = string.IsNullOrWhiteSpace(r.tag) ? "Other" : r.tag.Trim(),
                mods = (r.mods ?? "").Trim(),
                desc = (r.desc ?? "").Trim(),
                count = r.count,
                createdAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"),
                icon = r.icon ?? "",
                data = r.data,
                secret = string.IsNullOrEmpty(r.secret) ? Guid.NewGuid().ToString("N") : r.secret
            };
            object summary;
            lock (sync)
            {
                do
                {
                    it.id = Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
                }
                while (items.Exists(x => x.id == it.id));
                items.Add(it);
                SaveItems();
                summary = Summary(it, true);
            }
            Send(ctx, 200, new { ok = true, error = "", item = summary, secret = it.secret });
        }

        private void Download(HttpListenerContext ctx, string id)
        {
            object reply;
            lock (sync)
            {
                StoredItem it = Find(id);
                it.downloads++;
                SaveItems();
                reply = new { ok = true, error = "", id = it.id, name = it.name, creator = it.creator, tag = it.tag, mods = it.mods, desc = it.desc, count = it.count, data = it.data };
            }
            Send(ctx, 200, reply);
        }

        private void Thumbnail(HttpListenerContext ctx, string id)
        {
            byte[] png;
            lock (sync)
            {
                png = DecodeIcon(Find(id).icon);
            }
            if (png == null || png.Length == 0) throw new BadRequestException(404, "This set has no thumbnail.");
            ctx.Response.StatusCode = 200;
            ctx.Response.ContentType = "image/png";
            ctx.Response.ContentLength64 = png.Length;
            ctx.Response.OutputStream.Write(png, 0, png.Length);
            ctx.Response.Close();
        }

        private void Like(HttpListenerContext ctx, RequestBody r)
        {
            object summary;
            lock (sync)
            {
                StoredItem it = Find(r.id);
                it.likes++;
                SaveItems();
                summary = Summary(it, false);
            }
            Send(ctx, 200, new { ok = true, error = "", item = summary });
        }

        private void Update(HttpListenerContext ctx, RequestBody r)
        {
            object summary;
            lock (sync)
            {
                StoredItem it = Find(r.id);
                CheckAllowed(it, r);
                string name = (r.name ?? "").Trim();
                if (name.Length == 0) throw new BadRequestException(400, "A set needs a name.");
                // A unit set stays a unit set and an outfit stays an outfit: their data differ.
                bool wasUnit = string.Equals(it.tag, "UnitSet", StringComparison.OrdinalIgnoreCase);
                string tag = string.IsNullOrWhiteSpace(r.tag) ? "Other" : r.tag.Trim();
                bool isUnit = string.Equals(tag, "UnitSet", StringComparison.OrdinalIgnoreCase);
                if (wasUnit != isUnit) throw new BadRequestException(400, wasUnit ? "A unit set must keep the UnitSet tag." : "An outfit set can't take the UnitSet tag.");

                it.name = name;
                it.creator = string.IsNullOrWhiteSpace(r.creator) ? it.creator : r.creator.Trim();
                it.tag = tag;
                it.mods = (r.mods ?? "").Trim();
                it.desc = (r.desc ?? "").Trim();
                SaveItems();
                summary = Summary(it, false);
            }
            Send(ctx, 200, new { ok = true, error = "", item = summary });
        }

        private void Delete(HttpListenerContext ctx, RequestBody r)
        {
            lock (sync)
            {
                StoredItem it = Find(r.id);
                CheckAllowed(it, r);
                items.Remove(it);
                SaveItems();
            }
            Send(ctx, 200, new { ok = true, error = "" });
        }

        private StoredItem Find(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new BadRequestException(400, "No set id given.");
            StoredItem it = items.Find(x => string.Equals(x.id, id.Trim(), StringComparison.OrdinalIgnoreCase));
            if (it == null) throw new BadRequestException(404, "No set with id " + id.Trim() + ".");
            return it;
        }

        private void CheckAllowed(StoredItem it, RequestBody r)
        {
            bool bySecret = !string.IsNullOrEmpty(r.secret) && r.secret == it.secret;
            bool byAdmin = adminKey.Length > 0 && r.adminKey == adminKey;
            if (!bySecret && !byAdmin) throw new BadRequestException(403, "Not allowed: this set belongs to someone else (wrong secret or admin key).");
        }

        private static object Summary(StoredItem it, bool withIcon)
        {
            return new
            {
                id = it.id,
                name = it.name,
                creator = it.creator,
                tag = it.tag,
                mods = it.mods,
                desc = it.desc,
                count = it.count,
                downloads = it.downloads,
                likes = it.likes,
                createdAt = it.createdAt,
                icon = withIcon ? it.icon : ""
            };
        }

        private static byte[] DecodeIcon(string b64)
        {
            if (string.IsNullOrWhiteSpace(b64)) return null;
            try
            {
                return Convert.FromBase64String(b64.Trim());
            }
            catch (FormatException)
            {
                return null;
            }
        }

        private static RequestBody ReadBody(HttpListenerContext ctx)
        {
            if (ctx.Request.ContentLength64 > MaxBodyBytes) throw new BadRequestException(413, "The request is too large.");
            var ms = new MemoryStream();
            byte[] buf = new byte[8192];
            int read;
            while ((read = ctx.Request.InputStream.Read(buf, 0, buf.Length)) > 0)
            {
                ms.Write(buf, 0, read);
                if (ms.Length > MaxBodyBytes) throw new BadRequestException(413, "The request is too large.");
            }
            try
            {
                RequestBody r = JsonSerializer.Deserialize<RequestBody>(Encoding.UTF8.GetString(ms.ToArray()), JsonOpts);
                if (r == null) throw new BadRequestException(400, "Empty request.");
                return r;
            }
            catch (JsonException)
            {
                throw new BadRequestException(400, "The request is not JSON.");
            }
        }

        private static void Send(HttpListenerContext ctx, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, JsonOpts));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private static void Fail(HttpListenerContext ctx, int status, string error)
        {
            try
            {
                Send(ctx, status, new { ok = false, error = error });
            }
            catch (Exception)
            {
            }
        }

        private void LoadItems()
        {
            items.Clear();
            if (folder == null) return;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "items.json");
            if (!File.Exists(path)) return;
            List<StoredItem> loaded = JsonSerializer.Deserialize<List<StoredItem>>(File.ReadAllText(path), JsonOpts);
            if (loaded != null) items.AddRange(loaded);
        }

        // Called under the lock after every change.
        private void SaveItems()
        {
            if (folder == null) return;
            string path = Path.Combine(folder, "items.json");
            File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(items, JsonOpts));
            File.Move(path + ".tmp", path, true);
        }

        private class BadRequestException : Exception
        {
            public readonly int Status;

            public BadRequestException(int status, string message) : base(message)
            {
                Status = status;
            }
        }
    }
}
