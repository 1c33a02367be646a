/*
 * Runs the whole start-up on a background thread while the window reports progress. It loads or
 * infers which version folder under app\ is current, then holds a per-folder setup mutex for
 * repair and runtime work and a per-folder launch mutex whenever state.json or app\ changes. It
 * launches the chosen version with a named health event and judges it healthy, crashed, timed out
 * or kept-old. Failures climb a fixed ladder: one repair from the feed, one retry on the private
 * runtime, rollback to LastGood, then a fatal that offers a repair run. A fatal raised while the
 * setup gate is held waits until Run has released it.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace QuabeDor
{
    /// <summary>
    /// The start-up window: sets up, repairs and starts the app, and shows the
    /// customer what it is doing; logs tell us what happened.
    /// </summary>
    public partial class SplashWindow : Window
    {
        /// <summary>
        /// Trimmed so one folder always yields one string: the setup-gate mutex name is hashed from
        /// it, and CloseRunningCopies tests process paths against BaseDir + "\\".
        /// </summary>
        private static readonly string BaseDir = AppContext.BaseDirectory.TrimEnd('\\');
        private static string AppRoot   => Path.Combine(BaseDir, "app");
        private static string StatePath => Path.Combine(BaseDir, "state.json");
        private static string LogPath   => Path.Combine(BaseDir, "shell.log");
        /// <summary>
        /// Each version lives in app\&lt;version&gt;\ with its exe at the top; the version name is
        /// the folder name, and only HighestInstalledVersion requires it to parse as a Version.
        /// </summary>
        private static string CoreDir(string version) => Path.Combine(AppRoot, version);
        private static string CoreExe(string version) => Path.Combine(CoreDir(version), "CyteVan.exe");

        /// The damaged-install message is targeted at antivirus quarantine.
        private static string Damaged =>
            "PrintJi could not start because some of its program files are missing or damaged, and a " +
            "fresh copy could not be downloaded.\n\n" +
            "Files that vanish are nearly always taken by the antivirus: open it, restore / allow " +
            "PrintJi, and add this folder to its exclusions: " + BaseDir + "\n\n" +
            "Then open PrintJi again (with the internet on) — it repairs itself. If PrintJi is still " +
            "running by the clock, exit it there first.\n\n" +
            "If this keeps happening, contact PrintJi support (support.example).";

        /// Written into a version's folder once it has started healthy on this PC.
        private const string RanMarker = ".ran";
        /// Waits, each overridable by environment (seconds):
        ///
        ///   QUABEDOR_WAIT1        for "up" before saying "still starting"        (25)
        ///   QUABEDOR_WAIT2        more, for a version that has started here before (60)
        ///   QUABEDOR_WAIT2_FIRST  more, on that version's first start here        (275, 95
        ///                             when there is a good version to roll back to)
        ///   QUABEDOR_LINGER       after "up", watching for an early exit          (20)
        private static string SlowFirstStart =>
            "PrintJi did not finish starting in five minutes.\n\n" +
            "On a new PC this is nearly always the antivirus checking PrintJi's new files. Open the " +
            "antivirus, allow PrintJi, and add this folder to its exclusions: " + BaseDir + "\n\nThen " +
            "open PrintJi again. If it keeps happening, contact PrintJi support (support.example).";

        /// <summary>
        /// True while the version's .ran marker is absent. Any exception reads as "not first", so
        /// trouble reading the folder picks the shorter 60 s wait instead of the first-start one.
        /// </summary>
        private static bool FirstStartOf(string version)
        {
            try { return !File.Exists(Path.Combine(CoreDir(version), RanMarker)); }
            catch { return false; }
        }

        /// QUABEDOR_DRY_RUN=1 exercises the checks without launching the app.
        private static bool DryRun => Environment.GetEnvironmentVariable("QUABEDOR_DRY_RUN") == "1";

        /// <summary>
        /// Kept as given, because passthrough hands these same arguments on and the log records
        /// them.
        /// </summary>
        private readonly string[] _args;
        /// <summary>
        /// A background run: ShowUi never shows the card, and Fatal only quits without any message
        /// box.
        /// </summary>
        private readonly bool _tray;
        /// <summary>The .NET root the app instances are started on — null = the PC's own global .NET.</summary>
        private string _dotnetRoot;
        /// <summary>The version + runtime of a start crash seen while the PC's own global .NET was in use.</summary>
        private string _crashVersion, _crashRuntime;

        // ---- download pace → MB/s + time left ----
        private long   _lastBytes;
        /// <summary>
        /// Stopwatch timestamp of the last speed sample; _lastBytes is the byte count at that
        /// sample.
        /// </summary>
        private long   _lastTick;
        /// <summary>
        /// Smoothed bytes per second; zero means no sample yet, so the next one is taken as it is.
        /// </summary>
        private double _speed;
        /// <summary>
        /// The progress phase being sampled; a change of phase, or a SetPhase call that clears it,
        /// restarts the speed sampler.
        /// </summary>
        private string _phase = "";

        // ---- the customer can close the card ----
        private volatile bool _quitting;
        /// <summary>
        /// Set on the UI thread by the Closing handler and read on the worker thread, hence
        /// volatile; only Fatal's forced ShowUi shows the card again after it is set.
        /// </summary>
        private volatile bool _userHid;
        // ---- only ONE shell works on a folder at a time ----
        private const string OnceNote = "This happens once — from now on PrintJi updates itself.";
        /// <summary>
        /// Raised before the mutex is even tried and lowered by Gate.Dispose, so it is above zero
        /// during the 45-minute wait too, and Fatal defers its message in that window.
        /// </summary>
        private int _gateDepth;                        // > 0 while THIS launcher holds the setup gate
        /// <summary>
        /// Serialises appends to shell.log between threads of this process only; another launcher
        /// writing the same log is not covered by it.
        /// </summary>
        private static readonly object _logLock = new object();

        /// Left for the app after a repair: "hard" or "safe".
        public const string RepairDoneFile = "repair_done.txt";

        /// <summary>
        /// Parses the flags and turns a close of the card into hiding it, so the worker thread
        /// always runs to the end.
        /// </summary>
        public SplashWindow(string[] args)
        {
            InitializeComponent();
            _args = args;
            _tray   = args.Any(a => a.Equals("--tray", StringComparison.OrdinalIgnoreCase));
            _repair = args.Any(a => a.Equals("--repair", StringComparison.OrdinalIgnoreCase));
            // --hard only counts together with --repair: "--hard" alone leaves both flags false.
            // Matching ignores case.
            _hard   = _repair && args.Any(a => a.Equals("--hard", StringComparison.OrdinalIgnoreCase));

            // The customer may close the card — that never stops the work. The shell
            // finishes the update / start quietly, PrintJi opens when it is done.
            Closing += (_, e) =>
            {
                // After Quit sets _quitting, the Close it calls goes through; before that every
                // close is cancelled and the window only hidden.
                if (_quitting) return;
                e.Cancel = true;
                _userHid = true;
                Log("card closed by the customer — the work carries on, PrintJi opens when it is done");
                try { Hide(); } catch { }
            };
        }

        /// <summary>
        /// The work runs off the UI thread so the worker can marshal every UI change through
        /// Dispatcher.Invoke; a background thread does not keep the process alive after Shutdown.
        /// </summary>
        public void BeginWork()
        {
            var t = new Thread(Run) { IsBackground = true, Name = "shell" };
            t.Start();
        }

        /// <summary>
        /// Shows the card from the worker thread — unless this is a background run,
        /// the shell is quitting, or the customer closed the card (force overrides that).
        /// </summary>
        private void ShowUi(bool force = false)
        {
            if (_tray || _quitting) return;              // a background run has nothing to show
            if (_userHid && !force) return;              // the customer closed the card — respect it
            try
            {
                // Invoke blocks the worker until the window is shown. A SetPhase right after it
                // then finds IsVisible true, because SetPhase paints nothing on a hidden card.
                Dispatcher.Invoke(() =>
                {
                    if (!IsVisible) { Topmost = true; Show(); Activate(); }
                });
            }
            catch (Exception e) { Log("card: " + e.Message); }
        }

        /// <summary>
        /// Takes PrintJi's SETUP gate: first start / repair / runtime setup in this
        /// folder — one launcher at a time. Waits up to 45 minutes for another
        /// launcher, then carries on by itself.
        /// </summary>
        private Gate SetupGate()
        {
            // Counted before anything else so that a Fatal raised while this launcher waits for,
            // or holds, the gate is deferred.
            Interlocked.Increment(ref _gateDepth);
            Mutex m = null;
            var held = false;
            try
            {
                // A 32-bit xor-and-multiply hash of the lowercased base path turns one folder into
                // one 8-hex-digit mutex name, whatever the case of the path; the Local\ prefix
                // keeps the mutex per session.
                uint h = 2166136261;
                var s = BaseDir.ToLowerInvariant();
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
                m = new Mutex(false, "Local\\TortaVik_Setup_" + h.ToString("x8"));
                // A zero wait first: when no other launcher is busy, the card stays hidden and
                // nothing is said.
                try { held = m.WaitOne(0); }
                catch (AbandonedMutexException) { held = true; }          // the other launcher died — its work is whatever it left
                // Only a launcher that found the gate taken shows the card and waits; after 45
                // minutes it goes on without the mutex, and held stays false.
                if (!held)
                {
                    Log("setup: another PrintJi launcher is at work in this folder — waiting for it");
                    ShowUi();
                    SetPhase("Setting up PrintJi",
                        "PrintJi is already being set up…",
                        "This window carries on by itself when that is done.", true);
                    try { held = m.WaitOne(TimeSpan.FromMinutes(45)); }
                    catch (AbandonedMutexException) { held = true; }
                    Log(held ? "setup: the other launcher is done — carrying on" : "setup: still busy after 45 min — carrying on regardless");
                }
            }
            catch (Exception e) { Log("setup gate: " + e.Message); }
            // A Gate comes back even when creating or waiting on the mutex failed (m null or held
            // false); disposing it still lowers _gateDepth exactly once.
            return new Gate(m, held, () => Interlocked.Decrement(ref _gateDepth));
        }

        // ------------------------------------------------------------------ main loop

        /// A fatal from inside the setup gate is DEFERRED past its release.
        private string _deferredFatal;
        private readonly bool _repair, _hard;
        /// <summary>
        /// The exit code that LaunchOnce maps to LaunchResult.StaysOld, both before and after the
        /// app reports itself up.
        /// </summary>
        internal const int StaysOldExitCode = 21332;

        /// <summary>
        /// The gates inside RunCore sit in try/finally blocks, so by the time an exception reaches
        /// this catch the gate depth is back to zero and Fatal shows the message at once. A message
        /// deferred during the run is raised afterwards with logged=true, because Fatal logged it
        /// when it deferred it.
        /// </summary>
        private void Run()
        {
            string deferred;
            try { RunCore(); }
            catch (Exception ex) { Log("RUN EXCEPTION: " + ex); Fatal("Unexpected error starting PrintJi: " + ex.Message); }
            // Read and cleared before raising, so the deferred message is shown only once.
            deferred = _deferredFatal;
            _deferredFatal = null;
            if (deferred != null) Fatal(deferred, true);
        }

        /// <summary>
        /// Fixed order: state and feed, then repair and runtime under the setup gate, then
        /// passthrough, then first install under the gate again, then a pending update under the
        /// launch lock, then the launch loop.
        /// </summary>
        private void RunCore()
        {
            // Comes before the first Log, which also passes each line to InstallReport.Note.
            InstallReport.Init(BaseDir);
            Log("===== Shell start =====  base=" + BaseDir + (_args.Length > 0 ? "  args: " + Quote(_args) : "") + "  (launcher 3.4)");

            // Null when app\ holds no version with an exe; it is read again after the runtime step
            // and again under the second gate before any bootstrap download.
            var state = LoadOrInferState();
            var feed = CreateUpdateServer();
            // Without update.config there is no updater, and that turns off repair, bootstrap,
            // pending updates, pruning and update checks below.
            var updater = feed == null ? null : new UpdateManager(BaseDir, AppRoot, feed, Log);
            if (updater != null) updater.Progress = OnProgress;

            // One launcher does the setup at a time; a second one waits for the first
            // instead of changing app\ at the same time, then finds everything in place.
            Gate setup = SetupGate();
            // The finally releases the gate on every return, including a repair cancelled by the
            // customer or a runtime fatal; such a fatal was deferred and Run raises it afterwards.
            try
            {
                // The Windows repair (Install-Repair.cmd): DELIBERATELY stop whatever is
                // running — the customer was warned — then fresh runtime, fresh download,
                // then start as usual.
                if (_repair && !RepairCore(state, updater, feed)) return;

                // PrintJi's own .NET FIRST, so the app is never started without one.
                if (!EnsureRuntime(feed)) return;
                if (state == null) state = LoadOrInferState();   // the bootstrap already ran
            }
            finally { setup.Dispose(); }

            // Called with explicit app arguments = "launch your entry". Anything else
            // drives the customer's clock. --tray alone is not a passthrough.
            var launchArgs = _repair ? new string[0]
                : _args.Where(a => !a.Equals("--tray", StringComparison.OrdinalIgnoreCase)).ToArray();
            // Passthrough only runs when arguments other than --tray remain and this is not a
            // repair. "--tray" alone leaves launchArgs empty and takes the full launch path.
            if (launchArgs.Length > 0 && state != null)
            {
                var s = state;
                // Done under the launch lock because another launcher may have switched versions:
                // state.json is re-read, a waiting update applied, and whole is true only when the
                // resulting Current folder is whole.
                bool whole = Exclusive(() =>
                {
                    // ReadState returns null for a missing or unusable state.json, in which case
                    // the state loaded earlier is kept.
                    s = ReadState() ?? s;
                    if (updater != null && updater.ApplyPendingIfAny(s, out string applied, out _))
                    {
                        SaveState(s); Log("APPLIED pending (passthrough) -> " + applied);
                    }
                    return CyteVan.ReleaseFolder.IsComplete(CoreDir(s.Current));
                });
                // Adopted even when whole is false, so the full launch path starts from the state
                // just read and any update just applied.
                state = s;
                if (whole)
                {
                    Log("PASSTHROUGH -> " + s.Current + "  args: " + Quote(_args));
                    if (DryRun)
                        Log("DRY RUN: would start " + CoreExe(s.Current) + " " + Quote(_args) + (_dotnetRoot == null ? "" : "  DOTNET_ROOT=" + _dotnetRoot));
                    else
                        StartPassthrough(s.Current, Quote(_args));
                    // A passthrough gets no health check and no rollback: the app is started and
                    // the launcher exits at once.
                    Quit();
                    return;
                }
                Log("passthrough: " + s.Current + " is not whole — taking the full launch path");
            }

            if (state == null)
            {
                // Without a feed nothing can be downloaded, so an empty app\ is final.
                if (updater == null) { Fatal("No installed version of PrintJi was found."); return; }
                // First-ever install: another launcher may have just done exactly this,
                // so re-check under the gate.
                Gate setup2 = SetupGate();
                try
                {
                    state = LoadOrInferState();
                    if (state == null)
                    {
                        ShowUi();
                        SetPhase("Setting up PrintJi", "Finding the latest version…", OnceNote, true);
                        // Returns the installed version name, or null with the reason in
                        // LastError.
                        var boot = updater.Bootstrap();
                        if (boot == null) { Fatal(SetupFailed("download the app", updater.LastError)); return; }
                        // A fresh install is both Current and LastGood, so CanRollBack stays false
                        // for it until a later version replaces Current.
                        state = new ShellState { Current = boot, LastGood = boot };
                        SaveState(state);
                        Log("bootstrapped first install -> " + boot);
                    }
                }
                finally { setup2.Dispose(); }
            }

            // A previous launch may have left a verified update waiting.
            var cur = state; Exclusive(() => { cur = ReadState() ?? cur; if (updater != null && updater.ApplyPendingIfAny(cur, out string applied, out _)) { SaveState(cur); Log("APPLIED pending update -> " + applied); } return true; });
            // The loop below starts from the state read and possibly switched under the launch
            // lock just above, not from the state loaded earlier.
            state = cur;

            var version = state.Current;
            // rolledBack also stands for "show the card again and title it Recovering"; repaired
            // limits feed repairs to one per run across both the incomplete and the unhealthy
            // branches.
            bool rolledBack = false, repaired = false;

            // At most four passes; each continue uses one. A run can go: repair, retry on the
            // private runtime, rollback, last try. Running out of passes ends in the Damaged fatal
            // after the loop.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // Null when the version folder is whole, otherwise a description of what is
                // missing, which is only logged.
                var missing = CyteVan.ReleaseFolder.Missing(CoreDir(version));
                if (missing != null)
                {
                    Log("INCOMPLETE  " + version + "  (missing " + missing + ")");
                    // One targeted repair of this version first.
                    if (updater != null && !repaired)
                    {
                        repaired = true;
                        var fresh = TryRepair(updater, version);
                        // The repaired version may carry a different name; it becomes Current and
                        // is saved before the next pass checks it.
                        if (fresh != null) { version = fresh; state.Current = fresh; SaveState(state); continue; }
                    }
                    // Only when LastGood differs from this version and its folder is whole;
                    // otherwise the damaged-files fatal follows.
                    if (CanRollBack(state, version)) { version = RollBack(state); rolledBack = true; continue; }
                    Fatal(Damaged);
                    return;
                }

                if (rolledBack) ShowUi();   // the repair screen from the last attempt is still up
                SetPhase(rolledBack ? "Recovering PrintJi" : "Setting up PrintJi",
                    rolledBack ? "Starting the previous version…" : "Starting PrintJi…",
                    "Version " + version, true);

                // Whether a rollback target exists shortens the first-start wait inside TryLaunch
                // from 275 s to 95 s, since a slow start can fall back instead of waiting the full
                // five minutes.
                var res = TryLaunch(version, canRollBack: CanRollBack(state, version), out int pid);

                // When a start on the global .NET crashed and this same version is now healthy on
                // the private copy, that global runtime is recorded through RuntimeKit.MarkBad.
                if (res == LaunchResult.Healthy)
                {
                    // It died on Windows' own .NET and ran on the private copy: remember
                    // that runtime as bad.
                    if (_crashVersion != null && _crashRuntime != null && _dotnetRoot != null
                        && string.Equals(_crashVersion, version, StringComparison.OrdinalIgnoreCase))
                        RuntimeKit.MarkBad(BaseDir, _crashRuntime, Log);

                    // A healthy start makes this version both Current and LastGood, so a later bad
                    // update rolls back to it.
                    // Saved under the launch lock; a Current that another launcher has switched
                    // meanwhile is kept.
                    Exclusive(() => { var st = ReadState(); state.Current = st != null && !string.Equals(st.Current, version, StringComparison.OrdinalIgnoreCase) ? st.Current : version; state.LastGood = version; SaveState(state); return true; });
                    Log("HEALTHY  " + version + "  (pid " + pid + ")");
                    // A verdict supersedes any in-flight case for this version.
                    CyteVan.UpdateHold.ClearUpTo(BaseDir, version);
                    // The marker gives later starts of this version the 60 s second wait instead
                    // of the first-start one; if it cannot be written, the next start just waits
                    // longer.
                    try { File.WriteAllText(Path.Combine(CoreDir(version), RanMarker), DateTime.UtcNow.ToString("o")); } catch { }
                    InstallReport.Done();
                    // PrintJi owns the clock now — quiet the card, finish housekeeping.
                    try { Dispatcher.Invoke(() => { if (IsVisible) Hide(); }); } catch { }
                    if (updater != null)
                    {
                        // Detached so that the background update check below no longer drives the
                        // speed sampler or queues paints.
                        updater.Progress = null;
                        // Pruning uses the state re-read under the launch lock, so a version
                        // another launcher has just made current or last good is kept; this run's
                        // state is used if the file is unreadable.
                        try { Exclusive(() => { var st = ReadState() ?? state; updater.Prune(st.Current, st.LastGood); return true; }); }
                        catch (Exception e) { Log("prune error: " + e.Message); }
                        SweepUnpackLeftovers();
                        // Stages the next version; a later start applies it through
                        // ApplyPendingIfAny before launching.
                        try { updater.CheckAndStage(version); }   // arm the NEXT switch, then get out
                        catch (Exception e) { Log("update check error: " + e.Message); }
                    }
                    Quit();
                    return;
                }

                if (res == LaunchResult.StaysOld)
                {
                    // PrintJi was already open and kept running its own copy: the new
                    // version waits for the next start, the running one stays current.
                    Log("the running copy stayed (PrintJi is open and in use) — " + version + " waits for the next start");
                    // Example: Current 8.1 stayed old while LastGood 8.0 is whole, so Current goes
                    // back to 8.0 and 8.1 is pended again for the next start; with no whole,
                    // different LastGood, Current is left as it is.
                    if (!string.IsNullOrWhiteSpace(state.LastGood)
                        && !string.Equals(state.LastGood, version, StringComparison.OrdinalIgnoreCase)
                        && CyteVan.ReleaseFolder.IsComplete(CoreDir(state.LastGood)))
                    {
                        state.Current = state.LastGood; SaveState(state);
                        updater?.RePend(version);
                    }
                    Quit();
                    return;
                }

                // The unhealthy branches below run in order and the first that applies wins.
                Log(string.Format("UNHEALTHY  {0}  -> {1}", version, res));

                // First start of a version on this PC that never came up, with nothing
                // to roll back to: nearly always the antivirus reading the new files.
                if (res == LaunchResult.Timeout && FirstStartOf(version) && !CanRollBack(state, version))
                { Fatal(SlowFirstStart); return; }

                // The app crashed at start on Windows' own .NET: one more attempt on
                // PrintJi's private copy of the runtime.
                if (res == LaunchResult.Crashed && _dotnetRoot == null && _crashVersion == null && !DryRun)
                {
                    // The global runtime's version, or null when none is found; with null there is
                    // no retry on the private copy.
                    var globalVersion = RuntimeKit.GlobalDesktopVersion();
                    if (globalVersion != null)
                    {
                        // Set before switching runtimes; because _crashVersion is now non-null,
                        // this branch runs at most once per launcher.
                        _crashVersion = version; _crashRuntime = globalVersion;
                        Log("runtime: " + version + " died at start on Windows' own .NET " + globalVersion
                            + " — once more on the private copy");
                        // Success retries the same version on the private runtime; rolledBack is
                        // set only to show the card again under the Recovering title.
                        if (UsePrivateRuntime(feed)) { rolledBack = true; continue; }
                        // The private copy could not be had, so later starts stay on the global
                        // runtime and the rollback or repair steps below follow.
                        _dotnetRoot = null;
                    }
                }

                if (CanRollBack(state, version))
                {
                    // Note the failed trial of the version that died, then roll back.
                    if (!DryRun)
                    {
                        // Returns how often this version has failed its trial; from the second
                        // failure on it counts as held, and HighestInstalledVersion then sorts it
                        // after the other whole versions.
                        var fails = CyteVan.UpdateHold.NoteFail(BaseDir, version, DateTime.UtcNow);
                        Log("FAILED TRIAL " + version + " (" + res + "), " + fails
                            + (fails == 1 ? " time" : " times") + (fails >= 2 ? " — held for 24 hours" : ""));
                    }
                    // The version that failed stays on disk; only Current moves back to LastGood.
                    version = RollBack(state); rolledBack = true; continue;
                }

                // No rollback target: try one automatic repair of THIS version from the
                // feed, then say plainly what happened.
                if (updater != null && !repaired)
                {
                    repaired = true;
                    var fresh = TryRepair(updater, version);
                    // Like a rollback, a repaired version gets the Recovering card on its next
                    // pass.
                    if (fresh != null) { version = fresh; state.Current = fresh; SaveState(state); rolledBack = true; continue; }
                }
                // The result's name goes into the message, so the customer sees for example
                // "(Crashed)" or "(Timeout)".
                Fatal(string.Format("PrintJi could not start ({0}).\n\nPlease open it again. If this keeps happening, reinstall PrintJi or contact PrintJi support (support.example).", res));
                return;
            }
            // Reached only when all four passes ended in continue.
            Fatal(Damaged);
        }

        /// <summary>
        /// Removes dotnet_x* unpack folders older than ten minutes, stranded by
        /// launchers that died while unpacking.
        /// </summary>
        private static void SweepUnpackLeftovers()
        {
            // Only folders created more than ten minutes ago are removed, so an unpack another
            // launcher is still doing is left alone; every failure is ignored.
            try
            {
                var cutoff = DateTime.UtcNow.AddMinutes(-10);
                foreach (var dir in Directory.GetDirectories(BaseDir, "dotnet_x*"))
                {
                    if (Directory.GetCreationTimeUtc(dir) < cutoff)
                    {
                        try { Directory.Delete(dir, true); Log("swept leftover " + Path.GetFileName(dir)); }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows the repair card and returns the name of the repaired version, or null when the
        /// repair failed.
        /// </summary>
        private string TryRepair(UpdateManager updater, string version)
        {
            ShowUi();
            SetPhase("Repairing PrintJi", "Downloading a fresh copy…", "Some program files were missing — nothing of yours is touched.", true);
            var result = updater.Repair(version);
            Log(result == null ? "repair of " + version + " failed" : "REPAIRED -> " + result);
            return result;
        }

        /// <summary>
        /// A rollback needs a LastGood that is set, differs from the failing version, and whose
        /// folder is whole; a just-bootstrapped install, with LastGood equal to Current, never
        /// qualifies.
        /// </summary>
        private static bool CanRollBack(ShellState state, string version)
        {
            return !string.IsNullOrWhiteSpace(state.LastGood)
                && !string.Equals(state.LastGood, version, StringComparison.OrdinalIgnoreCase)
                && CyteVan.ReleaseFolder.IsComplete(CoreDir(state.LastGood));
        }

        /// <summary>
        /// Saved at once, so if the launcher dies before the next attempt, the next start already
        /// begins from LastGood; LastGood itself does not change.
        /// </summary>
        private string RollBack(ShellState state)
        {
            state.Current = state.LastGood;
            SaveState(state);
            Log("ROLLBACK -> " + state.Current);
            return state.Current;
        }

        // ---- launching -------------------------------------------------------------

        private LaunchResult TryLaunch(string version, bool canRollBack, out int pid)
        {
            // Stays zero when no process was ever started.
            pid = 0;
            var exe = CoreExe(version);
            if (!File.Exists(exe)) return LaunchResult.Missing;
            // A dry run reports healthy without starting anything, so the success path (state
            // save, marker, pruning, update check) still runs.
            if (DryRun)
            {
                Log("DRY RUN: would start " + exe + " --health …" + (_dotnetRoot == null ? "" : "  DOTNET_ROOT=" + _dotnetRoot));
                return LaunchResult.Healthy;
            }

            // Held across every attempt below and released when the method returns.
            using (CyteVan.ReleaseFolder.Claim(CoreDir(version)))
            {
                var first = FirstStartOf(version);
                // Worked numbers with WAIT1 at 25 s: first start with nothing to roll back to
                // waits 25 + 275 = 300 s, the five minutes named in SlowFirstStart; with a
                // rollback target 25 + 95 = 120 s; a version that has run here before waits 25 +
                // 60 = 85 s.
                var more = first ? Seconds("QUABEDOR_WAIT2_FIRST", canRollBack ? 95 : 275) : Seconds("QUABEDOR_WAIT2", 60);
                var res = LaunchOnce(version, false, more, first, out pid, out bool viaHost);
                // A start through the shared app\ host that did not come up healthy gets one more
                // try from the version's own exe; StaysOld is a real answer and is not retried.
                if (viaHost && res != LaunchResult.Healthy && res != LaunchResult.StaysOld)
                {
                    Log("  via the host: " + res + " — once more from the version's own folder");
                    res = LaunchOnce(version, true, more, first, out pid, out _);
                }
                // Only on a first start, and only for StartFailed or Crashed: up to two more tries
                // from the own exe, 3 s apart. Counting the host retry, one call can start the app
                // four times.
                for (int retry = 0; retry < 2 && first && (res == LaunchResult.StartFailed || res == LaunchResult.Crashed); retry++)
                {
                    Log("  first start on this PC: " + res + " — once more in 3 s");
                    Thread.Sleep(3000);
                    res = LaunchOnce(version, true, more, first, out pid, out _);
                }
                return res;
            }
        }

        /// <summary>
        /// Starts one instance with a named "I am up" event and waits for it: up in
        /// time and still alive a little later = healthy.
        /// </summary>
        private LaunchResult LaunchOnce(string version, bool ownExe, int more, bool first, out int pid, out bool viaHost)
        {
            pid = 0;
            viaHost = false;
            // A fresh name for every attempt, so an older instance cannot signal this one; the app
            // gets the name as the argument after --health.
            var eventName = "CyteVan_Health_" + Guid.NewGuid().ToString("N");
            // Manual reset: once the app sets the event it stays set, so it does not matter when
            // the wait begins.
            using (var up = new EventWaitHandle(false, EventResetMode.ManualReset, eventName))
            {
                Process p;
                try { p = StartCore(version, "--health " + eventName + (_tray ? " --tray" : ""), ownExe, out viaHost); }
                catch (Exception e) { Log("  start exception: " + e.Message); return LaunchResult.StartFailed; }
                if (p == null) return LaunchResult.StartFailed;
                pid = p.Id;

                using (var exited = new ManualResetEventSlim(false))
                {
                    p.EnableRaisingEvents = true;
                    // The HasExited check covers a process that ended before the Exited handler
                    // was attached.
                    p.Exited += (sender, args) => { try { exited.Set(); } catch { } };
                    if (p.HasExited) exited.Set();

                    // Index 0 is "up" and 1 is "exited"; when both are already signalled WaitAny
                    // returns the lower index, so an app that reported up and then exited is
                    // judged in the linger step.
                    var handles = new WaitHandle[] { up, exited.WaitHandle };
                    var wait1 = Seconds("QUABEDOR_WAIT1", 25);
                    var started = DateTime.UtcNow;
                    var hit = WaitHandle.WaitAny(handles, TimeSpan.FromSeconds(wait1));
                    if (hit == WaitHandle.WaitTimeout)
                    {
                        Log("  slow start (" + wait1 + " s) — waiting up to " + more + " s more" + (first ? " (its first start on this PC)" : ""));
                        if (first && !_tray)
                        {
                            ShowUi();
                            SetPhase("Starting PrintJi", "Starting PrintJi for the first time…",
                                "The antivirus is checking PrintJi's new files. This happens once and can take a few minutes — please wait, do not open PrintJi again.", true);
                        }
                        // The second wait only starts after the first one timed out; wait1 plus
                        // more is the whole window allowed.
                        hit = WaitHandle.WaitAny(handles, TimeSpan.FromSeconds(more));
                        if (hit == WaitHandle.WaitTimeout)
                        {
                            try
                            {
                                // A copy that never came up is ended, and hit stays WaitTimeout,
                                // so the result is Timeout.
                                p.Kill();
                                p.WaitForExit(8000);
                                Log("  the copy that never came up was ended (pid " + pid + ")");
                            }
                            catch (Exception e) { Log("  could not end the hung copy: " + e.Message); }
                        }
                    }

                    // Exited before it reported up: the StaysOld exit code means the running copy
                    // stayed, any other code counts as a crash.
                    if (hit == 1)
                    {
                        var code = ExitCodeOf(p);
                        if (code == StaysOldExitCode) return LaunchResult.StaysOld;
                        Log("  exited before it was up, code 0x" + code.ToString("X8") + " after " + (int)(DateTime.UtcNow - started).TotalSeconds + " s");
                        return LaunchResult.Crashed;
                    }
                    if (hit == 0)
                    {
                        var linger = Seconds("QUABEDOR_LINGER", 20);
                        // After reporting up, the app must survive the linger time or exit with 0
                        // or the StaysOld code; any other exit code in that time is a crash, and
                        // still running afterwards is healthy.
                        if (exited.Wait(TimeSpan.FromSeconds(linger)))
                        {
                            var code = ExitCodeOf(p);
                            if (code != 0 && code != StaysOldExitCode)
                            {
                                Log("  died " + (int)(DateTime.UtcNow - started).TotalSeconds + " s after it said it was up, code 0x" + code.ToString("X8"));
                                return LaunchResult.Crashed;
                            }
                        }
                        return LaunchResult.Healthy;
                    }
                    return LaunchResult.Timeout;
                }
            }
        }

        /// <summary>
        /// Waits up to 2 s so the exit code can be read; if it cannot be read, 0 is returned.
        /// </summary>
        private static int ExitCodeOf(Process p)
        {
            try { p.WaitForExit(2000); return p.ExitCode; }
            catch { return 0; }
        }

        /// <summary>
        /// Only values from 1 to 599 are taken: "0", "600", an empty or non-numeric value all give
        /// the default.
        /// </summary>
        private static int Seconds(string env, int normal)
        {
            if (!int.TryParse(Environment.GetEnvironmentVariable(env), out int value) || value <= 0 || value >= 600) return normal;
            return value;
        }

        /// <summary>Runs work while holding the launch lock on app\ (up to 30 s wait, then regardless).</summary>
        private static T Exclusive<T>(Func<T> work)
        {
            // Same hashing as the setup gate, but over app\ and with a different prefix, so this
            // lock and the setup gate are two separate mutexes.
            Mutex m = null;
            var held = false;
            try
            {
                uint h = 2166136261;
                var s = AppRoot.ToLowerInvariant();
                for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619; }
                m = new Mutex(false, "Local\\TortaVik_Launch_" + h.ToString("x8"));
                // Waits at most 30 s; after that the work runs without the lock, and only a lock
                // actually held is released.
                try { held = m.WaitOne(TimeSpan.FromSeconds(30)); }
                catch (AbandonedMutexException) { held = true; }
            }
            catch { }
            try { return work(); }
            finally
            {
                if (held) { try { m.ReleaseMutex(); } catch { } }
                m?.Dispose();
            }
        }

        /// <summary>
        /// A passthrough has no health event; the only check is whether the app\ host itself failed
        /// within 1.5 s, in which case the version's own exe is tried once.
        /// </summary>
        private void StartPassthrough(string version, string arguments)
        {
            Process p = null;
            var viaHost = false;
            try { p = StartCore(version, arguments, false, out viaHost); }
            catch (Exception e) { Log("passthrough start error: " + e.Message); }
            // Started from the own exe, or an exception before any host was chosen: nothing more
            // is tried.
            if (!viaHost) return;

            var hostFailed = p == null;
            try
            {
                // A host still running after 1.5 s counts as started; only an exit code in the
                // host's range counts as a host failure.
                if (p != null && p.WaitForExit(1500))
                {
                    var code = (uint)p.ExitCode;
                    hostFailed = code >= 0x80008080u && code <= 0x800080FFu;   // the .NET host's own error codes
                }
            }
            catch { }
            if (!hostFailed) return;

            Log("passthrough: the host could not start it — once more from the version's own folder");
            try { StartCore(version, arguments, true, out _); }
            catch (Exception e) { Log("passthrough start error (own exe): " + e.Message); }
        }

        /// <summary>
        /// The stable app\CyteVan.exe host, refreshed from the version's own
        /// host\ folder; the version's own exe when there is none or it cannot be placed.
        /// </summary>
        private string HostFor(string version)
        {
            // Copies host\CyteVan.exe from the version folder to app\CyteVan.exe so
            // launches use one fixed path; any failure falls back to the version's own exe.
            var own = CoreExe(version);
            try
            {
                var shipped = Path.Combine(CoreDir(version), "host", "CyteVan.exe");
                if (!File.Exists(shipped)) return own;
                var stable = Path.Combine(AppRoot, "CyteVan.exe");
                var bytes = File.ReadAllBytes(shipped);
                // Removes the .old and .new files of earlier runs; files still in use cannot be
                // deleted and remain for a later sweep.
                SweepOldHosts(stable);
                if (File.Exists(stable))
                {
                    // An identical host is used as it is, without writing anything.
                    if (SameBytes(stable, bytes)) return stable;
                    // A running host cannot be deleted but can be renamed; the timestamped .old
                    // name keeps the app\CyteVan.exe path free for the new copy.
                    try { File.Delete(stable); }
                    catch
                    {
                        var aside = stable + "." + DateTime.UtcNow.Ticks + ".old";
                        File.Move(stable, aside);
                        Log("host: the previous version is still running — its exe kept aside as " + Path.GetFileName(aside));
                    }
                }
                // Written to a per-process .new file and then moved into place, so no one starts a
                // half-written exe; if the move fails because another launcher has just placed the
                // same bytes, that copy is used.
                var tmp = stable + "." + Process.GetCurrentProcess().Id + ".new";
                File.WriteAllBytes(tmp, bytes);
                try { File.Move(tmp, stable); }
                catch
                {
                    try { File.Delete(tmp); } catch { }
                    // The rethrow leads to the outer catch, which falls back to the version's own
                    // exe.
                    if (!SameBytes(stable, bytes)) throw;
                }
                Log("host: app\\CyteVan.exe now runs " + version);
                return stable;
            }
            catch (Exception e)
            {
                Log("host: " + e.Message + " — starting " + version + " from its own folder");
                return own;
            }
        }

        /// <summary>
        /// The length is compared before reading the file; any read error counts as different.
        /// </summary>
        private static bool SameBytes(string file, byte[] want)
        {
            try
            {
                if (!File.Exists(file) || new FileInfo(file).Length != want.Length) return false;
                var have = File.ReadAllBytes(file);
                for (int i = 0; i < have.Length; i++)
                    if (have[i] != want[i]) return false;
                return true;
            }
            catch { return false; }
        }

        private static void SweepOldHosts(string stable)
        {
            try
            {
                foreach (var f in Directory.GetFiles(Path.GetDirectoryName(stable), Path.GetFileName(stable) + ".*"))
                {
                    if (f.EndsWith(".old", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".new", StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(f); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs under the launch lock so the host refresh and the start cannot interleave with a
        /// version switch by another launcher; viaHost is true whenever the exe chosen is not the
        /// version's own.
        /// </summary>
        private Process StartCore(string version, string arguments, bool ownExe, out bool viaHost)
        {
            var host = false;
            // viaHost is set even when the start throws, so a failed host start still gets the
            // own-exe fallback.
            Process p;
            try
            {
                p = Exclusive(() =>
                {
                    var own = CoreExe(version);
                    var exe = ownExe ? own : HostFor(version);
                    host = !string.Equals(exe, own, StringComparison.OrdinalIgnoreCase);
                    var psi = new ProcessStartInfo
                    {
                        FileName = exe,
                        Arguments = arguments,
                        WorkingDirectory = CoreDir(version),
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // Set only while the private runtime is in use; with null the app finds the PC's
                    // global .NET.
                    if (_dotnetRoot != null)
                    {
                        psi.Environment["DOTNET_ROOT"] = _dotnetRoot;
                        psi.Environment["DOTNET_ROOT_X64"] = _dotnetRoot;
                    }
                    // Only for the shared host: its start errors come back as an exit code instead of
                    // a dialog, which is what StartPassthrough and the host retry rely on.
                    if (host) psi.Environment["DOTNET_DISABLE_GUI_ERRORS"] = "1";
                    return Process.Start(psi);
                });
            }
            finally { viaHost = host; }
            return p;
        }

        /// <summary>
        /// Wraps arguments containing a space in double quotes: ["--open", "my file.pdf"] becomes
        /// --open "my file.pdf".
        /// </summary>
        private static string Quote(string[] args)
        {
            return string.Join(" ", args.Select(a => a.Contains(" ") ? "\"" + a + "\"" : a));
        }

        /// <summary>Pivots this start onto PrintJi's own .NET: fetch it the "one time" way if nobody has yet, then run directly off its folder.</summary>
        private bool UsePrivateRuntime(IUpdateServer feed)
        {
            // A private copy already on disk is used without a download; without a feed none can
            // be fetched.
            if (RuntimeKit.PrivatePresent(BaseDir)) { _dotnetRoot = RuntimeKit.PrivateDir(BaseDir); return true; }
            if (feed == null) return false;
            ShowUi();
            SetPhase("Recovering PrintJi", "Getting PrintJi's own .NET…", "Windows' .NET on this PC could not start PrintJi — nothing in Windows is changed.", true);
            string why;
            if (!RuntimeKit.Fetch(BaseDir, feed, OnProgress, Log, out why))
            { Log("runtime: private copy not fetched (" + why + ")"); return false; }
            _dotnetRoot = RuntimeKit.PrivateDir(BaseDir);
            return true;
        }

        /// <summary>Makes a .NET runtime available for the app: Windows' own if the PC has one, otherwise the private copy under this folder, fetched from the feed if needed. Sets _dotnetRoot.</summary>
        private bool EnsureRuntime(IUpdateServer feed)
        {
            // Setting QUABEDOR_FORCE_PRIVATE_RUNTIME=1 skips the global runtime even when it
            // is present.
            if (Environment.GetEnvironmentVariable("QUABEDOR_FORCE_PRIVATE_RUNTIME") != "1")
                if (RuntimeKit.GlobalPresent(BaseDir, Log)) { _dotnetRoot = null; Log("runtime: Windows' own .NET 10"); return true; }

            if (RuntimeKit.PrivatePresent(BaseDir))
            {
                _dotnetRoot = RuntimeKit.PrivateDir(BaseDir);
                Log("runtime: private copy");
                return true;
            }

            if (feed == null)
            {
                Fatal("PrintJi needs the .NET 10 runtime and has no update source to fetch it from.");
                return false;
            }

            ShowUi();
            SetPhase("Setting up PrintJi", "Getting the .NET runtime…", OnceNote, true);
            string why;
            if (!RuntimeKit.Fetch(BaseDir, feed, OnProgress, Log, out why))
            {
                // Called inside the setup gate, so the message is deferred and raised once Run has
                // released the gate.
                Fatal(SetupFailed("get the .NET runtime", why));
                return false;
            }
            _dotnetRoot = RuntimeKit.PrivateDir(BaseDir);
            return true;
        }

        /// <summary>Customer-readable 'could not set up': a full drive and an antivirus-held file each get their own sentence.</summary>
        internal static string SetupFailed(string what, string why)
        {
            // Strips the "DISK: " (6 characters) or "BLOCKED: " (9 characters) prefix: "DISK: 2 GB
            // needed" gives "the drive is full (2 GB needed)". Any other reason is shown in
            // brackets, and an empty one is left out.
            if (why.StartsWith("DISK: ", StringComparison.Ordinal))
                return "PrintJi could not " + what + ": the drive is full (" + why.Substring(6)
                    + ").\nPlease free some space on the drive and open PrintJi again.";
            if (why.StartsWith("BLOCKED: ", StringComparison.Ordinal))
                return "PrintJi downloaded what it needs, but Windows did not let it put the files in place ("
                    + why.Substring(9) + ").\nThis is usually the antivirus checking the new files. Wait a "
                    + "minute and open PrintJi again.\nIf it happens again: allow PrintJi in the antivirus "
                    + "(folder " + BaseDir + ").";
            return "PrintJi needs an internet connection for its first start and could not " + what
                + (why.Length > 0 ? " (" + why + ")" : "") + ".\nPlease check the connection and "
                + "open PrintJi again.\nIf the internet works on this PC, the antivirus or firewall may be "
                + "blocking PrintJi: allow CyteVanLauncher.exe (folder " + BaseDir + ") and open PrintJi "
                + "again.";
        }

        // ---- state ---------------------------------------------------------------

        private static ShellState ReadState()
        {
            try
            {
                // Null when the file is missing, unreadable, or its Current has no exe; a LastGood
                // without an exe falls back to Current.
                if (!File.Exists(StatePath)) return null;
                var j = Json.Obj(File.ReadAllText(StatePath));
                if (j == null) return null;
                var s = new ShellState { Current = Json.Str(j, "Current"), LastGood = Json.Str(j, "LastGood") };
                if (string.IsNullOrWhiteSpace(s.Current) || !File.Exists(CoreExe(s.Current))) return null;
                if (string.IsNullOrWhiteSpace(s.LastGood) || !File.Exists(CoreExe(s.LastGood))) s.LastGood = s.Current;
                return s;
            }
            catch { return null; }
        }

        /// <summary>
        /// Unlike ReadState, keeps a Current whose folder still exists but whose exe is gone, so
        /// the launch loop repairs it; only when the version folder is gone is state inferred from
        /// disk and saved.
        /// </summary>
        private ShellState LoadOrInferState()
        {
            try
            {
                // state.json remembers the current and last good version; the inference
                // below is for a first start or a folder where nothing is remembered.
                if (File.Exists(StatePath))
                {
                    var j = Json.Obj(File.ReadAllText(StatePath));
                    var s = j == null ? null : new ShellState
                    { Current = Json.Str(j, "Current"), LastGood = Json.Str(j, "LastGood") };
                    if (s != null && !string.IsNullOrWhiteSpace(s.Current) && File.Exists(CoreExe(s.Current)))
                    {
                        if (string.IsNullOrWhiteSpace(s.LastGood) || !File.Exists(CoreExe(s.LastGood)))
                            s.LastGood = s.Current;
                        return s;
                    }
                    if (s != null && !string.IsNullOrWhiteSpace(s.Current) && Directory.Exists(CoreDir(s.Current)))
                    {
                        // state.json names a version that is still on disk but lost its
                        // exe: keep that version, so the launch loop finds it incomplete
                        // and repairs or rolls back.
                        Log("state.json present but its version is missing on disk — " + s.Current
                            + " has lost its exe; repairing that version");
                        if (string.IsNullOrWhiteSpace(s.LastGood) || !File.Exists(CoreExe(s.LastGood)))
                            s.LastGood = s.Current;
                        return s;
                    }
                    Log("state.json present but its version is missing on disk — re-inferring.");
                }
            }
            catch (Exception e) { Log("state read error: " + e.Message); }

            // Null means app\ holds no usable version, which leads to the first-install branch in
            // RunCore.
            var hi = HighestInstalledVersion();
            if (hi == null) return null;
            var inferred = new ShellState { Current = hi, LastGood = hi };
            SaveState(inferred);
            Log("inferred state -> " + hi);
            return inferred;
        }

        /// <summary>
        /// Order: whole folders first, then not held, then highest version. With 8.1 incomplete and
        /// 8.0 whole, 8.0 wins; with both whole and 8.1 held, 8.0 wins; if every version is held,
        /// the highest is still returned.
        /// </summary>
        private static string HighestInstalledVersion()
        {
            if (!Directory.Exists(AppRoot)) return null;
            // Complete versions first, held ones last, then the highest — held only
            // ever defers a version, never strands the install.
            CyteVan.UpdateHold.Entry hold = null;
            try { hold = CyteVan.UpdateHold.Read(BaseDir); } catch { }
            var now = DateTime.UtcNow;
            return Directory.GetDirectories(AppRoot)
                .Where(d => File.Exists(Path.Combine(d, "CyteVan.exe")))
                .Select(d => new { name = Path.GetFileName(d), dir = d })
                .Where(x => Version.TryParse(x.name, out _))
                .OrderByDescending(x => CyteVan.ReleaseFolder.IsComplete(x.dir))
                .ThenBy(x => CyteVan.UpdateHold.Held(hold, x.name, now))
                .ThenByDescending(x => Version.Parse(x.name)).Select(x => x.name).FirstOrDefault();
        }

        /// <summary>
        /// File.Replace swaps the file in one step; if that fails, an overwriting copy is used, and
        /// the finally removes the tmp file in every case.
        /// </summary>
        private void SaveState(ShellState s)
        {
            // Unique tmp per PROCESS: two launchers never write the same tmp file.
            var tmp = StatePath + "." + Process.GetCurrentProcess().Id + ".tmp";
            try
            {
                File.WriteAllText(tmp, Json.Serialize(new { Current = s.Current, LastGood = s.LastGood }));
                if (File.Exists(StatePath))
                {
                    try { File.Replace(tmp, StatePath, null); }
                    catch { File.Copy(tmp, StatePath, true); }
                }
                else File.Move(tmp, StatePath);
            }
            catch (Exception e) { Log("state write error: " + e.Message); }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        // ---- UI ------------------------------------------------------------------

        /// <summary>Sets the whole card for a new phase, on the spot.</summary>
        private void SetPhase(string head, string status, string note, bool indeterminate)
        {
            // Runs synchronously on the UI thread; on a hidden card nothing changes, so ShowUi
            // must come first when the phase should be seen. Clearing _phase makes the next
            // progress report restart the speed sampler.
            Dispatcher.Invoke(() =>
            {
                if (!IsVisible) return;                   // background checks never open the card

                HeadText.Text = head;
                StatusText.Text = status;
                NoteText.Text = note;
                DetailText.Text = "";
                Bar.IsIndeterminate = indeterminate;
                if (indeterminate) Bar.Value = 0;
                _phase = "";
            });
        }

        /// <summary>
        /// Called on the worker thread by the updater and RuntimeKit. Speed is sampled at most
        /// every 0.4 s and smoothed as 0.7 old + 0.3 new: at 2.0 MB/s with a new sample of 3.0 MB/s
        /// the shown speed becomes 2.3 MB/s.
        /// </summary>
        private void OnProgress(string phase, string version, long done, long total)
        {
            if (phase != _phase)
            {
                _lastBytes = 0; _lastTick = Stopwatch.GetTimestamp(); _speed = 0; _phase = phase;
            }
            var now = Stopwatch.GetTimestamp();

            if (phase == "download" || phase == "runtime")
            {
                var secs = (now - _lastTick) / (double)Stopwatch.Frequency;
                // A download that reaches its total is always sampled, so the last paint shows it
                // complete even within 0.4 s of the previous one.
                if (secs >= 0.4 || (done >= total && total > 0))
                {
                    var instant = (done - _lastBytes) / Math.Max(secs, 0.001);
                    _speed = _speed <= 0 ? instant : _speed * 0.7 + instant * 0.3;     // smoothed
                    _lastBytes = done; _lastTick = now;
                    Paint(phase, version, done, total, _speed);
                }
            }
            else
            {
                Paint(phase, version, done, total, 0);
            }
        }

        private void Paint(string phase, string version, long done, long total, double speed)
        {
            // Queued without waiting, so downloads never stall on the UI thread; a paint that runs
            // after the card was hidden does nothing.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsVisible) return;                   // background checks never open the card

                switch (phase)
                {
                    case "download":
                        StatusText.Text = "Downloading PrintJi" + (version.Length > 0 ? " " + version : "") + "…";
                        Bar.IsIndeterminate = total <= 0;
                        // Clamped to 0–100 in case done exceeds total.
                        if (total > 0) Bar.Value = Math.Max(0, Math.Min(100, done * 100.0 / total));
                        DetailText.Text = Line(done, total, speed);
                        VersionText.Text = version.Length > 0 ? "Version " + version : "";
                        break;

                    // PrintJi's own .NET, first fetch only.
                    case "runtime":
                        StatusText.Text = "Getting the .NET runtime" + (version.Length > 0 ? " " + version : "") + " — one time…";
                        Bar.IsIndeterminate = total <= 0;
                        if (total > 0) Bar.Value = Math.Max(0, Math.Min(100, done * 100.0 / total));
                        DetailText.Text = Line(done, total, speed);
                        break;

                    case "verify":
                        StatusText.Text = "Checking the download…";
                        Bar.IsIndeterminate = false; Bar.Value = 100;
                        DetailText.Text = total > 0 ? Mb(total) + " MB received" : "";
                        break;

                    case "unpack":
                        StatusText.Text = "Unpacking…";
                        Bar.IsIndeterminate = true;
                        DetailText.Text = "Almost there.";
                        break;
                }
            }));
        }

        /// <summary>"45 of 116 MB · 4.2 MB/s · about 15 s left".</summary>
        internal static string Line(long done, long total, double speed)
        {
            // Example: done 4,500,000, total 13,600,000, speed 1,850,000 B/s gives "4.3 of 13 MB ·
            // 1.8 MB/s · about 5 s left", since 9,100,000 / 1,850,000 ≈ 4.9 s rounds up to 5.
            var s = total > 0 ? Mb(done) + " of " + Mb(total) + " MB" : Mb(done) + " MB";
            if (speed > 0) s += " · " + Speed(speed);
            if (speed > 0 && total > done)
            {
                var left = (total - done) / speed;
                // Under 2 s gives "almost done", under 60 s whole seconds rounded up, otherwise
                // whole minutes rounded up: 130 s gives "about 3 min left".
                s += " · " + (left < 2 ? "almost done" : left < 60 ? "about " + Math.Ceiling(left) + " s left" : "about " + Math.Ceiling(left / 60) + " min left");
            }
            return s;
        }

        internal static string Mb(long b)
        {
            // Counted in units of 1,048,576 bytes, with one decimal below 10 such units: 4,500,000
            // gives "4.3", 13,600,000 gives "13".
            var m = b / 1048576.0;
            return m.ToString(b < 10L * 1048576 ? "0.0" : "0", CultureInfo.InvariantCulture);
        }

        internal static string Speed(double bps)
        {
            // From 1,048,576 B/s up shown as MB/s with one decimal; below that as whole KB/s,
            // never less than 1: 500 B/s shows "1 KB/s".
            return bps >= 1048576 ? (bps / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB/s"
                                  : Math.Max(1, bps / 1024.0).ToString("0", CultureInfo.InvariantCulture) + " KB/s";
        }

        /// <summary>
        /// Renders every visual state of the card to PNG via RenderTargetBitmap —
        /// no display, no screenshotter needed.
        /// </summary>
        internal void RenderStates(string dir)
        {
            // Lays the content out by hand at the window's size and renders it at 192 dpi, twice
            // the window's pixel size, so it works without the window ever being shown.
            void Snap(string name)
            {
                var root = Content as FrameworkElement;
                if (root == null) return;
                root.Measure(new Size(Width, Height));
                root.Arrange(new Rect(0, 0, Width, Height));
                root.UpdateLayout();

                var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    (int)(Width * 2), (int)(Height * 2), 192, 192, PixelFormats.Pbgra32);
                bmp.Render(root);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                using (var fs = File.Create(Path.Combine(dir, name + ".png"))) enc.Save(fs);
            }

            Directory.CreateDirectory(dir);

            HeadText.Text = "Setting up PrintJi";
            NoteText.Text = OnceNote;
            VersionText.Text = "Version 8.0.0";

            StatusText.Text = "Downloading PrintJi 8.0.0…";
            Bar.IsIndeterminate = false; Bar.Value = 33;
            DetailText.Text = Line(4500000, 13600000, 1850000);
            Snap("splash-download");

            StatusText.Text = "Checking the download…";
            Bar.Value = 100; DetailText.Text = Mb(13600000) + " MB received";
            Snap("splash-verify");

            StatusText.Text = "Getting the .NET runtime 10.0.12 — one time…";
            Bar.Value = 48; DetailText.Text = Line(34800000, 72300000, 2400000);
            Snap("splash-runtime");

            StatusText.Text = "Starting PrintJi…";
            Bar.IsIndeterminate = true; DetailText.Text = "";
            Snap("splash-start");

            HeadText.Text = "Repairing PrintJi";
            StatusText.Text = "Downloading a fresh copy…";
            NoteText.Text = "Some program files were missing — nothing of yours is touched.";
            Bar.IsIndeterminate = false; Bar.Value = 60;
            DetailText.Text = Line(8200000, 13600000, 620000);
            Snap("splash-repair");

            // the only terminal state that stays on screen
            Bar.IsIndeterminate = false; Bar.Value = 0;
            // Same colours and layout as Fatal's error card.
            Bar.Foreground = new SolidColorBrush(Color.FromRgb(0xD8, 0x3A, 0x3A));
            HeadText.Text = "PrintJi";
            StatusText.Text = "PrintJi needs an internet connection for its first start and could not download the app.";
            StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xB0, 0x2A, 0x2A));
            DetailText.Text = "Please check the connection and open PrintJi again.";
            NoteText.Text = "";
            Snap("splash-error");
        }

        // ---- feed + exit -----------------------------------------------------------

        private static IUpdateServer CreateUpdateServer()
        {
            // A missing or empty update.config means running offline; a value starting with "http"
            // is a web feed, an existing folder a local one, and anything else is logged and also
            // treated as offline.
            try
            {
                var cfg = Path.Combine(BaseDir, "update.config");
                if (!File.Exists(cfg)) return null;             // no feed → offline
                var feed = File.ReadAllText(cfg).Trim();
                if (feed.Length == 0) return null;
                if (feed.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return new HttpUpdateServer(feed);
                if (Directory.Exists(feed)) return new LocalFeedUpdateServer(feed);
                Log("update feed not found: " + feed);          // mis-config → local-only, never fatal
                return null;
            }
            catch (Exception e) { Log("update config error: " + e.Message); return null; }
        }

        private void Quit()
        {
            _quitting = true;                 // the Closing handler stops honouring "close me" now
            InstallReport.Flush(3000);
            try
            {
                // Closing and shutting down both happen on the UI thread; if the dispatcher cannot
                // be used, the process exits directly with code 0.
                Dispatcher.Invoke(() =>
                {
                    try { Close(); } catch { }
                    System.Windows.Application.Current.Shutdown();
                });
            }
            catch { Environment.Exit(0); }
        }

        private void Fatal(string message, bool logged = false)
        {
            // Logged even when the message is deferred, which is why Run raises the deferred one
            // with logged=true.
            if (!logged) Log("FATAL: " + message.Replace("\n", " "));
            // Inside the setup gate: record it; Run() raises the card after the gate
            // is released.
            if (_gateDepth > 0) { if (_deferredFatal == null) _deferredFatal = message; return; }
            // Background and dry runs never show an error: they only quit.
            if (_tray || DryRun) { Quit(); return; }
            try
            {
                // Raised past any "I closed it" — a customer whose app never comes up
                // must HEAR about it.
                ShowUi(force: true);
                Dispatcher.Invoke(() =>
                {
                    Bar.IsIndeterminate = false; Bar.Value = 0;
                    Bar.Foreground = new SolidColorBrush(Color.FromRgb(0xD8, 0x3A, 0x3A));
                    HeadText.Text = "PrintJi";
                    // The first line becomes the status and the remaining non-empty lines are
                    // joined with spaces into the detail, as the Damaged text shows.
                    StatusText.Text = message.Split('\n')[0];
                    StatusText.Foreground = new SolidColorBrush(Color.FromRgb(0xB0, 0x2A, 0x2A));
                    DetailText.Text = string.Join(" ", message.Split('\n').Skip(1).Where(l => l.Trim().Length > 0));
                    NoteText.Text = "";
                });
                // The window is raised and painted; then say plainly what happened
                // and that a fresh download is on offer.
                Thread.Sleep(250);
                // A repair run shows only an OK box, so a failed repair never offers yet another
                // repair.
                if (_repair)
                {
                    Dispatcher.Invoke(() => System.Windows.MessageBox.Show(this, message, "PrintJi",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error));
                    Quit();
                    return;
                }
                if (Dispatcher.Invoke(() => System.Windows.MessageBox.Show(this,
                        message + "\n\nRepair PrintJi now? It downloads a fresh copy of PrintJi and checks .NET. " +
                        "Your files, presets, customers, chat and licence are not touched.",
                        "PrintJi", System.Windows.MessageBoxButton.YesNo,
                        System.Windows.MessageBoxImage.Error) == System.Windows.MessageBoxResult.Yes))
                {
                    try
                    {
                        // Starts a new launcher with --repair; this one quits right after, and the
                        // new one finds the setup gate free.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                            Path.Combine(BaseDir, "CyteVanLauncher.exe"), "--repair") { UseShellExecute = false });
                        Log("repair asked from the failed start");
                    }
                    catch (Exception e) { Log("could not start the repair: " + e.Message); }
                }
            }
            catch (Exception e)
            {
                Log("card error while showing the error: " + e.Message);
                // The window could not be raised — make sure the customer still HEARS
                // about it.
                try { System.Windows.MessageBox.Show(message, "PrintJi", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error); }
                catch { }
            }
            Quit();
        }

        // ---- explicit repair (Install-Repair.cmd → "--repair") ---------------------

        private bool RepairCore(ShellState state, UpdateManager updater, IUpdateServer feed)
        {
            // Returns false only when the customer keeps the app open; a failed runtime fetch or
            // download is logged and the repair goes on, since the normal start after it checks
            // every file again.
            Log("===== REPAIR" + (_hard ? " (settings reset too)" : "") + " =====");
            ShowUi();
            SetPhase("Repairing PrintJi", "Closing PrintJi…", "Your files, presets, customers, chat and licence are not touched.", true);

            // Deliberately stop, with the customer's knowledge.
            if (!CloseRunningCopies()) { Log("repair: cancelled (PrintJi left open)"); Quit(); return false; }

            // Fresh runtime: without Windows' own .NET, fetch a fresh private copy.
            if (feed != null && !RuntimeKit.GlobalPresent(BaseDir, Log))
            {
                SetPhase("Repairing PrintJi", "Getting a fresh copy of .NET…",
                    "Your files, presets, customers, chat and licence are not touched.", true);
                string why;
                // Fetched only when the PC lacks the global runtime; if the fetch fails, a private
                // copy already present is kept.
                if (RuntimeKit.Fetch(BaseDir, feed, OnProgress, Log, out why)) Log("repair: private .NET fetched fresh");
                else Log("repair: private .NET not fetched (" + why + ")"
                    + (RuntimeKit.PrivatePresent(BaseDir) ? " — the copy here is kept" : ""));
            }

            // Fresh app file: re-download the remembered version over itself.
            if (state != null && updater != null)
            {
                SetPhase("Repairing PrintJi", "Downloading a fresh copy of PrintJi…",
                    "Your files, presets, customers, chat and licence are not touched.", true);
                // Downloads the remembered version again over itself; a repair that returns a
                // different name becomes Current.
                var fixedUp = TryRepairQuiet(updater, state.Current);
                if (fixedUp != null) { state.Current = fixedUp; SaveState(state); Log("repair: fresh " + fixedUp); }
                else Log("repair: no fresh download (offline?) — the start below still checks every file");
            }

            // Clear the download folder, then leave the repair note for the app.
            try { var dl = Path.Combine(BaseDir, "dl"); if (Directory.Exists(dl)) foreach (var f in Directory.GetFiles(dl)) try { File.Delete(f); } catch { } } catch { }
            try
            {
                // The app reads this file: "hard" when --hard was given together with --repair,
                // otherwise "safe".
                File.WriteAllText(Path.Combine(BaseDir, RepairDoneFile), _hard ? "hard" : "safe");
            }
            catch (Exception e) { Log("repair: could not leave the note for the app: " + e.Message); }

            SetPhase("Repairing PrintJi", "Starting PrintJi…", "Your files, presets, customers, chat and licence are not touched.", true);
            // True lets RunCore go on to the runtime check and the normal start.
            return true;
        }

        private string TryRepairQuiet(UpdateManager updater, string version)
        {
            try { return updater.Repair(version); }
            catch (Exception e) { Log("repair error: " + e.Message); return null; }
        }

        /// <summary>
        /// Closes every PrintJi running out of this folder and waits until it is
        /// gone. Asks first when one has a window open.
        /// </summary>
        private bool CloseRunningCopies()
        {
            // Only copies whose exe lies under this folder are closed; a process whose path cannot
            // be read is left alone, and a failure to list processes lets the repair go on.
            Process[] running;
            try
            {
                running = Process.GetProcessesByName("CyteVan").Where(p =>
                {
                    try { return (p.MainModule?.FileName ?? "").StartsWith(BaseDir + "\\", StringComparison.OrdinalIgnoreCase); }
                    catch { return false; }
                }).ToArray();
            }
            catch { return true; }
            if (running.Length == 0) return true;

            // The customer is asked only when a copy has a window; windowless copies are closed
            // without asking.
            if (running.Any(p => { try { return p.MainWindowHandle != IntPtr.Zero; } catch { return false; } }))
            {
                if (Dispatcher.Invoke(() => System.Windows.MessageBox.Show(this,
                        "PrintJi is open. It will be closed for the repair — save any open work first.\n\nClose PrintJi and repair now?",
                        "PrintJi", System.Windows.MessageBoxButton.OKCancel,
                        System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK))
                    return false;
            }

            // All copies are asked to close first, then each gets 4 s to exit before it is killed
            // and given 5 s more.
            foreach (var p in running)
                try { p.CloseMainWindow(); } catch { }
            foreach (var p in running)
            {
                try
                {
                    if (!p.WaitForExit(4000)) { p.Kill(); p.WaitForExit(5000); }
                    Log("repair: closed pid " + p.Id);
                }
                catch (Exception e) { Log("repair: could not close pid " + p.Id + ": " + e.Message); }
            }
            // True even when a copy could not be closed; that is only logged.
            return true;
        }

        internal static void Log(string msg)
        {
            // Local time to the millisecond; a failed write is ignored, and InstallReport.Note
            // still gets the line, outside the lock.
            try { lock (_logLock) File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + msg + Environment.NewLine); }
            catch { }
            InstallReport.Note(msg);
        }

        /// <summary>The setup gate's hold: releases the mutex and ends the gate depth once.</summary>
        private sealed class Gate : IDisposable
        {
            private Mutex _m;
            private bool _held;
            private Action _done;

            public Gate(Mutex m, bool held, Action done)
            {
                _m = m;
                _held = held;
                _done = done;
            }

            /// <summary>
            /// Safe to call twice: the second call finds _held false, _m and _done null, so the
            /// mutex is released and the depth lowered only once.
            /// </summary>
            public void Dispose()
            {
                if (_held)
                {
                    try { _m.ReleaseMutex(); } catch { }
                }
                _m?.Dispose();
                _m = null;
                _held = false;
                _done?.Invoke();
                _done = null;
            }
        }

        /// <summary>
        /// Missing comes only from TryLaunch's exe check; the launch loop treats it like any other
        /// unhealthy result.
        /// </summary>
        private enum LaunchResult
        {
            Healthy = 0,
            Missing = 1,
            StartFailed = 2,
            Crashed = 3,
            Timeout = 4,
            StaysOld = 5,
        }
    }
}
