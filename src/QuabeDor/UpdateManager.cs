using System;
using System.IO;

namespace QuabeDor
{
// Self-update, built so that the update can only install PREPARED things.
//
// A version is staged into its own <appRoot>/<version>/ directory and switched to only after it is
// complete — never overwritten in place, never half-applied.
//
// A version is downloaded, verified and unpacked in full BEFORE anything points at it. A failed
// update leaves the existing build untouched.
//
// A successfully prepared update is STAGED into pending.json and taken at the NEXT start.
//
// Old versions are pruned: every version directory other than the current build and the last good
// one — but never a build that is running out of its own folder.
//
// The payload is checked against the SHA-256 listed for it in the manifest before it is unpacked.
public sealed class UpdateManager
{
    private readonly string _baseDir;     // launcher state (pending.json)
    private readonly string _appRoot;     // a mutable tree with one directory per version
    private readonly IUpdateServer _server;
    private readonly Action<string> _log;

    private readonly string _pendingPath;
    private readonly string _dlDir;          // download + unpack staging

    // An update downloads MANY MB; the loader's progress screen is told how far along it is.
    public Action<string, string, long, long> Progress;

    // Why the last Bootstrap failed, worded as RuntimeKit.Reason words it; empty when no reason is known.
    public string LastError { get; private set; } = "";

    public UpdateManager(string baseDir, string appRoot, IUpdateServer server, Action<string> log)
    {
        _baseDir = baseDir;
        _appRoot = appRoot;
        _server = server;
        _log = log;

        _pendingPath = Path.Combine(baseDir, "pending.json");
        _dlDir = Path.Combine(baseDir, "dl");
    }

