using LiteNetLib.Utils;

namespace Terrarium.Shared;

/// <summary>
/// The connection handshake, and the numbers both ends must agree on.
/// </summary>
public static class Protocol
{
    public const int DefaultPort = 7777;
    /// <summary>
    /// Bumped when a message's binary layout changes — and only then. Clients on another version
    /// are told so rather than left to misread the world.
    /// </summary>
    public const int Version = 4;
    /// <summary>Where an update is waiting.</summary>
    public const string HomepageUrl = "https://terrarium.example";
    /// <summary>A plain-text file whose only content is <see cref="Version"/> — cheap to fetch and to parse.</summary>
    public const string LatestVersionUrl = HomepageUrl + "/version.txt";
    /// <summary>
    /// Sent as the first string of every connect request; anything else is answered as having no
    /// version.
    /// </summary>
    public const string ConnectionKey = "terrarium";  // filters out port scans and stray traffic
    public const int TicksPerSecond = 20;

    /// <summary>What a client sends when it connects: the key, then its protocol version.</summary>
    public static void WriteConnectRequest(NetDataWriter w)
    {
        w.Reset();
        w.Put(ConnectionKey);
        w.Put(Version);
    }

    /// <summary>The version a connecting client runs — or <c>null</c> if the request didn't say.</summary>
    public static int? ReadConnectRequest(NetDataReader r)
    {
        if (!r.TryGetString(out string? key)) return null;
        // A current client sends the key and then an int; a missing int yields null.
        if (key == ConnectionKey) return r.TryGetInt(out int v) ? v : null;

        // Older clients carried their version in the key itself.
        return key.StartsWith("terrarium-v") && int.TryParse(key["terrarium-v".Length..], out int old) ? old : null;
    }

    /// <summary>
    /// The reply to a client who isn't on <see cref="Version"/>: the version this end runs, and no world.
    /// </summary>
    public static void WriteWrongVersion(NetDataWriter w)
    {
        // Uses the same key-then-version layout as the connect request, so ReadWrongVersion can
        // parse it.
        w.Reset();
        w.Put(ConnectionKey);
        w.Put(Version);
    }

    /// <summary>What the server is actually running, from the error it sent instead of a welcome — <c>null</c> if what came back wasn't it.</summary>
    public static int? ReadWrongVersion(NetDataReader r)
        => r.TryGetString(out string? key) && key == ConnectionKey && r.TryGetInt(out int v) ? v : null;
}
