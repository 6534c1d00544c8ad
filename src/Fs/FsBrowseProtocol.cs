using System.Text;

namespace PriviRen.RC.Fs;

/// <summary>
/// One directory entry as the File Browser sees it. FullPath is null unless
/// the host sent one (the EntryHasPath flag).
/// </summary>
internal sealed class FsEntry
{
    public string Name { get; init; } = "";
    public string? FullPath { get; init; }
    public long Size { get; init; }
    public long ModifiedUnixMs { get; init; }
    public byte Flags { get; init; }

    public bool IsDirectory => (Flags & FsBrowseProtocol.EntryDirectory) != 0;
    public bool IsHidden => (Flags & FsBrowseProtocol.EntryHidden) != 0;
    public bool IsSystem => (Flags & FsBrowseProtocol.EntrySystem) != 0;
    public bool IsReparse => (Flags & FsBrowseProtocol.EntryReparse) != 0;
    public bool StatDenied => (Flags & FsBrowseProtocol.EntryStatDenied) != 0;
    public bool IsReadOnly => (Flags & FsBrowseProtocol.EntryReadOnly) != 0;
    /// <summary>
    /// A zero or negative timestamp means unknown and maps to DateTime.MinValue.
    /// </summary>
    public DateTime ModifiedLocal =>
        ModifiedUnixMs > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(ModifiedUnixMs).LocalDateTime : DateTime.MinValue;
}

internal sealed class FsListing
{
    public string Status { get; init; } = FsBrowseProtocol.StatusOk;
    public string Message { get; init; } = "";
    public bool Ok => Status == FsBrowseProtocol.StatusOk;
    /// <summary>
    /// Truncated is a status of its own, so a truncated listing reports Ok as false.
    /// </summary>
    public bool Truncated => Status == FsBrowseProtocol.StatusTruncated;
    public string ResolvedPath { get; init; } = "";
    public IReadOnlyList<FsEntry> Entries { get; init; } = Array.Empty<FsEntry>();
}

/// <summary>
/// RustClient content-browse wire protocol: command/response names, statuses,
/// entry flags, limits, and the packing of entry and path lists into chunks.
/// </summary>
internal static class FsBrowseProtocol
{
    public const int ProtocolVersion = 2;

    // Capability bits — the host only advertises RC_FS_* commands it
    // implements, so an old host is simply never asked.
    public const int CapDestPath = 0x0001;
    public const int CapPullByPath = 0x0002;
    public const int CapMkdir = 0x0004;

    public const string CmdHello = "RC_FS_HELLO";
    public const string CmdRoots = "RC_FS_ROOTS";
    public const string CmdLs = "RC_FS_LS";
    public const string CmdCancel = "RC_FS_CANCEL";
    public const string CmdPull = "RC_FS_PULL";
    public const string CmdPullGo = "RC_FS_PULL_GO";
    public const string CmdMkdir = "RC_FS_MKDIR";
    public const string RspCaps = "RC_FS_CAPS";
    public const string RspLsBegin = "RC_FS_LS_BEGIN";
    public const string RspLsChunk = "RC_FS_LS_CHUNK";
    public const string RspLsEnd = "RC_FS_LS_END";
    public const string RspOpResult = "RC_FS_OP_RESULT";

    // Statuses. notfound vs denied vs error are DISTINCT on purpose: a
    // folder that stopped existing says not-here, denied says ask the owner,
    // error says the attempt failed.
    public const string StatusOk = "ok";
    public const string StatusDenied = "denied";
    public const string StatusNotFound = "notfound";
    public const string StatusCancelled = "cancelled";
    public const string StatusTruncated = "truncated";
    public const string StatusBusy = "busy";
    public const string StatusError = "error";

    // Entry flag bits.
    public const byte EntryDirectory = 0x01;
    public const byte EntryHidden = 0x02;
    public const byte EntrySystem = 0x04;
    public const byte EntryReparse = 0x08;
    public const byte EntryStatDenied = 0x10;
    public const byte EntryHasPath = 0x20;
    public const byte EntryReadOnly = 0x40;

