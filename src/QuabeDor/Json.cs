/*
 * Turns feed and pending-update JSON into the typed objects above through JavaScriptSerializer's
 * untyped dictionaries. Obj parses once; the small helpers then read single fields by name,
 * ignoring case, and fall back to "", 0, false or an empty collection when a field is absent or of
 * the wrong kind. A malformed entry thus yields blank values instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace QuabeDor
{
    /// <summary>
    /// This is how the shell reads the server: JSON. Missing or odd fields read as
    /// nothing rather than failing the whole thing.
    /// </summary>
    internal static class Json
    {
        private static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static Dictionary<string, object>? Obj(string json)
        {
            // A top-level array or plain value also gives null, since only a JSON object
            // deserializes to a dictionary.
            try { return S.DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
        }

        public static string Serialize(object o) => S.Serialize(o);

        public static object? Get(Dictionary<string, object>? o, string key)
        {
            if (o == null) return null;
            // A linear scan lets keys match in any case; when two keys differ only in case,
            // whichever comes first wins.
            foreach (var kv in o)
                if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        public static string Str(Dictionary<string, object>? o, string key) => Get(o, key)?.ToString() ?? "";

        /// <summary>
        /// Numbers and numeric strings both work; a fraction such as 1.5, or a missing field, gives
        /// 0.
        /// </summary>
        public static long Long(Dictionary<string, object>? o, string key)
            => long.TryParse(Str(o, key), out var n) ? n : 0;

        /// <summary>
        /// Only a real JSON true counts; the string "true" reads as false.
        /// </summary>
        public static bool Bool(Dictionary<string, object>? o, string key)
            => Get(o, key) is bool b && b;

        /// <summary>
        /// A string is itself a sequence of characters, so it is excluded instead of being split
        /// into letters.
        /// </summary>
        public static string[] Strings(Dictionary<string, object>? o, string key)
            => Get(o, key) is System.Collections.IEnumerable seq && !(Get(o, key) is string)
                ? seq.Cast<object>().Select(x => x?.ToString() ?? "").ToArray()
                : new string[0];

        /// <summary>
        /// Array items that aren't objects are dropped.
        /// </summary>
        public static List<Dictionary<string, object>> Objects(Dictionary<string, object>? o, string key)
            => Get(o, key) is System.Collections.IEnumerable seq && !(Get(o, key) is string)
                ? seq.OfType<Dictionary<string, object>>().ToList()
                : new List<Dictionary<string, object>>();

        public static UpdateManifest? Manifest(string json)
        {
            var o = Obj(json);
            if (o == null) return null;
            var m = new UpdateManifest { Latest = Str(o, "latest"), Minimum = Str(o, "minimum") };
            foreach (var v in Objects(o, "versions"))
                m.Versions.Add(new UpdateInfo
                {
                    Version = Str(v, "version"),
                    Date = Str(v, "date"),
                    Mandatory = Bool(v, "mandatory"),
                    Url = Str(v, "url"),
                    Sha256 = Str(v, "sha256"),
                    Size = Long(v, "size"),
                    Notes = Strings(v, "notes")
                });
            return m;
        }

        public static PendingUpdate? Pending(string json)
        {
            var o = Obj(json);
            if (o == null) return null;
            return new PendingUpdate { Version = Str(o, "version"), Notes = Strings(o, "notes") };
        }

        public static RuntimeInfo? Runtime(string json)
        {
            var o = Obj(json);
            if (o == null) return null;
            var info = new RuntimeInfo { Version = Str(o, "version") };
            foreach (var part in Objects(o, "parts"))
                info.Parts.Add(new RuntimePart { Url = Str(part, "url"), Sha256 = Str(part, "sha256"), Size = Long(part, "size") });
            // A runtime manifest with no parts array but a top-level url is read as a single part.
            if (info.Parts.Count == 0 && Str(o, "url").Length > 0)
                info.Parts.Add(new RuntimePart { Url = Str(o, "url"), Sha256 = Str(o, "sha256"), Size = Long(o, "size") });
            return info;
        }
    }
}
