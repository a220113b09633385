// Stand-in for the DalvaNo server (api.dalvano.example), which is the maker's and cannot be had.
// Tests start it on 127.0.0.1, point DALVANO_HOST at BaseUrl and hand it the replies: a body,
// status and optional ETag per method and path (exact or prefix, optionally with query
// conditions). It has no game logic and no data of its own: an unset path answers 404. A GET whose
// If-None-Match equals the reply's ETag answers 304. Long-poll parameters (wait=...) are not
// honoured: every request is answered at once. Every request is recorded for the test to check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalvaNo.Stubs
{
    public sealed class StubRequest
    {
        public string Method { get; internal set; }
        // Path without the query, e.g. "/api/nearest".
        public string Path { get; internal set; }
        // Raw query without '?', "" when none.
        public string Query { get; internal set; }
        public string IfNoneMatch { get; internal set; }
        public string Body { get; internal set; }
        // The reply the stand-in gave.
        public int Status { get; internal set; }

        // Unescaped value of a query parameter, null when absent.
        public string QueryParam(string name)
        {
            foreach (var kv in StubServer.ParseQuery(Query)) if (kv.Key == name) return kv.Value;
            return null;
        }
    }

    public sealed class StubServer : IDisposable
    {
        sealed class Route
        {
            public string Method, Path; public bool Prefix;
            public List<KeyValuePair<string, string>> Query;
            public string Body, ETag; public int Status;
        }

        readonly HttpListener _listener;
        readonly object _gate = new object();
        readonly List<Route> _routes = new List<Route>();
        readonly List<StubRequest> _requests = new List<StubRequest>();

        public string BaseUrl { get; }

        public StubServer()
        {
            // A free port is taken from the OS, then bound by the listener; retried if it was
            // grabbed in between.
            for (int attempt = 0; ; attempt++)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                var l = new HttpListener();
                l.Prefixes.Add("http://127.0.0.1:" + port + "/");
                try { l.Start(); }
                catch (HttpListenerException) when (attempt < 10) { l.Close(); continue; }
                _listener = l;
                BaseUrl = "http://127.0.0.1:" + port;
                break;
            }
            Task.Run(AcceptLoop);
        }

        // Reply for `method` (GET/POST) on `path`. `path` may carry query conditions
        // ("/api/msfs/published?stock=1"): each listed parameter must be present with that value
        // (a name without '=' only needs to be present). With `prefix` the request path only has
        // to start with `path`. An exact path beats a prefix, a longer prefix a shorter one, more
        // query conditions fewer. Setting the same method+path+conditions again replaces it.
        public void Set(string method, string path, string body, int status = 200, string etag = null, bool prefix = false)
        {
            int q = path.IndexOf('?');
            var r = new Route { Method = method.ToUpperInvariant(), Path = q < 0 ? path : path.Substring(0, q), Prefix = prefix,
                Query = q < 0 ? new List<KeyValuePair<string, string>>() : ParseQuery(path.Substring(q + 1)),
                Body = body ?? "", Status = status, ETag = Quote(etag) };
            lock (_gate)
            {
                _routes.RemoveAll(x => x.Method == r.Method && x.Path == r.Path && x.Prefix == r.Prefix && SameQuery(x.Query, r.Query));
                _routes.Add(r);
            }
        }

        public void SetPrefix(string method, string pathPrefix, string body, int status = 200, string etag = null)
        {
            Set(method, pathPrefix, body, status, etag, true);
        }

        // Drops the reply; the path answers 404 again.
        public void Remove(string method, string path, bool prefix = false)
        {
            int q = path.IndexOf('?');
            string p = q < 0 ? path : path.Substring(0, q);
            var qs = q < 0 ? new List<KeyValuePair<string, string>>() : ParseQuery(path.Substring(q + 1));
            lock (_gate) _routes.RemoveAll(x => x.Method == method.ToUpperInvariant() && x.Path == p && x.Prefix == prefix && SameQuery(x.Query, qs));
        }

        // Snapshot of every request so far, oldest first.
        public List<StubRequest> Requests { get { lock (_gate) return _requests.ToList(); } }

        public void ClearRequests() { lock (_gate) _requests.Clear(); }

        // Waits until a recorded request (past or future) matches; false on timeout.
        public bool WaitFor(Func<StubRequest, bool> match, int timeoutMs = 10000)
        {
            int end = Environment.TickCount + timeoutMs;
            lock (_gate)
            {
                while (!_requests.Any(match))
                {
                    int left = end - Environment.TickCount;
                    if (left <= 0) return false;
                    Monitor.Wait(_gate, left);
                }
                return true;
            }
        }

        public void Dispose()
        {
            try { _listener.Close(); } catch { }
        }

        async Task AcceptLoop()
        {
            while (true)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }   // closed
                _ = Task.Run(() => Handle(ctx));
            }
        }

        void Handle(HttpListenerContext ctx)
        {
            try
            {
                var rq = ctx.Request;
                string body;
                using (var sr = new StreamReader(rq.InputStream, Encoding.UTF8)) body = sr.ReadToEnd();
                string raw = rq.RawUrl ?? "/";
                int q = raw.IndexOf('?');
                var rec = new StubRequest { Method = rq.HttpMethod.ToUpperInvariant(),
                    Path = q < 0 ? raw : raw.Substring(0, q), Query = q < 0 ? "" : raw.Substring(q + 1),
                    IfNoneMatch = rq.Headers["If-None-Match"], Body = body };

                Route route;
                lock (_gate) route = Match(rec);
                var rs = ctx.Response;
                byte[] bytes = null;
                if (route == null) rec.Status = 404;
                else
                {
                    if (route.ETag != null) rs.Headers["ETag"] = route.ETag;
                    if (rec.Method == "GET" && route.ETag != null && route.Status >= 200 && route.Status < 300
                        && rec.IfNoneMatch != null && rec.IfNoneMatch.Split(',').Any(t => t.Trim() == route.ETag))
                        rec.Status = 304;
                    else { rec.Status = route.Status; bytes = Encoding.UTF8.GetBytes(route.Body); }
                }
                // Recorded before the reply goes out, so a test woken by the client's completion
                // already sees it.
                lock (_gate) { _requests.Add(rec); Monitor.PulseAll(_gate); }
                rs.StatusCode = rec.Status;
                if (bytes != null)
                {
                    rs.ContentType = "application/json; charset=utf-8";
                    rs.ContentLength64 = bytes.Length;
                    rs.OutputStream.Write(bytes, 0, bytes.Length);
                }
                rs.Close();
            }
            catch { try { ctx.Response.Abort(); } catch { } }
        }

        Route Match(StubRequest r)
        {
            var q = ParseQuery(r.Query);
            return _routes
                .Where(x => x.Method == r.Method && (x.Prefix ? r.Path.StartsWith(x.Path, StringComparison.Ordinal) : r.Path == x.Path)
                    && x.Query.All(c => q.Any(p => p.Key == c.Key && (c.Value == null || p.Value == c.Value))))
                .OrderBy(x => x.Prefix).ThenByDescending(x => x.Path.Length).ThenByDescending(x => x.Query.Count)
                .FirstOrDefault();
        }

        internal static List<KeyValuePair<string, string>> ParseQuery(string query)
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (string part in (query ?? "").Split('&'))
            {
                if (part.Length == 0) continue;
                int e = part.IndexOf('=');
                list.Add(e < 0 ? new KeyValuePair<string, string>(Uri.UnescapeDataString(part), null)
                    : new KeyValuePair<string, string>(Uri.UnescapeDataString(part.Substring(0, e)),
                        Uri.UnescapeDataString(part.Substring(e + 1).Replace('+', ' '))));
            }
            return list;
        }

        static bool SameQuery(List<KeyValuePair<string, string>> a, List<KeyValuePair<string, string>> b)
        {
            return a.Count == b.Count && a.All(x => b.Contains(x));
        }

        // HttpClient only reads a quoted entity tag, so a bare one is quoted.
        static string Quote(string etag)
        {
            if (string.IsNullOrEmpty(etag)) return null;
            return etag.StartsWith("\"") || etag.StartsWith("W/\"") ? etag : "\"" + etag + "\"";
        }
    }
}