    /// <summary>
    /// A version's own directory — a FIXED path, replaced only after it is complete.
    /// </summary>
    private string DirOf(string version)
    {
        if (string.IsNullOrWhiteSpace(version) || version.Trim('.', ' ').Length == 0
            || version.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            throw new ArgumentException("not a single folder name: " + version);
        return Path.Combine(_appRoot, version);
    }

    // ── apply a pending update ──────────────────────────────────────────────────────────────────

    /// <summary>
    /// Honour a pending update, and only a pending update that is still there and complete.
    /// Returns true if the pending update won. `version`/`notes` receive it on that path.
    /// The pending marker is consumed either way. If what it names is not whole on disk we keep what we have.
    /// </summary>
    public bool ApplyPendingIfAny(ShellState state, out string version, out string[] notes)
    {
        version = "";
        notes = new string[0];
        try
        {
            if (!File.Exists(_pendingPath)) return false;
            PendingUpdate p = Json.Pending(File.ReadAllText(_pendingPath));
            File.Delete(_pendingPath);
            if (p == null || string.IsNullOrWhiteSpace(p.Version)) return false;
            if (string.Equals(p.Version, state.Current, StringComparison.OrdinalIgnoreCase)) return false;

            string dir = DirOf(p.Version);
            string missing = CyteVan.ReleaseFolder.Missing(dir);
            if (missing != null) { _log("pending " + p.Version + " is not whole on disk (" + missing + ") — ignored"); return false; }

            state.Current = p.Version;
            version = p.Version; notes = p.Notes; return true;
        }
        catch (Exception e) { _log("apply-pending error: " + e.Message); return false; }
    }

    // ── stage the latest for next start ─────────────────────────────────────────────────────────

    /// <summary>
    /// Stage any newer version for the NEXT start.
    ///
    /// Nothing here runs the new build — the pending marker is written only once the new build is
    /// complete and verified.
    /// </summary>
    public void CheckAndStage(string currentVersion)
    {
        UpdateManifest man = _server.GetManifest();
        if (man == null || string.IsNullOrWhiteSpace(man.Latest)) { _log("no manifest"); return; }

        Version latest, current;
        if (!Version.TryParse(man.Latest, out latest) || !Version.TryParse(currentVersion, out current))
        { _log("bad version strings"); return; }

        if (latest <= current) { _log("up to date (" + currentVersion + ")"); return; }

        var info = man.Versions.Find(v => string.Equals(v.Version, man.Latest, StringComparison.OrdinalIgnoreCase));
        if (info == null) { _log("manifest missing entry for " + man.Latest); return; }

        bool built = CyteVan.ReleaseFolder.IsComplete(DirOf(info.Version));
        if (built && IsPending(info.Version)) { _log("already staged " + info.Version); return; }

        // Already complete on disk: only the pending marker is missing.
        if (built) { WritePending(info); _log("STAGED update " + info.Version + " (already on disk) — will apply on next launch"); return; }

        // Staged, never run from here: the next launch takes it.
        if (!Install(info, "update")) return;
        WritePending(info);
        _log("STAGED update " + info.Version + " (verified) — will apply on next launch");
    }

    /// <summary>
    /// Rebuild a version's tree from the feed.
    ///
    /// Prefers the version itself when the feed still carries it, otherwise takes the latest.
    /// Operates on ONE version's directory and nothing else.
    /// Returns the installed version, or null.
    /// </summary>
    public string Repair(string version)
    {
        try
        {
            UpdateManifest man = _server.GetManifest();
            if (man == null) { _log("repair: no manifest"); return null; }

            UpdateInfo info = man.Versions.Find(v => string.Equals(v.Version, version, StringComparison.OrdinalIgnoreCase))
                           ?? man.Versions.Find(v => string.Equals(v.Version, man.Latest, StringComparison.OrdinalIgnoreCase));
            if (info == null) { _log("repair: the feed lists neither " + version + " nor a latest version"); return null; }
            if (!string.Equals(info.Version, version, StringComparison.OrdinalIgnoreCase))
                _log("repair: the feed no longer carries " + version + " — taking " + info.Version);

            return Install(info, "repair") ? info.Version : null;
        }
        catch (Exception e) { _log("repair error: " + e.Message); return null; }
    }

    /// <summary>
    /// First install: install the latest version.
    /// Returns the now-current version, or null if the server could not supply one.
    /// </summary>
    public string Bootstrap()
    {
        LastError = "";
        try
        {
            UpdateManifest man = _server.GetManifest();
            if (man == null || string.IsNullOrWhiteSpace(man.Latest)) { _log("bootstrap: no manifest"); return null; }

            UpdateInfo info = man.Versions.Find(v => string.Equals(v.Version, man.Latest, StringComparison.OrdinalIgnoreCase));
            if (info == null) { _log("bootstrap: manifest missing " + man.Latest); return null; }

            if (!Install(info, "bootstrap")) return null;
            _log("bootstrap: installed " + info.Version);
            return info.Version;
        }
        catch (Exception e) { LastError = RuntimeKit.Reason(e); _log("bootstrap error: " + e.Message); return null; }
    }

    /// <summary>
    /// Download, VERIFY and unpack a version into its own directory — never over a running build.
    ///
    /// The checksum, and not the transport, is what is being trusted, so an archive that does
    /// not match it is discarded and the existing build is untouched.
    /// </summary>
    private bool Install(UpdateInfo info, string why)
    {
        string dir;
        try { dir = DirOf(info.Version); }
        catch (ArgumentException e) { _log(why + " error: " + e.Message); return false; }

        // A version whose folder is in use is left exactly as it is.
        string busy;
        if (InUse(dir, out busy)) { _log(why + ": " + info.Version + " is in use (" + busy + ") — its folder is left alone"); return false; }

        Directory.CreateDirectory(_dlDir);
        string archive = Path.Combine(_dlDir, info.Version + ".zip");
        string work = Path.Combine(_dlDir, info.Version + "_x");
        try
        {
            _log(why == "bootstrap" ? "bootstrap: downloading " + info.Version + " …" : "downloading " + info.Version + " …");
            using (Stream s = _server.OpenDownload(info))
            using (var fs = File.Create(archive))
            {
                byte[] b = new byte[65536]; long got = 0; int n;
                Progress?.Invoke("download", info.Version, 0, info.Size);
                while ((n = s.Read(b, 0, b.Length)) > 0) { fs.Write(b, 0, n); got += n; Progress?.Invoke("download", info.Version, got, info.Size); }
                Progress?.Invoke("download", info.Version, got, Math.Max(info.Size, got));
            }

            Progress?.Invoke("verify", info.Version, info.Size, info.Size);
            string actual = Sha256(archive);
            if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                _log("CHECKSUM MISMATCH for " + info.Version + " (got " + actual.Substring(0, 12) + "…, expected " + info.Sha256.Substring(0, Math.Min(12, info.Sha256.Length)) + "…) — discarded");
                TryDelete(archive); return false;
            }

            // Unpack into a staging directory made for this — never over a version's own folder.
            if (Directory.Exists(work)) Directory.Delete(work, true);
            Progress?.Invoke("unpack", info.Version, info.Size, info.Size);
            System.IO.Compression.ZipFile.ExtractToDirectory(archive, work);

            // The payload must be a whole app or it is never promoted.
            string missing = CyteVan.ReleaseFolder.Missing(work);
            if (missing != null)
            {
                _log("package " + info.Version + " is not a whole app (no " + missing + ") — discarded");
                Directory.Delete(work, true); TryDelete(archive); return false;
            }

            Directory.CreateDirectory(_appRoot);

            // Replace this version's directory — and only this version's — only once a COMPLETE build is in it.
            if (Directory.Exists(dir))
            {
                string running;
                if (InUse(dir, out running)) { _log(why + ": " + info.Version + " started running meanwhile (" + running + ") — left alone"); Directory.Delete(work, true); TryDelete(archive); return false; }
                Directory.Delete(dir, true);
            }
            Directory.Move(work, dir);

            TryDelete(archive);
            return true;
        }
        catch (Exception e)
        {
            _log(why + " error: " + e.Message);
            LastError = RuntimeKit.Reason(e);
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
            TryDelete(archive);
            return false;
        }
    }

