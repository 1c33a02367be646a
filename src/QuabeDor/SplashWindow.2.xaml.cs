/*
 * Starts the installed core for a launcher that normally stays invisible, choosing which version
 * folder under the app directory to run and recording that choice in a small state file beside the
 * launcher. A background thread runs the whole flow in order: make sure a .NET runtime is
 * available, read or infer the state, settle any staged update, then launch the chosen version
 * with a health handshake. If a launch fails it can roll back, repair or report a fatal error. The
 * window only becomes visible for first-run setup, repair, recovery or failure, and all control
 * updates are marshalled through the Dispatcher.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using CyteVan;

namespace QuabeDor;

/// <summary>
/// The whole shell. It shows one window, and for almost everyone — the unchanged user — no window at all: check, maybe
/// download, launch the core, watch it come awake, mark it good, drop the windows, leave. Only a first install or an
/// actual failure is worth their attention, and even then it stays one calm window with real progress.
///
/// The shell lives in the base folder and decides which copy of the core to run; each copy lives under app\&lt;version&gt;\.
/// </summary>
public partial class SplashWindow : Window
{
    /// <summary>
    /// The trailing backslash is trimmed so paths combined from this base never contain a doubled
    /// separator.
    /// </summary>
    static readonly string BaseDir = AppContext.BaseDirectory.TrimEnd('\\');
    static string AppRoot => Path.Combine(BaseDir, "app");
    static string StatePath => Path.Combine(BaseDir, "state.json");
    static string LogPath => Path.Combine(BaseDir, "shell.log");
    static string CoreDir(string version) => Path.Combine(AppRoot, version);
    static string CoreExe(string version) => Path.Combine(CoreDir(version), "CyteVan.exe");
    /// <summary>
    /// Serialises appends to the log file, because the worker thread and progress callbacks can
    /// both write to it.
    /// </summary>
    static readonly object _logLock = new();

    /// <summary>
    /// Used both when repair and rollback are exhausted on an incomplete folder and when the launch
    /// loop runs out of attempts.
    /// </summary>
    const string Damaged =
        "Torlalia AI could not start because some of its program files are missing or damaged, and a fresh copy could not be " +
        "downloaded.\n\nPlease connect to the internet and open Torlalia AI again — it repairs itself. If Torlalia AI is still " +
        "running by the clock, exit it there first.\n\nIf this keeps happening, reinstall Torlalia AI or contact Torlalia AI Labs.";
    const string OnceNote = "This happens once — from now on Torlalia AI updates itself.";

    readonly string[] _args;
    readonly bool _tray;
    /// <summary>
    /// When non-null, StartCore passes this folder to the core as DOTNET_ROOT so the core uses the
    /// private runtime.
    /// </summary>
    string? _dotnetRoot;          // null = Windows' own .NET 10
    /// <summary>
    /// Read on every access, so it reflects the environment at the moment of each check. In a dry
    /// run, launches are only logged and reported healthy.
    /// </summary>
    static bool DryRun => Environment.GetEnvironmentVariable("QUABEDOR_DRY_RUN") == "1";

    // Byte-speed estimate for the progress line.
    long _lastBytes, _lastTick;
    /// <summary>
    /// Smoothed transfer rate in bytes per second. It is reset whenever the progress phase changes.
    /// </summary>
    double _speed;
    /// <summary>
    /// SetPhase clears this to an empty string, so the next progress report counts as a new phase
    /// and the speed counters restart.
    /// </summary>
    string _phase = "";

    public SplashWindow(string[] args)
    {
        InitializeComponent();
        _args = args;
        _tray = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The flow blocks on downloads and on a wait of up to 25 s, so it runs off the UI thread. As a
    /// background thread it does not keep the process alive once Shutdown is called.
    /// </summary>
    public void BeginWork()
    {
        var thread = new Thread(Run) { IsBackground = true, Name = "shell" };
        thread.Start();
    }

    void ShowUi()
    {
        // In tray mode the window is never shown, so each SetPhase and Paint call returns early
        // through its IsVisible check.
        if (_tray) return;
        Dispatcher.Invoke(() => { if (!IsVisible) Show(); });
    }

    // ------------------------------------------------------------------------------------------ the decision

    void Run()
    {
        // Last-resort handler: any exception that escapes the flow is logged and ends in the fatal
        // message instead of leaving a hidden process behind.
        try { RunCore(); }
        catch (Exception ex) { Log("RUN EXCEPTION: " + ex); Fatal("Unexpected error starting Torlalia AI: " + ex.Message); }
    }

    void RunCore()
    {
        Log("===== Shell start =====  base=" + BaseDir + (_args.Length > 0 ? "  args: " + Quote(_args) : ""));

        ShellState? state = LoadOrInferState();
        IUpdateServer? feed = CreateUpdateServer();
        var updater = feed == null ? null : new UpdateManager(BaseDir, AppRoot, feed, Log);
        if (updater != null) updater.Progress = OnProgress;

        // The runtime check comes first because every later step, including passthrough, may start
        // the core, and the core needs DOTNET_ROOT when a private runtime is in use.
        if (!EnsureRuntime(feed)) return;

        // Passthrough: with any argument besides --tray, the arguments are handed to the installed core once a staged
        // update is settled — but ONLY when the settled version is whole on disk. Otherwise the launcher owns progress
        // and takes the full launch path.
        var forwarded = _args.Where(a => !a.Equals("--tray", StringComparison.OrdinalIgnoreCase)).ToArray();
        // Passthrough needs an existing state. On a first run (state null) the flow skips this
        // block and bootstraps instead.
        if (forwarded.Length > 0 && state != null)
        {
            if (updater != null && updater.ApplyPendingIfAny(state, out var appliedEarly, out _))
            {
                SaveState(state);
                Log("APPLIED pending (passthrough) -> " + appliedEarly);
            }
            // Arguments are forwarded only to a complete folder. Otherwise control falls through
            // to the full path, where repair or rollback can happen.
            if (ReleaseFolder.IsComplete(CoreDir(state.Current)))
            {
                Log("PASSTHROUGH -> " + state.Current + "  args: " + Quote(_args));
                if (DryRun) Log("DRY RUN: would start " + CoreExe(state.Current) + " " + Quote(_args) +
                                (_dotnetRoot == null ? "" : "  DOTNET_ROOT=" + _dotnetRoot));
                else try { StartCore(CoreExe(state.Current), Quote(_args)); } catch (Exception ex) { Log("passthrough start error: " + ex.Message); }
                // The passthrough core is not health-checked and its result is not recorded; the
                // launcher just starts it and exits.
                Quit();
                return;
            }
            Log("passthrough: " + state.Current + " is not whole — taking the full launch path");
        }

        if (state == null)
        {
            // First run. No core exists, so there is nothing to launch — this is the one time the window earns its space.
            if (updater == null) { Fatal("No installed version of Torlalia AI was found."); return; }
            ShowUi();
            SetPhase("Setting up Torlalia AI", "Finding the latest version…", OnceNote, indeterminate: true);
            var bootstrap = updater.Bootstrap();
            if (bootstrap == null) { Fatal("Torlalia AI needs an internet connection for its first start and could not download the app.\nPlease check the connection and open Torlalia AI again."); return; }
            // A freshly bootstrapped version counts as both current and last-known-good, so there
            // is nothing to roll back to yet.
            state = new ShellState { Current = bootstrap, LastGood = bootstrap };
            SaveState(state);
            Log("bootstrapped first install -> " + bootstrap);
        }

        // 1. Settle anything a previous session staged. This is the ONLY place a swap ever happens: nothing is running.
        if (updater != null && updater.ApplyPendingIfAny(state, out var applied, out _))
        {
            SaveState(state);
            Log("APPLIED pending update -> " + applied);
        }

        // 2. Launch. A crash or a hung core is a bad core — use the last-known-good version, and if there is none,
        //    go and fetch a whole fresh copy.
        var rolledBack = false;
        var repaired = false;

        //    The state file names a version; the files must actually be whole before we run one.
        var version = state.Current;
        // At most four attempts, because each repair or rollback sends control back here with a
        // different version. If every attempt is used, the loop ends in the Damaged message.
        for (int guard = 0; guard < 4; guard++)
        {
            var incomplete = ReleaseFolder.Missing(CoreDir(version));
            if (incomplete != null)
            {
                Log("INCOMPLETE  " + version + "  (missing " + incomplete + ")");
                // For an incomplete folder, repair is tried before rollback, and `repaired` limits
                // repair to one attempt per session.
                if (updater != null && !repaired)
                {
                    repaired = true;
                    var fixedBy = TryRepair(updater, version);
                    if (fixedBy != null) { version = fixedBy; state.Current = fixedBy; SaveState(state); continue; }
                }
                if (CanRollBack(state, version)) { version = RollBack(state); rolledBack = true; continue; }
                Fatal(Damaged); return;
            }

            // On an ordinary launch the window stays hidden, so the SetPhase call below does
            // nothing. Only a recovery brings the window up.
            if (rolledBack) ShowUi();
            SetPhase(rolledBack ? "Recovering Torlalia AI" : "Setting up Torlalia AI",
                     rolledBack ? "Starting the previous version…" : "Starting Torlalia AI…",
                     "Version " + version, indeterminate: true);

            var result = TryLaunch(version, out int pid);
            if (result == LaunchResult.Healthy)
            {
                // Only a launch that passes the health handshake is promoted to last-known-good.
                state.Current = version; state.LastGood = version;
                SaveState(state);
                Log($"HEALTHY  {version}  (pid {pid})");
                Dispatcher.Invoke(() => { if (IsVisible) Hide(); });
                if (updater != null)
                {
                    // Progress is detached before background update work, so the now-hidden window
                    // is not painted during the check.
                    updater.Progress = null;
                    // Pruning may delete an OLDER folder; current + last-known-good must survive it.
                    try { updater.Prune(state.Current, state.LastGood); } catch (Exception ex) { Log("prune error: " + ex.Message); }
                    // A newly found update is only staged here. It is applied at the start of a
                    // later session by ApplyPendingIfAny, when no core from that version is
                    // running.
                    try { updater.CheckAndStage(version); } catch (Exception ex) { Log("update check error: " + ex.Message); }
                }
                Quit();
                return;
            }

            Log($"UNHEALTHY  {version}  -> {result}");
            // For a crash or timeout the order is reversed: rollback to a known-good version is
            // tried before repair.
            if (CanRollBack(state, version)) { version = RollBack(state); rolledBack = true; continue; }
            if (updater != null && !repaired)
            {
                repaired = true;
                var fixedBy = TryRepair(updater, version);
                // After a repair, rolledBack is set so the window shows the recovery wording on
                // the next attempt.
                if (fixedBy != null) { version = fixedBy; state.Current = fixedBy; SaveState(state); rolledBack = true; continue; }
            }
            Fatal($"Torlalia AI could not start ({result}).\n\nPlease open it again. If this keeps happening, reinstall Torlalia AI or contact Torlalia AI Labs.");
            return;
        }
        Fatal(Damaged);
    }

    /// <summary>Download a fresh copy of a damaged/missing release over itself. Null if there is no internet.</summary>
    string? TryRepair(UpdateManager updater, string version)
    {
        ShowUi();
        SetPhase("Repairing Torlalia AI", "Downloading a fresh copy…", "Some program files were missing — nothing of yours is touched.", indeterminate: true);
        var repairedAs = updater.Repair(version);
        Log(repairedAs == null ? "repair of " + version + " failed" : "REPAIRED -> " + repairedAs);
        return repairedAs;
    }

    /// <summary>
    /// Rollback needs a named last-good version that differs from the failing one (compared
    /// case-insensitively) and is complete on disk. This stops the loop from retrying the same
    /// version.
    /// </summary>
    static bool CanRollBack(ShellState state, string version)
    {
        return !string.IsNullOrWhiteSpace(state.LastGood)
            && !string.Equals(state.LastGood, version, StringComparison.OrdinalIgnoreCase)
            && ReleaseFolder.IsComplete(CoreDir(state.LastGood));
    }

    /// <summary>
    /// The state is saved before returning, so a crash on the next attempt still leaves the
    /// rollback recorded.
    /// </summary>
    string RollBack(ShellState state)
    {
        state.Current = state.LastGood;
        SaveState(state);
        Log("ROLLBACK -> " + state.Current);
        return state.Current;
    }

    /// <summary>
    /// Start the core with a health handshake and wait up to 25 s: it signals the named event (healthy), exits first
    /// (crashed), or does neither (timeout, and it is ended).
    /// </summary>
    LaunchResult TryLaunch(string version, out int pid)
    {
        pid = 0;
        var exePath = CoreExe(version);
        if (!File.Exists(exePath)) return LaunchResult.Missing;

        // A fresh GUID gives each launch its own event name, so a signal left over from an earlier
        // core cannot be taken as this one's handshake.
        var name = "CyteVan_Health_" + Guid.NewGuid().ToString("N");
        if (DryRun)
        {
            Log("DRY RUN: would start " + exePath + " --health …" +
                (_dotnetRoot == null ? "" : "  DOTNET_ROOT=" + _dotnetRoot));
            return LaunchResult.Healthy;
        }

        using var healthEvent = new EventWaitHandle(false, EventResetMode.ManualReset, name);
        Process? process;
        try { process = StartCore(exePath, "--health " + name + (_tray ? " --tray" : "")); }
        catch (Exception ex)
        {
            Log("  start exception: " + ex.Message);
            return LaunchResult.StartFailed;
        }
        if (process == null) return LaunchResult.StartFailed;

        pid = process.Id;
        // Exit is turned into a wait handle so it can be waited on together with the health event
        // in one WaitAny.
        using var exited = new ManualResetEventSlim(false);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            try { exited.Set(); } catch { }
        };
        // Covers a core that exits before the Exited handler is attached, in which case the event
        // might never fire.
        if (process.HasExited) exited.Set();

        // WaitAny returns the lowest signalled index. A core that signals health and then exits
        // before the wait still counts as Healthy (index 0).
        var poll = WaitHandle.WaitAny(new[] { healthEvent, exited.WaitHandle }, TimeSpan.FromSeconds(25));
        // A core that never came up is ended, so a rollback or repair does not start a second one.
        if (poll == WaitHandle.WaitTimeout)
        {
            try { process.Kill(); process.WaitForExit(8000); }
            catch (Exception ex) { Log("  could not end the hung core: " + ex.Message); }
        }
        // Index 1 is the exit handle. WaitTimeout maps to Timeout through the default arm.
        return poll switch
        {
            0 => LaunchResult.Healthy,
            1 => LaunchResult.Crashed,
            _ => LaunchResult.Timeout
        };
    }

    Process? StartCore(string exe, string arguments)
    {
        var psi = new ProcessStartInfo
        {
            FileName = exe,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Environment changes on ProcessStartInfo only apply with UseShellExecute false, which is
        // set above. The x64 variable is set as well as the plain one.
        if (_dotnetRoot != null)
        {
            psi.Environment["DOTNET_ROOT"] = _dotnetRoot;
            psi.Environment["DOTNET_ROOT_X64"] = _dotnetRoot;
        }
        return Process.Start(psi);
    }

    /// <summary>
    /// An argument containing a space is wrapped in double quotes; other arguments pass through as
    /// they are. For example, [--open, a b] becomes --open "a b".
    /// </summary>
    static string Quote(string[] args) => string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));

    // ------------------------------------------------------------------------------------------ runtime

    bool EnsureRuntime(IUpdateServer? feed)
    {
        // The system-wide runtime is preferred unless QUABEDOR_FORCE_PRIVATE_RUNTIME is "1". In
        // that case a private copy is used or fetched even if the global runtime exists.
        if (Environment.GetEnvironmentVariable("QUABEDOR_FORCE_PRIVATE_RUNTIME") != "1" && RuntimeKit.GlobalPresent())
        {
            _dotnetRoot = null;
            Log("runtime: Windows' own .NET 10");
            return true;
        }
        if (RuntimeKit.PrivatePresent(BaseDir))
        {
            _dotnetRoot = RuntimeKit.PrivateDir(BaseDir);
            Log("runtime: private copy");
            return true;
        }
        // No runtime and no feed is unrecoverable, so the flow stops before touching state.
        if (feed == null) { Fatal("Torlalia AI needs the .NET 10 runtime and has no update source to fetch it from."); return false; }

        ShowUi();
        SetPhase("Setting up Torlalia AI", "Getting the .NET runtime…", OnceNote, indeterminate: true);
        if (!RuntimeKit.Fetch(BaseDir, feed, OnProgress, Log, out var fail))
        {
            Fatal("Torlalia AI needs an internet connection for its first start and could not fetch the .NET runtime (" + fail + ").\nPlease check the connection and open Torlalia AI again.");
            return false;
        }
        _dotnetRoot = RuntimeKit.PrivateDir(BaseDir);
        return true;
    }

    // ------------------------------------------------------------------------------------------ state

    ShellState? LoadOrInferState()
    {
        try
        {
            // A state file is accepted only if its Current version still has an executable on
            // disk. A blank or missing LastGood falls back to Current.
            if (File.Exists(StatePath))
            {
                var obj = Json.Obj(File.ReadAllText(StatePath));
                var s = obj == null ? null : new ShellState { Current = Json.Str(obj, "Current"), LastGood = Json.Str(obj, "LastGood") };
                if (s != null && !string.IsNullOrWhiteSpace(s.Current) && File.Exists(CoreExe(s.Current)))
                {
                    if (string.IsNullOrWhiteSpace(s.LastGood) || !File.Exists(CoreExe(s.LastGood))) s.LastGood = s.Current;
                    return s;
                }
                Log("state.json present but its version is missing on disk — re-inferring.");
            }
        }
        catch (Exception ex) { Log("state read error: " + ex.Message); }

        // No usable state: infer it from what is on disk. The highest version wins, complete folders first.
        var inferred = HighestInstalledVersion();
        if (inferred == null) return null;
        var fresh = new ShellState { Current = inferred, LastGood = inferred };
        SaveState(fresh);
        Log("inferred state -> " + inferred);
        return fresh;
    }

    /// <summary>
    /// Only subfolders that contain the executable and have a parseable version name are
    /// considered. Complete folders sort ahead of incomplete ones, then higher versions come first.
    /// For example, an incomplete 1.2.0 loses to a complete 1.1.0.
    /// </summary>
    static string? HighestInstalledVersion()
    {
        if (!Directory.Exists(AppRoot)) return null;
        return Directory.GetDirectories(AppRoot)
            .Where(d => File.Exists(Path.Combine(d, "CyteVan.exe")))
            .Select(d => new { name = Path.GetFileName(d), dir = d })
            .Where(x => System.Version.TryParse(x.name, out _))
            .OrderByDescending(x => ReleaseFolder.IsComplete(x.dir))
            .ThenByDescending(x => System.Version.Parse(x.name))
            .Select(x => x.name)
            .FirstOrDefault();
    }

    /// <summary>
    /// Write failures are logged and swallowed, so the session continues with the in-memory state
    /// even if it cannot be saved.
    /// </summary>
    void SaveState(ShellState s)
    {
        try { File.WriteAllText(StatePath, Json.Serialize(new { s.Current, s.LastGood })); }
        catch (Exception ex) { Log("state write error: " + ex.Message); }
    }

    // ------------------------------------------------------------------------------------------ window

    void SetPhase(string head, string status, string note, bool indeterminate) =>
        Dispatcher.Invoke(() =>
        {
            // Invoke is synchronous, so the heading is in place before the worker goes on. A
            // hidden window is left untouched.
            if (!IsVisible) return;
            HeadText.Text = head;
            StatusText.Text = status;
            NoteText.Text = note;
            DetailText.Text = "";
            Bar.IsIndeterminate = indeterminate;
            if (indeterminate) Bar.Value = 0;
            _phase = "";
        });

    void OnProgress(string phase, string version, long done, long total)
    {
        // A new phase name resets the byte and time baselines, so speed is never computed across
        // two different transfers.
        if (phase != _phase) { _lastBytes = 0; _lastTick = Stopwatch.GetTimestamp(); _speed = 0; _phase = phase; }

        var now = Stopwatch.GetTimestamp();
        if (phase == "download" || phase == "runtime")
        {
            var elapsed = (now - _lastTick) / (double)Stopwatch.Frequency;
            // Byte-count phases repaint at most every 0.4 s, plus once at completion, so the final
            // value is always shown.
            if (elapsed >= 0.4 || (done >= total && total > 0))
            {
                var instant = (done - _lastBytes) / Math.Max(elapsed, 0.001);
                // Exponential smoothing: with a previous 1,000,000 B/s and an instant 2,000,000
                // B/s, the new value is 700,000 + 600,000 = 1,300,000 B/s.
                _speed = _speed <= 0 ? instant : _speed * 0.7 + instant * 0.3;   // smoothed, so it does not twitch
                _lastBytes = done; _lastTick = now;
                Paint(phase, version, done, total, _speed);
            }
        }
        else
        {
            Paint(phase, version, done, total, 0);
        }
    }

    void Paint(string phase, string version, long done, long total, double speed) =>
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!IsVisible) return;

            switch (phase)
            {
                case "download":
                    StatusText.Text = "Downloading Torlalia AI" + (version.Length > 0 ? " " + version : "") + "…";
                    // An unknown total (zero or less) shows an indeterminate bar, and the value is
                    // clamped to 0–100.
                    Bar.IsIndeterminate = total <= 0;
                    if (total > 0) Bar.Value = Math.Max(0, Math.Min(100, done * 100.0 / total));
                    DetailText.Text = Line(done, total, speed);
                    VersionText.Text = version.Length > 0 ? "Version " + version : "";
                    break;

                case "runtime":
                    StatusText.Text = "Getting the .NET runtime" + (version.Length > 0 ? " " + version : "") + " — one time…";
                    Bar.IsIndeterminate = total <= 0;
                    if (total > 0) Bar.Value = Math.Max(0, Math.Min(100, done * 100.0 / total));
                    DetailText.Text = Line(done, total, speed);
                    break;

                case "verify":
                    StatusText.Text = "Checking the download…";
                    Bar.IsIndeterminate = false;
                    Bar.Value = 100;
                    DetailText.Text = total > 0 ? Mb(total) + " MB received" : "";
                    break;

                case "unpack":
                    StatusText.Text = "Unpacking…";
                    Bar.IsIndeterminate = true;
                    DetailText.Text = "Almost there.";
                    break;
            }
        }));

    /// <summary>
    /// For example, Line(4_500_000, 13_600_000, 1_850_000): 4.3 of 13 MB, 1.8 MB/s, and 9,100,000 /
    /// 1,850,000 ≈ 4.9 s rounded up to "about 5 s left". With no speed only the byte part is
    /// returned, and with no total no time estimate is given.
    /// </summary>
    internal static string Line(long done, long total, double speed)
    {
        string bytes = total > 0 ? $"{Mb(done)} of {Mb(total)} MB" : $"{Mb(done)} MB";
        if (speed <= 0) return bytes;
        var left = total > done ? (total - done) / speed : double.NaN;
        var parts = bytes + " · " + Speed(speed);
        if (!double.IsNaN(left))
            parts += " · " + (left < 2 ? "almost done" : left < 60 ? "about " + Math.Ceiling(left) + " s left" : "about " + Math.Ceiling(left / 60) + " min left");
        return parts;
    }
    /// <summary>
    /// Values below 10 MiB (10,485,760 bytes) get one decimal place, larger ones none. For example,
    /// 4,500,000 → "4.3" and 13,600,000 → "13". InvariantCulture keeps the decimal point regardless
    /// of locale.
    /// </summary>
    internal static string Mb(long b) { var m = b / 1048576.0; return m.ToString(b < 10485760 ? "0.0" : "0", System.Globalization.CultureInfo.InvariantCulture); }
    /// <summary>
    /// For example, 620,000 B/s → 605.47 → "605 KB/s". Rates below 1 KB/s are shown as 1 KB/s
    /// rather than 0.
    /// </summary>
    internal static string Speed(double bps) => bps >= 1048576 ? (bps / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " MB/s"
                                                                                              : Math.Max(1, bps / 1024).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " KB/s";

    // ------------------------------------------------------------------------------------------ render check

    /// <summary>
    /// Renders every visual state of the splash into <paramref name="dir"/> as PNGs at twice the authored size, so each
    /// state is LOOKED AT, not assumed. The states are set through the same controls the live flow uses.
    /// </summary>
    internal void RenderStates(string dir)
    {
        Directory.CreateDirectory(dir);

        // The root is measured and arranged explicitly at the window's Width and Height, so it can
        // be rendered even when the window has never been shown. Non-element content is skipped
        // silently.
        void Snap(string name)
        {
            // Snap the root directly, measured to whatever size it was authored at.
            if (Content is not FrameworkElement root) return;
            root.Measure(new Size(Width, Height));
            root.Arrange(new Rect(0, 0, Width, Height));
            root.UpdateLayout();

            var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                (int)(Width * 2), (int)(Height * 2), 192, 192, System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render(root);
            var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
            enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
            using var fs = File.Create(Path.Combine(dir, name + ".png"));
            enc.Save(fs);
        }

        // Download
        HeadText.Text = "Setting up Torlalia AI";
        NoteText.Text = OnceNote;
        VersionText.Text = "Version 8.0.0";
        StatusText.Text = "Downloading Torlalia AI 8.0.0…";
        Bar.IsIndeterminate = false;
        Bar.Value = 33;
        DetailText.Text = Line(4_500_000, 13_600_000, 1_850_000);
        Snap("splash-download");

        // Verify
        StatusText.Text = "Checking the download…";
        Bar.Value = 100;
        DetailText.Text = Mb(13_600_000) + " MB received";
        Snap("splash-verify");

        // .NET runtime
        StatusText.Text = "Getting the .NET runtime 10.0.12 — one time…";
        Bar.Value = 48;
        // 34,800,000 → "33" and 72,300,000 → "69"; the rate is 2.3 MB/s, and 37,500,000 /
        // 2,400,000 = 15.6 s rounds up to "about 16 s left".
        DetailText.Text = Line(34_800_000, 72_300_000, 2_400_000);
        Snap("splash-runtime");

        // Starting
        StatusText.Text = "Starting Torlalia AI…";
        Bar.IsIndeterminate = true;
        DetailText.Text = "";
        Snap("splash-start");

        // Repair
        HeadText.Text = "Repairing Torlalia AI";
        StatusText.Text = "Downloading a fresh copy…";
        NoteText.Text = "Some program files were missing — nothing of yours is touched.";
        Bar.IsIndeterminate = false;
        Bar.Value = 60;
        // 8,200,000 → "7.8" MB, and 620,000 B/s falls below 1 MiB/s, so it shows in KB/s with
        // about 9 s left.
        DetailText.Text = Line(8_200_000, 13_600_000, 620_000);
        Snap("splash-repair");

        // Fatal / damaged
        Bar.IsIndeterminate = false;
        Bar.Value = 0;
        Bar.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD8, 0x3A, 0x3A));
        HeadText.Text = "Torlalia AI";
        StatusText.Text = "Torlalia AI needs an internet connection for its first start and could not download the app.";
        StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB0, 0x2A, 0x2A));
        DetailText.Text = "Please check the connection and open Torlalia AI again.";
        NoteText.Text = "";
        Snap("splash-error");
    }

    // ------------------------------------------------------------------------------------------ misc

    static IUpdateServer? CreateUpdateServer()
    {
        try
        {
            var cfg = Path.Combine(BaseDir, "update.config");
            if (!File.Exists(cfg)) return null;
            // A value starting with "http" (any case) selects the HTTP feed. An existing directory
            // selects a local feed. Anything else, a missing file or an error means no updater, so
            // first install, repair and runtime fetch are unavailable.
            var source = File.ReadAllText(cfg).Trim();
            if (source.Length == 0) return null;
            if (source.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return new HttpUpdateServer(source);
            if (Directory.Exists(source)) return new LocalFeedUpdateServer(source);
            Log("update feed not found: " + source);
            return null;
        }
        catch (Exception ex) { Log("update config error: " + ex.Message); return null; }
    }

    void Quit() =>
        Dispatcher.Invoke(() =>
        {
            // An exception from Close is ignored so that Shutdown still runs.
            try { Close(); } catch { }
            Application.Current.Shutdown();
        });

    void Fatal(string message)
    {
        Log("FATAL: " + message.Replace("\n", " "));
        // With --tray (or in a dry run) nothing is shown: just leave.
        if (_tray || DryRun) { Quit(); return; }
        ShowUi();
        Dispatcher.Invoke(() =>
        {
            Bar.IsIndeterminate = false; Bar.Value = 0;
            Bar.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xD8, 0x3A, 0x3A));
            HeadText.Text = "Torlalia AI";
            // The first line of the message becomes the status; the remaining non-blank lines are
            // joined with spaces into the detail line.
            StatusText.Text = message.Split('\n')[0];
            StatusText.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xB0, 0x2A, 0x2A));
            DetailText.Text = string.Join(" ", message.Split('\n').Skip(1).Where(l => l.Trim().Length > 0));
            NoteText.Text = "";
        });
        // The short pause lets the error state paint before the modal box appears over it. Quit
        // only runs after the box is dismissed, because Invoke blocks until then.
        Thread.Sleep(250);
        Dispatcher.Invoke(() => MessageBox.Show(this, message, "Torlalia AI", MessageBoxButton.OK, MessageBoxImage.Error));
        Quit();
    }

    static void Log(string msg)
    {
        // Each entry is prefixed with a local timestamp in milliseconds. Any write failure is
        // swallowed, so logging never throws into the flow.
        try { lock (_logLock) File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine); }
        catch { }
    }

    /// <summary>
    /// Missing means only that the executable was absent. StartFailed covers both an exception from
    /// Process.Start and a null result.
    /// </summary>
    enum LaunchResult
    {
        Healthy,
        Missing,
        StartFailed,
        Crashed,
        Timeout
    }
}
