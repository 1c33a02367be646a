/*
 * Fetches update data and a private .NET runtime over HTTP, and decides whether the runtime
 * Windows already has can be used instead. HttpUpdateServer turns relative paths into URLs under
 * one base address, retries small JSON requests with a cache-busting query, and returns large
 * downloads as open streams, optionally starting from a byte offset. RuntimeKit first looks for a
 * whole 10.x installation under the Program Files roots, skipping a version that MarkBad recorded
 * in the marker file. Otherwise Fetch downloads the listed zip parts, checks each listed SHA-256,
 * unpacks them into a fresh folder and moves that folder into the private dotnet folder. Fetch
 * reports failure as false plus a reason string rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;

namespace QuabeDor
{
    /// <summary>
    /// Holds one HttpClient for all requests. GetManifest lets failures propagate, while GetRuntime
    /// stores them in LastError and returns null, and Fetch reads LastError back.
    /// </summary>
    public sealed class HttpUpdateServer : IUpdateServer, IResumableServer
    {
        private readonly string _baseUrl;
        private readonly HttpClient _http;
        /// <summary>
        /// Message of the latest GetRuntime failure. It is reset to empty at the start of each
        /// GetRuntime call, and Fetch shows it when no runtime information comes back.
        /// </summary>
        public string LastError { get; private set; } = "";

        public HttpUpdateServer(string baseUrl)
        {
            // Trailing slashes are removed so every path is joined with exactly one slash: a base
            // ending in "/app/" becomes "/app", and updates.json then resolves to
            // "/app/updates.json".
            _baseUrl = baseUrl.TrimEnd('/');
            // Adds TLS 1.2 to the protocols allowed process-wide. Where the setting cannot be
            // changed, the exception is swallowed and the defaults stay.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            var handler = new HttpClientHandler();
            try
            {
                // Uses the system proxy with the logged-on user's credentials. If configuring it
                // throws, the handler keeps whatever was set by then.
                handler.UseProxy = true;
                handler.Proxy = WebRequest.DefaultWebProxy;
                if (handler.Proxy != null) handler.Proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            catch { }
            // One long timeout covers the large runtime parts. The JSON requests also get their
            // own 45-second limit in GetString.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(20) };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("PrintJi-Launcher/3.4");
        }

        private string GetString(string url)
        {
            // Keeps the error of the latest attempt, so the exception thrown after the third
            // failure describes the last try.
            Exception last = null;
            for (int attempt = 1; attempt <= 3; attempt++)
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45)))
                {
                    try
                    {
                        // A new tick count on each attempt makes every URL unique, so proxies and
                        // caches cannot answer with an old copy. A URL that already has a query
                        // gets "&t=…"; otherwise "?t=…" is appended.
                        string busted = url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
                        using (var resp = _http.GetAsync(busted, cts.Token).GetAwaiter().GetResult())
                        {
                            resp.EnsureSuccessStatusCode();
                            return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        }
                    }
                    catch (Exception ex)
                    {
                        // When the 45-second token fired, the error is wrapped in a
                        // TimeoutException with the original as its inner exception. Any other
                        // failure, including an error status from EnsureSuccessStatusCode, is kept
                        // as it is.
                        last = cts.IsCancellationRequested ? new TimeoutException("no answer from the server in 45 s", ex) : ex;
                        // Waits 3 s after the first failure and 6 s after the second. No wait
                        // follows the third, which ends the loop.
                        if (attempt < 3) Thread.Sleep(attempt * 3000);
                    }
                }
            // Reached only when all three attempts failed.
            throw last;
        }

        public UpdateManifest GetManifest()
        {
            // Errors from GetString reach the caller unchanged here, unlike in GetRuntime.
            return Json.Manifest(GetString(_baseUrl + "/updates.json"));
        }

        public Stream OpenDownload(UpdateInfo info)
        {
            return Open(info.Url);
        }

        public RuntimeInfo GetRuntime()
        {
            // Any failure, network or parsing, becomes a plain message in LastError and a null
            // result, which Fetch treats as no runtime on offer.
            try
            {
                // Cleared first, so a success after an earlier failure leaves no stale message.
                LastError = "";
                return Json.Runtime(GetString(_baseUrl + "/runtime/runtime.json"));
            }
            catch (Exception ex) { LastError = Download.Plain(ex); return null; }
        }

        public Stream OpenRuntime(RuntimePart part)
        {
            return Open(part.Url);
        }

        private Stream Open(string url)
        {
            // A URL starting with "http" (so "https" too) is used as given; anything else is taken
            // as relative to the base.
            string absolute = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : _baseUrl + "/" + url;
            // Returns as soon as the headers arrive, so the body can be streamed instead of
            // buffered. The caller owns the returned stream and must dispose it.
            var resp = _http.GetAsync(absolute, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            resp.EnsureSuccessStatusCode();
            return resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        }

        // A download that ended mid-way asks again from where it stopped; a server
        // that will not answer the request in parts sends the whole file, and the
        // caller is told so through `resumed`.
        public Stream OpenAt(string url, long offset, out bool resumed)
        {
            string absolute = url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : _baseUrl + "/" + url;
            var req = new HttpRequestMessage(HttpMethod.Get, absolute);
            // Sends "Range: bytes=<offset>-", which asks for everything from offset to the end; an
            // offset of 0 asks for the whole file.
            req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);
            var resp = _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
            // An error status, including a refused range, throws before resumed is set.
            resp.EnsureSuccessStatusCode();
            // Only 206 counts as resumed. A 200 means the body starts at byte 0, so the caller
            // must discard what it already has.
            resumed = (resp.StatusCode == HttpStatusCode.PartialContent);
            return resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        }
    }

    // The runtime kept private under <base>\dotnet, downloaded from the same server
    // in parts and verified against the checksums it lists.
    internal static class RuntimeKit
    {
        /// <summary>
        /// Only framework folders whose names begin with "10." are considered.
        /// </summary>
        public const string Major = "10";
        /// <summary>
        /// Name of the file in the base folder that holds the one Windows-installed desktop version
        /// that must not be used.
        /// </summary>
        public const string BadMarker = "runtime.bad";
        /// <summary>
        /// 600 MiB, that is 629,145,600 bytes: the free space Fetch requires before it writes
        /// anything.
        /// </summary>
        internal const long NeedBytes = 600L * 1024 * 1024;
        /// <summary>
        /// Checked only when the desktop framework has no deps.json that yields file names.
        /// </summary>
        internal static readonly string[] DesktopFiles = new string[] {
            "PresentationFramework.dll", "PresentationCore.dll", "WindowsBase.dll",
            "System.Xaml.dll", "Accessibility.dll", "UIAutomationTypes.dll",
            "UIAutomationProvider.dll", "PresentationFramework.Aero2.dll",
            "System.Windows.Forms.dll" };
        internal static readonly string[] CoreFiles = new string[] {
            "System.Private.CoreLib.dll", "System.Runtime.dll", "coreclr.dll", "hostpolicy.dll" };
        /// <summary>
        /// Captures a quoted .dll name followed by a colon and an opening brace, that is a JSON
        /// object key such as "System.Runtime.dll": {. Names that appear only as string values are
        /// not taken.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex DepsFile =
            new System.Text.RegularExpressions.Regex("\"([A-Za-z0-9_.\\-]+\\.dll)\"\\s*:\\s*\\{",
                                                     System.Text.RegularExpressions.RegexOptions.Compiled);

        public static string PrivateDir(string baseDir) { return Path.Combine(baseDir, "dotnet"); }

        // True if Windows already brings version 10.x (and everything the app imports).
        public static bool GlobalPresent(string baseDir, Action<string> log)
        {
            return GlobalUsable(baseDir, GlobalRoots(), log);
        }

        internal static bool GlobalUsable(string baseDir, IEnumerable<string> roots, Action<string> log)
        {
            // An empty string means no version is marked; an unreadable marker is treated the same
            // way.
            string bad = "";
            try
            {
                string marker = Path.Combine(baseDir, BadMarker);
                if (File.Exists(marker)) bad = File.ReadAllText(marker).Trim();
            }
            catch { }
            // Duplicate roots are dropped, because in a 64-bit process ProgramW6432 and
            // ProgramFiles can name the same folder.
            foreach (string root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string desktop = Newest(root, "Microsoft.WindowsDesktop.App");
                if (desktop == null) continue;
                // The desktop folder's name is the version string that is compared with the
                // marker.
                string version = Path.GetFileName(desktop);
                var miss = Missing(root);
                // The log names at most six files: with nine missing, it lists six and adds " and
                // 3 more".
                if (miss.Count > 0) { log("runtime: Windows' own .NET " + version + " is missing " + string.Join(", ", miss.Take(6)) + (miss.Count > 6 ? " and " + (miss.Count - 6) + " more" : "") + " — not used"); continue; }
                if (bad.Length > 0 && string.Equals(bad, version, StringComparison.OrdinalIgnoreCase))
                { log("runtime: Windows' own .NET " + version + " failed the app (" + BadMarker + ") — not used"); continue; }
                // The first root with a complete, unmarked runtime is enough.
                return true;
            }
            return false;
        }

        // What a root lacks of the two frameworks: each file its deps.json lists,
        // or the built-in list where there is none.
        internal static List<string> Missing(string root)
        {
            // The two frameworks are looked up separately, so their newest 10.x versions need not
            // match.
            var miss = new List<string>();
            string core = Newest(root, "Microsoft.NETCore.App");
            if (core == null) miss.Add("Microsoft.NETCore.App");
            else
            {
                // Falls back to the short built-in list when deps.json gives nothing.
                var need = Listed(core, "Microsoft.NETCore.App") ?? new List<string>(CoreFiles);
                foreach (string f in need) if (!File.Exists(Path.Combine(core, f))) miss.Add(f);
            }
            string desk = Newest(root, "Microsoft.WindowsDesktop.App");
            if (desk == null) miss.Add("Microsoft.WindowsDesktop.App");
            else
            {
                var need = Listed(desk, "Microsoft.WindowsDesktop.App") ?? new List<string>(DesktopFiles);
                foreach (string f in need) if (!File.Exists(Path.Combine(desk, f))) miss.Add(f);
            }
            return miss;
        }

        // The files a framework's own deps.json lists. Null when there is no file,
        // it lists none or it cannot be read.
        internal static List<string> Listed(string frameworkDir, string framework)
        {
            try
            {
                string deps = Path.Combine(frameworkDir, framework + ".deps.json");
                if (!File.Exists(deps)) return null;
                var names = new List<string>();
                foreach (System.Text.RegularExpressions.Match m in DepsFile.Matches(File.ReadAllText(deps)))
                    names.Add(m.Groups[1].Value);
                var distinct = names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Zero matches returns null rather than an empty list. Missing then uses its
                // built-in list instead of reporting nothing missing.
                return distinct.Count > 0 ? distinct : null;
            }
            catch { return null; }
        }

        // The newest desktop version Windows itself has installed.
        internal static string GlobalDesktopVersion(IEnumerable<string> roots = null)
        {
            // Roots are tried in order without dropping duplicates. The first root that has any
            // 10.x desktop folder decides, whether or not that runtime is complete.
            foreach (string root in roots ?? GlobalRoots())
            {
                string desktop = Newest(root, "Microsoft.WindowsDesktop.App");
                if (desktop != null) return Path.GetFileName(desktop);
            }
            return null;
        }

        /// <summary>
        /// Overwrites the marker with this single version, so a later, newer installation is no
        /// longer skipped by GlobalUsable.
        /// </summary>
        internal static void MarkBad(string baseDir, string version, Action<string> log)
        {
            try
            {
                File.WriteAllText(Path.Combine(baseDir, BadMarker), version);
                log("runtime: Windows' own .NET " + version + " marked (" + BadMarker + ") — the private copy from now on");
            }
            catch (Exception ex) { log("runtime: could not write " + BadMarker + ": " + ex.Message); }
        }

        /// <summary>
        /// ProgramW6432 comes first. Unset or empty variables add nothing, so the list can be
        /// empty, and then no Windows runtime is found.
        /// </summary>
        private static List<string> GlobalRoots()
        {
            var roots = new List<string>();
            foreach (string env in new string[] { Environment.GetEnvironmentVariable("ProgramW6432"),
                                                  Environment.GetEnvironmentVariable("ProgramFiles") })
                if (!string.IsNullOrEmpty(env)) roots.Add(Path.Combine(env, "dotnet"));
            return roots;
        }

        internal static string Newest(string root, string framework)
        {
            try
            {
                string dir = Path.Combine(root, "shared", framework);
                if (!Directory.Exists(dir)) return null;
                // Version order, not text order, picks the newest: between 10.0.5 and 10.0.12 it
                // returns 10.0.12, although "10.0.5" sorts higher as text. Names that do not parse
                // are skipped, and a missing folder or an access error yields null.
                return Directory.GetDirectories(dir).Where(d => Path.GetFileName(d).StartsWith(Major + ".", StringComparison.Ordinal))
                       .Select(d => new { d, v = ParseVer(Path.GetFileName(d)) }).Where(x => x.v != null)
                       .OrderByDescending(x => x.v).Select(x => x.d).FirstOrDefault();
            }
            catch { return null; }
        }

        // 10.0.5, 10.0.5-rc.1 — the pre-release part does not matter for a minimum.
        private static Version ParseVer(string name)
        {
            // A name like 10.0.5-rc.1 is cut to 10.0.5, so it ties with a final 10.0.5.
            int dash = name.IndexOf('-');
            Version v;
            // Returns null for anything Version.TryParse rejects, such as a bare "10".
            return Version.TryParse(dash > 0 ? name.Substring(0, dash) : name, out v) ? v : null;
        }

        public static bool PrivatePresent(string baseDir) { return Whole(PrivateDir(baseDir)); }
        /// <summary>
        /// A root counts as whole only if it has dotnet.exe, a host\fxr folder and every framework
        /// file that Missing checks.
        /// </summary>
        private static bool Whole(string root) { return File.Exists(Path.Combine(root, "dotnet.exe")) && Directory.Exists(Path.Combine(root, "host", "fxr")) && Missing(root).Count == 0; }

        // Fetches the runtime in parts with resume and verifies it. `why`
        // gets a constant tag — "DISK:", "BLOCKED:" — or our own words.
        public static bool Fetch(string baseDir, IUpdateServer server, Action<string, string, long, long> progress, Action<string> log, out string why)
        {
            // why stays empty on success.
            why = "";
            RuntimeInfo info;
            // HttpUpdateServer.GetRuntime catches its own errors, so this catch serves servers
            // that throw.
            try { info = server.GetRuntime(); }
            catch (Exception ex) { why = "runtime.json: " + Download.Plain(ex); log("runtime error: " + why); return false; }
            // A null result and an empty part list both fail. The HTTP server's LastError is used
            // in preference to the generic text.
            if (info == null || info.Parts.Count == 0)
                { string e = server is HttpUpdateServer http ? http.LastError : ""; why = e.Length > 0 ? e : "the server offers no runtime"; log("runtime error: runtime.json: " + why); return false; }
            // The folder gets written first: check the room before writing, not after.
            try
            {
                // Free space is read on the drive that holds baseDir. If the drive cannot be
                // queried, the check is skipped and the download goes ahead.
                long free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(baseDir))).AvailableFreeSpace;
                // With 500 MB free, the reason reads "DISK: only 500 MB free on …" and nothing is
                // written; both figures are whole MiB from integer division.
                if (free < NeedBytes) { why = "DISK: only " + (free / 1048576) + " MB free on " + Path.GetPathRoot(Path.GetFullPath(baseDir)) + " — PrintJi needs about " + (NeedBytes / 1048576) + " MB"; log("runtime: " + why); return false; }
            }
            catch { }
            string dl = Path.Combine(baseDir, "dl");
            // Extract folders left behind by a run killed mid-way; the minimum age
            // spares the folder of a run going on in parallel.
            var cutoff = DateTime.UtcNow.AddMinutes(-10);
            foreach (string stale in SafeDirs(baseDir, "dotnet_x*"))
                if (Directory.GetCreationTimeUtc(stale) < cutoff)
                    try { Directory.Delete(stale, true); } catch { }
            // Packages an older run left in the download folder; the same minimum age spares the
            // parts of a run going on in parallel.
            try { if (Directory.Exists(dl)) foreach (var f in Directory.GetFiles(dl, "runtime*.zip")) if (File.GetLastWriteTimeUtc(f) < cutoff) TryDelete(f); } catch { }
            // Hex tick count shared by this run's extract folder and part files, so parallel runs
            // use distinct names.
            string stamp = DateTime.UtcNow.Ticks.ToString("x");
            string extract = Path.Combine(baseDir, "dotnet_x" + stamp);
            string dest = PrivateDir(baseDir);
            var zips = new List<string>();
            try
            {
                Directory.CreateDirectory(dl);
                log("runtime: downloading " + info.Version + " (" + (info.Size / 1048576) + " MB in " + info.Parts.Count + " parts)");
                // total is the size the server declares and is used only for progress. offset sums
                // the declared part sizes, not the bytes actually received.
                long total = info.Size, offset = 0;
                foreach (var part in info.Parts)
                {
                    // Parts are numbered by position: runtime0_<stamp>.zip, runtime1_<stamp>.zip,
                    // and so on.
                    string zip = Path.Combine(dl, "runtime" + zips.Count + "_" + stamp + ".zip");
                    // Added before downloading, so every failure path deletes this part too.
                    zips.Add(zip);
                    long start = offset; // a second attempt must count from the same place
                    bool good = false;
                    // A mismatch mostly comes from the connection (a caching proxy handing
                    // back a damaged package), so one fresh attempt is made.
                    for (int attempt = 1; attempt <= 2 && !good; attempt++)
                    {
                        // Progress is offset by the bytes of earlier parts: with parts of 100 and
                        // 80 MB, 30 MB into the second part reports 130 of 180 MB.
                        Download.ToFile(server, part.Url, () => server.OpenRuntime(part), zip,
                                       done => { if (progress != null) progress("runtime", info.Version, start + done, total); },
                                       log);
                        // A part listed with an empty checksum is accepted as downloaded.
                        if (part.Sha256.Length == 0) { good = true; break; }
                        if (progress != null) progress("verify", info.Version, total, total);
                        string actual;
                        using (var fs = File.OpenRead(zip))
                        using (var sha = SHA256.Create()) actual = BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
                        good = string.Equals(actual, part.Sha256, StringComparison.OrdinalIgnoreCase);
                        // Only the first 12 hex characters go to the log. The part file is deleted
                        // before any further attempt.
                        if (!good) { log("runtime: CHECKSUM MISMATCH on " + part.Url + " (" + actual.Substring(0, 12) + "…)" + (attempt == 1 ? " — once more" : " — discarded")); TryDelete(zip); }
                    }
                    // After two mismatches the whole fetch stops, and every part downloaded so far
                    // is deleted.
                    if (!good) { why = "the runtime download did not check out — the connection changed the file on the way"; foreach (string z in zips) TryDelete(z); return false; }
                    offset += part.Size;
                }
                if (progress != null) progress("unpack", info.Version, total, total);
                // All parts unpack into the same folder. ZipFile.ExtractToDirectory throws if a
                // file already exists there, so no two parts may contain the same file.
                foreach (string z in zips) ZipFile.ExtractToDirectory(z, extract);
                // A package without dotnet.exe, host\fxr or a required framework file is discarded
                // along with its parts.
                if (!Whole(extract)) { why = "the runtime package is not whole"; log("runtime: package not whole — discarded"); try { Directory.Delete(extract, true); } catch { } foreach (string z in zips) TryDelete(z); return false; }

                // Another run may have put a whole copy in place meanwhile; otherwise
                // the extract replaces the private folder.
                if (PrivatePresent(baseDir)) { log("runtime: a whole private copy appeared meanwhile — using it"); }
                else
                {
                    // A leftover incomplete private folder is removed first. A failed delete is
                    // ignored here, and any problem it causes surfaces through the move or the
                    // check below.
                    if (Directory.Exists(dest)) try { Directory.Delete(dest, true); } catch { }
                    CyteVan.ReleaseFolder.MoveIn(extract, dest);
                    // The check is repeated in place; throwing hands the cleanup to the catch
                    // block.
                    if (!Whole(dest)) throw new IOException("the runtime in place is not whole");
                }
                // The extract folder is still present when a parallel run's copy was used.
                try { if (Directory.Exists(extract)) Directory.Delete(extract, true); } catch { }
                foreach (string z in zips) TryDelete(z);
                log("runtime: private copy ready (" + info.Version + ")");
                return true;
            }
            catch (Exception ex)
            {
                // Reason turns the exception into the tagged text the caller sees, while the log
                // keeps the raw message.
                why = Reason(ex); log("runtime error: " + ex.Message);
                try { if (Directory.Exists(extract)) Directory.Delete(extract, true); } catch { }
                foreach (string z in zips) TryDelete(z);
                return false;
            }
        }

        internal static string Reason(Exception ex)
        {
            // A NetFailException's message passes through untagged.
            if (ex is NetFailException) return ex.Message;
            // The low 16 bits of HResult hold the Windows error code: 0x80070070 gives 0x70, that
            // is 112.
            int code = ex.HResult & 0xFFFF;
            // Codes 112 and 39 are the ones tagged DISK. Any other IOException, and any access
            // denial, is tagged BLOCKED.
            if (ex is IOException && (code == 112 || code == 39)) return "DISK: " + ex.Message;
            if (ex is UnauthorizedAccessException || ex is IOException) return "BLOCKED: " + ex.Message;
            return Download.Plain(ex);
        }
        private static void TryDelete(string p) { try { File.Delete(p); } catch { } }

        // A listing of the base folder that fails yields nothing instead of an exception.
        private static string[] SafeDirs(string dir, string pattern)
        { try { return Directory.GetDirectories(dir, pattern); } catch { return new string[0]; } }
    }
}
