using System.Collections.Concurrent;
using PriviRen.RC.Transfer;

namespace PriviRen.RC.Fs;

/// <summary>The user whose folders the browser's quick row shows.</summary>
internal struct BrowseUserFolders
{
    public string UserName, UserProfile, Desktop, Documents, Downloads;
}

/// <summary>Entry flags a root is given.</summary>
internal static class FsFlags
{
    public const byte Folder = FsBrowseProtocol.EntryDirectory;

    /// <summary>Writable is the absence of the read-only bit, so it adds none.</summary>
    public const byte Write = 0;
}

/// <summary>
/// Answers the operator's file browser on the session's command channel: hello, roots, folder
/// listings (sent in chunks while they are read, so a cancel stops them), making a folder, and
/// the paths of a pull. Listings run off the command pump.
/// </summary>
internal sealed class FsBrowseServer
{
    const int Caps = FsBrowseProtocol.CapDestPath | FsBrowseProtocol.CapPullByPath | FsBrowseProtocol.CapMkdir;

    readonly Action<string> _send;
    readonly Action<string> _log;
    readonly Func<BrowseUserFolders> _folders;
    readonly Func<IEnumerable<FsEntry>> _roots;
    readonly ConcurrentDictionary<string, CancellationTokenSource> _listings = new();
    readonly Dictionary<string, List<string>> _pulls = new();

    public FsBrowseServer(Action<string> send, Action<string> log, Func<BrowseUserFolders> folders, Func<IEnumerable<FsEntry>> roots)
    {
        _send = send;
        _log = log;
        _folders = folders;
        _roots = roots;
    }

    /// <summary>Gets the paths of a pull once the operator has sent them all.</summary>
    public Action<IReadOnlyList<string>>? OnPullRequested { get; set; }

    public bool TryHandle(string cmd)
    {
        // Commands without the RC_FS_ prefix are left for other handlers. Every RC_FS_ command is
        // consumed, even an unknown one.
        if (!cmd.StartsWith("RC_FS_", StringComparison.Ordinal)) return false;
        var f = cmd.Split('|');
        switch (f[0])
        {
            case FsBrowseProtocol.CmdHello:
                var u = _folders();
                _send(string.Join('|', FsBrowseProtocol.RspCaps, FsBrowseProtocol.ProtocolVersion, Caps,
                    FsBrowseProtocol.Enc(u.UserName), FsBrowseProtocol.Enc(u.UserProfile), FsBrowseProtocol.Enc(u.Desktop),
                    FsBrowseProtocol.Enc(u.Documents), FsBrowseProtocol.Enc(u.Downloads)));
                return true;
            case FsBrowseProtocol.CmdRoots when f.Length >= 2:
                StartListing(f[1], null);
                return true;
            case FsBrowseProtocol.CmdLs when f.Length >= 3:
                // A path that does not decode becomes an empty one.
                StartListing(f[1], FsBrowseProtocol.Dec(f[2]) ?? "");
                return true;
            case FsBrowseProtocol.CmdCancel when f.Length >= 2:
                // A cancel can meet a listing that has just disposed its source; a disposed source
                // means it already ended.
                if (_listings.TryGetValue(f[1], out var cts)) try { cts.Cancel(); } catch (ObjectDisposedException) { }
                return true;
            case FsBrowseProtocol.CmdMkdir when f.Length >= 3:
                var (status, message) = Mkdir(FsBrowseProtocol.Dec(f[2]) ?? "");
                _send(string.Join('|', FsBrowseProtocol.RspOpResult, f[1], status, FsBrowseProtocol.Enc(message)));
                return true;
            case FsBrowseProtocol.CmdPull when f.Length >= 3:
                byte[] chunk;
                // A chunk that is not base64 becomes empty and goes to ParsePaths like any other.
                try { chunk = Convert.FromBase64String(f[2]); } catch (FormatException) { chunk = []; }
                var paths = FsBrowseProtocol.ParsePaths(chunk);
                if (paths == null) _log("[FS] a pull chunk could not be read — dropped.");
                else lock (_pulls) { if (_pulls.TryGetValue(f[1], out var list)) list.AddRange(paths); else _pulls[f[1]] = paths; }
                return true;
            case FsBrowseProtocol.CmdPullGo when f.Length >= 2:
                List<string>? asked;
                // The list is removed under the lock, so a late chunk for this id starts a new
                // pull.
                lock (_pulls) _pulls.Remove(f[1], out asked);
                // A go without any chunks hands on an empty list.
                OnPullRequested?.Invoke(Usable(asked ?? []));
                return true;
        }
        _log("[FS] '" + f[0] + "' is not a browse command this agent knows, or is missing its fields.");
        return true;
    }

