// Stand-in for the shop's wkweb catalogue server, which can't be had here. It serves the
// catalogue, shop settings, photos and update files from a data folder on 127.0.0.1.
// /ract.asp stands in for the licence server: it never activates, it always answers REVOKE.
// Usage: mono WkWeb.exe [port=8081] [data folder=stubs/data] [token="MI TIENDA"]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace WkWeb
{
    public sealed class Server : IDisposable
    {
        readonly HttpListener _http = new HttpListener();
        readonly string _data, _token;

        public Server(int port, string data, string token)
        {
            _data = data; _token = token;
            _http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _http.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Dispose() { _http.Close(); }

        static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8081;
            string data = args.Length > 1 ? args[1] : Path.Combine("stubs", "data");
            using (new Server(port, data, args.Length > 2 ? args[2] : "MI TIENDA"))
            {
                Console.WriteLine("wkweb stand-in on http://127.0.0.1:" + port + "/ serving " + Path.GetFullPath(data));
                Thread.Sleep(Timeout.Infinite);
            }
        }

        void Loop()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _http.GetContext(); } catch { return; }
                ThreadPool.QueueUserWorkItem(delegate { Handle(c); });
            }
        }

        void Handle(HttpListenerContext c)
        {
            string path = c.Request.Url.AbsolutePath;
            var q = c.Request.QueryString;
            try
            {
                if (path == "/ract.asp") Send(c, 200, "REVOKE");
                else if (path.StartsWith("/api/") && q["token"] != _token) Send(c, 401, "unauthorized");
                else if (path == "/api/products")
                {
                    string[] lines = File.ReadAllLines(Path.Combine(_data, "catalog.tsv"), Encoding.UTF8);
                    var page = lines.Skip(int.Parse(q["offset"] ?? "0")).Take(int.Parse(q["limit"] ?? "20000"));
                    Send(c, 200, string.Join("\n", page));
                }
                else if (path == "/api/price") Send(c, 200, File.ReadAllText(Path.Combine(_data, "price.txt"), Encoding.UTF8));
                else if (path == "/api/photo") SendFile(c, Path.Combine(_data, "photos", Path.GetFileName(q["id"] ?? "") + ".png"));
                else SendFile(c, Path.Combine(_data, Uri.UnescapeDataString(path).TrimStart('/')));
            }
            catch (Exception ex) { Send(c, 500, ex.Message); }
        }

        static void SendFile(HttpListenerContext c, string file)
        {
            if (File.Exists(file)) Send(c, 200, File.ReadAllBytes(file));
            else Send(c, 404, "not found");
        }

        static void Send(HttpListenerContext c, int code, string body) { Send(c, code, Encoding.UTF8.GetBytes(body)); }

        static void Send(HttpListenerContext c, int code, byte[] body)
        {
            c.Response.StatusCode = code;
            c.Response.ContentLength64 = body.Length;
            c.Response.OutputStream.Write(body, 0, body.Length);
            c.Response.Close();
        }
    }
}
