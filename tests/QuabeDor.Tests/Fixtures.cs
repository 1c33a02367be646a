// Test helpers: temporary folders, app and runtime packages, update feeds, and a small web server
// on 127.0.0.1 that serves a folder, answers Range requests and can cut one answer mid-way.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using QuabeDor;

namespace QuabeDor.Tests
{
    internal static class Fx
    {
        public static string Temp()
        {
            var dir = Path.Combine(Path.GetTempPath(), "quabedor-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>An http URL on 127.0.0.1 at a port that nothing listens on yet.</summary>
        public static string FreeUrl()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return "http://127.0.0.1:" + port + "/";
        }

        public static string Sha(byte[] data)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] Zip(IDictionary<string, byte[]> files)
        {
            using (var ms = new MemoryStream())
            {
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (var f in files)
                        using (var s = zip.CreateEntry(f.Key).Open()) s.Write(f.Value, 0, f.Value.Length);
                return ms.ToArray();
            }
        }

        /// <summary>An app package holding every essential file but <paramref name="skip"/>.</summary>
        public static byte[] App(string version, string? skip = null)
            => Zip(CyteVan.ReleaseFolder.Essentials.Where(f => f != skip)
                   .ToDictionary(f => f, f => System.Text.Encoding.UTF8.GetBytes(version + " " + f)));

        /// <summary>A whole app folder written straight to disk.</summary>
        public static string AppDir(string dir)
        {
            Directory.CreateDirectory(dir);
            foreach (var f in CyteVan.ReleaseFolder.Essentials) File.WriteAllText(Path.Combine(dir, f), f);
            return dir;
        }

        /// <summary>Puts a package in the feed's app folder and describes it as updates.json does.</summary>
        public static UpdateInfo Build(string feed, string version, byte[] zip)
        {
            Directory.CreateDirectory(Path.Combine(feed, "app"));
            File.WriteAllBytes(Path.Combine(feed, "app", version + ".zip"), zip);
            return new UpdateInfo { Version = version, Url = "app/" + version + ".zip", Sha256 = Sha(zip), Size = zip.Length, Notes = new[] { "new in " + version } };
        }

        public static void List(string feed, string latest, params UpdateInfo[] builds)
            => File.WriteAllText(Path.Combine(feed, "updates.json"), Json.Serialize(new { latest, versions = builds }));

        /// <summary>A feed whose latest is the last version named, each a whole app.</summary>
        public static string Feed(params string[] versions)
        {
            var feed = Temp();
            List(feed, versions.Last(), versions.Select(v => Build(feed, v, App(v))).ToArray());
            return feed;
        }

        /// <summary>The files of a whole .NET 10 root, by relative path.</summary>
        public static Dictionary<string, byte[]> RuntimeFiles()
        {
            var files = new Dictionary<string, byte[]>();
            var random = new Random(7);
            var big = new byte[700 * 1024];
            random.NextBytes(big);
            files["dotnet.exe"] = big;
            files["host/fxr/10.0.1/hostfxr.dll"] = new byte[] { 1 };
            foreach (var f in RuntimeKit.CoreFiles) files["shared/Microsoft.NETCore.App/10.0.1/" + f] = new byte[] { 2 };
            foreach (var f in RuntimeKit.DesktopFiles) files["shared/Microsoft.WindowsDesktop.App/10.0.1/" + f] = new byte[] { 3 };
            return files;
        }

        /// <summary>Writes root's files to disk.</summary>
        public static string Root(string dir, Dictionary<string, byte[]> files)
        {
            foreach (var f in files)
            {
                var path = Path.Combine(dir, f.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, f.Value);
            }
            return dir;
        }

        /// <summary>
        /// A feed whose runtime/runtime.json offers the runtime in two parts: dotnet.exe alone,
        /// then the rest. Returns the feed folder.
        /// </summary>
        public static string RuntimeFeed(Dictionary<string, byte[]> files, string? badSha = null)
        {
            var feed = Temp();
            Directory.CreateDirectory(Path.Combine(feed, "runtime"));
            var first = Zip(files.Where(f => f.Key == "dotnet.exe").ToDictionary(f => f.Key, f => f.Value));
            var rest = Zip(files.Where(f => f.Key != "dotnet.exe").ToDictionary(f => f.Key, f => f.Value));
            File.WriteAllBytes(Path.Combine(feed, "runtime", "part0.zip"), first);
            File.WriteAllBytes(Path.Combine(feed, "runtime", "part1.zip"), rest);
            File.WriteAllText(Path.Combine(feed, "runtime", "runtime.json"), Json.Serialize(new
            {
                version = "10.0.1",
                parts = new[]
                {
                    new { url = "runtime/part0.zip", sha256 = Sha(first), size = first.Length },
                    new { url = "runtime/part1.zip", sha256 = badSha ?? Sha(rest), size = rest.Length }
                }
            }));
            return feed;
        }
    }

    /// <summary>
    /// Serves a folder over HTTP on 127.0.0.1 and records each request's path and query, with its
    /// Range header. A Range "bytes=N-" gets 206 from N on. The first answer for CutOnce stops
    /// half-way and drops the connection.
    /// </summary>
    public sealed class Web : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _root;
        public readonly string Url;
        private readonly List<string> Requests = new List<string>();
        public string? CutOnce;

        public Web(string root)
        {
            _root = root;
            Url = Fx.FreeUrl();
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string[] Seen() { lock (Requests) return Requests.ToArray(); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                try { c = _listener.GetContext(); }
                catch { return; }
                try { Answer(c); }
                catch { }
            }
        }

        private void Answer(HttpListenerContext c)
        {
            var path = Uri.UnescapeDataString(c.Request.Url.AbsolutePath.TrimStart('/'));
            var range = c.Request.Headers["Range"];
            lock (Requests) Requests.Add(c.Request.Url.PathAndQuery + (range == null ? "" : " " + range));
            var file = Path.Combine(_root, path);
            if (!File.Exists(file)) { c.Response.StatusCode = 404; c.Response.Close(); return; }
            var bytes = File.ReadAllBytes(file);
            var from = 0;
            if (range != null && range.StartsWith("bytes="))
            {
                from = int.Parse(range.Substring(6).TrimEnd('-'));
                c.Response.StatusCode = 206;
                c.Response.AddHeader("Content-Range", "bytes " + from + "-" + (bytes.Length - 1) + "/" + bytes.Length);
            }
            c.Response.ContentLength64 = bytes.Length - from;
            if (path == CutOnce)
            {
                CutOnce = null;
                c.Response.OutputStream.Write(bytes, 0, bytes.Length / 2);
                c.Response.OutputStream.Flush();
                Thread.Sleep(200);
                c.Response.Abort();
                return;
            }
            c.Response.OutputStream.Write(bytes, from, bytes.Length - from);
            c.Response.Close();
        }

        public void Dispose() { try { _listener.Close(); } catch { } }
    }
}
