/*
 * Sends each install step of a marked run to a web endpoint as a query string, once per step per
 * launch. Init reads the run marker file and counts launches; Note maps a log line to a step with
 * StepOf, strips personal detail with Clean and queues the request URL. One background thread,
 * started on first use, sends the queue; Flush lets a caller wait briefly before exit, and Done
 * ends the run by deleting the marker. Everything is a no-op while _run is null, which it stays
 * until Init accepts a marker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace QuabeDor
{
    /// <summary>
    /// Reports the steps of an install run to the install-report endpoint. A run is open while
    /// install_run.txt lies beside the launcher: for one day and at most three launches.
    /// Each step is sent once, in the background.
    /// </summary>
    internal static class InstallReport
    {
        private static readonly string Endpoint = Environment.GetEnvironmentVariable("QUABEDOR_REPORT_URL") ?? "https://reports.example/api/install_step.php";

        /// <summary>
        /// _run, _code and _av come from the marker's r, c and a fields.
        /// </summary>
        private static string? _run;
        private static string? _code;
        private static string? _av;
        private static string? _base;
        /// <summary>
        /// This launch's number within the run, from the marker's n field plus one.
        /// </summary>
        private static int _attempt;
        private static Thread? _worker;
        /// <summary>
        /// 1 while the worker is sending a request it has already taken off the queue; read by
        /// Flush under Gate.
        /// </summary>
        private static int _busy;

        /// <summary>
        /// Keys already queued in this process, so a step logged twice is sent once.
        /// </summary>
        private static readonly HashSet<string> Sent = new HashSet<string>();
        private static readonly Queue<string> Outbox = new Queue<string>();
        private static readonly object Gate = new object();

        public static void Init(string baseDir)
        {
            try
            {
                _base = baseDir;
                var file = Path.Combine(baseDir, "install_run.txt");
                if (!File.Exists(file)) return;
                // Age comes from the last write, and every accepted launch rewrites the file
                // below, so the day counts from the latest launch.
                if (File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddDays(-1))
                {
                    File.Delete(file);
                    return;
                }

                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // The marker holds pairs such as r=abcde12345&c=X1&a=&n=2; a pair with no key
                // before '=' is skipped and a repeated key keeps its last value.
                foreach (var pair in File.ReadAllText(file).Trim().Split('&'))
                {
                    var eq = pair.IndexOf('=');
                    if (eq > 0) fields[pair.Substring(0, eq)] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
                fields.TryGetValue("r", out _run);
                fields.TryGetValue("c", out _code);
                fields.TryGetValue("a", out _av);
                // A missing or non-numeric n counts as 0, so the first launch becomes attempt 1.
                int.TryParse(fields.TryGetValue("n", out var n) ? n : "0", out _attempt);
                _attempt++;

                // Example: n=3 in the file makes this launch 4, so the marker is deleted and
                // reporting stays off.
                if (_run == null || _run.Length != 10 || _attempt > 3)
                {
                    File.Delete(file);
                    _run = null;
                    return;
                }
                // Writing back the raised count is what limits a run to three launches.
                File.WriteAllText(file, "r=" + _run + "&c=" + Uri.EscapeDataString(_code ?? "")
                    + "&a=" + Uri.EscapeDataString(_av ?? "") + "&n=" + _attempt);
            }
            catch { _run = null; }
        }

        public static void Done()
        {
            try
            {
                if (_base != null) File.Delete(Path.Combine(_base, "install_run.txt"));
            }
            catch { }
        }

        /// <summary>The step a log line marks, or nothing if it marks none.</summary>
        internal static string? StepOf(string msg)
        {
            // Only leading spaces are ignored; the checks are case-sensitive and the first
            // matching prefix wins.
            var line = msg.TrimStart();
            if (line.StartsWith("===== Shell start")) return "start";
            if (line.StartsWith("setup: another PrintJi launcher")) return "wait";
            if (line.StartsWith("runtime: Windows' own .NET 10")) return "net-win";
            if (line.StartsWith("runtime: downloading")) return "net-dl";
            if (line.StartsWith("runtime: private copy ready")) return "net-ok";
            if (line.StartsWith("runtime error") || line.StartsWith("runtime: private copy not fetched")) return "net-err";
            if (line.StartsWith("bootstrap: downloading")) return "app-dl";
            if (line.StartsWith("bootstrapped first install")) return "app-ok";
            if (line.StartsWith("bootstrap error") || line.StartsWith("bootstrap: no manifest")
                || line.StartsWith("bootstrap: manifest missing")) return "app-err";
            if (line.StartsWith("download error")) return "dl-err";
            if (line.StartsWith("slow start")) return "slow";
            if (line.StartsWith("start exception")) return "startexc";
            if (line.StartsWith("exited before it was up")) return "exited";
            if (line.StartsWith("died ")) return "died";
            if (line.StartsWith("UNHEALTHY")) return "unhealthy";
            if (line.StartsWith("INCOMPLETE")) return "incomplete";
            if (line.StartsWith("REPAIRED")) return "repaired";
            if (line.StartsWith("repair of ") && line.EndsWith(" failed")) return "repair-err";
            if (line.StartsWith("HEALTHY")) return "healthy";
            if (line.StartsWith("card closed")) return "closed";
            if (line.StartsWith("FATAL")) return "fatal";
            if (line.StartsWith("RUN EXCEPTION") || line.StartsWith("CRASH")) return "crash";
            return null;
        }

        public static void Note(string msg)
        {
            if (_run == null) return;
            string? step;
            try { step = StepOf(msg); }
            catch { return; }
            if (step == null) return;

            // Example: "bootstrap error: timeout" logged on launch 2 gives the key l2-app-err.
            var key = "l" + _attempt + "-" + step;
            var info = Clean(msg);
            // The start line's own text is never sent; only the launcher and Windows versions go
            // out.
            if (step == "start")
                info = "launcher 3.4 · Windows " + Environment.OSVersion.Version + (msg.Contains("--tray") ? " · tray" : "");

            var url = Endpoint + "?r=" + _run
                + "&s=" + Uri.EscapeDataString(key)
                + "&c=" + Uri.EscapeDataString(_code ?? "")
                + "&a=" + Uri.EscapeDataString(_av ?? "")
                + "&i=" + Uri.EscapeDataString(info);

            lock (Gate)
            {
                // The duplicate check sits inside the lock, so two threads noting the same step
                // still queue it once.
                if (!Sent.Add(key)) return;
                Outbox.Enqueue(url);
                // One worker serves the whole process and is never stopped; as a background thread
                // it doesn't keep the app alive.
                if (_worker == null)
                {
                    _worker = new Thread(Work) { IsBackground = true, Name = "install-report" };
                    _worker.Start();
                }
                // Wakes the worker if it is waiting on an empty queue.
                Monitor.PulseAll(Gate);
            }
        }

        /// <summary>Wait up to <c>ms</c> for the queued reports to be sent.</summary>
        public static void Flush(int ms)
        {
            if (_run == null) return;
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            // Polls every 100 ms and returns once the queue is empty and no send is in flight, or
            // at the deadline with reports still unsent.
            while (DateTime.UtcNow < until)
            {
                lock (Gate)
                {
                    if (Outbox.Count == 0 && _busy == 0) break;
                }
                Thread.Sleep(100);
            }
        }

        private static void Work()
        {
            while (true)
            {
                string url;
                // Monitor.Wait releases Gate while it sleeps, so Note can enqueue and pulse.
                lock (Gate)
                {
                    while (Outbox.Count == 0) Monitor.Wait(Gate);
                    url = Outbox.Dequeue();
                    // Set under the same lock as the dequeue, so Flush never sees an empty queue
                    // while a request is still going out.
                    _busy = 1;
                }
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.UserAgent = "GarriLia-get launcher/3.4";
                    request.Timeout = 5000;
                    request.ReadWriteTimeout = 5000;
                    // The response is only opened and closed; any failure, an HTTP error status
                    // included, is dropped and that report is not tried again.
                    using (request.GetResponse()) { }
                }
                catch { }
                finally
                {
                    lock (Gate) { _busy = 0; }
                }
            }
        }

        /// <summary>A log line with the install folder and the user's name taken out, at most 150 characters.</summary>
        internal static string Clean(string msg)
        {
            var text = msg.Trim();
            try
            {
                // Replacements are case-sensitive. Example: with base C:\Apps\X, "copied
                // C:\Apps\X\a.dll" becomes "copied <app>\a.dll".
                if (_base != null) text = text.Replace(_base, "<app>");
                var user = Environment.UserName;
                // A one-letter user name is left alone, since replacing it would change that
                // letter everywhere in the line.
                if (user.Length > 1) text = text.Replace(user, "user");
                text = Regex.Replace(text, "[A-Za-z]:\\\\Users\\\\[^\\\\\\s]+", "C:\\Users\\user");
            }
            catch { }
            return text.Length <= 150 ? text : text.Substring(0, 150);
        }
    }
}
