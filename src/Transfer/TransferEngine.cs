using System.Buffers.Binary;
using System.Text;
using PriviRen.RC.Direct;

namespace PriviRen.RC.Transfer;

/// <summary>
/// Moves files over one transfer channel; both ends run this same code. Inside the channel each
/// message is <c>[byte kind][int32 length][payload]</c>, numbers little-endian, text as
/// <see cref="BinaryWriter"/> strings.
/// Sender to receiver: Hello(flags, token), Manifest(files, bytes known so far), File(relative
/// path, size, modified) followed by exactly size bytes of Data, Done(files, bytes).
/// Receiver to sender: Accept, Ack(bytes written so far), Done once everything is saved.
/// Either way: Abort(reason).
/// </summary>
internal static class TransferEngine
{
    const byte MHello = 1, MManifest = 2, MFile = 3, MData = 4, MDone = 5, MAccept = 6, MAck = 7, MAbort = 8;

    /// <summary>Bytes the sender may have out before the receiver acknowledges them.</summary>
    const int Window = 4 << 20;
    const int AckEvery = 512 << 10;
    const int DataChunk = 60 << 10;
    const int MaxMessage = 1 << 20;

    /// <summary>How long the far end may be silent before the liveness check is asked.</summary>
    const int IdleMs = 20000;

    /// <summary>Sender flag: the transfer carries an update.</summary>
    public const int FlagUpdate = 128;

    /// <summary>Sender flag: the token names an explicit destination folder.</summary>
    public const int FlagDestination = 256;

    /// <summary>A transfer this side started, so there is no one to ask: accepted and said.</summary>
    public static Task<bool> AutoAcceptConsent(string who, int count, long bytes, Action<string> log)
    {
        log($"[XFER] {who}: {count:N0} file(s), {bytes:N0} B accepted without asking — the operator started this transfer.");
        return Task.FromResult(true);
    }

