namespace PriviRen.RC.Transfer;

internal sealed class TransferChannel
{
    public Stream Rx => throw new NotImplementedException("issue 7");
    public Stream Tx => throw new NotImplementedException("issue 7");
    public bool IsDisposed => throw new NotImplementedException("issue 7");
}

internal sealed class TransferSession : IDisposable
{
    public TransferSession(Func<byte[], bool> send, Action<string> log) => throw new NotImplementedException("issue 7");
    public Func<TransferChannel, CancellationToken, Task>? ReceiveHandler { get; set; }
    public long QueuedBytes => throw new NotImplementedException("issue 7");
    public bool IsFree => throw new NotImplementedException("issue 7");
    public void PushInbound(byte[] payload) => throw new NotImplementedException("issue 7");
    public Task<bool> TryRunSendAsync(Func<TransferChannel, int, CancellationToken, Task> work, int timeoutMs) => throw new NotImplementedException("issue 7");
    public void Dispose() => throw new NotImplementedException("issue 7");
}

internal enum TransferDirection { OperatorToCustomer, CustomerToOperator }

internal sealed class TransferSpool
{
    public TransferSpool(long expected, TransferDirection direction) => throw new NotImplementedException("issue 7");
    public int Count => throw new NotImplementedException("issue 7");
    public long DiscoveredBytes => throw new NotImplementedException("issue 7");
    public void Add(FileEntry f) => throw new NotImplementedException("issue 7");
    public void CompleteWalk(string? failure) => throw new NotImplementedException("issue 7");
    public Task WaitForCountAsync(int count, CancellationToken ct) => throw new NotImplementedException("issue 7");
}

internal static class LongRunning
{
    public static Task Start(Action action, CancellationToken ct) => throw new NotImplementedException("issue 7");
}

internal sealed record WalkSkip(string Path, bool IsFolder, string Reason);

internal static class TransferWalk
{
    public static IEnumerable<FileEntry> Walk(IReadOnlyList<string> roots, Action<int> onProgress, Action<WalkSkip> onSkip, CancellationToken ct) => throw new NotImplementedException("issue 7");
}

internal static class PathSafety
{
    public static string? NormalizeRooted(string path) => throw new NotImplementedException("issue 7");
}

internal static class TransferEngine
{
    public static Task<bool> AutoAcceptConsent(string who, int count, long bytes, Action<string> log) => throw new NotImplementedException("issue 7");

    public static Task<List<string>?> ReceiveAsync(Stream rx, Stream tx, string saveDir,
        object? a4, Action<string> log, CancellationToken ct,
        object? a7, object? a8, object? a9, object? a10, object? a11, object? a12, object? a13,
        Func<int, string?, string?> refusal, Func<string, int, string> resolveRoot, long minFreeBytes,
        Func<bool> alive, object? a18, Action onPeerAbort, Action<string> onStopped, object? a21, object? a22,
        Func<int, long, Task<bool>> consent, object? a24, object? a25, object? a26, Func<long> queuedBytes, bool a28)
        => throw new NotImplementedException("issue 7");

    public static Task<bool> SendAsync(Stream tx, Stream rx, TransferSpool files,
        object? a4, Action<string> log, CancellationToken ct,
        object? a7, long a8, bool a9, bool a10, object? a11, object? a12, object? a13, object? a14,
        bool a15, bool a16, object? a17, object? a18, long a19, long a20, object? a21, object? a22, object? a23,
        int xferId, bool a25, Func<long> queuedBytes, TransferSpool spool, object? a28, object? a29)
        => throw new NotImplementedException("issue 7");
}