    /// <summary>The asked paths that are full paths and exist; the rest are logged and dropped.</summary>
    List<string> Usable(List<string> asked)
    {
        var usable = new List<string>();
        foreach (var p in asked)
        {
            var full = PathSafety.NormalizeRooted(p);
            // Paths that are the same after normalizing are kept once.
            if (full != null && (File.Exists(full) || Directory.Exists(full))) { if (!usable.Contains(full)) usable.Add(full); }
            else _log("[FS] pull: '" + p + "' is not a full path that exists — left out.");
        }
        return usable;
    }

    static (string, string) Mkdir(string path)
    {
        var full = PathSafety.NormalizeRooted(path);
        if (full == null) return (FsBrowseProtocol.StatusDenied, "'" + path + "' is not a full path");
        if (Directory.Exists(full) || File.Exists(full)) return (FsBrowseProtocol.StatusError, "it already exists");
        // Requiring an existing parent keeps CreateDirectory from making a whole chain of folders.
        if (!Directory.Exists(Path.GetDirectoryName(full))) return (FsBrowseProtocol.StatusNotFound, "the folder it would go in does not exist");
        try { Directory.CreateDirectory(full); return (FsBrowseProtocol.StatusOk, ""); }
        catch (UnauthorizedAccessException ex) { return (FsBrowseProtocol.StatusDenied, ex.Message); }
        catch (IOException ex) { return (FsBrowseProtocol.StatusError, ex.Message); }
    }

    /// <summary>A listing of a folder, or of the roots when <paramref name="path"/> is null.</summary>
    void StartListing(string id, string? path)
    {
        var cts = new CancellationTokenSource();
        // A full table, or an id that is still running, is answered busy with a begin and an end,
        // like any other listing.
        if (_listings.Count >= FsBrowseProtocol.MaxConcurrentListings || !_listings.TryAdd(id, cts))
        {
            cts.Dispose();
            Begin(id, FsBrowseProtocol.StatusBusy, path, "too many listings at once");
            End(id, FsBrowseProtocol.StatusBusy, 0);
            return;
        }
        // Runs off the calling thread so the command pump can take a cancel in the meantime.
        _ = Task.Run(() =>
        {
            try { List(id, path, cts.Token); }
            catch (Exception ex) { _log("[FS] listing " + id + " failed: " + ex.Message); End(id, FsBrowseProtocol.StatusError, 0); }
            finally { _listings.TryRemove(id, out _); cts.Dispose(); }
        });
    }

