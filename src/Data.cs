/*
 * Keeps the whole product catalog from the configured server in memory and answers lookups from
 * it. StartPreload runs a background loop that calls RefreshNow. RefreshNow probes the host,
 * downloads all rows in pages through FetchAll and ParseTsv, then swaps the list and its
 * id/barcode index in under _lock. Search goes through EnsureCache, which returns the cached list
 * when the server|token key matches and otherwise waits for or runs a load. Cfg must be assigned
 * before any call. Photos and price settings are fetched on demand, and download failures become
 * bilingual messages through Explain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Drawing;
using System.IO;
using System.Text;
using System.Globalization;
using System.Threading;

namespace PritaRex
{
    public static class Data
    {
        /// <summary>
        /// WebClient exposes no timeout of its own. This override applies TimeoutMs to both the
        /// connect and the read, and it turns on gzip/deflate.
        /// </summary>
        private sealed class TimedWebClient : WebClient
        {
            public int TimeoutMs = 60000;
            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest r = base.GetWebRequest(address);
                r.Timeout = TimeoutMs;
                HttpWebRequest h = r as HttpWebRequest;
                if (h != null)
                {
                    h.ReadWriteTimeout = TimeoutMs;
                    h.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                    h.KeepAlive = true;  // reuse the connection across the chunked downloads
                }
                return r;
            }
        }
        /// <summary>
        /// Every method dereferences this without a null check, so it must be set before
        /// StartPreload, Search or Log.
        /// </summary>
        public static AppCfg Cfg;

        // ---- in-memory preloaded catalog -------------------------------
        // The whole article list (names/prices/photo ids + indexes) is loaded
        // when the app starts and kept in RAM for the whole session, so
        // searching never waits on the network or a local cache file.
        private static DateTime _cacheAt = DateTime.MinValue;
        /// <summary>
        /// Guards the catalog fields and the check-and-set of _refreshing. It never guards
        /// _imgCache, which locks on itself.
        /// </summary>
        private static readonly object _lock = new object();
        private static List<Item> _cache;
        private static Dictionary<string, List<Item>> _index;   // key -> items (by id / barcode)
        /// <summary>
        /// The "baseUrl|token" pair the current catalog was loaded for. A mismatch makes
        /// EnsureCache reload synchronously.
        /// </summary>
        private static string _cacheKey = "";
        /// <summary>
        /// Volatile so that EnsureCache's polling loop, which reads it outside the lock, sees it
        /// clear.
        /// </summary>
        private static volatile bool _refreshing;
        /// <summary>
        /// Together with _lastFailAt, this drives EnsureCache's 10 s fail-fast window.
        /// </summary>
        private static volatile string _lastErr;
        private static DateTime _lastFailAt = DateTime.MinValue;
        /// <summary>
        /// Photo bytes keyed by dibujo id. The dictionary is emptied entirely once it holds more
        /// than 200 entries, so it never exceeds 201.
        /// </summary>
        private static readonly Dictionary<string, byte[]> _imgCache = new Dictionary<string, byte[]>();

        /// <summary>
        /// The next EnsureCache call reloads synchronously. Photos and _cacheKey are left
        /// untouched.
        /// </summary>
        public static void Invalidate()
        {
            lock (_lock) { _cache = null; _index = null; _cacheAt = DateTime.MinValue; }
        }

        // Fast reachability probe: wkweb is plain HTTP, so a TCP connect (~3s
        // hard cap) tells us in one step whether the wrong host is a dead IP
        // (fail fast, before wasting the big HTTP timeout) or a healthy server
        // whose actual API is just slow (fall through, keep the long timeout).
        // Throws WebException with the status used by Explain().
        private static void Probe(string baseUrl)
        {
            Uri u;
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out u)) return; // let WebClient report it
            using (TcpClient c = new TcpClient())
            {
                IAsyncResult ar;
                // BeginConnect can throw synchronously when the host name cannot be resolved. That
                // case is reported as a name failure.
                try { ar = c.BeginConnect(u.Host, u.Port, null, null); }
                catch (SocketException)
                { throw new WebException("dns", WebExceptionStatus.NameResolutionFailure); }
                // The wait is capped at 3 s. Disposing the TcpClient at the end of the using block
                // abandons a connect that is still pending.
                if (!ar.AsyncWaitHandle.WaitOne(3000, false))
                    throw new WebException("probe", WebExceptionStatus.ConnectFailure);
                try { c.EndConnect(ar); }
                catch (SocketException se)
                {
                    // Only HostNotFound maps to a name failure. Refused or unreachable connections
                    // become ConnectFailure.
                    WebExceptionStatus s = se.SocketErrorCode == SocketError.HostNotFound
                        ? WebExceptionStatus.NameResolutionFailure : WebExceptionStatus.ConnectFailure;
                    throw new WebException("probe", s);
                }
            }
        }

        /// <summary>
        /// Each item is indexed under its barcode and, when different, its id. Values are lists
        /// because several items can share a key. Matching is exact and case-sensitive. This is
        /// called inside _lock.
        /// </summary>
        private static void BuildIndex(List<Item> list)
        {
            Dictionary<string, List<Item>> ix =
                new Dictionary<string, List<Item>>(list.Count * 2, StringComparer.Ordinal);
            foreach (Item it in list)
            {
                AddIx(ix, it.Barra, it);
                if (it.Id != it.Barra) AddIx(ix, it.Id, it);
            }
            _index = ix;
        }

        private static void AddIx(Dictionary<string, List<Item>> ix, string k, Item it)
        {
            // Empty or missing ids and barcodes are never indexed, so they can only be found by
            // the substring stages of Search.
            if (string.IsNullOrEmpty(k)) return;
            List<Item> l;
            if (!ix.TryGetValue(k, out l)) { l = new List<Item>(1); ix[k] = l; }
            l.Add(it);
        }

        public static void StartPreload()
        {
            // The first pass loads immediately. While no catalog exists, it retries every 15 s.
            // After that, it reloads every 5 min. Failures are swallowed here and the previous
            // cache stays in use.
            Thread t = new Thread(delegate()
            {
                // Keep the catalog fresh automatically: reload it every
                // 5 min while the app lives.
                while (true)
                {
                    try { RefreshNow(); }
                    catch { /* transient net error: keep the previous cache */ }
                    // bootstrap failed (server offline) -> retry soon
                    Thread.Sleep(_cache == null ? 15000 : 5 * 60 * 1000);
                }
            });
            t.IsBackground = true;
            // A background thread does not keep the process alive. The lower priority keeps the
            // download off the UI's time.
            t.Priority = ThreadPriority.BelowNormal;
            t.Start();
        }

        // ---- refresh (runs on background thread) -----------------------
        // Downloads the whole catalog for the current (server, token)
        // combination, then swaps it in and rebuilds the index under the lock.
        // Only one refresh runs at a time.
        private static void RefreshNow()
        {
            // The check and the set happen in one lock, so at most one refresh runs at a time. A
            // second caller returns at once without loading anything.
            lock (_lock) { if (_refreshing) return; _refreshing = true; }
            try
            {
                // The key is taken before the download, so the list is tagged with the settings in
                // effect when the load began.
                string key = Cfg.BaseUrl() + "|" + (Cfg.TokenRo ?? Cfg.Token);
                Stopwatch t0 = Stopwatch.StartNew();
                string info;
                List<Item> list = FetchAll(Cfg, out info);
                long dms = t0.ElapsedMilliseconds;
                lock (_lock)
                {
                    // The list and index are replaced, never mutated. A search still holding the
                    // old list keeps working on it.
                    _cache = list;
                    _cacheAt = DateTime.UtcNow;
                    _cacheKey = key;
                    BuildIndex(list);
                }
                Log("refresh " + list.Count + " items, download+parse " + dms + " ms, total " + t0.ElapsedMilliseconds + " ms");
            }
            catch (Exception ex) { _lastErr = ex.Message; _lastFailAt = DateTime.UtcNow; Log("refresh FAILED: " + ex.Message.Replace("\r\n", " | ")); throw; }
            finally { _refreshing = false; }
        }

        // Diagnostic log next to the exe/ini (welnovio.log) - helps diagnose why a press
        // was slow or failed (cache hit / cold load / timing). Rotated at ~512KB.
        public static void Log(string s)
        {
            try
            {
                string p = Path.Combine(Cfg.Dir, "welnovio.log");
                FileInfo fi = new FileInfo(p);
                if (fi.Exists && fi.Length > 512 * 1024) { fi.Delete(); }
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + s + "\r\n");
            }
            catch { }
        }

        // ---- search against the preloaded in-memory catalog -------------
        // Exact id/barcode hit comes from the prebuilt index (instant); the
        // fuzzy name path only scans the already-in-RAM list, never the net.
        public static List<Item> Search(string q)
        {
            // Runs three stages, and each runs only if the previous one found nothing: exact index
            // lookup, substring on id/barcode, then substring on either name. For example, "123"
            // with no exact key but barcode "7501234" is found in stage two. Errors from
            // EnsureCache propagate.
            q = (q ?? "").Trim();
            List<Item> outp = new List<Item>();
            if (q.Length == 0) return outp;
            List<Item> list = EnsureCache();   // preloaded in RAM (blocks first load only)
            // Read once into a local, because a refresh may replace _index mid-search.
            Dictionary<string, List<Item>> ix = _index;
            List<Item> hit;
            // When the index exists but has no entry for q, no exact linear scan runs and the
            // substring stages take over.
            if (ix != null && ix.TryGetValue(q, out hit)) outp.AddRange(hit);
            else if (ix == null)
            { // index not built -> linear scan
                foreach (Item it in list) { if (it.Id == q || it.Barra == q) outp.Add(it); }
            }
            if (outp.Count == 0)
            {
                foreach (Item it in list)
                    if (Contains(it.Id, q) || Contains(it.Barra, q)) outp.Add(it);
            }
            if (outp.Count == 0)
            {
                foreach (Item it in list)
                    if (Contains(it.NombreES, q) || Contains(it.NombreCN, q)) outp.Add(it);
            }
            // Only the first 30 matches are kept, in catalog order.
            if (outp.Count > 30) outp = outp.GetRange(0, 30);
            return outp;
        }

        private static bool Contains(string s, string q)
        {
            // The comparison is case-insensitive and ordinal. A null or empty field never matches.
            return !string.IsNullOrEmpty(s) && s.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // Server price config from /api/price, returned as key=value lines.
        public static Dictionary<string, string> GetPriceCfg()
        {
            // Keys are lowercased and the last duplicate wins. Any failure returns what was parsed
            // so far, which is an empty dictionary if the download itself failed. The default 60 s
            // timeout applies.
            Dictionary<string, string> d = new Dictionary<string, string>();
            try
            {
                string tok = Cfg.TokenRo ?? Cfg.Token ?? "";
                string body;
                using (WebClient c = Wc())
                    body = c.DownloadString(Cfg.BaseUrl() + "/api/price?token=" + Uri.EscapeDataString(tok));
                foreach (string raw in body.Split('\n'))
                {
                    string line = raw.TrimEnd('\r');
                    int p = line.IndexOf('=');
                    if (p > 0) d[line.Substring(0, p).Trim().ToLowerInvariant()] = line.Substring(p + 1).Trim();
                }
            }
            catch { }
            return d;
        }

        // Image bytes for a dibujo id (cached after first fetch).
        public static byte[] GetImage(string dibujoId)
        {
            // A null, empty or "0" id means no photo. A cache hit returns the same array instance
            // each time.
            if (string.IsNullOrEmpty(dibujoId) || dibujoId == "0") return null;
            lock (_imgCache) { byte[] h; if (_imgCache.TryGetValue(dibujoId, out h)) return h; }
            try
            {
                byte[] data;
                using (WebClient c = Wc(2500))
                    data = c.DownloadData(Cfg.BaseUrl() + "/api/photo?id=" + Uri.EscapeDataString(dibujoId)
                        + "&token=" + Uri.EscapeDataString(Cfg.TokenRo ?? Cfg.Token ?? ""));
                // Only successful downloads are cached, so a failed photo is retried on the next
                // call and returns null meanwhile.
                lock (_imgCache) { if (_imgCache.Count > 200) _imgCache.Clear(); _imgCache[dibujoId] = data; }
                return data;
            }
            catch { return null; }
        }

        /// <summary>
        /// Downloads the full catalog with the given settings without touching the cache. It
        /// returns -1 and puts the error text in info on failure.
        /// </summary>
        public static int TestConnection(AppCfg cfg, out string info)
        {
            try { return FetchAll(cfg, out info).Count; }
            catch (Exception ex) { info = ex.Message; return -1; }
        }

        // Returns the preloaded catalog from RAM. Warm (cached) = NO NETWORK:
        // zero lag. Only a changed server/token (or the very first load after
        // app start) touches the network synchronously. A soft TTL refresh
        // happens quietly in the background and never blocks a press.
        private static List<Item> EnsureCache()
        {
            // The order of checks is: warm hit, wait for a running refresh, re-check, fail-fast,
            // then load synchronously. Only a missing catalog or a changed key leaves the first
            // block.
            string key = Cfg.BaseUrl() + "|" + (Cfg.TokenRo ?? Cfg.Token);
            lock (_lock)
            {
                if (_cache != null && _cacheKey == key)
                {
                    // silently top up once per TTL in the background, never here
                    if ((DateTime.UtcNow - _cacheAt).TotalMinutes >= 5 && !_refreshing)
                        ThreadPool.QueueUserWorkItem(delegate { try { RefreshNow(); } catch { } });
                    return _cache;
                }
            }
            Stopwatch w = Stopwatch.StartNew();
            while (_refreshing && w.ElapsedMilliseconds < 70000) Thread.Sleep(50);
            lock (_lock) { if (_cache != null && _cacheKey == key) return _cache; }
            // A recent failure fails fast within the 10 s cooldown window.
            if (_lastErr != null && (DateTime.UtcNow - _lastFailAt).TotalSeconds < 10.0)
                throw new Exception(_lastErr);
            RefreshNow();
            lock (_lock)
            {
                // If RefreshNow threw, that exception has already propagated. This covers
                // finishing with no catalog at all.
                if (_cache == null) throw new Exception(_lastErr ?? "Sin datos del servidor (服务器没有返回数据)");
                return _cache;
            }
        }

        // Default timeout is generous for the big download; image lookups pass a
        // short one (GetImage uses 2.5 s).
        private static WebClient Wc() { return Wc(60000); }
        /// <summary>
        /// Each call builds a new client and the caller disposes it. UTF-8 governs how
        /// DownloadString decodes the text responses.
        /// </summary>
        private static WebClient Wc(int timeoutMs)
        {
            TimedWebClient c = new TimedWebClient();
            c.TimeoutMs = timeoutMs;
            c.Encoding = Encoding.UTF8;
            c.Proxy = null;                 // never auto-detect WPAD/proxy (stalls ~3-5s per request on a LAN)
            c.Headers["User-Agent"] = "FenveNix";
            return c;
        }

        // Download the full catalog from /api/products in chunks.
        private static List<Item> FetchAll(AppCfg cfg, out string info)
        {
            // Pages of 20000 rows are requested by offset and limit. Paging stops at the first
            // page that yields fewer rows than that. For example, 45000 rows arrive as 20000,
            // 20000, then 5000, which ends the loop. The guard caps it at 200 pages.
            List<Item> list = new List<Item>();
            string baseU = cfg.BaseUrl();
            string tok = cfg.TokenRo ?? cfg.Token ?? "";
            if (string.IsNullOrEmpty(baseU) || baseU.Trim('/').EndsWith(":") || baseU == "http://")
                throw new Exception("Falta la dirección del servidor (未设置服务器地址)\r\n→ Ajustes ⚙ > Servidor wkweb");
            // Probing first lets a dead host fail within about 3 s instead of waiting out the 60 s
            // HTTP timeout.
            try { Probe(baseU); }
            catch (WebException pex) { throw new Exception(Explain(pex, baseU)); }
            int offset = 0;
            const int chunk = 20000;
            int guard = 0;
            using (WebClient c = Wc())
            {
                while (guard++ < 200)
                {
                    string url = baseU + "/api/products?token=" + Uri.EscapeDataString(tok)
                        + "&offset=" + offset + "&limit=" + chunk;
                    string body;
                    try { body = c.DownloadString(url); }
                    catch (WebException wex) { throw new Exception(Explain(wex, baseU)); }
                    // The whole page body is searched case-insensitively, so any occurrence of the
                    // word is treated as a token rejection.
                    if (body.IndexOf("unauthorized", StringComparison.OrdinalIgnoreCase) >= 0)
                        throw new Exception("El servidor rechazó el token (服务器拒绝访问令牌)\r\n→ Revise el Token en Ajustes ⚙ (检查设置里的 Token)\r\n" + baseU);
                    int n = ParseTsv(body, list);
                    if (n < chunk) break;
                    offset += chunk;
                }
            }
            info = list.Count + " articulos";
            // An empty catalog counts as a failure, so RefreshNow never caches an empty list.
            if (list.Count == 0) throw new Exception("El servidor no devolvio articulos (" + baseU + ")");
            return list;
        }

        // Turn a download WebException into a friendly, diagnosable
        // bilingual line (Spanish first, Chinese) so it is obvious WHICH
        // side broke: the wkweb server side (firewall, IP, detenido)
        // or the Win7 cliente (red, dirección, Token).
        public static string Explain(WebException wex, string baseUrl)
        {
            // There are two branches. When an HTTP response exists, the status code picks the
            // message. Otherwise the transport status does.
            string headline, fix;
            HttpWebResponse resp = wex.Response as HttpWebResponse;
            if (resp != null)
            {
                // The server answered: it is reachable, look at WHY it refused.
                int code = (int)resp.StatusCode;
                string body = "";
                // The error body is read only to tell a licence or registration refusal from a bad
                // token. If reading fails, the body stays empty and the token message is chosen.
                try { using (StreamReader sr = new StreamReader(resp.GetResponseStream())) body = sr.ReadToEnd(); }
                catch { }
                if (code == 401 || code == 403)
                {
                    // Any of the three substrings, matched case-insensitively except the Chinese
                    // one, selects the registration message.
                    bool expired = body.IndexOf("licen", StringComparison.OrdinalIgnoreCase) >= 0
                        || body.IndexOf("regist", StringComparison.OrdinalIgnoreCase) >= 0
                        || body.IndexOf("注册", StringComparison.Ordinal) >= 0;
                    headline = expired
                        ? "El servidor wkweb no está registrado o la prueba terminó (服务器 wkweb 未注册/试用到期)"
                        : "Acceso denegado, Token incorrecto (访问被拒绝, Token 不对)";
                    fix = expired ? "Registre wkweb en el servidor (在服务器上注册 wkweb)"
                                  : "Revise el Token en Ajustes ⚙ (检查 Token)";
                }
                else if (code == 404)
                { headline = "La dirección no es un servidor wkweb (地址不是 wkweb 服务器, 或版本太旧)"; fix = "Revise IP y puerto (检查 IP 和端口, 如 :81)"; }
                else if (code >= 500)
                { headline = "Error interno del servidor " + code + " (服务器内部错误, 可能数据库连不上)"; fix = "Revise wkweb / MySQL en el servidor (检查服务器 wkweb 和数据库)"; }
                else
                { headline = "El servidor respondió HTTP " + code + " (服务器返回 " + code + ")"; fix = "Revise el servidor (检查服务器)"; }
            }
            else
            {
                // No HTTP answer at all: network / DNS / Win7 transport.
                switch (wex.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                        headline = "No se encuentra el nombre del servidor (找不到服务器名称/域名)";
                        fix = "Revise la dirección o use la IP (检查地址或改用 IP)"; break;
                    case WebExceptionStatus.ConnectFailure:
                        headline = "El servidor no responde: apagado, wkweb detenido, puerto/firewall cerrado o otra red (服务器没响应: 没开机 / wkweb 没运行 / 端口或防火墙拦截 / 不在同一网络)";
                        fix = "Verifique cable/WiFi, que el servidor esté encendido y la IP:puerto (检查网线/WiFi, 服务器是否开机, IP:端口)"; break;
                    case WebExceptionStatus.Timeout:
                        headline = "El servidor tardó demasiado (服务器响应超时, 网络太慢或服务器卡住)";
                        fix = "Revise la red y el servidor (检查网络和服务器)"; break;
                    case WebExceptionStatus.TrustFailure:
                    case WebExceptionStatus.SecureChannelFailure:
                        headline = "Falla HTTPS: Windows 7 sin TLS 1.2 (HTTPS 失败: Win7 没有 TLS 1.2 补丁)";
                        fix = "Use http:// con IP local (改用 http:// + 局域网 IP)"; break;
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                        headline = "La conexión se cortó (连接中途断开, 网络不稳)";
                        fix = "Se reintentará, revise la red (会自动重试, 检查网络)"; break;
                    default:
                        headline = "Error de red: " + wex.Status + " (网络错误)";
                        fix = "Revise la red y Ajustes ⚙ (检查网络和设置)"; break;
                }
            }
            // Always three lines: headline, an arrow plus the fix, then the address that was
            // tried.
            return headline + "\r\n→ " + fix + "\r\n" + baseUrl;
        }

        /// <summary>
        /// Rows are split on \n with any trailing \r trimmed, and columns are split on tabs. Rows
        /// with fewer than 6 columns are skipped. Columns 0–5 are id, barcode, NombreCN, NombreES,
        /// Detalle and Mayor. Column 8 is the photo id, 9 or 10 the quantity, and 11 the unit.
        /// Columns 6 and 7 are unused. Returns the number of rows added.
        /// </summary>
        private static int ParseTsv(string body, List<Item> list)
        {
            int count = 0;
            if (string.IsNullOrEmpty(body)) return 0;
            string[] lines = body.Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd('\r');
                if (line.Length == 0) continue;
                string[] c = line.Split('\t');
                if (c.Length < 6) continue;
                Item it = new Item();
                it.Id = Col(c, 0);
                it.Barra = Col(c, 1);
                it.NombreCN = Col(c, 2);
                it.NombreES = Col(c, 3);
                it.Detalle = Dec(Col(c, 4));
                it.Mayor = Dec(Col(c, 5));
                it.DibujoId = Col(c, 8);
                long did;
                // Only a positive integer photo id counts as having a photo. "0", "" or "abc" give
                // false.
                it.TieneFoto = long.TryParse(it.DibujoId, out did) && did > 0;
                it.MayoreoQty = Dec(Col(c, 9)); // positional mayoreo qty (col 9)
                // For example, if column 9 is "" or "0" it parses to 0, so column 10 is tried
                // instead.
                if (it.MayoreoQty <= 0) it.MayoreoQty = Dec(Col(c, 10)); // fall back to col 10
                it.Unidad = Col(c, 11); // unit text (個/盒/只/瓶/…)
                list.Add(it);
                count++;
            }
            return count;
        }

        private static string Col(string[] c, int i)
        {
            // Missing trailing columns read as "", so short rows with 6–11 columns still parse.
            return i < c.Length ? (c[i] ?? "").Trim() : "";
        }

        private static decimal Dec(string s)
        {
            decimal d;
            // The invariant culture uses '.' for decimals. NumberStyles.Any also allows thousands
            // separators, so "1,234.50" gives 1234.50. Unparseable text such as "abc" gives 0.
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out d) ? d : 0m;
        }

    }
}
