namespace PriviRen.RC.Fs;

internal struct BrowseUserFolders
{
    public string UserName, UserProfile, Desktop, Documents, Downloads;
}

internal static class FsFlags
{
    public const byte Folder = FsBrowseProtocol.EntryDirectory;
    public const byte Write = 0;
}

internal sealed class FsBrowseServer
{
    public FsBrowseServer(Action<string> send, Action<string> log, Func<BrowseUserFolders> folders, Func<IEnumerable<FsEntry>> roots) => throw new NotImplementedException("issue 7");
    public Action<IReadOnlyList<string>>? OnPullRequested { get; set; }
    public bool TryHandle(string cmd) => throw new NotImplementedException("issue 7");
    public void Reset() => throw new NotImplementedException("issue 7");
}
