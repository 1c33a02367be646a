/*
 * Drives UpdateManager end to end over feeds made by Fx. The tests cover first install through
 * Bootstrap, staging an update in pending.json and applying it on the next start, re-pending,
 * repair, and pruning old version folders. Each test has its own base folder, with versions
 * unpacked under app/ and downloads under dl/, and _log gathers the manager's log lines. Feeds are
 * local folders read through LocalFeedUpdateServer, or served by Web when the HTTP requests
 * themselves are asserted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeDor;
using Xunit;

namespace QuabeDor.Tests
{
    public class UpdateManagerTests
    {
        private readonly string _base = Fx.Temp();
        private readonly List<string> _log = new List<string>();
        private string AppRoot => Path.Combine(_base, "app");
        private string PendingPath => Path.Combine(_base, "pending.json");

        /// <summary>
        /// Every manager in a test shares its base folder, app root and log, so a later manager
        /// sees an earlier one's files.
        /// </summary>
        private UpdateManager Over(IUpdateServer server) => new UpdateManager(_base, AppRoot, server, _log.Add);
        private UpdateManager Over(string feed) => Over(new LocalFeedUpdateServer(feed));

        [Fact]
        public void FirstInstallUnpacksLatestWholeVersion()
        {
            // The feed lists 1.0 and 2.0, and names 2.0 as latest.
            var updater = Over(Fx.Feed("1.0", "2.0"));

            Assert.Equal("2.0", updater.Bootstrap());

            Assert.Null(CyteVan.ReleaseFolder.Missing(Path.Combine(AppRoot, "2.0")));
            // The file text comes from Fx.App, so "2.0 CyteVan.dll" proves the 2.0 package was the
            // one unpacked.
            Assert.Equal("2.0 CyteVan.dll", File.ReadAllText(Path.Combine(AppRoot, "2.0", "CyteVan.dll")));
            // Only the latest version is installed.
            Assert.False(Directory.Exists(Path.Combine(AppRoot, "1.0")));
            Assert.Equal("", updater.LastError);
        }

        [Fact]
        public void FirstInstallDiscardsBadArchiveAndPartialPackage()
        {
            var feed = Fx.Temp();
            var tampered = Fx.Build(feed, "2.0", Fx.App("2.0"));
            // The listed checksum belongs to a different package, so the download cannot check
            // out.
            tampered.Sha256 = Fx.Sha(Fx.App("other"));
            Fx.List(feed, "2.0", tampered);
            Assert.Null(Over(feed).Bootstrap());
            Assert.Contains(_log, l => l.StartsWith("CHECKSUM MISMATCH for 2.0"));

            // This package has a correct checksum but lacks CyteVan.deps.json, and Build
            // overwrites the earlier 2.0 zip.
            Fx.List(feed, "2.0", Fx.Build(feed, "2.0", Fx.App("2.0", skip: "CyteVan.deps.json")));
            Assert.Null(Over(feed).Bootstrap());
            Assert.Contains(_log, l => l.Contains("not a whole app (no CyteVan.deps.json)"));

            Assert.False(Directory.Exists(Path.Combine(AppRoot, "2.0")));
            // GetFileSystemEntries throws if dl is absent, so this also expects the dl folder to
            // exist, but empty.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_base, "dl")));
        }

        [Fact]
        public void FirstInstallFromUnreadableFeedLeavesReason()
        {
            // FreeUrl's port has no listener, so reading the feed fails.
            var updater = Over(new HttpUpdateServer(Fx.FreeUrl()));

            Assert.Null(updater.Bootstrap());

            Assert.NotEqual("", updater.LastError);
            Assert.Contains(_log, l => l.StartsWith("bootstrap error"));
        }

        [Fact]
        public void WebFeedInstallsThroughHttp()
        {
            using (var web = new Web(Fx.Feed("3.1")))
            {
                Assert.Equal("3.1", Over(new HttpUpdateServer(web.Url)).Bootstrap());

                Assert.True(CyteVan.ReleaseFolder.IsComplete(Path.Combine(AppRoot, "3.1")));
                // The feed list is requested with a t query parameter, checked only by prefix.
                Assert.Contains(web.Seen(), r => r.StartsWith("/updates.json?t="));
                // An exact match, so the package request carries no query and no Range header.
                Assert.Contains("/app/3.1.zip", web.Seen());
            }
        }

        [Fact]
        public void StagedUpdateIsAppliedOnNextStart()
        {
            var updater = Over(Fx.Feed("1.0", "2.0"));

            // Staging from 1.0 unpacks 2.0 ahead of time and writes pending.json naming it.
            updater.CheckAndStage("1.0");
            Assert.True(CyteVan.ReleaseFolder.IsComplete(Path.Combine(AppRoot, "2.0")));
            Assert.Contains("\"version\":\"2.0\"", File.ReadAllText(PendingPath));

            var state = new ShellState { Current = "1.0", LastGood = "1.0" };
            // Applying moves Current to 2.0, returns the notes Fx.Build wrote, and deletes
            // pending.json.
            Assert.True(updater.ApplyPendingIfAny(state, out var version, out var notes));
            Assert.Equal("2.0", state.Current);
            Assert.Equal("2.0", version);
            Assert.Equal(new[] { "new in 2.0" }, notes);
            Assert.False(File.Exists(PendingPath));
        }

        [Fact]
        public void NothingIsStagedWhenUpToDateAndUnwholePendingIsDropped()
        {
            var updater = Over(Fx.Feed("1.0", "2.0"));
            updater.CheckAndStage("2.0");
            Assert.False(File.Exists(PendingPath));
            Assert.Contains("up to date (2.0)", _log);

            // The pending version 3.0 has no unpacked folder, so it must be refused, state left
            // alone and the file deleted.
            File.WriteAllText(PendingPath, "{\"version\":\"3.0\",\"notes\":[]}");
            var state = new ShellState { Current = "2.0", LastGood = "2.0" };
            Assert.False(updater.ApplyPendingIfAny(state, out _, out _));
            Assert.Equal("2.0", state.Current);
            Assert.False(File.Exists(PendingPath));
        }

        [Fact]
        public void RePendedVersionIsTakenAgainOnNextStart()
        {
            var updater = Over(Fx.Feed("8.1"));
            Assert.Equal("8.1", updater.Bootstrap());

            // Writes pending.json again for a version that is already unpacked.
            updater.RePend("8.1");

            var state = new ShellState { Current = "8.0", LastGood = "8.0" };
            Assert.True(updater.ApplyPendingIfAny(state, out var version, out _));
            Assert.Equal("8.1", state.Current);
            Assert.Equal("8.1", version);
        }

        [Fact]
        public void RepairRebuildsDamagedVersionOrTakesLatest()
        {
            var updater = Over(Fx.Feed("1.0", "2.0"));
            Assert.Equal("2.0", updater.Bootstrap());
            // Deleting an essential leaves 2.0 incomplete, so Repair has to rebuild it.
            File.Delete(Path.Combine(AppRoot, "2.0", "CyteVan.dll"));

            Assert.Equal("2.0", updater.Repair("2.0"));
            Assert.True(CyteVan.ReleaseFolder.IsComplete(Path.Combine(AppRoot, "2.0")));

            // 1.5 is not in the feed, so Repair falls back to the latest version and logs why.
            Assert.Equal("2.0", updater.Repair("1.5"));
            Assert.Contains("repair: the feed no longer carries 1.5 — taking 2.0", _log);
        }

        [Fact]
        public void PruneKeepsCurrentLastGoodAndBusyFolders()
        {
            // Five complete folders, one of them with a name that is not a plain version.
            foreach (var v in new[] { "1.0", "2.0", "3.0", "4.0", "0.9.old" }) Fx.AppDir(Path.Combine(AppRoot, v));
            var updater = Over(Fx.Temp());

            // The open handle on a 2.0 file makes that folder busy while Prune runs with 4.0 as
            // current and 3.0 as last good.
            using (File.Open(Path.Combine(AppRoot, "2.0", "CyteVan.dll"), FileMode.Open, FileAccess.Read, FileShare.Read))
                updater.Prune("4.0", "3.0");

            var left = Directory.GetDirectories(AppRoot).Select(Path.GetFileName).OrderBy(n => n);
            // 1.0 and 0.9.old are removed; 2.0 survives only because it was busy.
            Assert.Equal(new[] { "2.0", "3.0", "4.0" }, left);
            Assert.Contains(_log, l => l.StartsWith("prune skip 2.0: in use"));
        }
    }
}