    /// <summary>
    /// Receives one transfer: the sender's Hello is put to <paramref name="refusal"/>, the save
    /// folder comes from <paramref name="resolveRoot"/> (or is <paramref name="saveDir"/>), each
    /// Manifest must leave <paramref name="minFreeBytes"/> free there, and the first is put to
    /// <paramref name="consent"/>. <paramref name="alive"/> is asked only when the far end has
    /// been silent for <see cref="IdleMs"/>, so a flowing transfer never depends on it. Returns the
    /// saved files' paths, or null with the reason given to <paramref name="onStopped"/>.
    /// </summary>
    public static async Task<List<string>?> ReceiveAsync(Stream rx, Stream tx, string saveDir,
        // a4, a7…a13, a18, a21, a22, a24…a26, a28: the other agents' callers use these.
        object? a4, Action<string> log, CancellationToken ct,
        object? a7, object? a8, object? a9, object? a10, object? a11, object? a12, object? a13,
        Func<int, string, string?>? refusal, Func<string, int, string>? resolveRoot, long minFreeBytes,
        Func<bool>? alive, object? a18, Action? onPeerAbort, Action<string>? onStopped, object? a21, object? a22,
        Func<int, long, Task<bool>>? consent, object? a24, object? a25, object? a26, Func<long>? queuedBytes, bool a28)
    {
        var saved = new List<string>();
        string? root = null, partial = null, stop = null;
        FileStream? output = null;
        long remaining = 0, written = 0, acked = 0, modified = 0;
        bool accepted = false;
        var heard = new long[] { Environment.TickCount64 };
        using var quit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The watchdog stops the read when the pin breaks, or when the far end is silent and the
        // liveness check says the link is gone.
        var watchdog = Task.Run(async () =>
        {
            while (stop == null)
            {
                try { await Task.Delay(250, quit.Token).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                if (DirectChannels.FilePinBroken) stop = "the transfer was stopped on this machine";
                else if (Environment.TickCount64 - Volatile.Read(ref heard[0]) >= IdleMs)
                {
                    bool up;
                    // A check that cannot answer counts as a link that is down.
                    try { up = alive?.Invoke() ?? true; } catch { up = false; }
                    if (up) Volatile.Write(ref heard[0], Environment.TickCount64);
                    else stop = $"the far end was silent for {IdleMs / 1000} s and the link is down";
                }
                if (stop != null) quit.Cancel();
            }
        });
        try
        {
            while (true)
            {
                var (kind, body) = await ReadAsync(rx, quit.Token).ConfigureAwait(false);
                Volatile.Write(ref heard[0], Environment.TickCount64);
                var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
                switch (kind)
                {
                    case 0:
                        throw new Stop("the far end closed the transfer before it was done", false);
                    case MHello:
                        var flags = r.ReadInt32();
                        var token = r.ReadString();
                        if (refusal?.Invoke(flags, token) is { } why) throw new Stop("refused: " + why, true);
                        root = resolveRoot?.Invoke(token, flags) ?? saveDir;
                        log("[XFER] receiving into " + root + ".");
                        break;
                    case MManifest when root != null:
                        var count = r.ReadInt32();
                        var bytes = r.ReadInt64();
                        if (!accepted && consent != null && !await consent(count, bytes).ConfigureAwait(false)) throw new Stop("declined on this machine", true);
                        var free = new DriveInfo(root).AvailableFreeSpace;
                        if (free - (bytes - written) < minFreeBytes)
                            throw new Stop($"{Gb(bytes - written)} more would leave less than {Gb(minFreeBytes)} free at {root} ({Gb(free)} free)", true);
                        if (!accepted) { accepted = true; Send(tx, MAccept); }
                        break;
                    case MFile when accepted && output == null:
                        var rel = r.ReadString();
                        remaining = r.ReadInt64();
                        modified = r.ReadInt64();
                        partial = Join(root!, rel) ?? throw new Stop("the path '" + rel + "' leaves the destination folder", true);
                        Directory.CreateDirectory(Path.GetDirectoryName(partial)!);
                        output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
                        break;
                    case MData when output != null && body.Length <= remaining:
                        await output.WriteAsync(body, quit.Token).ConfigureAwait(false);
                        remaining -= body.Length;
                        written += body.Length;
                        // The far end must keep to the window; what it sends past it only piles up here.
                        if (queuedBytes?.Invoke() > 4L * Window) throw new Stop("the far end sent past its window", true);
                        break;
                    case MDone when output == null:
                        Send(tx, MDone);
                        log($"[XFER] received {saved.Count:N0} file(s), {written:N0} B.");
                        return saved;
                    case MAbort:
                        var reason = r.ReadString();
                        onPeerAbort?.Invoke();
                        throw new Stop("the far end stopped it: " + reason, false);
                    default:
                        throw new Stop($"message {kind} came out of order", true);
                }
                if (output != null && remaining == 0)
                {
                    output.Dispose();
                    output = null;
                    if (modified > 0) File.SetLastWriteTimeUtc(partial!, DateTimeOffset.FromUnixTimeMilliseconds(modified).UtcDateTime);
                    saved.Add(partial!);
                    partial = null;
                }
                if (written - acked >= AckEvery || (kind == MData && output == null))
                {
                    acked = written;
                    Send(tx, MAck, w => w.Write(written));
                }
            }
        }
        catch (Exception ex) when (ex is Stop or OperationCanceledException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            var why = ex is Stop s ? s.Reason : stop ?? (ex is OperationCanceledException ? "the transfer was cancelled" : ex.Message);
            if (ex is not Stop { Tell: false }) TrySend(tx, MAbort, why);
            log("[XFER] receive stopped: " + why);
            onStopped?.Invoke(why);
            return null;
        }
        finally
        {
            quit.Cancel();
            await watchdog.ConfigureAwait(false);
            output?.Dispose();
            // A file cut off half way is not left behind looking whole.
            if (partial != null) try { File.Delete(partial); } catch { }
        }
    }

    /// <summary>
    /// Sends the files of <paramref name="files"/> as the walk adds them, keeping at most a window
    /// of bytes unacknowledged (and waiting while <paramref name="queuedBytes"/>, what the
    /// transport still holds, is over it). <paramref name="token"/> and
    /// <paramref name="senderFlags"/> go to the receiver's refusal and save-folder callbacks.
    /// True once the receiver says everything is saved.
    /// </summary>
    public static async Task<bool> SendAsync(Stream tx, Stream rx, TransferSpool files,
        // a4, a9…a23, a25, a27…a29: the other agents' callers use these.
        object? a4, Action<string> log, CancellationToken ct,
        string? token, int senderFlags, bool a9, bool a10, object? a11, object? a12, object? a13, object? a14,
        bool a15, bool a16, object? a17, object? a18, long a19, long a20, object? a21, object? a22, object? a23,
        int xferId, bool a25, Func<long>? queuedBytes, TransferSpool? a27, object? a28, object? a29)
    {
        var tag = "[XFER] #" + xferId;
        var state = new SendState();
        using var quit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var reader = Task.Run(() => HearReceiver(rx, state, quit.Token));
        async Task Until(Func<bool> done)
        {
            while (!done())
            {
                if (state.Why != null) throw new Stop(state.Why, false);
                if (DirectChannels.FilePinBroken) throw new Stop("the transfer was stopped on this machine", true);
                await state.Heard.WaitAsync(200, ct).ConfigureAwait(false);
            }
        }
        try
        {
            Send(tx, MHello, w => { w.Write(senderFlags); w.Write(token ?? ""); });
            var buf = new byte[DataChunk];
            long total = 0;
            int listed = -1, sent = 0;
            for (int i = 0; ; i++)
            {
                await files.WaitForCountAsync(i + 1, ct).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                // The receiver hears the totals whenever the walk has found more.
                if (files.Count != listed)
                {
                    listed = files.Count;
                    Send(tx, MManifest, w => { w.Write(listed); w.Write(files.DiscoveredBytes); });
                    if (i == 0) log($"{tag} sending {files.Direction}: {listed:N0} file(s) so far.");
                }
                await Until(() => state.Accepted).ConfigureAwait(false);
                if (files.Count <= i) break;
                var f = files[i];
                FileStream? input = null;
                try
                {
                    if (f.Size > 0) input = new FileStream(f.SourceFullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { log($"{tag} left out {f.SourceFullPath} — {ex.Message}"); continue; }
                using (input)
                {
                    var rel = Path.DirectorySeparatorChar == '/' ? f.RelativePath : f.RelativePath.Replace(Path.DirectorySeparatorChar, '/');
                    var modified = new DateTimeOffset(File.GetLastWriteTimeUtc(f.SourceFullPath)).ToUnixTimeMilliseconds();
                    Send(tx, MFile, w => { w.Write(rel); w.Write(f.Size); w.Write(modified); });
                    for (long left = f.Size; left > 0;)
                    {
                        await Until(() => total - Volatile.Read(ref state.Acked) < Window && (queuedBytes?.Invoke() ?? 0) < Window).ConfigureAwait(false);
                        var n = await input!.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)), ct).ConfigureAwait(false);
                        if (n == 0) throw new Stop(f.SourceFullPath + " got shorter while it was being sent", true);
                        Send(tx, MData, w => w.Write(buf, 0, n));
                        left -= n;
                        total += n;
                    }
                }
                sent++;
            }
            if (files.WalkFailure is { } failure) throw new Stop("the files could not all be listed: " + failure, true);
            Send(tx, MDone, w => { w.Write(sent); w.Write(total); });
            await Until(() => state.Done).ConfigureAwait(false);
            log($"{tag} the far end saved {sent:N0} file(s), {total:N0} B.");
            return true;
        }
        catch (Exception ex) when (ex is Stop or OperationCanceledException or IOException)
        {
            var why = ex is Stop s ? s.Reason : ex is OperationCanceledException ? "the transfer was cancelled" : ex.Message;
            if (ex is not Stop { Tell: false }) TrySend(tx, MAbort, why);
            log($"{tag} send stopped: {why}");
            return false;
        }
        finally
        {
            quit.Cancel();
            await reader.ConfigureAwait(false);
        }
    }

