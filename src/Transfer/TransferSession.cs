using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Channels;

namespace PriviRen.RC.Transfer;

/// <summary>
/// The transfers of one session, carried in type-10 bodies. Each body is
/// <c>[int32 transfer id][byte message][payload]</c>: Open starts a channel the far side opened,
/// Data carries the channel's bytes, Close ends it (a UTF-8 reason in the payload means it was
/// dropped, not finished). At most one transfer of either direction runs at a time.
/// </summary>
internal sealed class TransferSession : IDisposable
{
    internal const byte MsgOpen = 1, MsgData = 2, MsgClose = 3;

    readonly Func<byte[], bool> _send;
    readonly Action<string> _log;
    readonly ConcurrentDictionary<int, TransferChannel> _channels = new();
    readonly SemaphoreSlim _one = new(1, 1);
    readonly CancellationTokenSource _cts = new();

    public TransferSession(Func<byte[], bool> send, Action<string> log)
    {
        _send = send;
        _log = log;
    }

    /// <summary>Runs a transfer the far side opened.</summary>
    public Func<TransferChannel, CancellationToken, Task>? ReceiveHandler { get; set; }

    /// <summary>Bytes that arrived and no channel has read yet.</summary>
    public long QueuedBytes => _channels.Values.Sum(c => c.Pipe.Queued);

    public bool IsFree => _one.CurrentCount > 0;

    public void PushInbound(byte[] payload)
    {
        if (payload.Length < 5) { _log("[XFER] a file packet of " + payload.Length + " byte(s) was too short — dropped."); return; }
        var id = BitConverter.ToInt32(payload, 0);
        var msg = payload[4];
        if (msg == MsgOpen) { Accept(id); return; }
        // A message for a channel already closed here is late, not wrong.
        if (!_channels.TryGetValue(id, out var ch)) return;
        if (msg == MsgData) ch.Pipe.Deliver(payload.AsMemory(5).ToArray());
        else if (msg == MsgClose) Drop(ch, payload.Length > 5 ? System.Text.Encoding.UTF8.GetString(payload, 5, payload.Length - 5) : null, tell: false);
    }

    void Accept(int id)
    {
        var handler = ReceiveHandler;
        if (handler == null || _cts.IsCancellationRequested || !_one.Wait(0))
        {
            Post(id, MsgClose, System.Text.Encoding.UTF8.GetBytes(handler == null ? "this end takes no transfers" : "another transfer is running"));
            return;
        }
        var ch = Open(id);
        _ = Task.Run(async () =>
        {
            try { await handler(ch, _cts.Token).ConfigureAwait(false); }
            catch (Exception ex) { _log("[XFER] receive #" + id + " threw: " + ex.Message); }
            finally { Drop(ch, null, tell: true); _one.Release(); }
        });
    }

    /// <summary>Opens a channel of our own and runs <paramref name="work"/> on it, waiting at most
    /// <paramref name="timeoutMs"/> for the running transfer to end; false when it did not.</summary>
    public async Task<bool> TryRunSendAsync(Func<TransferChannel, int, CancellationToken, Task> work, int timeoutMs)
    {
        try { if (!await _one.WaitAsync(timeoutMs, _cts.Token).ConfigureAwait(false)) return false; }
        catch (OperationCanceledException) { return false; }
        TransferChannel? ch = null;
        try
        {
            int id;
            // Both ends pick ids; random ones do not meet.
            do id = RandomNumberGenerator.GetInt32(1, int.MaxValue); while (_channels.ContainsKey(id));
            ch = Open(id);
            Post(id, MsgOpen, []);
            await work(ch, id, _cts.Token).ConfigureAwait(false);
        }
        finally
        {
            if (ch != null) Drop(ch, null, tell: true);
            _one.Release();
        }
        return true;
    }

    TransferChannel Open(int id)
    {
        var ch = new TransferChannel(new ChannelStream(this, id));
        _channels[id] = ch;
        return ch;
    }

    /// <summary>Ends a channel here; <paramref name="tell"/> says the far side must hear of it.</summary>
    void Drop(TransferChannel ch, string? why, bool tell)
    {
        if (!_channels.TryRemove(new KeyValuePair<int, TransferChannel>(ch.Pipe.Id, ch))) return;
        ch.Pipe.End(why);
        if (tell) Post(ch.Pipe.Id, MsgClose, []);
    }

    internal bool Post(int id, byte msg, ReadOnlySpan<byte> payload)
    {
        var body = new byte[5 + payload.Length];
        BitConverter.TryWriteBytes(body, id);
        body[4] = msg;
        payload.CopyTo(body.AsSpan(5));
        return _send(body);
    }

    public void Dispose()
    {
        _cts.Cancel();
        foreach (var ch in _channels.Values) { _channels.TryRemove(ch.Pipe.Id, out _); ch.Pipe.End("the session ended"); }
    }
}

/// <summary>One transfer's two-way byte stream inside the session.</summary>
internal sealed class TransferChannel
{
    internal TransferChannel(ChannelStream pipe) => Pipe = pipe;

    internal ChannelStream Pipe { get; }
    public Stream Rx => Pipe;
    public Stream Tx => Pipe;
    public bool IsDisposed => Pipe.Ended;
}

/// <summary>Reads what the far side sent on a channel and writes Data messages to it.</summary>
internal sealed class ChannelStream : Stream
{
    const int MaxData = 64 * 1024;

    readonly TransferSession _session;
    readonly Channel<byte[]> _in = System.Threading.Channels.Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    byte[] _cur = [];
    int _pos;
    long _queued;
    volatile string? _why;
    volatile bool _ended;

    public ChannelStream(TransferSession session, int id) { _session = session; Id = id; }

    public int Id { get; }
    public bool Ended => _ended;
    public long Queued => Interlocked.Read(ref _queued);

    internal void Deliver(byte[] data)
    {
        Interlocked.Add(ref _queued, data.Length);
        _in.Writer.TryWrite(data);
    }

    /// <summary>No more will come; a reason makes reads past the end fail with it.</summary>
    internal void End(string? why)
    {
        _why ??= why;
        _ended = true;
        _in.Writer.TryComplete();
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        while (_pos == _cur.Length)
        {
            if (!await _in.Reader.WaitToReadAsync(ct).ConfigureAwait(false))
                return _why == null ? 0 : throw new IOException(_why);
            if (_in.Reader.TryRead(out var next)) { _cur = next; _pos = 0; }
        }
        var n = Math.Min(buffer.Length, _cur.Length - _pos);
        _cur.AsMemory(_pos, n).CopyTo(buffer);
        _pos += n;
        Interlocked.Add(ref _queued, -n);
        return n;
    }

    public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Write(byte[] buffer, int offset, int count)
    {
        for (int at = 0; at < count; at += MaxData)
        {
            if (_ended) throw new IOException(_why ?? "the transfer channel is closed");
            if (!_session.Post(Id, TransferSession.MsgData, buffer.AsSpan(offset + at, Math.Min(MaxData, count - at))))
                throw new IOException("the session stream is gone");
        }
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) { Write(buffer, offset, count); return Task.CompletedTask; }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
}
