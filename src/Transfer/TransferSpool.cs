namespace PriviRen.RC.Transfer;

internal enum TransferDirection { OperatorToCustomer, CustomerToOperator }

/// <summary>
/// The files a send goes through, filled by a walk that may still be listing while the first
/// ones are already on their way. The sender reads them in the order they were added.
/// </summary>
internal sealed class TransferSpool
{
    readonly List<FileEntry> _files;
    readonly object _lock = new();
    TaskCompletionSource _changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    long _bytes;
    bool _complete;

    public TransferSpool(long expectedFiles, TransferDirection direction)
    {
        _files = new List<FileEntry>((int)Math.Clamp(expectedFiles, 0, 4096));
        Direction = direction;
    }

    /// <summary>Which way the files go; the sender's log lines say it.</summary>
    public TransferDirection Direction { get; }

    public int Count { get { lock (_lock) return _files.Count; } }

    public long DiscoveredBytes { get { lock (_lock) return _bytes; } }

    /// <summary>Why the walk stopped short; null while it runs or when it listed everything.</summary>
    public string? WalkFailure { get; private set; }

    public bool WalkComplete { get { lock (_lock) return _complete; } }

    public FileEntry this[int index] { get { lock (_lock) return _files[index]; } }

    public void Add(FileEntry f)
    {
        lock (_lock) { _files.Add(f); _bytes += f.Size; Wake(); }
    }

    /// <summary>The walk ended; <paramref name="failure"/> is null when it listed everything.</summary>
    public void CompleteWalk(string? failure)
    {
        lock (_lock) { WalkFailure = failure; _complete = true; Wake(); }
    }

    void Wake()
    {
        _changed.TrySetResult();
        _changed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>Returns once at least <paramref name="count"/> files are in, the walk has ended,
    /// or <paramref name="ct"/> is cancelled — never by throwing, so the caller reads Count.</summary>
    public async Task WaitForCountAsync(int count, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            Task changed;
            lock (_lock)
            {
                if (_files.Count >= count || _complete) return;
                changed = _changed.Task;
            }
            await changed.WaitAsync(ct).ContinueWith(_ => { }, TaskScheduler.Default).ConfigureAwait(false);
        }
    }
}

internal static class LongRunning
{
    /// <summary>Runs blocking work on a thread of its own, so the pool's threads are not held.</summary>
    public static Task Start(Action action, CancellationToken ct)
        => Task.Factory.StartNew(action, ct, TaskCreationOptions.LongRunning, TaskScheduler.Default);
}
