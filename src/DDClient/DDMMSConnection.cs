using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using PriviRen.RC;
using PriviRen.RC.Crypto;
using PriviRen.RC.DDClientLinux.Session;
using PriviRen.RC.Shared;

namespace DDClient;

/// <summary>
/// The machine's standing connection to the broker: one background thread dials the broker named
/// by <see cref="DDMMSConfig"/>, speaks TLS with the baked pins (<see cref="BrokerPin.Check"/>) as
/// the only certificate check, runs the protocol until the link drops, waits as
/// <see cref="ReconnectSpread"/> says, and dials again.
///
/// The protocol: one line per message, <c>VERB;Key=Value;…</c> in UTF-8, ended by '\n'. Ids,
/// tokens, numbers and Base64 blobs go as they are; values marked (b64) are free text and go as
/// the Base64 of their UTF-8, so a ';' or '=' inside them cannot split a field. The one plain
/// text, Os, is OsLabel.Clean's line, which holds neither.
///
/// Agent → broker
///   HELLO;Machine=;Key=;Versions=(b64);Os=;DirectLane=0|1;TempPw=0|1;TempPwLength=;TempPwSet=;
///         UnattendedSalt=;UnattendedHash=;UnattendedIterations=;UpdateCommit=
///                                  first on every link, its values read afresh each time
///   CONSENT;Token=;Answer=accept|decline|timeout       the answer to a connect request
///   LOG-ANSWER;Request=;Answer=declined                 the answer to a log request
///   RECONNECT-ANSWER;Ok=0|1                             whether a reconnect proof verified
///   PONG                                                the keep-alive reply
///
/// Broker → agent
///   WELCOME;Id=;MACHINE-SIG=;MACHINE-SIG-ROLE=          the assigned id and the CA's signatures
///   TEMP-CODE;Code=                                     the temporary code to show
///   CONNECT-REQUEST;Token=;COMPANY=(b64);COMPANYID=(b64);STARS=(b64);HALO=(b64);PHONE=(b64);LOCATION=(b64)
///   CONNECT-WITHDRAWN;Token=                            the request was taken back
///   SESSION-GRANT;Host=;Port=;Token=                    start the session (Token: 32 bytes, Base64)
///   RECONNECT-PROOF;Proof=                              answered with RECONNECT-ANSWER
///   RECONNECT-WIPE;Reason=(b64)                         forget any reconnect credential
///   TOAST;Text=(b64)                                    a line for the customer
///   UPDATE-OFFER;Release=;Version=;Size=;Emergency=     an update on offer
///   LOG-REQUEST;Request=;Note=                          support asks for the logs (Note is Base64)
///   COMPANY-RENAMED;From=;To=;Name=(b64)                a trusted company changed id or name
///   SESSION-ENDED                                       the far side ended the session
///   PING                                                the keep-alive, answered with PONG
/// </summary>
internal static class DDMMSConnection
{
    const string Tag = "[BROKER]";
    /// <summary>The broker pings well inside this; a link silent for longer is dead.</summary>
    const int SilenceMs = 90_000;
    /// <summary>How long the dial and the TLS handshake together may take.</summary>
    const int DialMs = 10_000;

    static readonly string[] RequestFields = ["COMPANY", "COMPANYID", "STARS", "HALO", "PHONE", "LOCATION"];

    /// <summary>The broker's id for this machine, each time a WELCOME names it.</summary>
    public static event Action<string>? IdAssigned;

    /// <summary>Where a direct data lane's file payloads would go; no broker message carries
    /// them on Linux, so only the file transfers set and clear it.</summary>
    public static Action<byte[]>? OnDirectFilePayload;

    static readonly object s_life = new();     // guards starting and stopping the thread
    static readonly object s_send = new();     // whole lines only, from any thread
    static Thread? s_thread;
    static CancellationTokenSource? s_stop;
    static Stream? s_link;                     // the protocol's stream while a link is up
    static Action<string> s_log = _ => { };

