// Stand-in for the publisher's update server: publishes a game folder as the /vd/ layout that the
// launcher reads, signs the list with the stand-in key (stubs/key.xml), and serves a folder over
// HTTP on 127.0.0.1 with Range support.
//   mono UpdateServer.exe publish GAME SITE VERSION EXE [LAUNCHER]
//   mono UpdateServer.exe serve SITE PORT
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VoxelDestroyerStubs
{
    public static class UpdateServer
    {
        static void Main(string[] a)
        {
            if (a[0] == "publish") Publish(a[1], a[2], a[3], a[4], a.Length > 5 ? a[5] : null);
            else { Serve(a[1], int.Parse(a[2]), Console.WriteLine); Console.WriteLine("serving " + a[1] + " on 127.0.0.1:" + a[2]); Thread.Sleep(Timeout.Infinite); }
        }

        // Writes vd/manifest.txt, vd/f/<sha> for every file, and vd/manifest.sig.
        public static void Publish(string game, string site, string version, string exe, string launcher)
        {
            string vd = Path.Combine(site, "vd"), store = Path.Combine(vd, "f");
            Directory.CreateDirectory(store);
            var sb = new StringBuilder("version " + version + "\nexe " + exe + "\n");
            if (launcher != null) sb.Append("launcher " + Store(launcher, store) + " " + new FileInfo(launcher).Length + "\n");
            game = Path.GetFullPath(game);
            foreach (var f in Directory.GetFiles(game, "*", SearchOption.AllDirectories))
                sb.Append("file " + Store(f, store) + " " + new FileInfo(f).Length + " " + f.Substring(game.Length + 1).Replace('\\', '/') + "\n");
            File.WriteAllText(Path.Combine(vd, "manifest.txt"), sb.ToString());
            Sign(site);
        }

        static string Store(string file, string store)
        {
            string sha;
            using (var s = File.OpenRead(file)) using (var h = SHA256.Create()) sha = BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
            File.Copy(file, Path.Combine(store, sha), true);
            return sha;
        }

        // Signs the exact bytes of vd/manifest.txt, so a list edited by hand is signed again here.
        public static void Sign(string site)
        {
            string vd = Path.Combine(site, "vd");
            using (var rsa = new RSACryptoServiceProvider())
            using (var key = new StreamReader(typeof(UpdateServer).Assembly.GetManifestResourceStream("key.xml")))
            {
                rsa.FromXmlString(key.ReadToEnd());
                var sig = rsa.SignData(File.ReadAllBytes(Path.Combine(vd, "manifest.txt")), SHA256.Create());
                File.WriteAllText(Path.Combine(vd, "manifest.sig"), Convert.ToBase64String(sig));
            }
        }

        // Serves files under site until the listener is stopped; each request is reported to log.
        public static HttpListener Serve(string site, int port, Action<string> log)
        {
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            var th = new Thread(delegate ()
            {
                try { while (true) { var c = l.GetContext(); ThreadPool.QueueUserWorkItem(delegate { Answer(site, c, log); }); } }
                catch { } // stopped
            });
            th.IsBackground = true; th.Start();
            return l;
        }

        static void Answer(string site, HttpListenerContext c, Action<string> log)
        {
            var rs = c.Response;
            string range = c.Request.Headers["Range"];
            try
            {
                string path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath).TrimStart('/');
                string file = Path.Combine(site, path);
                if (!path.StartsWith("vd/") || !File.Exists(file)) { rs.StatusCode = 404; return; }
                var data = File.ReadAllBytes(file);
                long from = 0, to = data.Length - 1;
                if (range != null) // bytes=A-B, as the launcher asks
                {
                    var r = range.Substring(6).Split('-');
                    from = long.Parse(r[0]); to = long.Parse(r[1]);
                    rs.StatusCode = 206;
                    rs.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
                }
                rs.ContentLength64 = to - from + 1;
                rs.OutputStream.Write(data, (int)from, (int)(to - from + 1));
            }
            catch { } // the launcher cut the connection
            finally
            {
                log(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + (range != null ? " " + range : "") + " " + rs.StatusCode);
                try { rs.Close(); } catch { }
            }
        }
    }
}
