/*
 * Covers the static helpers UpdateHold, ReleaseFolder and Json. UpdateHold counts failed starts
 * per version and holds a version after two. ReleaseFolder reports missing essentials, merges an
 * unpacked folder into place and marks folders in use. Json reads manifests and runtime
 * descriptions, turning odd fields into blanks. Each test works in its own temp folder and calls
 * the helpers directly.
 */
using System;
using System.IO;
using CyteVan;
using QuabeDor;
using Xunit;

namespace QuabeDor.Tests
{
    public class SharedRulesTests
    {
        [Fact]
        public void TwoFailedStartsHoldVersionForADay()
        {
            var root = Fx.Temp();
            // A fixed UTC instant, so hold windows are measured from a known time.
            var now = new DateTime(2026, 12, 1, 10, 0, 0, DateTimeKind.Utc);

            Assert.Equal(1, UpdateHold.NoteFail(root, "2.4", now));
            Assert.False(UpdateHold.Held(root, "2.4", now));
            // "2.4.0" counts as the same version as "2.4", so this is the second failure and the
            // version becomes held.
            Assert.Equal(2, UpdateHold.NoteFail(root, "2.4.0", now));
            Assert.True(UpdateHold.Held(root, "2.4", now.AddHours(23)));
            // The hold lasts under 24 hours: still held at 23, released at exactly 24.
            Assert.False(UpdateHold.Held(root, "2.4", now.AddHours(24)));

            // A failure of another version starts its count at 1 and, as the next line expects,
            // drops the hold on 2.4.
            Assert.Equal(1, UpdateHold.NoteFail(root, "2.5", now));
            Assert.False(UpdateHold.Held(root, "2.4", now));
            Assert.Equal(2, UpdateHold.NoteFail(root, "2.5", now));

            // Clearing up to 2.4 leaves the 2.5 hold; clearing up to "2.5.0" lifts it and deletes
            // the hold file.
            UpdateHold.ClearUpTo(root, "2.4");
            Assert.True(UpdateHold.Held(root, "2.5", now));
            UpdateHold.ClearUpTo(root, "2.5.0");
            Assert.False(UpdateHold.Held(root, "2.5", now));
            Assert.False(File.Exists(Path.Combine(root, UpdateHold.FileName)));
        }

        [Fact]
        public void MissingNamesFirstAbsentEssential()
        {
            // AppDir writes every essential file, so nothing is missing.
            var dir = Fx.AppDir(Path.Combine(Fx.Temp(), "1.0"));
            Assert.Null(ReleaseFolder.Missing(dir));

            File.Delete(Path.Combine(dir, "CyteVan.dll"));
            File.Delete(Path.Combine(dir, "CyteVan.deps.json"));
            // With two files gone, Missing names CyteVan.dll, the earlier one in the essentials
            // order.
            Assert.Equal("CyteVan.dll", ReleaseFolder.Missing(dir));
            // A folder that does not exist lacks everything, so Missing names CyteVan.exe, the
            // first essential checked.
            Assert.Equal("CyteVan.exe", ReleaseFolder.Missing(dir + "-gone"));
        }

        [Fact]
        public void MoveInOntoExistingTargetMergesFiles()
        {
            var temp = Fx.Temp();
            var target = Path.Combine(temp, "dotnet");
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(target, "kept.txt"), "old");
            File.WriteAllText(Path.Combine(target, "dotnet.exe"), "old");
            var unpacked = Path.Combine(temp, "dotnet_x1");
            Directory.CreateDirectory(Path.Combine(unpacked, "host"));
            File.WriteAllText(Path.Combine(unpacked, "dotnet.exe"), "new");
            File.WriteAllText(Path.Combine(unpacked, "host", "fxr.dll"), "new");

            // Files only in the target are kept, files in both take the unpacked copy, new
            // subfolders are added, and the source folder is removed.
            ReleaseFolder.MoveIn(unpacked, target);

            Assert.Equal("old", File.ReadAllText(Path.Combine(target, "kept.txt")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "dotnet.exe")));
            Assert.Equal("new", File.ReadAllText(Path.Combine(target, "host", "fxr.dll")));
            Assert.False(Directory.Exists(unpacked));
        }

        [Fact]
        public void HeldMarkerMarksFolderInUse()
        {
            var held = Fx.AppDir(Path.Combine(Fx.Temp(), "1.0"));
            var claimed = Fx.AppDir(Path.Combine(Fx.Temp(), "2.0"));
            Assert.False(ReleaseFolder.InUse(claimed));

            ReleaseFolder.HoldMarker(held);
            Assert.True(ReleaseFolder.InUse(held));
            // A Claim marks the folder in use only until it is disposed, while HoldMarker's mark
            // persists.
            using (ReleaseFolder.Claim(claimed))
                Assert.True(ReleaseFolder.InUse(claimed));
            Assert.False(ReleaseFolder.InUse(claimed));
        }

        [Fact]
        public void OddManifestFieldsReadAsBlanks()
        {
            // A capitalised Latest is still read, but "true" as a string, a fractional size, notes
            // as a single string, a missing url and the non-object 7 each read as blank or are
            // skipped.
            var m = Json.Manifest("{\"Latest\":\"2.0\",\"versions\":[{\"version\":\"2.0\",\"mandatory\":\"true\",\"size\":1.5,\"notes\":\"fixes\"},7]}");

            var v = Assert.Single(m.Versions);
            Assert.Equal("2.0", m.Latest);
            Assert.False(v.Mandatory);
            Assert.Equal(0, v.Size);
            Assert.Empty(v.Notes);
            Assert.Equal("", v.Url);
            // A top-level array is not a manifest, so Manifest returns null.
            Assert.Null(Json.Manifest("[1,2]"));
        }

        [Fact]
        public void RuntimeWithOneUrlReadsAsOnePart()
        {
            // An old-style single url, sha256 and size becomes one part, and size is kept on the
            // info.
            var info = Json.Runtime("{\"version\":\"10.0.1\",\"url\":\"runtime/all.zip\",\"sha256\":\"ab\",\"size\":5}");

            var part = Assert.Single(info.Parts);
            Assert.Equal("runtime/all.zip", part.Url);
            Assert.Equal("ab", part.Sha256);
            Assert.Equal(5, info.Size);
        }
    }
}
