/*
 * Tracks failed starts per version in a small JSON file under a root folder, so that a version
 * that failed to start twice is withheld for a day. NoteFail reads the file, raises or restarts
 * the count and rewrites it; Held reads it back and checks version, count and age; ClearUpTo
 * deletes it once a version at or above the held one runs. Reading uses three regular expressions
 * rather than a JSON parser, so Write must keep the exact key names and quoting those expressions
 * expect.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace CyteVan
{
    /// <summary>
    /// Withholds a version that failed to start twice, for 24 hours, so it is not
    /// offered or installed again in that time.
    /// </summary>
    public static class UpdateHold
    {
        public const string FileName = "update_hold.json";
        public static readonly TimeSpan HoldFor = TimeSpan.FromHours(24);
        public const int FailsToHold = 2;

        /// <summary>
        /// A version with missing parts filled in as zero, so 2.4 compares equal to 2.4.0;
        /// nothing if the text is not a version.
        /// </summary>
        public static Version? Parse(string? v)
        {
            Version? parsed;
            if (string.IsNullOrWhiteSpace(v) || !Version.TryParse(v.Trim(), out parsed))
                return null;
            return new Version(parsed.Major, parsed.Minor, Math.Max(parsed.Build, 0), Math.Max(parsed.Revision, 0));
        }

        public static bool SameVersion(string? a, string? b)
        {
            var va = Parse(a);
            var vb = Parse(b);
            // Two unparsable versions never count as the same, even when their texts match.
            return va != null && vb != null && va == vb;
        }

        public sealed class Entry
        {
            public string Version = "";
            public int Fails;
            public DateTime LastUtc;
        }

        /// <summary>The hold in <c>root</c>, or nothing if there is none or the file is broken.</summary>
        public static Entry? Read(string? root)
        {
            try
            {
                // A null root makes Path.Combine throw, which the catch turns into no hold.
                var file = Path.Combine(root!, FileName);
                if (!File.Exists(file)) return null;
                var text = File.ReadAllText(file);
                var v = RxVersion.Match(text);
                var f = RxFails.Match(text);
                var t = RxLast.Match(text);
                // A hold without a usable version or fail count is dropped; a missing or broken
                // timestamp is not.
                if (!v.Success || !f.Success || Parse(v.Groups[1].Value) == null) return null;
                DateTime when;
                // When the timestamp doesn't parse, when stays at DateTime.MinValue, so the age
                // check in Held always fails and the entry withholds nothing.
                DateTime.TryParse(t.Success ? t.Groups[1].Value : "", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out when);
                return new Entry
                {
                    Version = v.Groups[1].Value,
                    Fails = int.Parse(f.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture),
                    LastUtc = when
                };
            }
            catch { return null; }
        }

        /// <summary>True when this version is withheld: it failed twice within the hold time.</summary>
        public static bool Held(Entry? e, string version, DateTime nowUtc)
            => e != null && SameVersion(e.Version, version) && e.Fails >= FailsToHold
               && nowUtc - e.LastUtc < HoldFor
               && e.LastUtc - nowUtc < TimeSpan.FromHours(1);

        /// <summary>
        /// Reads the file afresh on every call. A hold applies while under 24 hours have passed
        /// since the latest failure, and one stamped more than an hour in the future is ignored.
        /// Example: two failures, the last at 10:00 UTC, withhold the version until 10:00 UTC the
        /// next day.
        /// </summary>
        public static bool Held(string? root, string version, DateTime nowUtc)
            => Held(Read(root), version, nowUtc);

        /// <summary>
        /// Counted from the latest failure's time, the moment the hold lapses.
        /// </summary>
        public static DateTime Until(Entry e) => e.LastUtc + HoldFor;

        public static void Write(string? root, string version, int fails, DateTime nowUtc)
        {
            try
            {
                // Quotes are stripped from the version so the Version expression, which stops at
                // the first quote, reads it back whole; the time is written as UTC ending in Z.
                var json = "{\"Version\":\"" + version.Replace("\"", "")
                    + "\",\"Fails\":" + fails.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + ",\"LastUtc\":\"" + nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) + "\"}";
                var file = Path.Combine(root!, FileName);
                var part = file + ".tmp";
                // The temporary file keeps the old hold intact if writing fails; the old file is
                // deleted first because File.Move won't replace an existing file.
                File.WriteAllText(part, json);
                if (File.Exists(file)) File.Delete(file);
                File.Move(part, file);
            }
            catch { }
        }

        /// <summary>
        /// One more failed start of <c>version</c>: its fail count, restarted at one when the
        /// hold was for another version.
        /// </summary>
        public static int NoteFail(string? root, string version, DateTime nowUtc)
        {
            var cur = Read(root);
            // The count ignores age: failures days apart still add up, and only the latest one
            // starts the 24 hours. Example: a hold of 2.4.0 with 1 fail plus a failure of 2.4
            // gives 2; a failure of 2.5 gives 1.
            var updated = cur != null && SameVersion(cur.Version, version) ? cur.Fails + 1 : 1;
            Write(root, version, updated, nowUtc);
            return updated;
        }

        /// <summary>
        /// Remove the hold once the running version has reached the held one, or when the
        /// hold cannot be read.
        /// </summary>
        public static void ClearUpTo(string? root, string runningVersion)
        {
            try
            {
                var cur = Read(root);
                var ran = Parse(runningVersion);
                var held = cur == null ? null : Parse(cur.Version);
                var file = Path.Combine(root!, FileName);
                // Example: with 2.5 held, running 2.5.0 or 2.6 deletes the file and running 2.4
                // keeps it. An unreadable file, or one whose version doesn't parse, is deleted
                // whatever is running.
                if (File.Exists(file) && (held == null || (ran != null && ran >= held)))
                    File.Delete(file);
            }
            catch { }
        }

        /// <summary>
        /// These match their keys in any case, with any spacing around the colon, wherever they sit
        /// in the file.
        /// </summary>
        private static readonly Regex RxVersion = new Regex("\"Version\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
        private static readonly Regex RxFails = new Regex("\"Fails\"\\s*:\\s*(\\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex RxLast = new Regex("\"LastUtc\"\\s*:\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase);
    }
}