    void List(string id, string? path, CancellationToken ct)
    {
        IEnumerator<FsEntry> entries;
        string resolved = "";
        // Roots are flagged EntryHasPath because they carry a full path.
        if (path == null)
            entries = _roots().Select(e => new FsEntry { Name = e.Name, FullPath = e.FullPath, Size = e.Size, ModifiedUnixMs = e.ModifiedUnixMs, Flags = (byte)(e.Flags | FsBrowseProtocol.EntryHasPath) }).GetEnumerator();
        else
        {
            var full = PathSafety.NormalizeRooted(path);
            string? status = null, message = "";
            if (full == null) (status, message) = (FsBrowseProtocol.StatusDenied, "'" + path + "' is not a full path");
            else if (!Directory.Exists(full)) (status, message) = (FsBrowseProtocol.StatusNotFound, "no such folder");
            entries = Enumerable.Empty<FsEntry>().GetEnumerator();
            if (status == null)
                try
                {
                    // The first read is the one that meets a folder it may not open.
                    var infos = new DirectoryInfo(full!).EnumerateFileSystemInfos().GetEnumerator();
                    var any = infos.MoveNext();
                    // The first entry, already read, is handed over, so Entries starts with it
                    // instead of reading again.
                    entries = Entries(infos, any);
                    resolved = full!;
                }
                catch (UnauthorizedAccessException ex) { (status, message) = (FsBrowseProtocol.StatusDenied, ex.Message); }
                catch (IOException ex) { (status, message) = (FsBrowseProtocol.StatusError, ex.Message); }
            // A listing that cannot open reports the path as asked, not as resolved.
            if (status != null) { Begin(id, status, path, message); End(id, status, 0); return; }
        }
        Begin(id, FsBrowseProtocol.StatusOk, resolved, "");
        var batch = new List<FsEntry>();
        int sent = 0;
        var end = FsBrowseProtocol.StatusOk;
        using (entries)
            while (true)
            {
                if (ct.IsCancellationRequested) { end = FsBrowseProtocol.StatusCancelled; break; }
                var more = entries.MoveNext();
                // The cap is checked before adding, so at most MaxEntriesPerListing entries are
                // sent; an entry past it marks the listing truncated.
                if (more && sent + batch.Count == FsBrowseProtocol.MaxEntriesPerListing) { end = FsBrowseProtocol.StatusTruncated; more = false; }
                if (more) batch.Add(entries.Current);
                // A batch goes out at 512 entries, or at the end with whatever is left. An empty
                // listing sends no chunk.
                if (batch.Count == 512 || (!more && batch.Count > 0))
                {
                    // PackEntries may fit only part of a batch into one chunk, so chunks are sent
                    // until all are packed. A cancel stops this midway, and sent counts only what
                    // went out.
                    for (int at = 0; at < batch.Count && !ct.IsCancellationRequested;)
                    {
                        var chunk = FsBrowseProtocol.PackEntries(batch, at, out var packed);
                        _send(FsBrowseProtocol.RspLsChunk + "|" + id + "|" + Convert.ToBase64String(chunk));
                        at += packed;
                        sent += packed;
                    }
                    batch.Clear();
                }
                if (!more) break;
            }
        End(id, end, sent);
    }

    static IEnumerator<FsEntry> Entries(IEnumerator<FileSystemInfo> infos, bool any)
    {
        // The directory enumerator is disposed when the listing ends, including an early stop.
        using (infos)
            for (var more = any; more; more = infos.MoveNext())
                yield return Entry(infos.Current);
    }

    static FsEntry Entry(FileSystemInfo info)
    {
        byte flags = info is DirectoryInfo ? FsBrowseProtocol.EntryDirectory : (byte)0;
        if (info.Name.StartsWith('.')) flags |= FsBrowseProtocol.EntryHidden;
        long size = 0, modified = 0;
        try
        {
            // A stat that fails marks only that entry as denied; the listing goes on.
            if (info.LinkTarget != null) flags |= FsBrowseProtocol.EntryReparse;
            if (info is FileInfo fi) size = fi.Length;
            modified = new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds();
            // Read-only means the owner's write bit is clear, not whether this process may write.
            if (!OperatingSystem.IsWindows() && (info.UnixFileMode & UnixFileMode.UserWrite) == 0) flags |= FsBrowseProtocol.EntryReadOnly;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { flags |= FsBrowseProtocol.EntryStatDenied; }
        return new FsEntry { Name = info.Name, Size = size, ModifiedUnixMs = modified, Flags = flags };
    }

    void Begin(string id, string status, string? resolved, string message)
        => _send(string.Join('|', FsBrowseProtocol.RspLsBegin, id, status, FsBrowseProtocol.Enc(resolved), FsBrowseProtocol.Enc(message)));

    void End(string id, string status, int count)
        => _send(string.Join('|', FsBrowseProtocol.RspLsEnd, id, status, count));

    /// <summary>Stops every listing and forgets half-sent pulls.</summary>
    public void Reset()
    {
        // This only cancels; each listing removes and disposes its own source when it stops.
        foreach (var cts in _listings.Values) try { cts.Cancel(); } catch (ObjectDisposedException) { }
        lock (_pulls) _pulls.Clear();
    }
}