    sealed class SendState
    {
        public volatile bool Accepted, Done;
        public volatile string? Why;
        public long Acked;
        public readonly SemaphoreSlim Heard = new(0);
    }

    /// <summary>The sender's ear: the receiver's Accept, Acks, Done or Abort.</summary>
    static async Task HearReceiver(Stream rx, SendState state, CancellationToken ct)
    {
        try
        {
            while (!state.Done && state.Why == null)
            {
                var (kind, body) = await ReadAsync(rx, ct).ConfigureAwait(false);
                var r = new BinaryReader(new MemoryStream(body), Encoding.UTF8);
                switch (kind)
                {
                    case MAccept: state.Accepted = true; break;
                    case MAck: Volatile.Write(ref state.Acked, r.ReadInt64()); break;
                    case MDone: state.Done = true; break;
                    case MAbort: state.Why = "the far end stopped it: " + r.ReadString(); break;
                    case 0: state.Why = "the far end closed the transfer"; break;
                    default: state.Why = $"message {kind} came out of order"; break;
                }
                state.Heard.Release();
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) when (ex is IOException or InvalidDataException) { state.Why ??= ex.Message; }
        state.Heard.Release();
    }

    /// <summary>One message; kind 0 when the channel ended cleanly between messages.</summary>
    static async Task<(byte Kind, byte[] Body)> ReadAsync(Stream rx, CancellationToken ct)
    {
        var head = new byte[5];
        var got = await rx.ReadAtLeastAsync(head, 5, throwOnEndOfStream: false, ct).ConfigureAwait(false);
        if (got == 0) return (0, []);
        if (got < 5) throw new EndOfStreamException("the channel ended inside a message");
        var len = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(1));
        if (len < 0 || len > MaxMessage) throw new InvalidDataException($"a message of {len} B");
        var body = new byte[len];
        await rx.ReadExactlyAsync(body, ct).ConfigureAwait(false);
        return (head[0] == 0 ? (byte)255 : head[0], body);
    }

