using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DDClient;
using PriviRen.RC;
using PriviRen.RC.DDClientLinux.Host;
using PriviRen.RC.Shared;

namespace DDClientLinux.Tests;

/// <summary>The broker connection: --connect against a TLS server here, and the protocol behind TLS
/// with a broker played over a loopback socket.</summary>
public class BrokerConnectionTests
{
    /// <summary>
    /// Company id that Stores writes into the trust file's Blocked list; requests from it are
    /// declined without asking.
    /// </summary>
    const string Blocked = "co-blocked";

    /// <summary>
    /// Runs before any test here reaches MachineIdentityStore. A STATE_DIRECTORY already set by the
    /// environment is kept.
    /// </summary>
    static BrokerConnectionTests()
    {
        // The identity key goes to a folder of the test run's own.
        if (Environment.GetEnvironmentVariable("STATE_DIRECTORY") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("STATE_DIRECTORY", Directory.CreateTempSubdirectory("ddmms-state-").FullName);
    }

    [Fact]
    public void ConnectRefusesAnUnpinnedBrokerRetriesAfterTheSpreadWaitAndStopsOnSigint()
    {
        // The certificate is valid one day either side of now, so its dates are not what the agent
        // objects to; the test expects the pin mismatch message.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var accepted = new ConcurrentQueue<long>();
        var server = new Thread(() =>
        {
            try
            {
                while (true)
                {
                    // Stamped before the handshake, so the gap between the first two accepts is
                    // the agent's wait plus its connect time.
                    using var c = listener.AcceptTcpClient();
                    accepted.Enqueue(Stopwatch.GetTimestamp());
                    // A handshake the agent leaves hanging times out after 5 s, so the loop is
                    // free for the next try.
                    c.ReceiveTimeout = 5000;
                    using var tls = new SslStream(c.GetStream());
                    // The agent drops the link on a pin mismatch, so failed handshakes are
                    // expected; they are swallowed so the loop keeps accepting.
                    try { tls.AuthenticateAsServer(cert); } catch (Exception e) when (e is IOException or System.Security.Authentication.AuthenticationException) { }
                }
            }
            catch (SocketException) { }   // the listener stopped
        }) { IsBackground = true };
        server.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        using var settings = Settings($"Host=127.0.0.1\nPort={port}\n");
        var psi = Exe.Info("--connect");
        // The child gets its own state folder, so its identity key is kept apart from this test
        // process's key.
        psi.Environment["STATE_DIRECTORY"] = Directory.CreateTempSubdirectory("ddmms-exe-").FullName;
        psi.Environment["LOGS_DIRECTORY"] = psi.Environment["STATE_DIRECTORY"];
        var output = new StringBuilder();
        using var p = Process.Start(psi)!;
        // Both events can fire on different threads, so both append under the builder's lock, the
        // same lock Text reads under.
        p.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        try
        {
            // The first wait is the 5 s step moved by up to half: at most 7.5 s.
            var deadline = Stopwatch.StartNew();
            while (accepted.Count < 2 && deadline.ElapsedMilliseconds < 15000) Thread.Sleep(50);
            // Two accepts means the first try and one retry after the wait.
            Assert.True(accepted.Count >= 2, Text(output));
            // SIGINT exercises the agent's orderly stop; Process.Kill would send SIGKILL, and the
            // agent would not print its disconnect line.
            Process.Start("kill", ["-INT", p.Id.ToString()])!.WaitForExit();
            Assert.True(p.WaitForExit(5000), Text(output));
            // Without a timeout, WaitForExit also waits for the redirected output to drain, so the
            // text below is complete.
            p.WaitForExit();
            var text = Text(output);
            // A SIGINT stop counts as a clean exit.
            Assert.Equal(0, p.ExitCode);
            Assert.Contains($"TLS PIN MISMATCH — broker key {BrokerPin.Of(cert)}", text);
            var wait = Regex.Match(text, @"Next try in (\d+\.\d) s \(the 5 s step");
            Assert.True(wait.Success, text);
            var said = double.Parse(wait.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            // 5 s moved by up to half: 2.5 to 7.5 s.
            Assert.InRange(said, 2.5, 7.5);
            var a = accepted.ToArray();
            var waited = Stopwatch.GetElapsedTime(a[0], a[1]).TotalSeconds;
            // The measured gap may come up to 0.2 s under the printed figure and up to 3 s over
            // it, which leaves room for connect and handshake time.
            Assert.InRange(waited, said - 0.2, said + 3);
            Assert.DoesNotContain("Connected to the broker", text);
            Assert.Contains("Disconnected from the broker.", text);
        }
        finally
        {
            // Only after an early assertion failure; Kill(true) also ends any children.
            if (!p.HasExited) p.Kill(true);
            // Stopping the listener makes AcceptTcpClient throw SocketException, which ends the
            // server thread before the Join.
            listener.Stop();
            server.Join(5000);
        }
    }

    [Fact]
    public void NoSettingsFileOrNoUsablePortMeansNoBroker()
    {
        var lines = new List<string>();
        // No file at all for this scope. The file is restored when the scope ends.
        using (Settings(null))
        {
            DDMMSConfig.Load(lines.Add);
            // Start with no host configured must not open a link.
            DDMMSConnection.Start(lines.Add);
            Assert.Null(DDMMSConfig.Host);
            Assert.False(DDMMSConnection.IsConnected);
        }
        // A Port= value that is not a number leaves the broker unconfigured even though a Host is
        // given.
        using (Settings("# the broker\nHost=broker.example\nPort=none\n"))
        {
            DDMMSConfig.Load(lines.Add);
            Assert.Null(DDMMSConfig.Host);
        }
        // Spaces around keys and values are trimmed.
        using (Settings(" Host = broker.example \nPort=4443\n"))
        {
            DDMMSConfig.Load(lines.Add);
            Assert.Equal(("broker.example", 4443), (DDMMSConfig.Host, DDMMSConfig.Port));
        }
        // All three loads logged into one list, so every message is checked here.
        var said = string.Join("\n", lines);
        Assert.Contains("No /etc/priviren-rc/ddmms.conf — no broker is configured", said);
        Assert.Contains("No broker configured — not connecting.", said);
        Assert.Contains("no usable Port= line (found 'none')", said);
        Assert.Contains("Broker broker.example:4443", said);
    }

    [Fact]
    public void WelcomeAndTempCodeReachWhatConnectPrints()
    {
        var ids = new List<string>();
        var codes = new List<string>();
        Action<string> onId = ids.Add, onCode = codes.Add;
        DDMMSConnection.IdAssigned += onId;
        HeadlessContext.TempCodeChanged += onCode;
        try
        {
            using var b = new Broker();
            Assert.True(DDMMSConnection.IsConnected);
            // The MACHINE-SIG values must be stored exactly as received, as the check below shows.
            b.Say("WELCOME;Id=123 456 789;MACHINE-SIG=c2ln;MACHINE-SIG-ROLE=cm9sZQ==");
            b.Say("TEMP-CODE;Code=Ab12Cd34");
            // Both messages have been handled once Sync returns, so the lists can be checked.
            b.Sync();
            Assert.Equal(["123 456 789"], ids);
            Assert.Equal(["Ab12Cd34"], codes);
            var me = MachineIdentityStore.LoadOrCreate(_ => { });
            Assert.Equal(("c2ln", "cm9sZQ=="), (me.CaSig, me.CaSigRole));
        }
        finally
        {
            DDMMSConnection.IdAssigned -= onId;
            HeadlessContext.TempCodeChanged -= onCode;
        }
        // Disposing the Broker closes the link, and the agent must then report itself
        // disconnected.
        Assert.False(DDMMSConnection.IsConnected);
    }

    [Fact]
    public void HelloCarriesTheMachineValuesReadAfreshOnEveryLink()
    {
        Dictionary<string, string> first, second;
        // The first link has no unattended password held. The second link holds one, and its HELLO
        // must show the new values.
        using (new Stores())
        using (var b = new Broker()) first = b.HelloFields();
        using (new Stores(new("c2FsdA==", "aGFzaA==", 600000)))
        using (var b = new Broker()) second = b.HelloFields();

        Assert.Equal(LogUpload.MachineId(), first["Machine"]);
        Assert.Equal(MachineIdentityStore.LoadOrCreate(_ => { }).PubSpkiB64, first["Key"]);
        var bundle = VersionCompare.ParseBundle(Encoding.UTF8.GetString(Convert.FromBase64String(first["Versions"])));
        Assert.Equal(BuildInfo.Version() + "+" + BuildInfo.Commit(), bundle.ByModule[RcModules.AgentLinux]);
        Assert.Equal(BuildInfo.Os(), first["Os"]);
        Assert.Equal(("0", "1", "8", "alnum"), (first["DirectLane"], first["TempPw"], first["TempPwLength"], first["TempPwSet"]));
        // With nothing held: empty salt and hash, zero iterations.
        Assert.Equal(("", "", "0"), (first["UnattendedSalt"], first["UnattendedHash"], first["UnattendedIterations"]));
        Assert.Equal(("c2FsdA==", "aGFzaA==", "600000"), (second["UnattendedSalt"], second["UnattendedHash"], second["UnattendedIterations"]));
        // The identity key stays the same across links; only the store values are read again.
        Assert.Equal(first["Key"], second["Key"]);
    }

    [Fact]
    public void AConnectRequestIsPutToTheCustomerAndTheAnswerGoesBack()
    {
        using var stores = new Stores();
        var company = "co-42";
        var asked = new List<(string Token, Dictionary<string, string> Fields)>();
        // Captures the question instead of showing it.
        HeadlessContext.ConsentUi = (t, f) => asked.Add((t, f));
        try
        {
            using var b = new Broker();
            // The company name holds ';' and '=', which must survive the ;-separated line; Request
            // base64-encodes every field.
            b.Say(Request("t1", company, "Acme; Desk=2"));
            b.Sync();
            var (token, fields) = Assert.Single(asked);
            Assert.Equal("t1", token);
            Assert.Equal(("Acme; Desk=2", company, "+1 555 0100"), (fields["COMPANY"], fields["COMPANYID"], fields["PHONE"]));
            // What the service does with the Accept box's answer, "trust this company" ticked.
            DDMMSConnection.SendConsentAction("accept", true);
            // The answer carries the token of the request that was asked.
            Assert.Equal("CONSENT;Token=t1;Answer=accept", b.Read());
            Assert.True(HeadlessContext.IsTrustedCompany(company));

            // Trusted now: accepted without asking.
            b.Say(Request("t2", company, "Acme"));
            Assert.Equal("CONSENT;Token=t2;Answer=accept", b.Read());
            // Still one entry: the second request never reached ConsentUi.
            Assert.Single(asked);
        }
        finally { HeadlessContext.ConsentUi = null; }
    }

    [Fact]
    public void WithdrawnBlockedAndUnaskableRequests()
    {
        using var stores = new Stores();
        var dismissed = 0;
        var stdin = Console.In;
        // Does nothing, so the request stays pending until it is withdrawn.
        HeadlessContext.ConsentUi = (_, _) => { };
        HeadlessContext.DismissConsentUi = () => dismissed++;
        try
        {
            using var b = new Broker();
            // Withdrawn: the question leaves the screen and a late answer goes nowhere.
            b.Say(Request("w1", "co-1", "Acme"));
            b.Say("CONNECT-WITHDRAWN;Token=w1");
            b.Sync();
            Assert.Equal(1, dismissed);
            // There is no pending request now, so nothing may be sent; the Read at b1 would
            // otherwise return a CONSENT for w1 first.
            DDMMSConnection.SendConsentAction("accept", false);
            b.Sync();
            Assert.Contains(b.Log, l => l.Contains("no connect request waiting"));

            // Blocked: declined without asking.
            b.Say(Request("b1", Blocked, "Acme"));
            Assert.Equal("CONSENT;Token=b1;Answer=decline", b.Read());

            // No helper: with no terminal (CI's input is none) declined; from a terminal, asked
            // there, the typed answer read through Console.In.
            HeadlessContext.ConsentUi = null;
            // SetIn replaces only the reader. Console.IsInputRedirected still reports the runner's
            // real stdin, and that decides which answer is expected.
            Console.SetIn(new StringReader("y\n"));
            b.Say(Request("n1", "co-2", "Acme"));
            Assert.Equal($"CONSENT;Token=n1;Answer={(Console.IsInputRedirected ? "decline" : "accept")}", b.Read());
        }
        finally
        {
            HeadlessContext.ConsentUi = null;
            HeadlessContext.DismissConsentUi = null;
            Console.SetIn(stdin);
        }
    }

    [Fact]
    public void AGrantStartsTheSessionTowardTheGivenHostAndPort()
    {
        var hop = new TcpListener(IPAddress.Loopback, 0);
        hop.Start();
        try
        {
            // The agent must send exactly these 32 bytes first on the hop it opens.
            var token = RandomNumberGenerator.GetBytes(32);
            using var b = new Broker();
            b.Say($"SESSION-GRANT;Host=127.0.0.1;Port={((IPEndPoint)hop.LocalEndpoint).Port};Token={Convert.ToBase64String(token)}");
            // 10,000,000 µs = 10 s. Waiting for a pending connection before accepting lets a
            // failure report the log instead of blocking.
            Assert.True(hop.Server.Poll(10_000_000, SelectMode.SelectRead), string.Join("\n", b.Log));
            using var session = hop.AcceptTcpClient();
            var got = new byte[32];
            session.GetStream().ReadExactly(got);
            Assert.Equal(token, got);
        }
        finally { hop.Stop(); }
    }

    [Fact]
    public void ALogRequestIsDeclinedAndAnUpdateOfferOnlyLogged()
    {
        using var b = new Broker();
        b.Say("LOG-REQUEST;Request=req-7;Note=" + B64("why is it slow"));
        // Declined at once; no consent is asked.
        Assert.Equal("LOG-ANSWER;Request=req-7;Answer=declined", b.Read());
        b.Say("UPDATE-OFFER;Release=stable;Version=2027.1.0;Size=80MB;Emergency=0");
        b.Sync();
        // The update offer gets no reply, so Sync is needed before the log is checked.
        Assert.Contains(b.Log, l => l.Contains("offered update stable (2027.1.0). Ignored"));
    }

    [Fact]
    public void ARenameReachesTheTrustStore()
    {
        using var stores = new Stores();
        const string from = "co-old", to = "co-new";
        HeadlessContext.AddTrustedCompany(from, "Old Name");
        using var b = new Broker();
        // The name contains ';' and is base64-encoded, so it must arrive whole.
        b.Say($"COMPANY-RENAMED;From={from};To={to};Name={B64("New; Name")}");
        b.Sync();
        Assert.False(HeadlessContext.IsTrustedCompany(from));
        Assert.True(HeadlessContext.IsTrustedCompany(to));
        Assert.Contains(b.Log, l => l.Contains("New; Name"));
    }

    /// <summary>
    /// Every field value is base64, so ';' and '=' inside a value cannot split the line.
    /// </summary>
    static string Request(string token, string companyId, string company) =>
        $"CONNECT-REQUEST;Token={token};COMPANY={B64(company)};COMPANYID={B64(companyId)};STARS={B64("4")};" +
        $"HALO={B64("1")};PHONE={B64("+1 555 0100")};LOCATION={B64("Leeds")}";

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    static string Text(StringBuilder sb) { lock (sb) return sb.ToString(); }

    /// <summary>Writes (or, with null, removes) the broker settings, and puts back what was there.</summary>
    static IDisposable Settings(string? text)
    {
        // The previous file is kept as bytes so it can be restored exactly.
        var saved = File.Exists(DDMMSConfig.FilePath) ? File.ReadAllBytes(DDMMSConfig.FilePath) : null;
        // The folder is removed afterwards only if this call created it.
        var madeDir = !Directory.Exists(Path.GetDirectoryName(DDMMSConfig.FilePath));
        // With null and no file present, nothing changes.
        if (text is null) { if (saved is not null) File.Delete(DDMMSConfig.FilePath); }
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DDMMSConfig.FilePath)!);
            File.WriteAllText(DDMMSConfig.FilePath, text);
        }
        return new Restore(() =>
        {
            if (saved is not null) File.WriteAllBytes(DDMMSConfig.FilePath, saved);
            else if (File.Exists(DDMMSConfig.FilePath)) File.Delete(DDMMSConfig.FilePath);
            if (madeDir && Directory.Exists(Path.GetDirectoryName(DDMMSConfig.FilePath))) Directory.Delete(Path.GetDirectoryName(DDMMSConfig.FilePath)!, true);
        });
    }

    sealed class Restore(Action undo) : IDisposable { public void Dispose() => undo(); }

    /// <summary>HeadlessContext keeps one trust store and one unattended store a process; for one
    /// test, fresh ones over a folder of its own, with <see cref="Blocked"/> blocked in the file and
    /// the given password hash held.</summary>
    sealed class Stores : IDisposable
    {
        /// <summary>
        /// Private static fields. If either is renamed, GetField gives null and the first Stores
        /// fails.
        /// </summary>
        static readonly FieldInfo[] Fields = new[] { "s_trust", "s_unattended" }
            .Select(n => typeof(HeadlessContext).GetField(n, BindingFlags.NonPublic | BindingFlags.Static)!).ToArray();
        /// <summary>
        /// Field initializers run before the constructor body, so these are the stores in place
        /// before the swap.
        /// </summary>
        readonly object?[] _saved = Fields.Select(f => f.GetValue(null)).ToArray();
        readonly DirectoryInfo _dir = Directory.CreateTempSubdirectory("ddmms-stores-");

        public Stores(UnattendedStore.Held? held = null)
        {
            // Braces are doubled for the interpolated string: an empty Trusted list and one
            // Blocked id.
            File.WriteAllText(Path.Combine(_dir.FullName, "trust.json"), $"{{\"Trusted\":[],\"Blocked\":[\"{Blocked}\"]}}");
            // With no file, the store holds nothing, and HELLO shows empty values.
            if (held is not null) File.WriteAllText(Path.Combine(_dir.FullName, "unattended.json"), JsonSerializer.Serialize(held));
            Fields[0].SetValue(null, new CompanyTrustStore(_dir.FullName, _ => { }));
            Fields[1].SetValue(null, new UnattendedStore(_dir.FullName, _ => { }));
        }

        public void Dispose()
        {
            // Put back, so later tests see the process's own stores again.
            for (var i = 0; i < Fields.Length; i++) Fields[i].SetValue(null, _saved[i]);
            _dir.Delete(true);
        }
    }

    /// <summary>A broker played over a loopback socket; the agent's side runs the real protocol.</summary>
    internal sealed class Broker : IDisposable
    {
        public readonly ConcurrentQueue<string> Log = new();
        readonly TcpClient _agent = new(), _broker;
        readonly Thread _protocol;
        readonly StreamReader _in;
        readonly string _hello;

        public Broker()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // The listener queues the connection, so Connect returns before the accept.
            _agent.Connect((IPEndPoint)l.LocalEndpoint);
            _broker = l.AcceptTcpClient();
            // The one link is made; no further connections are taken.
            l.Stop();
            // A Read with no reply fails after 10 s instead of hanging the test.
            _broker.ReceiveTimeout = 10000;
            HeadlessContext.SetLog(Log.Enqueue);
            var stream = _agent.GetStream();
            _protocol = new Thread(() =>
            {
                // Exceptions go to the log, so a failing assertion message shows them.
                try { DDMMSConnection.RunProtocol(stream, Log.Enqueue); }
                catch (Exception e) { Log.Enqueue(e.ToString()); }
            }) { IsBackground = true };
            _protocol.Start();
            _in = new StreamReader(_broker.GetStream(), Encoding.UTF8);
            // HELLO is the first line on the link; tests start after it.
            _hello = Read();
            Assert.StartsWith("HELLO;", _hello);
        }

        public Dictionary<string, string> HelloFields() =>
            _hello.Split(';').Skip(1).ToDictionary(p => p[..p.IndexOf('=')], p => p[(p.IndexOf('=') + 1)..]);

        public void Say(string line) => _broker.GetStream().Write(Encoding.UTF8.GetBytes(line + "\n"));

        public string Read() => _in.ReadLine() ?? throw new EndOfStreamException("the agent closed the link");

        /// <summary>Every message said before has been handled once the keep-alive comes back.</summary>
        public void Sync()
        {
            Say("PING");
            Assert.Equal("PONG", Read());
        }

        public void Dispose()
        {
            // The broker end closes first so RunProtocol sees the end of the stream and returns.
            // Only then is the agent end disposed.
            _broker.Dispose();
            Assert.True(_protocol.Join(5000), "the protocol did not end with the link");
            _agent.Dispose();
        }
    }
}
