using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Dalberex.Tests
{
    // Сайт с набором игры для тестов: HttpListener на 127.0.0.1 отдаёт список набора и его части.
    sealed class PackServer : IDisposable
    {
        public readonly string Url;
        public readonly PackIndex Index = new PackIndex { part = 64, build = "test", @base = "parts/" };
        public int PartRequests;
        public bool IgnoreRange;
        readonly List<byte[]> parts = new List<byte[]>();
        readonly HttpListener http = new HttpListener();

        public static string Sha1(byte[] b) { using (var s = SHA1.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", "").ToLowerInvariant(); }

        // files: путь → содержимое; пути из deflated кладутся сжатыми (z=1), из bigger — с m=1
        public PackServer(Dictionary<string, string> files, string[] deflated = null, string[] bigger = null)
        {
            var blob = new MemoryStream();
            foreach (var f in files)
            {
                byte[] data = Encoding.UTF8.GetBytes(f.Value), packed = data;
                bool z = deflated != null && deflated.Contains(f.Key);
                if (z)
                {
                    var ms = new MemoryStream();
                    using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(data, 0, data.Length);
                    packed = ms.ToArray();
                }
                Index.files.Add(new PackFile { p = f.Key, s = data.Length, z = z ? 1 : 0, o = blob.Length, c = packed.Length, h = Sha1(data), m = bigger != null && bigger.Contains(f.Key) ? 1 : 0 });
                blob.Write(packed, 0, packed.Length);
            }
            byte[] all = blob.ToArray();
            for (int i = 0; i * Index.part < all.Length; i++)
            {
                var p = all.Skip(i * (int)Index.part).Take((int)Index.part).ToArray();
                parts.Add(p);
                Index.parts.Add(new PackPart { n = "p" + i, size = p.Length, sha1 = Sha1(p) });
            }
            Index.total = Index.packed = all.Length;

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Url = "http://127.0.0.1:" + port + "/pack/current.json";
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (http.IsListening)
            {
                HttpListenerContext c;
                try { c = http.GetContext(); } catch { return; }
                try
                {
                    string path = c.Request.Url.AbsolutePath;
                    byte[] body;
                    if (path == "/pack/current.json") body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(Index));
                    else if (path.StartsWith("/pack/parts/p"))
                    {
                        Interlocked.Increment(ref PartRequests);
                        body = parts[int.Parse(path.Substring("/pack/parts/p".Length))];
                        string range = c.Request.Headers["Range"];
                        if (range != null && !IgnoreRange)
                        {
                            var ab = range.Substring("bytes=".Length).Split('-');
                            int a = int.Parse(ab[0]), b = Math.Min(int.Parse(ab[1]), body.Length - 1);
                            c.Response.StatusCode = 206;
                            c.Response.AddHeader("Content-Range", "bytes " + a + "-" + b + "/" + body.Length);
                            body = body.Skip(a).Take(b - a + 1).ToArray();
                        }
                    }
                    else { c.Response.StatusCode = 404; body = new byte[0]; }
                    c.Response.ContentLength64 = body.Length;
                    c.Response.OutputStream.Write(body, 0, body.Length);
                    c.Response.Close();
                }
                catch { try { c.Response.Abort(); } catch { } }
            }
        }

        public void Dispose() { try { http.Stop(); http.Close(); } catch { } }
    }
}
