using System.Buffers.Binary;
using System.Security.Cryptography;

namespace PriviRen.RC.Transfer;

/// <summary>
/// A regular file resolved from the selection. Source side only — the shape
/// that walks and reads, never the wire format.
/// </summary>
internal sealed class FileEntry
{
    public string RelativePath { get; init; } = "";
    public string SourceFullPath { get; init; } = "";
    public long Size { get; init; }
}

/// <summary>
/// One step of the source-side selection walk: a file, or a folder that
/// could not be read (with the reason).
/// </summary>
internal readonly record struct WalkItem(string FullPath, string Name, long Size, string? UnreadableReason)
{
    /// <summary>
    /// A non-null reason alone marks a folder item. A file always has a null reason.
    /// </summary>
    public bool IsUnreadableFolder => UnreadableReason is not null;

    public static WalkItem ForFile(string fullPath, string name, long size) =>
        new(fullPath, name, size, null);

    /// <summary>
    /// Folder items carry an empty name and size 0.
    /// </summary>
    public static WalkItem ForUnreadableFolder(string fullPath, string reason) =>
        new(fullPath, "", 0, reason);
}