    /// <summary>The connect request on the customer's screen, which the next answer is for.</summary>
    sealed record Pending(string Token, string CompanyId, string Company);
    static Pending? s_pending;

    public static bool IsConnected => Volatile.Read(ref s_link) is not null;

    public static void Start(Action<string> log)
    {
        s_log = log;
        if (DDMMSConfig.Host is not { } host)
        {
            log($"{Tag} No broker configured — not connecting.");
            return;
        }
        var port = DDMMSConfig.Port;
        lock (s_life)
        {
            if (s_thread is not null) return;
            var stop = s_stop = new CancellationTokenSource();
            s_thread = new Thread(() => Loop(host, port, stop.Token, log)) { IsBackground = true, Name = "Broker" };
            s_thread.Start();
        }
    }

    public static void Stop()
    {
        Thread? thread;
        lock (s_life)
        {
            thread = s_thread;
            s_thread = null;
            s_stop?.Cancel();
        }
        if (thread is null) return;
        thread.Join(5000);
        s_log($"{Tag} Disconnected from the broker.");
    }

    /// <summary>Dial, run the protocol, wait the spread's time, and again, until Stop.</summary>
    static void Loop(string host, int port, CancellationToken stop, Action<string> log)
    {
        var downSince = Environment.TickCount64;
        while (!stop.IsCancellationRequested)
        {
            var wasUp = false;
            try
            {
                using var tcp = new TcpClient { NoDelay = true, ReceiveTimeout = SilenceMs };
                // Stop closes the socket, which ends whatever this attempt is blocked in.
                using var onStop = stop.Register(tcp.Dispose);
                log($"{Tag} Connecting to {host}:{port}…");
                using var dial = CancellationTokenSource.CreateLinkedTokenSource(stop);
                dial.CancelAfter(DialMs);
                tcp.ConnectAsync(host, port, dial.Token).AsTask().GetAwaiter().GetResult();
                using var tls = new SslStream(tcp.GetStream(), false);
                // The pins are the whole check: the broker's certificate is self-signed.
                tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = host,
                    RemoteCertificateValidationCallback = (_, cert, _, _) => BrokerPin.Check(cert!, Tag, log),
                }, dial.Token).GetAwaiter().GetResult();
                log($"{Tag} ✓ Connected to the broker {host}:{port}.");
                wasUp = true;
                RunProtocol(tls, log);
                log($"{Tag} The broker closed the link.");
            }
            catch (Exception) when (stop.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                log($"{Tag} ⚠ {(wasUp ? "The broker link dropped" : $"No link to the broker {host}:{port}")} " +
                    $"({ex.GetType().Name}: {ex.Message}).");
            }
            if (stop.IsCancellationRequested) break;
            // A link that was up is the fleet-wide case a broker restart makes; a dial that keeps
            // failing backs off by how long the broker has been gone.
            if (wasUp) downSince = Environment.TickCount64;
            var wait = ReconnectSpread.Decide(wasUp ? ReconnectCause.LostIdleConnection : ReconnectCause.LostLeg,
                Environment.TickCount64 - downSince, Random.Shared.NextDouble());
            log($"{Tag} Next try in {wait.WaitMs / 1000.0:0.0} s ({wait.Reason}).");
            if (stop.WaitHandle.WaitOne(wait.WaitMs)) break;
        }
    }

    /// <summary>
    /// The protocol on a link that is already up (behind TLS, or any stream in a test): HELLO,
    /// then every message the broker sends, until the stream ends.
    /// </summary>
    internal static void RunProtocol(Stream link, Action<string> log)
    {
        s_log = log;
        using var reader = new StreamReader(link, new UTF8Encoding(false), false, 4096, leaveOpen: true);
        lock (s_send) Volatile.Write(ref s_link, link);
        try
        {
            Send(Hello(log));
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                if (line.Length == 0) continue;
                // One message that cannot be handled is said and skipped; the link stays.
                try { Handle(line, log); }
                catch (Exception ex)
                {
                    log($"{Tag} ⚠ '{line.Split(';')[0]}' could not be handled ({ex.GetType().Name}: {ex.Message}).");
                }
            }
        }
        finally
        {
            lock (s_send) Volatile.Write(ref s_link, null);
            // The broker forgets its request with the link, so the question leaves the screen.
            if (Interlocked.Exchange(ref s_pending, null) is not null) HeadlessContext.DismissRcRequestOnTray();
        }
    }

    static string Hello(Action<string> log)
    {
        var (tempPw, tempPwLength, tempPwSet) = HeadlessContext.GetTempPwConfigForHello();
        var (salt, hash, iterations) = HeadlessContext.GetUnattendedHashForHello();
        return string.Join(';',
            "HELLO",
            "Machine=" + LogUpload.MachineId(),
            "Key=" + MachineIdentityStore.LoadOrCreate(log).PubSpkiB64,
            "Versions=" + B64($"{RcModules.AgentLinux}={BuildInfo.Version()}+{BuildInfo.Commit()}"),
            "Os=" + BuildInfo.Os(),   // OsLabel.Clean keeps ';' and '=' out of it
            "DirectLane=" + (HeadlessContext.GetDirectLaneForHello() ? 1 : 0),
            "TempPw=" + (tempPw ? 1 : 0),
            "TempPwLength=" + tempPwLength,
            "TempPwSet=" + tempPwSet,
            "UnattendedSalt=" + salt,
            "UnattendedHash=" + hash,
            "UnattendedIterations=" + iterations,
            "UpdateCommit=" + HeadlessContext.PendingUpdateCommit());
    }

    static void Handle(string line, Action<string> log)
    {
        var parts = line.Split(';');
        var f = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var part in parts.Skip(1))
        {
            var eq = part.IndexOf('=');
            if (eq > 0) f[part[..eq]] = part[(eq + 1)..];
        }
        string V(string key) => f.TryGetValue(key, out var v) ? v : "";
        string Text(string key) => FromB64(V(key));

        switch (parts[0])
        {
            case "WELCOME":
            {
                var me = MachineIdentityStore.LoadOrCreate(log);
                me.CaSig = V("MACHINE-SIG");
                me.CaSigRole = V(PeerAuth.WelcomeFieldRoleSig);
                var id = V("Id");
                log($"{Tag} Welcome — the broker knows this machine as {id}" +
                    (me.CaSig.Length > 0 ? "; its key is enrolled." : "; its key is not enrolled yet."));
                IdAssigned?.Invoke(id);
                break;
            }
            case "TEMP-CODE":
                HeadlessContext.SetBrokerTempPw(V("Code"));
                break;
            case "CONNECT-REQUEST":
            {
                var token = V("Token");
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var key in RequestFields)
                    if (f.ContainsKey(key)) fields[key] = Text(key);
                var companyId = fields.GetValueOrDefault("COMPANYID", "");
                var company = fields.GetValueOrDefault("COMPANY", "");
                var who = company.Length > 0 ? company : "a technician";
                if (companyId.Length > 0 && HeadlessContext.IsBlockedCompany(companyId))
                {
                    log($"{Tag} Connect request from {who}: that company is BLOCKED here — declining without asking.");
                    Answer(token, "decline");
                }
                else if (companyId.Length > 0 && HeadlessContext.IsTrustedCompany(companyId))
                {
                    log($"{Tag} Connect request from {who}: a TRUSTED company — accepting without asking.");
                    Answer(token, "accept");
                }
                else
                {
                    Volatile.Write(ref s_pending, new Pending(token, companyId, company));
                    HeadlessContext.HoldConsentRequest(token, fields);
                }
                break;
            }
            case "CONNECT-WITHDRAWN":
            {
                var held = Volatile.Read(ref s_pending);
                if (held is null || held.Token != V("Token")
                    || Interlocked.CompareExchange(ref s_pending, null, held) != held)
                {
                    log($"{Tag} A connect request was withdrawn that is not on screen — nothing to take back.");
                    break;
                }
                log($"{Tag} The connect request was withdrawn — taking the question off the screen.");
                HeadlessContext.DismissRcRequestOnTray();
                break;
            }
            case "SESSION-GRANT":
            {
                byte[] token;
                try { token = Convert.FromBase64String(V("Token")); }
                catch (FormatException) { token = []; }
                if (!int.TryParse(V("Port"), out var port) || V("Host").Length == 0 || token.Length != BridgeHop.TokenLength)
                {
                    log($"{Tag} ⚠ A session grant without a host, a port and a {BridgeHop.TokenLength}-byte token — ignored.");
                    break;
                }
                HeadlessContext.TryAcceptDDMMSBridge(V("Host"), port, token, log);
                break;
            }
            case "RECONNECT-PROOF":
                Send("RECONNECT-ANSWER;Ok=" + (HeadlessContext.TryConsumeReconnectToken(V("Proof")) ? 1 : 0));
                break;
            case "RECONNECT-WIPE":
                log($"{Tag} The broker wiped the reconnect credential ({Text("Reason")}).");
                HeadlessContext.WipeReconnectAuth(Text("Reason"));
                break;
            case "TOAST":
                HeadlessContext.PushReconnectToast(Text("Text"));
                break;
            case "UPDATE-OFFER":
                HeadlessContext.OnUpdateAvailable(V("Release"), V("Version"), V("Size"), V("Emergency"));
                break;
            case "LOG-REQUEST":
                HeadlessContext.OnLogRequest(V("Request"), V("Note"));
                break;
            case "COMPANY-RENAMED":
                // The store's sentence carries its own tag.
                log(HeadlessContext.RenameTrustedCompany(V("From"), V("To"), Text("Name")));
                break;
            case "SESSION-ENDED":
                log($"{Tag} The far side ended the session.");
                if (OperatingSystem.IsLinux()) LinuxSession.DropCurrent();
                break;
            case "PING":
                Send("PONG");
                break;
            default:
                log($"{Tag} Unknown message '{parts[0]}' — ignored.");
                break;
        }
    }

    /// <summary>The customer's answer to the connect request on screen; with trust, an accept
    /// also records the company, so its next request is accepted without asking.</summary>
    public static void SendConsentAction(string action, bool trust)
    {
        var held = Interlocked.Exchange(ref s_pending, null);
        if (held is null)
        {
            s_log($"{Tag} The answer '{action}' has no connect request waiting (withdrawn or already answered) — dropped.");
            return;
        }
        // Anything but an accept or a timeout is a decline.
        var answer = action is "accept" or "timeout" ? action : "decline";
        if (answer == "accept" && trust && held.CompanyId.Length > 0)
        {
            HeadlessContext.AddTrustedCompany(held.CompanyId, held.Company);
            s_log($"{Tag} {(held.Company.Length > 0 ? held.Company : held.CompanyId)} is now trusted on this machine.");
        }
        Answer(held.Token, answer);
    }

    public static void SendLogAnswerDeclined(string request)
    {
        if (!Send($"LOG-ANSWER;Request={request};Answer=declined"))
            s_log($"{Tag} ⚠ The declined log answer could not be sent — the broker link is down.");
    }

    static void Answer(string token, string answer)
    {
        if (!Send($"CONSENT;Token={token};Answer={answer}"))
            s_log($"{Tag} ⚠ The answer '{answer}' could not be sent — the broker link is down.");
        else
            s_log($"{Tag} Answered the connect request: {answer}.");
    }

    /// <summary>One whole line on the current link; false when there is none or it fails.</summary>
    static bool Send(string line)
    {
        var bytes = Encoding.UTF8.GetBytes(line + "\n");
        lock (s_send)
        {
            if (s_link is not { } link) return false;
            try
            {
                link.Write(bytes);
                link.Flush();
                return true;
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or NotSupportedException or InvalidOperationException)
            {
                return false;
            }
        }
    }

    static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    static string FromB64(string b64)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(b64)); }
        catch (FormatException) { return ""; }
    }
}