    /// <summary>
    /// Byte budget for the packed entries, not counting the 4-byte count prefix.
    /// </summary>
    public const int ChunkPackedBudget = 49152;
    public const int MaxEntriesPerListing = 500_000;
    public const int MaxConcurrentListings = 4;
    public const int ListingIdleTimeoutMs = 15000;
    public const int HelloTimeoutMs = 4000;

    /// <summary>UTF-8 → Base64 (null is sent as empty).</summary>
    public static string Enc(string? s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? ""));

    /// <summary>Base64 → UTF-8; null when the input is null or not valid Base64.</summary>
    public static string? Dec(string? b64)
    {
        if (b64 == null) return null;
        // Empty input returns an empty string rather than null, so only null or bad Base64 yields
        // null. Invalid UTF-8 does not make the result null.
        if (b64.Length == 0) return "";
        try
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Packs entries from <paramref name="start"/> into one chunk: an int32
    /// count, then per entry flags, size, modified, name (uint16 length +
    /// UTF-8) and, with EntryHasPath, the full path the same way. Stops before
    /// the chunk would exceed ChunkPackedBudget (at least one entry is always
    /// packed). <paramref name="packed"/> is the number of entries consumed.
    /// </summary>
    public static byte[] PackEntries(IReadOnlyList<FsEntry>? entries, int start, out int packed)
    {
        packed = 0;
        // A bad start gives a chunk with count 0 and packed 0, so a caller looping on packed must
        // stop there.
        if (entries == null || start < 0 || start >= entries.Count)
            return BitConverter.GetBytes(0);

        var body = new MemoryStream(Math.Min(ChunkPackedBudget, 8192));
        for (int i = start; i < entries.Count; i++)
        {
            var entry = entries[i];
            byte[] name = Encoding.UTF8.GetBytes(entry.Name ?? "");
            // Names are capped at 65535 bytes to fit the uint16 length. The cut is at a byte
            // boundary.
            if (name.Length > ushort.MaxValue) name = name.AsSpan(0, ushort.MaxValue).ToArray();

            byte flags = entry.Flags;
            byte[] path = Array.Empty<byte>();
            if ((flags & EntryHasPath) != 0)
            {
                path = Encoding.UTF8.GetBytes(entry.FullPath ?? "");
                if (path.Length > ushort.MaxValue) path = path.AsSpan(0, ushort.MaxValue).ToArray();
                // An empty path clears EntryHasPath, so the parser sees FullPath as null rather
                // than empty.
                if (path.Length == 0) flags = (byte)(flags & ~EntryHasPath);
            }
            bool hasPath = (flags & EntryHasPath) != 0;

            // 19 fixed bytes (flags, size, modified, name length) plus the name, plus 2 bytes and
            // the path when present. Example: "a.txt" with no path takes 24 bytes.
            int entrySize = 1 + 8 + 8 + 2 + name.Length + (hasPath ? 2 + path.Length : 0);
            // The first entry is always packed, even past the budget, so every call makes
            // progress. One entry can reach 131,091 bytes.
            if (packed > 0 && body.Length + entrySize > ChunkPackedBudget)
                break;

            body.WriteByte(flags);
            WriteInt64(body, entry.Size);
            WriteInt64(body, entry.ModifiedUnixMs);
            WriteUInt16(body, (ushort)name.Length);
            body.Write(name, 0, name.Length);
            if (hasPath)
            {
                WriteUInt16(body, (ushort)path.Length);
                body.Write(path, 0, path.Length);
            }
            packed++;
        }

        // The count is written last because it is only known after the budget stops the loop.
        var result = new MemoryStream(4 + (int)body.Length);
        WriteInt32(result, packed);
        body.Position = 0;
        body.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>Reverses <see cref="PackEntries"/>; null on a malformed payload.</summary>
    public static List<FsEntry>? ParseEntries(byte[]? payload)
    {
        if (payload == null || payload.Length < 4)
            return null;
        int count = BitConverter.ToInt32(payload, 0);
        // A count outside 0..MaxEntriesPerListing is rejected. Capacity is also capped at 4096 so
        // a large declared count cannot preallocate a big list.
        if (count < 0 || count > MaxEntriesPerListing)
            return null;

        var list = new List<FsEntry>(Math.Min(count, 4096));
        int pos = 4;
        for (int n = 0; n < count; n++)
        {
            // Bytes left after count entries are ignored.
            if (pos + 1 + 8 + 8 + 2 > payload.Length)
                return null;
            byte flags = payload[pos];
            pos++;
            long size = BitConverter.ToInt64(payload, pos);
            pos += 8;
            long modified = BitConverter.ToInt64(payload, pos);
            pos += 8;
            int nameLength = BitConverter.ToUInt16(payload, pos);
            pos += 2;
            if (pos + nameLength > payload.Length)
                return null;
            string name = Encoding.UTF8.GetString(payload, pos, nameLength);
            pos += nameLength;

            string? fullPath = null;
            if ((flags & EntryHasPath) != 0)
            {
                if (pos + 2 > payload.Length)
                    return null;
                int pathLength = BitConverter.ToUInt16(payload, pos);
                pos += 2;
                if (pos + pathLength > payload.Length)
                    return null;
                fullPath = Encoding.UTF8.GetString(payload, pos, pathLength);
                pos += pathLength;
            }

            list.Add(new FsEntry { Name = name, FullPath = fullPath, Size = size, ModifiedUnixMs = modified, Flags = flags });
        }
        return list;
    }

    /// <summary>
    /// Packs paths from <paramref name="start"/> into one chunk: an int32
    /// count, then uint16 length + UTF-8 per path. Empty or over-long paths
    /// are consumed but not written. Stops before the chunk would exceed
    /// ChunkPackedBudget.
    /// </summary>
    public static byte[] PackPaths(IReadOnlyList<string?>? paths, int start, out int packed)
    {
        packed = 0;
        if (paths == null || start < 0 || start >= paths.Count)
            return BitConverter.GetBytes(0);

        var body = new MemoryStream(8192);
        for (int i = start; i < paths.Count; i++)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(paths[i] ?? "");
            // Skipped paths still count in packed and in the written count, so the count can
            // exceed the number of paths in the chunk.
            if (bytes.Length == 0 || bytes.Length > ushort.MaxValue)
            {
                packed++;
                continue;
            }
            // Because packed includes skipped paths, a large path right after skips can break here
            // and go first in the next chunk.
            if (packed > 0 && body.Length + 2 + bytes.Length > ChunkPackedBudget)
                break;
            WriteUInt16(body, (ushort)bytes.Length);
            body.Write(bytes, 0, bytes.Length);
            packed++;
        }

        var result = new MemoryStream(4 + (int)body.Length);
        WriteInt32(result, packed);
        body.Position = 0;
        body.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>Reads every path in a <see cref="PackPaths"/> chunk; null on a malformed payload.</summary>
    public static List<string>? ParsePaths(byte[]? payload)
    {
        if (payload == null || payload.Length < 4)
            return null;
        int count = BitConverter.ToInt32(payload, 0);
        if (count < 0 || count > MaxEntriesPerListing)
            return null;

        var list = new List<string>(Math.Min(count, 4096));
        int pos = 4;
        // The count is only range-checked. Paths are read until the payload runs out, and a
        // trailing single byte is ignored.
        while (pos + 2 <= payload.Length)
        {
            int length = BitConverter.ToUInt16(payload, pos);
            pos += 2;
            if (pos + length > payload.Length)
                return null;
            list.Add(Encoding.UTF8.GetString(payload, pos, length));
            pos += length;
        }
        return list;
    }

    /// <summary>
    /// BitConverter uses native byte order. The parsers read with BitConverter too, so both sides
    /// must share it.
    /// </summary>
    private static void WriteUInt16(Stream s, ushort v) => s.Write(BitConverter.GetBytes(v), 0, 2);

    private static void WriteInt32(Stream s, int v) => s.Write(BitConverter.GetBytes(v), 0, 4);

    private static void WriteInt64(Stream s, long v) => s.Write(BitConverter.GetBytes(v), 0, 8);
}
