/*
 * Plain data holders for what the feed describes: the update list with its latest and minimum
 * versions, each build's download details, a pending update's version and notes, and a runtime
 * split into parts. Json fills them and leaves absent fields at the defaults set here, so strings
 * and arrays are never null.
 */
using System;
using System.Collections.Generic;

namespace QuabeDor
{
    /// <summary>
    /// A build the update server can offer: one entry of the updates.json at the feed root.
    /// </summary>
    public sealed class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string Date { get; set; } = "";
        public bool Mandatory { get; set; }
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
        public string[] Notes { get; set; } = new string[0];
    }

    public sealed class UpdateManifest
    {
        public string Latest { get; set; } = "";
        public string Minimum { get; set; } = "";
        public List<UpdateInfo> Versions { get; set; } = new List<UpdateInfo>();
    }

    /// <summary>
    /// An update waiting to be put in place: its version and release notes.
    /// </summary>
    public sealed class PendingUpdate
    {
        public string Version { get; set; } = "";
        public string[] Notes { get; set; } = new string[0];
    }

    /// <summary>One downloadable piece of the runtime.</summary>
    public sealed class RuntimePart
    {
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
    }

    public sealed class RuntimeInfo
    {
        public string Version { get; set; } = "";
        public List<RuntimePart> Parts { get; set; } = new List<RuntimePart>();
        /// <summary>
        /// Computed on every read as the sum of the parts' sizes; 0 when there are no parts.
        /// </summary>
        public long Size { get { long total = 0; foreach (var part in Parts) total += part.Size; return total; } }
    }
}