    /// <summary>
    /// Remove superseded version trees — never one that is running now, never the current build,
    /// never the rollback target. A directory ending in ".old" is a leftover from an earlier prune and is removed.
    /// </summary>
    public void Prune(string keepCurrent, string keepLastGood)
    {
        try
        {
            if (!Directory.Exists(_appRoot)) return;
            foreach (string dir in Directory.GetDirectories(_appRoot))
            {
                string name = Path.GetFileName(dir);

                if (name.EndsWith(".old", StringComparison.OrdinalIgnoreCase)) { try { Directory.Delete(dir, true); _log("pruned leftover " + name); } catch { } continue; }
                if (string.Equals(name, keepCurrent, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(name, keepLastGood, StringComparison.OrdinalIgnoreCase)) continue;

                string busy;
                if (InUse(dir, out busy)) { _log("prune skip " + name + ": in use (" + busy + ")"); continue; }

                // Two steps, so no directory with the version's real name ever looks half-built: the
                // rename is atomic, the delete does not have to be.
                string stash = dir + ".old";
                try { if (Directory.Exists(stash)) Directory.Delete(stash, true); Directory.Move(dir, stash); }
                catch (Exception e) { _log("prune skip " + name + ": " + e.Message); continue; }
                try { Directory.Delete(stash, true); _log("pruned old version " + name); }
                catch (Exception e) { _log("prune " + name + ": renamed, delete finishes next time (" + e.Message + ")"); }
            }
        }
        catch (Exception e) { _log("prune error: " + e.Message); }
    }

    // ── helpers ─────────────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// True if anything runs out of <paramref name="dir"/> — so the directory must not be replaced under it.
    /// </summary>
    private static bool InUse(string dir, out string who)
    {
        who = "";
        if (!Directory.Exists(dir)) return false;
        int[] pids = CyteVan.ReleaseFolder.RunningFrom(dir);
        if (pids.Length > 0) { who = "pid " + string.Join(",", pids); return true; }

        // Any file that cannot be opened exclusively counts as in use.
        try
        {
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                try { using (new FileStream(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
                catch { who = Path.GetFileName(f) + " is open"; return true; }
        }
        catch { who = "unreadable"; return true; }
        return false;
    }

    /// <summary>Stage an installed version again, so the next start applies it.</summary>
    public void RePend(string version) => WritePending(new UpdateInfo { Version = version });

    private void WritePending(UpdateInfo info) =>
        File.WriteAllText(_pendingPath, Json.Serialize(new { version = info.Version, notes = info.Notes }));

    private bool IsPending(string version)
    {
        try
        {
            if (!File.Exists(_pendingPath)) return false;
            PendingUpdate p = Json.Pending(File.ReadAllText(_pendingPath));
            return p != null && string.Equals(p.Version, version, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static string Sha256(string file)
    {
        using (var fs = File.OpenRead(file))
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
    }

    private static void TryDelete(string path) { try { File.Delete(path); } catch { } }
}
}
