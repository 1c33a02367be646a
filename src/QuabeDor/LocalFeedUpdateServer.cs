/*
 * Serves manifests and files from a folder on disk instead of the network. Each method maps a
 * relative URL or fixed name to a path under the feed folder; a missing manifest file gives null,
 * while a missing download file throws from File.OpenRead.
 */
using System;
using System.IO;

namespace QuabeDor
{
    /// <summary>
    /// An update server read from a local folder laid out like the online feed:
    /// updates.json at its root, runtime/runtime.json for the runtime, and the files
    /// at the relative paths the manifests name.
    /// </summary>
    public sealed class LocalFeedUpdateServer : IUpdateServer
    {
        private readonly string _feedDir;
        public LocalFeedUpdateServer(string feedDir) { _feedDir = feedDir; }

        public UpdateManifest? GetManifest()
        {
            var manifest = Path.Combine(_feedDir, "updates.json");
            return File.Exists(manifest) ? Json.Manifest(File.ReadAllText(manifest)) : null;
        }

        /// <summary>
        /// Forward slashes become Windows separators, so "app/2.4.zip" opens app\2.4.zip under the
        /// feed folder.
        /// </summary>
        public Stream OpenDownload(UpdateInfo info)
            => File.OpenRead(Path.Combine(_feedDir, info.Url.Replace('/', Path.DirectorySeparatorChar)));

        public RuntimeInfo? GetRuntime()
        {
            var manifest = Path.Combine(_feedDir, "runtime", "runtime.json");
            return File.Exists(manifest) ? Json.Runtime(File.ReadAllText(manifest)) : null;
        }

        public Stream OpenRuntime(RuntimePart part)
            => File.OpenRead(Path.Combine(_feedDir, part.Url.Replace('/', Path.DirectorySeparatorChar)));
    }
}
