using PriviRen.RC.Mux;

namespace PriviRen.RC.Direct;

/// <summary>The optional non-video lanes the mux carries as streams on a DIRECT session.
/// The stream ids are the SOLE definition of them and MUST match PriviRen.RC.Host/DirectMux.cs
/// — the two agents can't update in lockstep (agents self-update independently), so this
/// mapping is frozen forever once two builds disagree.</summary>
internal static class LaneMux
{
    // Frozen ids: new tags only ever get NEW, higher ids appended.
    public const byte AudioId = 1;
    public const byte DataId = 2;
    public const byte FileId = 3;

    /// <summary>The lane's stream id. Throws on an unknown tag on purpose: the one thing worse
    /// than a hard failure here is a lane's bytes silently landing on another lane's reader.</summary>
    public static byte IdFor(string tag) => tag switch
    {
        "audio" => AudioId,
        "data" => DataId,
        "file" => FileId,
        _ => throw new ArgumentException($"no mux stream for lane '{tag}'"),
    };

    /// <summary>
    /// Each spec's id and tag must stay paired the same way as in IdFor. The sizes work out as 256u
    /// * 1024u = 262,144 and 2u * 1024u * 1024u = 2,097,152.
    /// </summary>
    public static readonly IReadOnlyList<MuxStreamSpec> Specs =
    [
        // audio low-latency: strict priority
        new MuxStreamSpec(AudioId, "audio", MuxPriority.Strict, 1u, 256u * 1024u),
        // data is chatty — that's exactly why it rides this lane — but gets the bulk's weight
        new MuxStreamSpec(DataId, "data", MuxPriority.Weighted, 3u, 2u * 1024u * 1024u),
        // file: capped-share background lane
        new MuxStreamSpec(FileId, "file", MuxPriority.Weighted, 1u, 2u * 1024u * 1024u),
    ];
}