    /// <summary>Writes one message in one write, so a message is never split between packets.</summary>
    static void Send(Stream tx, byte kind, Action<BinaryWriter>? fill = null)
    {
        var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.UTF8, leaveOpen: true)) { w.Write(kind); w.Write(0); fill?.Invoke(w); }
        var b = ms.GetBuffer();
        BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(1), (int)ms.Length - 5);
        tx.Write(b, 0, (int)ms.Length);
    }

    static void TrySend(Stream tx, byte kind, string text)
    {
        try { Send(tx, kind, w => w.Write(text)); } catch (IOException) { }
    }

    /// <summary>The full path of a received file, or null when its relative path would leave
    /// <paramref name="root"/> (rooted, empty or dot segments).</summary>
    static string? Join(string root, string rel)
    {
        if (rel.Length == 0 || rel.Contains('\0') || rel.Split('/').Any(p => p is "" or "." or "..")) return null;
        var full = Path.GetFullPath(Path.Combine(root, rel));
        return full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    static string Gb(long bytes) => (bytes / (1024.0 * 1024 * 1024)).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " GB";

    /// <summary>A reason the transfer stops; <c>Tell</c> says the far end must hear it.</summary>
    sealed class Stop(string reason, bool tell) : Exception(reason)
    {
        public string Reason { get; } = reason;
        public bool Tell { get; } = tell;
    }
}
