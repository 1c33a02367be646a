/*
 * Checks InstallReport's per-run reporting against a local Web listener. A marker file in the base
 * folder decides whether a run reports at all. Each distinct step goes out as one request to
 * install_step.php carrying the marker's r and c values, and Clean trims and masks log lines.
 * ReportEndpoint is shared by the whole class through IClassFixture, so every test reads the same
 * listener's record through Seen and must count only the reports it caused.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using QuabeDor;
using Xunit;

namespace QuabeDor.Tests
{
    /// <summary>Points QUABEDOR_REPORT_URL at a local listener before InstallReport first runs.</summary>
    public sealed class ReportEndpoint : IDisposable
    {
        /// <summary>
        /// The served folder is empty, so every report gets a 404, but Answer records each request
        /// before looking for the file, which is all these tests read.
        /// </summary>
        public readonly Web Web = new Web(Fx.Temp());
        /// <summary>
        /// The URL ends in install_step.php so Reports() can tell report requests apart by that
        /// path prefix.
        /// </summary>
        public ReportEndpoint() { Environment.SetEnvironmentVariable("QUABEDOR_REPORT_URL", Web.Url + "install_step.php"); }
        public void Dispose() => Web.Dispose();
    }

    // InstallReport keeps its run in static fields, so these run one after another in one class.
    public class InstallReportTests : IClassFixture<ReportEndpoint>
    {
        private readonly Web _web;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own base folder and
        /// marker path.
        /// </summary>
        private readonly string _base = Fx.Temp();
        private string Marker => Path.Combine(_base, "install_run.txt");

        public InstallReportTests(ReportEndpoint endpoint) { _web = endpoint.Web; }

        /// <summary>
        /// The listener is shared by the class, so this returns reports sent by earlier tests too.
        /// </summary>
        private string[] Reports() => _web.Seen().Where(r => r.StartsWith("/install_step.php?")).ToArray();

        [Fact]
        public void MarkedRunSendsEachStepOnce()
        {
            // The test expects the marker to be rewritten with n raised from 0 to 1 once the run
            // has reported.
            File.WriteAllText(Marker, "r=abcde12345&c=X1&a=&n=0");
            InstallReport.Init(_base);
            // Six lines are noted but four steps are expected: the repeated HEALTHY line reports
            // once, and the "state write error" line matches no step.
            foreach (var line in new[] { "===== Shell start =====  base=" + _base, "bootstrap: downloading 8.0.0 …",
                                         "setup: another PrintJi launcher is at work in this folder — waiting for it",
                                         "state write error: none", "HEALTHY  8.0.0  (pid 1)", "HEALTHY  8.0.0  (pid 1)" })
                InstallReport.Note(line);
            // Flush is called before reading Seen so the sent reports are on the listener's record
            // when the asserts run.
            InstallReport.Flush(5000);

            var sent = Reports();
            Assert.Equal(new[] { "l1-start", "l1-app-dl", "l1-wait", "l1-healthy" }, sent.Select(r => Query(r, "s")));
            Assert.All(sent, r => Assert.Equal("abcde12345", Query(r, "r")));
            Assert.All(sent, r => Assert.Equal("X1", Query(r, "c")));
            Assert.Equal("r=abcde12345&c=X1&a=&n=1", File.ReadAllText(Marker));
        }

        [Fact]
        public void MarkerRulesEndTheRun()
        {
            var before = Reports().Length;
            // Each of the three markers must end the run and delete the marker: an r value that is
            // too short, an n of 3, and a marker last written two days ago.
            foreach (var (marker, age) in new[] { ("r=short&c=X1&a=&n=0", 0), ("r=abcde12345&c=X1&a=&n=3", 0), ("r=abcde12345&c=X1&a=&n=0", 2) })
            {
                File.WriteAllText(Marker, marker);
                File.SetLastWriteTimeUtc(Marker, DateTime.UtcNow.AddDays(-age));
                InstallReport.Init(_base);
                InstallReport.Note("HEALTHY  9.0.0  (pid 2)");
                InstallReport.Flush(500);
                Assert.False(File.Exists(Marker), marker);
            }
            // The pause gives any stray send time to arrive, so that equality with before really
            // shows no report left.
            Thread.Sleep(300);
            Assert.Equal(before, Reports().Length);

            // Done is expected to delete even a valid marker, ending the run.
            File.WriteAllText(Marker, "r=abcde12345&c=X1&a=&n=1");
            InstallReport.Done();
            Assert.False(File.Exists(Marker));
        }

        [Fact]
        public void CleanHidesBaseFolderAndCutsLongLines()
        {
            InstallReport.Init(_base);

            // Surrounding spaces are trimmed and the base folder prefix is replaced by <app>,
            // keeping the separator and file name.
            Assert.Equal("copied <app>" + Path.DirectorySeparatorChar + "a.dll", InstallReport.Clean("  copied " + Path.Combine(_base, "a.dll") + " "));
            // A 400-character line comes back cut to 150.
            Assert.Equal(150, InstallReport.Clean(new string('x', 400)).Length);
        }

        /// <summary>
        /// Returns the unescaped value of the first query pair whose name is exactly key, or null
        /// when no pair has that name.
        /// </summary>
        private static string Query(string request, string key)
        {
            foreach (var pair in request.Substring(request.IndexOf('?') + 1).Split('&'))
                if (pair.StartsWith(key + "=")) return Uri.UnescapeDataString(pair.Substring(key.Length + 1));
            return null;
        }
    }
}
