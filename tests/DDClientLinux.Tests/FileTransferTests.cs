using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DDClient;
using PriviRen.RC.DDClientLinux.Session;
using PriviRen.RC.DDClientLinux.Xfer;
using PriviRen.RC.Fs;
using PriviRen.RC.Shared;
using PriviRen.RC.Transfer;
using PriviRen.RC.Transport;
using PriviRen.RC.Wire;

namespace DDClientLinux.Tests;

/// <summary>
/// The agent's file transfers over a loopback session: LinuxFileTransfers on one end, the operator
/// played on the other with the same engine, packets framed as the session frames them.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class FileTransferTests : IDisposable
{
    /// <summary>
    /// One limit for every wait in these tests.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);
    readonly string _root = Directory.CreateTempSubdirectory("xfer-").FullName;
    readonly string? _oldHome = Environment.GetEnvironmentVariable("HOME");
    readonly string _home, _op;
    readonly TcpClient _agent;
    TcpClient _opc;
    readonly object _opLock = new();
    readonly LinuxFileTransfers _files;
    readonly TransferSession _session;
    readonly BlockingCollection<string> _commands = new();
    readonly ConcurrentQueue<string> _log = new();
    readonly ManualResetEventSlim _flowing = new(true);
    /// <summary>When it says so for a packet, the operator stops reading until _flowing is set.</summary>
    Func<byte, byte[], bool>? _holdAfter;

    public FileTransferTests()
    {
        _home = Dir(_root, "home");
        foreach (var d in new[] { "Desktop", "Documents", "Downloads" }) Dir(_home, d);
        _op = Dir(_root, "operator");
        // With no live display, the agent's user is this process's own, whose home follows HOME.
        Environment.SetEnvironmentVariable("HOME", _home);
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // Small buffers, so a sender the operator does not read from is held at once.
        _opc = new TcpClient { ReceiveBufferSize = 8192 };
        _opc.Connect((IPEndPoint)l.LocalEndpoint);
        _agent = l.AcceptTcpClient();
        _agent.SendBufferSize = 8192;
        l.Stop();
        _files = new LinuxFileTransfers(_log.Enqueue, new SessionTransport(() => _agent.GetStream(), new object(), _log.Enqueue));
        _session = new TransferSession(b => Send(10, b), _log.Enqueue);
        // Type 10 is transfer data; every other packet is command text. The agent's pump is never
        // held.
        Pump(_agent.GetStream(), (t, b) => { if (t == 10) _files.PushInbound(b); else _files.TryHandleCommand(Encoding.UTF8.GetString(b)); }, false);
        // Only the operator's pump can be held. Commands queue for Expect.
        Pump(_opc.GetStream(), (t, b) => { if (t == 10) _session.PushInbound(b); else _commands.Add(Encoding.UTF8.GetString(b)); }, true);
    }

    public void Dispose()
    {
        // Set first, so a held pump thread is not left waiting while the sockets close.
        _flowing.Set();
        _files.Dispose();
        _session.Dispose();
        _agent.Dispose();
        _opc.Dispose();
        // The next test must not start with a session still active.
        Until(() => !LinuxSession.IsActive);
        HeadlessContext.SetLog(_ => { });
        Environment.SetEnvironmentVariable("HOME", _oldHome);
        Directory.Delete(_root, true);
    }

    [Fact]
    public void HelloAndRootsGiveTheUsersFoldersAndTheMounts()
    {
        Cmd("RC_FS_HELLO");
        var caps = Expect("RC_FS_CAPS|").Split('|');
        // Fields 1 and 2 are compared raw. From field 3 on, values are encoded: user name, home,
        // then the three folders.
        Assert.Equal(new[] { "2", "7", Environment.UserName, _home, _home + "/Desktop", _home + "/Documents", _home + "/Downloads" },
            caps.Skip(1).Take(2).Concat(caps.Skip(3).Select(s => FsBrowseProtocol.Dec(s)!)));

        var (status, _, entries, _) = List("RC_FS_ROOTS|r1");
        Assert.Equal("ok", status);
        var paths = entries.Select(e => e.FullPath).ToList();
        Assert.Equal(new[] { _home, _home + "/Desktop", _home + "/Documents", _home + "/Downloads" }, paths.Take(4));
        Assert.Equal("Home (" + Environment.UserName + ")", entries[0].Name);
        // After the four home folders come the mounts, in the order TransferPaths parses them from
        // /proc/mounts.
        var mounts = TransferPaths.Mounts(File.ReadAllText("/proc/mounts")).Select(m => m.path).ToList();
        Assert.NotEmpty(mounts);
        Assert.Equal(mounts, paths.Skip(4));
        Assert.All(entries, e => Assert.True(e.IsDirectory));
    }

    [Fact]
    public void ListShowsAFolderAndMkdirMakesOne()
    {
        var dir = Dir(_home, "Documents/shown");
        File.WriteAllBytes(dir + "/a.txt", new byte[1234]);
        // Dot files are listed with IsHidden set, so the count is 3: a.txt, .secret and sub.
        File.WriteAllText(dir + "/.secret", "x");
        Dir(dir, "sub");
        // A fixed UTC time, compared as Unix milliseconds.
        var when = new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(dir + "/a.txt", when);

        // The trailing '/' is resolved away.
        var (status, resolved, entries, count) = List("RC_FS_LS|l1|" + FsBrowseProtocol.Enc(dir + "/"));
        Assert.Equal(("ok", dir, 3), (status, resolved, count));
        var byName = entries.ToDictionary(e => e.Name);
        Assert.Equal((1234L, new DateTimeOffset(when).ToUnixTimeMilliseconds(), false, false), (byName["a.txt"].Size, byName["a.txt"].ModifiedUnixMs, byName["a.txt"].IsDirectory, byName["a.txt"].IsHidden));
        Assert.True(byName[".secret"].IsHidden);
        Assert.True(byName["sub"].IsDirectory);

        Cmd("RC_FS_MKDIR|m1|" + FsBrowseProtocol.Enc(dir + "/made"));
        Assert.Equal("RC_FS_OP_RESULT|m1|ok|", Expect("RC_FS_OP_RESULT|"));
        Assert.True(Directory.Exists(dir + "/made"));
        // A missing parent gives notfound; parents are not created.
        Cmd("RC_FS_MKDIR|m2|" + FsBrowseProtocol.Enc(dir + "/gone/made"));
        Assert.StartsWith("RC_FS_OP_RESULT|m2|notfound|", Expect("RC_FS_OP_RESULT|"));
    }

    [Fact]
    public void ListingRulesCancelAndPathsThatAreNotFull()
    {
        // A listing cancelled while its chunks are held on the wire ends as cancelled, short.
        var big = Dir(_root, "big");
        // 4000 names of 66 characters each; the cancelled listing must end short of 4000.
        for (int i = 0; i < 4000; i++) File.WriteAllText($"{big}/{i:D5}-{new string('n', 60)}", "");
        // Hold once BEGIN reaches the operator. With 8 KB buffers, the agent's later chunks then
        // stall.
        _holdAfter = (t, b) => t == 9 && Encoding.UTF8.GetString(b).StartsWith("RC_FS_LS_BEGIN|c1|");
        Cmd("RC_FS_LS|c1|" + FsBrowseProtocol.Enc(big));
        Expect("RC_FS_LS_BEGIN|c1|ok|");
        Assert.True(_files.TryHandleCommand("RC_FS_CANCEL|c1"));
        _holdAfter = null;
        // Clear the hold before release, so the remaining chunks and END flow through.
        _flowing.Set();
        var end = Expect("RC_FS_LS_END|c1|").Split('|');
        Assert.Equal("cancelled", end[2]);
        Assert.InRange(int.Parse(end[3]), 0, 3999);

        // A path that is not a full one is outside every root: no listing, no folder, no pull.
        Cmd("RC_FS_LS|c2|" + FsBrowseProtocol.Enc("../../etc"));
        Assert.StartsWith("RC_FS_LS_BEGIN|c2|denied|", Expect("RC_FS_LS_BEGIN|c2|"));
        Assert.Equal("RC_FS_LS_END|c2|denied|0", Expect("RC_FS_LS_END|c2|"));
        Cmd("RC_FS_MKDIR|c3|" + FsBrowseProtocol.Enc("made"));
        Assert.StartsWith("RC_FS_OP_RESULT|c3|denied|", Expect("RC_FS_OP_RESULT|"));
        // A relative path packs to nothing to send, so the pull reports EMPTY.
        Pull("p0", "Documents");
        Assert.StartsWith("RC_PULL_NONE_WHY|EMPTY|", Expect("RC_PULL_NONE"));
    }

    [Fact]
    public async Task UploadLandsInTheUsersInboxIntact()
    {
        var sent = MakeFolder("photos");
        Assert.True(await Upload("job42", 0, sent));
        // Inbox layout: Downloads/IXRORIO Remote/<token>/<folder name>.
        var landed = Path.Combine(_home, "Downloads/IXRORIO Remote/job42/photos");
        AssertSame(sent, landed);
    }

    [Fact]
    public async Task UploadRulesUpdateDestinationAndFreeSpace()
    {
        var sent = MakeFolder("kit");
        var inbox = Path.Combine(_home, "Downloads/IXRORIO Remote");

        // An update is refused, and nothing lands.
        Assert.False(await Upload("upd", TransferEngine.FlagUpdate, sent));
        Assert.Contains(_log, l => l.Contains("refused: the Linux agent is not updated by file transfer"));
        Assert.False(Directory.Exists(Path.Combine(inbox, "upd/kit")));

        // An explicit destination that exists is used; one that is gone falls back to the inbox.
        var chosen = Dir(_home, "Desktop/here");
        Assert.True(await Upload(chosen, TransferEngine.FlagDestination, sent));
        AssertSame(sent, chosen + "/kit");
        // A missing destination falls back to a new job folder in the inbox; upd is excluded when
        // finding it.
        Assert.True(await Upload(chosen + "/gone", TransferEngine.FlagDestination, sent));
        var job = Assert.Single(Directory.GetDirectories(inbox), d => Path.GetFileName(d) != "upd");
        AssertSame(sent, job + "/kit");

        // A transfer that would leave less than 1 GB free is stopped before a byte is written.
        var huge = Path.Combine(Dir(_root, "huge"), "disk.img");
        // Sized to free space minus 512 MB: with 10 GB free, a 9.5 GB file, which would leave 0.5
        // GB. Max keeps the length at least 1.
        using (var fs = File.Create(huge)) fs.SetLength(Math.Max(1, new DriveInfo(_home).AvailableFreeSpace - (512L << 20)));
        Assert.False(await Upload("full", 0, huge));
        Assert.Contains(_log, l => l.Contains("less than 1 GB free"));
        // The job folder exists but stays empty.
        Assert.Empty(Directory.GetFiles(Path.Combine(inbox, "full")));
    }

    [Fact]
    public async Task PullSendsAFolderBackIntact()
    {
        var asked = MakeFolder("report");
        var received = OperatorReceives();
        Pull("p1", asked);
        // Three files: big.bin, empty and inner/note.txt.
        Assert.Equal(3, (await received.WaitAsync(Wait))!.Count);
        Assert.Equal("RC_FS_WALK_DONE|3", Expect("RC_FS_WALK_DONE|"));
        AssertSame(asked, Path.Combine(_op, "report"));
    }

    [Fact]
    public async Task PullRulesNothingAndBusy()
    {
        Pull("p2", Path.Combine(_home, "no-such-file"));
        Assert.StartsWith("RC_PULL_NONE_WHY|EMPTY|", Expect("RC_PULL_NONE"));
        // The reason comes first, then the plain RC_PULL_NONE.
        Assert.Equal("RC_PULL_NONE", Expect("RC_PULL_NONE"));

        // While the operator's upload holds the session, a pull is refused as busy.
        var gate = new TaskCompletionSource();
        // The Open goes out before this returns, so the agent reads it before the pull.
        var upload = _session.TryRunSendAsync((_, _, _) => gate.Task, 1000);
        Pull("p3", MakeFolder("busy"));
        Assert.StartsWith("RC_PULL_NONE_WHY|BUSY|", Expect("RC_PULL_NONE"));
        // Releasing the gate lets the held send finish.
        gate.SetResult();
        Assert.True(await upload.WaitAsync(Wait));
    }

    [Fact]
    public async Task PullCancelStopsASendMidway()
    {
        var dir = Dir(_root, "large");
        // 64 MB; only the first 1 MB is random, and the rest stays zero.
        var data = new byte[64 << 20];
        new Random(7).NextBytes(data.AsSpan(0, 1 << 20));
        File.WriteAllBytes(dir + "/big.bin", data);
        var received = OperatorReceives();
        // Hold on the first large transfer packet, so the send stops midway.
        _holdAfter = (t, b) => t == 10 && b.Length > 5 && b[4] == 2 && b.Length > 60000;
        Pull("p4", dir);
        // Continue only once the hold has taken effect.
        Until(() => !_flowing.IsSet);
        Cmd("RC_PULL_CANCEL");
        Until(() => _log.Any(l => l.Contains("The operator cancelled the pull")));
        _holdAfter = null;
        _flowing.Set();
        // A cancelled receive gives null.
        Assert.Null(await received.WaitAsync(Wait));
        Until(() => _log.Any(l => l.Contains("pull send stopped — the operator cancelled it")));
        // No partial file may be left behind.
        Assert.False(File.Exists(Path.Combine(_op, "large/big.bin")));
    }

    [Fact]
    public async Task UploadAndPullGoThroughARealSession()
    {
        // The agent's own session reads the packets now: type 10 to its transfers, RC_FS_ to its browser.
        _files.Dispose();
        _opc.Dispose();
        Until(() => !LinuxSession.IsActive);
        HeadlessContext.SetLog(_log.Enqueue);
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            var token = BridgeHop.NewToken();
            using var cts = new CancellationTokenSource(5000);
            var accept = BridgeHop.AcceptWithTokenAsync(listener, token, cts.Token);
            // The agent dials the listener and presents the token. AcceptWithTokenAsync gives back
            // the accepted client as Winner.
            Assert.True(HeadlessContext.TryAcceptDDMMSBridge("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, token));
            _opc = (await accept).Winner!;
        }
        var s = _opc.GetStream();
        var nonce = RandomNumberGenerator.GetBytes(16);
        s.Write(nonce);
        var answer = new byte[32];
        // The session answers the 16-byte nonce with 32 bytes, which must equal
        // LegacyLanAuth.Respond.
        s.ReadExactly(answer);
        Assert.Equal(LegacyLanAuth.Respond(nonce), answer);
        // Packets of other types are dropped here.
        Pump(s, (t, b) => { if (t == 10) _session.PushInbound(b); else if (t == 9) _commands.Add(Encoding.UTF8.GetString(b)); }, true);

        Cmd("RC_FS_HELLO");
        Assert.StartsWith("RC_FS_CAPS|2|7|", Expect("RC_FS_CAPS|"));
        var sent = MakeFolder("viasession");
        Assert.True(await Upload("sess", 0, sent));
        AssertSame(sent, Path.Combine(_home, "Downloads/IXRORIO Remote/sess/viasession"));
        var received = OperatorReceives();
        Pull("ps", sent);
        Assert.NotNull(await received.WaitAsync(Wait));
        AssertSame(sent, Path.Combine(_op, "viasession"));
        // Ends the session; the wait below confirms it.
        Cmd("RC_PEER_BYE");
        Until(() => !LinuxSession.IsActive);
    }

    // --- The operator's end ---------------------------------------------------------------

    async Task<bool> Upload(string token, int flags, string root)
    {
        var spool = new TransferSpool(0, TransferDirection.OperatorToCustomer);
        // A spool filled from a walk of root, then closed.
        foreach (var f in TransferWalk.Walk(new[] { root }, _ => { }, _ => { }, default)) spool.Add(f);
        spool.CompleteWalk(null);
        bool ok = false;
        var ends = ReceiveEnds();
        Assert.True(await _session.TryRunSendAsync(async (ch, id, ct) => ok = await TransferEngine.SendAsync(ch.Tx, ch.Rx, spool,
            null, _log.Enqueue, ct, token, flags, false, false, null, null, null, null, false, false, null, null, 0, 0, null, null, null,
            id, false, null, null, null, null), 5000).WaitAsync(Wait));
        // The agent's receive ends (and hands the files over) just after the sender hears Done.
        Until(() => ReceiveEnds() > ends);
        return ok;
    }

    /// <summary>How many receives LinuxFileTransfers has seen to their end.</summary>
    int ReceiveEnds() => _log.Count(l => l.StartsWith("[XFER] receive complete") || l.StartsWith("[XFER] receive ended without") || l.StartsWith("[XFER] receive stopped —"));

    Task<List<string>?> OperatorReceives()
    {
        var result = new TaskCompletionSource<List<string>?>();
        // Set before the pull, so the agent's send is received into _op.
        _session.ReceiveHandler = async (ch, ct) => result.TrySetResult(await TransferEngine.ReceiveAsync(ch.Rx, ch.Tx, _op,
            null, _log.Enqueue, ct, null, null, null, null, null, null, null, null, null, 0, null, null, null, null, null, null,
            null, null, null, null, null, false));
        return result.Task;
    }

    void Pull(string id, string path)
    {
        Cmd("RC_FS_PULL|" + id + "|" + Convert.ToBase64String(FsBrowseProtocol.PackPaths(new[] { path }, 0, out _)));
        // PULL names the paths; PULL_GO starts the send.
        Cmd("RC_FS_PULL_GO|" + id);
    }

    (string Status, string Resolved, List<FsEntry> Entries, int Count) List(string cmd)
    {
        var id = cmd.Split('|')[1];
        Cmd(cmd);
        var begin = Expect("RC_FS_LS_BEGIN|" + id + "|").Split('|');
        var entries = new List<FsEntry>();
        while (true)
        {
            var c = Expect("RC_FS_LS_");
            var f = c.Split('|');
            // BEGIN gives status and resolved path in fields 2 and 3; END gives the count in field
            // 3.
            if (f[0] == "RC_FS_LS_END") return (begin[2], FsBrowseProtocol.Dec(begin[3])!, entries, int.Parse(f[3]));
            entries.AddRange(FsBrowseProtocol.ParseEntries(Convert.FromBase64String(f[2]))!);
        }
    }

    void Cmd(string cmd) => Send(9, Encoding.UTF8.GetBytes(cmd));

    bool Send(byte type, byte[] body)
    {
        // Header and body of one packet must not interleave with another thread's send.
        lock (_opLock)
        {
            var s = _opc.GetStream();
            // 1 type byte, then a 4-byte length in machine byte order, matching Pump's ToInt32.
            s.Write([type, .. BitConverter.GetBytes(body.Length)]);
            s.Write(body);
        }
        return true;
    }

    string Expect(string prefix)
    {
        // Non-matching commands are discarded. Each take waits up to 20 s.
        while (_commands.TryTake(out var c, Wait))
            if (c.StartsWith(prefix, StringComparison.Ordinal)) return c;
        throw new TimeoutException("no " + prefix + " came; log:\n" + string.Join('\n', _log));
    }

    /// <summary>Reads [type][int32 length][body] packets until the socket closes.</summary>
    void Pump(NetworkStream s, Action<byte, byte[]> onPacket, bool holdable) => new Thread(() =>
    {
        try
        {
            var head = new byte[5];
            while (true)
            {
                // Checked before each read, so a held pump reads nothing more and the sender's
                // buffers fill.
                if (holdable) _flowing.Wait();
                s.ReadExactly(head);
                var body = new byte[BitConverter.ToInt32(head, 1)];
                s.ReadExactly(body);
                // Held before the packet is handed on, so the test never sees it before the hold.
                if (holdable && _holdAfter?.Invoke(head[0], body) == true) _flowing.Reset();
                onPacket(head[0], body);
            }
        }
        catch (Exception) { }
    }) { IsBackground = true }.Start();

    static void Until(Func<bool> what)
    {
        if (!Poll.Until(what, (int)Wait.TotalMilliseconds, 10)) throw new TimeoutException();
    }

    static string Dir(string parent, string name) => Directory.CreateDirectory(Path.Combine(parent, name)).FullName;

    /// <summary>A folder with a nested file, an empty one and one of 1.5 MB.</summary>
    string MakeFolder(string name)
    {
        var d = Dir(_root, "src-" + name + "/" + name);
        Dir(d, "inner");
        var big = new byte[1536 * 1024];
        // Seeded by the name's length, so each folder's data is repeatable.
        new Random(name.Length).NextBytes(big);
        File.WriteAllBytes(d + "/big.bin", big);
        File.WriteAllText(d + "/inner/note.txt", "hello " + name);
        File.WriteAllBytes(d + "/empty", []);
        return d;
    }

    static void AssertSame(string sent, string landed)
    {
        var files = Directory.GetFiles(sent, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(sent, f)).Order().ToList();
        Assert.Equal(files, Directory.GetFiles(landed, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(landed, f)).Order());
        foreach (var f in files) Assert.Equal(File.ReadAllBytes(Path.Combine(sent, f)), File.ReadAllBytes(Path.Combine(landed, f)));
    }
}
