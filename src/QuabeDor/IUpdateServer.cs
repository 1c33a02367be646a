using System.IO;

namespace QuabeDor
{
// How the launcher FINDS updates — transport-agnostic, so that nothing above it cares where the
// update came from.
public interface IUpdateServer
{
    /// <summary>The update manifest.</summary>
    UpdateManifest GetManifest();

    /// <summary>The payload for a version. Stream is caller-disposed; caller verifies the checksum.</summary>
    Stream OpenDownload(UpdateInfo info);

    /// <summary>The runtime manifest.</summary>
    RuntimeInfo GetRuntime();


    /// <summary>A runtime PART. Stream is caller-disposed.</summary>
    Stream OpenRuntime(RuntimePart part);
}

// A server that can open a download part-way, so a cut download continues where it stopped.
public interface IResumableServer
{
    /// <summary>The file from `offset` on; `resumed` is false when the whole file comes instead.</summary>
    Stream OpenAt(string url, long offset, out bool resumed);
}
}
