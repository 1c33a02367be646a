/*
 * Decides whether a release folder holds every essential file, puts a freshly unpacked folder in
 * place, and tells whether any copy of the app is running from a folder. MoveIn tries a cheap
 * rename first and falls back to CopyIn, which copies every file and then checks sizes before the
 * unpacked folder is removed. RunningFrom looks for processes by name and path, then falls back to
 * a named event that a running build creates for its folder through HoldMarker or Claim. Both
 * sides derive that event's name from the folder's full path with MarkerName, so the same folder
 * always maps to the same name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace CyteVan
{
    /// <summary>
    /// The rules for reading and moving release folders.
    /// </summary>
    public static class ReleaseFolder
    {
        /// <summary>
        /// The named event a running build holds open for its folder, so that a launcher
        /// can see it is in use.
        /// </summary>
        private static EventWaitHandle? _marker;

        public static bool IsComplete(string dir) => Missing(dir) == null;

        /// <summary>
        /// Put a finished folder in place. The unpacked folder is moved to the target,
        /// retrying for up to 20 seconds while the move is refused. If it still cannot be
        /// moved (or the target already exists), its files are copied across and checked,
        /// and the unpacked folder is then deleted.
        /// </summary>
        public static void MoveIn(string unpacked, string target)
        {
            // The deadline bounds only the rename attempts; the copy fallback below has its own
            // retries per file.
            var unpackedDeadline = DateTime.UtcNow.AddSeconds(20);
            Exception? moveFailed = null;
            // quick counts rename attempts and sets the pause: 400, 800, 1200 ms and so on, capped
            // at 2500 ms from the seventh attempt.
            for (var quick = 1; ; quick++)
            {
                // The filter lets any other exception, and any failure once the unpacked folder is
                // gone, escape at once instead of being retried or copied.
                try { Directory.Move(unpacked, target); return; }
                catch (Exception refused) when ((refused is IOException || refused is UnauthorizedAccessException)
                                             && Directory.Exists(unpacked))
                {
                    moveFailed = refused;
                    // A target that already exists can never be renamed onto, so waiting is
                    // pointless; the files are merged into it by the copy below instead.
                    if (Directory.Exists(target) || DateTime.UtcNow > unpackedDeadline) break;
                    Thread.Sleep(Math.Min(400 * quick, 2500));
                }
            }

            // Copying over an existing target overwrites same-named files and leaves any other
            // files it already held.
            try { CopyIn(unpacked, target); }
            catch (Exception broke)
            {
                throw new IOException("the new files could not be put in place ("
                   + (moveFailed?.Message) + "; then: " + broke.Message + ")", broke);
            }
            // A leftover unpacked folder is tolerated: the target is already filled and
            // size-checked, so a failed delete must not fail the install.
            try { Directory.Delete(unpacked, true); }
            catch { }
        }

        /// <summary>
        /// Copy a whole tree and check each file came across whole: a size check proves
        /// the copy didn't stop early.
        /// </summary>
        public static void CopyIn(string from, string to)
        {
            // Strip a trailing slash so the relative paths cut below start at the right place.
            var source = Path.GetFullPath(from).TrimEnd('\\');
            // Directories are created first, including empty ones, so every file copy below finds
            // its parent folder.
            Directory.CreateDirectory(to);

            foreach (var dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(Path.Combine(to, dir.Substring(source.Length + 1)));

            var files = Directory.GetFiles(source, "*", SearchOption.AllDirectories);
            foreach (var file in files)
            {
                var dest = Path.Combine(to, file.Substring(source.Length + 1));
                // Each file gets up to 12 passes; on pass 12 the filter is false, so that error
                // escapes. The pauses grow 250, 500, ... 2750 ms, about 16.5 s in all for one
                // file.
                for (var pass = 1; ; pass++)
                {
                    try { File.Copy(file, dest, true); break; }
                    catch (Exception broke) when (pass < 12 && (broke is IOException || broke is UnauthorizedAccessException))
                    {
                        Thread.Sleep(250 * pass);
                    }
                }
            }

            // Runs only after every file is copied, over the same source list; sizes are compared,
            // contents are not hashed.
            foreach (var file in files)
            {
                var dest = Path.Combine(to, file.Substring(source.Length + 1));
                if (!File.Exists(dest) || new FileInfo(dest).Length != new FileInfo(file).Length)
                    throw new IOException("copy is short of " + Path.GetFileName(file));
            }
        }

        /// <summary>The files a complete release folder must hold.</summary>
        public static readonly string[] Essentials =
        {
            "CyteVan.exe", "CyteVan.dll",
            "CyteVan.runtimeconfig.json", "CyteVan.deps.json"
        };

        /// <summary>The first essential file this folder is lacking, or nothing if all there.</summary>
        public static string? Missing(string dir)
        {
            try
            {
                // A missing folder reports the first essential, as does any error reaching the
                // disk, so an unreadable folder always counts as incomplete.
                if (!Directory.Exists(dir)) return Essentials[0];
                foreach (var file in Essentials)
                    if (!File.Exists(Path.Combine(dir, file))) return file;
                return null;
            }
            catch { return Essentials[0]; }
        }

        /// <summary>
        /// Process IDs that are running CyteVan from this folder.
        /// </summary>
        public static int[] RunningFrom(string dir)
        {
            var ids = new List<int>();
            string folder;
            // The trailing separator keeps C:\apps\v2 from matching a process running from
            // C:\apps\v20\.
            try { folder = Path.GetFullPath(dir).TrimEnd('\\') + "\\"; } catch { return ids.ToArray(); }

            Process[] processes;
            // An error while listing processes gives an empty result, which InUse reads as not in
            // use.
            try { processes = Process.GetProcessesByName("CyteVan"); }
            catch { return ids.ToArray(); }

            foreach (var p in processes)
            {
                try
                {
                    // The executable's full path is compared ignoring case, since Windows paths
                    // are case-insensitive.
                    var path = p.MainModule?.FileName;
                    if (path != null && path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                        ids.Add(p.Id);
                }
                catch
                {
                    // Could not read its path (usually another account's process):
                    // count it as running from here.
                    ids.Add(p.Id);
                }
                finally { try { p.Dispose(); } catch { } }
            }

            // A build that holds its marker for this folder counts as running even when
            // no process was found by name.
            if (ids.Count == 0 && MarkerHeld(dir)) ids.Add(0);
            // An id of 0 in the result stands for a build known only by its marker, not a real
            // process.
            return ids.ToArray();
        }

        private static string MarkerName(string dir)
        {
            // Lowercasing and trimming the slash make C:\Apps\V2\ and c:\apps\v2 share one name.
            var key = Path.GetFullPath(dir).TrimEnd('\\').ToLowerInvariant();
            uint hash = 2166136261;
            // Each character is xored into the hash, which is then multiplied, wrapping around in
            // 32 bits; x8 prints it as eight hex digits.
            foreach (var b in key) { hash ^= b; hash *= 16777619; }
            // The Local\ prefix puts the event in the current logon session's namespace, so only
            // launchers in that session see it.
            return "Local\\TortaVik_RunsFrom_" + hash.ToString("x8");
        }

        /// <summary>
        /// Hold the running build's marker open until this process ends. A launcher
        /// reads the same named event with TryOpenExisting: gone the moment this
        /// process is, however it ended.
        /// </summary>
        public static void HoldMarker(string dir)
        {
            try
            {
                // Only the first call creates the event; later calls, even for another folder,
                // keep the first. The static field keeps the handle alive until the process ends.
                if (_marker == null)
                    _marker = new EventWaitHandle(false, EventResetMode.ManualReset, MarkerName(dir));
            }
            catch { }
        }

        /// <summary>
        /// Open the marker for this folder and hand it to the caller to hold; disposing it
        /// releases the claim.
        /// </summary>
        public static IDisposable? Claim(string dir)
        {
            try
            {
                // Creating a named event that already exists opens it instead, so several holders
                // share one event and it lasts until the last handle is released.
                return new EventWaitHandle(false, EventResetMode.ManualReset, MarkerName(dir));
            }
            catch { return null; }
        }

        private static bool MarkerHeld(string dir)
        {
            try
            {
                // Opening succeeds only while some process still holds a handle; the copy opened
                // here is closed at once, so it doesn't itself keep the marker alive.
                if (EventWaitHandle.TryOpenExisting(MarkerName(dir), out var seen))
                {
                    seen.Dispose();
                    return true;
                }
            }
            catch (UnauthorizedAccessException)
            {
                return true;       // the marker exists, but we may not open it
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True when a process or, failing that, only the marker ties the folder to a running
        /// build.
        /// </summary>
        public static bool InUse(string dir) => RunningFrom(dir).Length != 0;
    }
}
