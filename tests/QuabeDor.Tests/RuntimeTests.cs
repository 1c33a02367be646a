/*
 * Exercises RuntimeKit against the two-part runtime feed built by Fx.RuntimeFeed, served either by
 * Web over HTTP or read from a local folder. The tests cover resuming a cut part download,
 * rejecting a part whose listed checksum fails, and which leftover files in dl survive a fetch.
 * They also cover judging whether a global runtime root is whole and not marked bad. Each test
 * uses its own temp base folder, and _log collects the lines RuntimeKit passes to its callback so
 * tests can assert on messages.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeDor;
using Xunit;

namespace QuabeDor.Tests
{
    public class RuntimeTests
    {
        /// <summary>
        /// A new list for each test, since xUnit builds a new instance per test.
        /// </summary>
        private readonly List<string> _log = new List<string>();

        [Fact]
        public void CutRuntimePartResumesWhereItStopped()
        {
            var files = Fx.RuntimeFiles();
            using (var web = new Web(Fx.RuntimeFeed(files)))
            {
                // dotnet.exe is 700 KB of random bytes that barely compress, so part0.zip is large
                // and the cut leaves a real partial file on disk.
                web.CutOnce = "runtime/part0.zip";
                var baseDir = Fx.Temp();

                // why carries RuntimeKit's failure reason and is used as the assert message.
                Assert.True(RuntimeKit.Fetch(baseDir, new HttpUpdateServer(web.Url), null, _log.Add, out var why), why);

                // A retry must ask for part0 with a Range that starts past 0, that is, resume
                // rather than start over.
                Assert.Contains(web.Seen(), r => r.StartsWith("/runtime/part0.zip bytes=") && !r.EndsWith("bytes=0-"));
                // The log must show a second attempt numbered out of five.
                Assert.Contains(_log, l => l.StartsWith("download: ") && l.Contains("try 2 of 5"));
                // The resumed download must rebuild dotnet.exe byte for byte.
                Assert.Equal(files["dotnet.exe"], File.ReadAllBytes(Path.Combine(RuntimeKit.PrivateDir(baseDir), "dotnet.exe")));
            }
        }

        [Fact]
        public void FetchPutsWholeRuntimeInPlace()
        {
            var baseDir = Fx.Temp();
            // A part another launcher is fetching right now, and one a killed run left long ago.
            var dl = Directory.CreateDirectory(Path.Combine(baseDir, "dl")).FullName;
            var parallel = Path.Combine(dl, "runtime0_parallel.zip");
            var stale = Path.Combine(dl, "runtime0_stale.zip");
            File.WriteAllText(parallel, "part");
            File.WriteAllText(stale, "part");
            // The stale copy is dated eleven minutes back, while the parallel one is fresh.
            File.SetLastWriteTimeUtc(stale, System.DateTime.UtcNow.AddMinutes(-11));

            Assert.True(RuntimeKit.Fetch(baseDir, new LocalFeedUpdateServer(Fx.RuntimeFeed(Fx.RuntimeFiles())), null, _log.Add, out var why), why);

            Assert.True(RuntimeKit.PrivatePresent(baseDir));
            // After the fetch, only the fresh file may remain in dl; the eleven-minute-old one
            // must be gone.
            Assert.Equal(new[] { parallel }, Directory.GetFiles(dl));
            // No dotnet_x* unpack folders may be left in the base folder.
            Assert.Empty(Directory.GetDirectories(baseDir, "dotnet_x*"));
        }

        [Fact]
        public void PartThatNeverChecksOutLeavesNoRuntime()
        {
            var baseDir = Fx.Temp();
            // Only the second part's listed checksum is replaced; part0 still lists its real hash.
            var feed = Fx.RuntimeFeed(Fx.RuntimeFiles(), badSha: new string('0', 64));

            Assert.False(RuntimeKit.Fetch(baseDir, new LocalFeedUpdateServer(feed), null, _log.Add, out var why));

            Assert.Contains("did not check out", why);
            // Exactly two CHECKSUM MISMATCH lines are expected before Fetch gives up.
            Assert.Equal(2, _log.Count(l => l.Contains("CHECKSUM MISMATCH")));
            // A failed fetch must not leave a private runtime folder behind.
            Assert.False(Directory.Exists(RuntimeKit.PrivateDir(baseDir)));
        }

        [Fact]
        public void GlobalRuntimeIsUsedOnlyWhenWholeAndNotMarkedBad()
        {
            var baseDir = Fx.Temp();
            var whole = Fx.Root(Fx.Temp(), Fx.RuntimeFiles());
            var lacking = Fx.Root(Fx.Temp(), Fx.RuntimeFiles());
            // lacking differs from whole only by one WindowsDesktop file.
            File.Delete(Path.Combine(lacking, "shared/Microsoft.WindowsDesktop.App/10.0.1/PresentationCore.dll"));

            Assert.True(RuntimeKit.GlobalUsable(baseDir, new[] { whole }, _log.Add));
            Assert.False(RuntimeKit.GlobalUsable(baseDir, new[] { lacking }, _log.Add));
            Assert.Contains(_log, l => l.Contains("missing PresentationCore.dll"));

            // The bad mark is kept under baseDir, and afterwards even the whole root is refused
            // for that version.
            RuntimeKit.MarkBad(baseDir, "10.0.1", _log.Add);
            Assert.False(RuntimeKit.GlobalUsable(baseDir, new[] { whole }, _log.Add));
        }
    }
}
