namespace PriviRen.RC.Transfer;

/// <summary>Something the walk left out, and why.</summary>
internal sealed record WalkSkip(string Path, bool IsFolder, string Reason);

internal static class TransferWalk
{
    /// <summary>
    /// The regular files under <paramref name="roots"/>, found lazily. Each file's relative path
    /// starts at its root's name, so a folder arrives as itself. Links to folders are not followed.
    /// A pipe or device reports size 0, and the sender never opens a file of size 0, so none can
    /// hold a send.
    /// </summary>
    public static IEnumerable<FileEntry> Walk(IReadOnlyList<string> roots, Action<int> onProgress, Action<WalkSkip> onSkip, CancellationToken ct)
    {
        int found = 0;
        foreach (var root in roots)
        {
            var top = root.Length > 1 ? root.TrimEnd('/') : root;
            var parent = Path.GetDirectoryName(top) ?? top;
            FileSystemInfo first = Directory.Exists(top) ? new DirectoryInfo(top) : new FileInfo(top);
            if (!first.Exists) { onSkip(new WalkSkip(top, false, "it does not exist")); continue; }
            var pending = new Stack<FileSystemInfo>();
            pending.Push(first);
            while (pending.Count > 0)
            {
                ct.ThrowIfCancellationRequested();
                var item = pending.Pop();
                if (item is DirectoryInfo dir)
                {
                    if (dir.LinkTarget != null && item != first) { onSkip(new WalkSkip(dir.FullName, true, "a link to a folder is not followed")); continue; }
                    FileSystemInfo[] inside;
                    try { inside = dir.GetFileSystemInfos(); }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { onSkip(new WalkSkip(dir.FullName, true, ex.Message)); continue; }
                    // Pushed in reverse, so names come out in the order they were read.
                    for (int i = inside.Length - 1; i >= 0; i--) pending.Push(inside[i]);
                    continue;
                }
                var file = (FileInfo)item;
                long size;
                try { size = file.Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { onSkip(new WalkSkip(file.FullName, false, ex.Message)); continue; }
                onProgress(++found);
                yield return new FileEntry { RelativePath = Path.GetRelativePath(parent, file.FullName), SourceFullPath = file.FullName, Size = size };
            }
        }
    }
}

internal static class PathSafety
{
    /// <summary>The absolute, normalised form of a path the far side named; null for anything
    /// that is not a full path (relative, empty, with a NUL).</summary>
    public static string? NormalizeRooted(string path)
    {
        if (string.IsNullOrEmpty(path) || path[0] != '/' || path.Contains('\0')) return null;
        var full = Path.GetFullPath(path);
        return full.Length > 1 ? full.TrimEnd('/') : full;
    }
}
