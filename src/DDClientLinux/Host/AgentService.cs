using System.Net.Sockets;
using System.Runtime.InteropServices;
using DDClient;
using PriviRen.RC.DDClientLinux.Session;
using PriviRen.RC.DDClientLinux.Ui;

namespace PriviRen.RC.DDClientLinux.Host;

/// <summary>
/// The root service systemd runs: the broker connection, the sessions, and the socket the tray
/// helpers talk to. Any local user's helper may connect and see whether the agent is up; only the
/// helper of the user whose desktop is on the screen ("yours") sees the id and code, gets the
/// Accept box and may change anything.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static partial class AgentService
{
    const string SocketDir = "/run/priviren-rc";
    const string SocketPath = SocketDir + "/ui.sock";
    const int SolSocket = 1, SoPeerCred = 17;

    /// <summary>One connected helper. Its uid is the kernel's word for who connected, fixed at connect.</summary>
    sealed class Helper(Socket socket, uint uid)
    {
        public readonly Socket Socket = socket;
        public readonly uint Uid = uid;
        /// <summary>The last state line sent, so an unchanged state is not sent again.</summary>
        public byte[] LastState = [];
    }

    static readonly List<Helper> s_helpers = [];
    static Action<string> s_log = _ => { };
    /// <summary>Set once: the service runs once a process.</summary>
    static readonly ManualResetEventSlim s_stop = new();
    static volatile string s_id = "";

    static readonly Action<string, Dictionary<string, string>> s_ask = (_, fields) => ToYours(new UiMessage { T = "consent", Fields = fields });
    static readonly Action s_dismiss = () => ToYours(new UiMessage { T = "consent-close" });

    public static int Run(Func<string, Action<string>> startCore)
    {
        var log = s_log = startCore("service");
        LiveDisplay.Start(log);
        Action<string> onId = id => { s_id = id; PushState(); };
        Action<string> onCode = _ => PushState();
        DDMMSConnection.IdAssigned += onId;
        HeadlessContext.TempCodeChanged += onCode;

        // Cancelling keeps the runtime from ending the process at once, so the steps below still run.
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; s_stop.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; s_stop.Set(); });

        var listener = Listen();
        new Thread(() => Accept(listener)) { IsBackground = true, Name = "UiAccept" }.Start();
        // The broker's link and the session raise no event of their own, so a poll catches them.
        new Thread(() => { while (!s_stop.Wait(1000)) PushState(); }) { IsBackground = true, Name = "UiState" }.Start();
        log($"[SERVICE] Serving the tray helpers on {SocketPath}.");

        s_stop.Wait();
        log("[SERVICE] Stopping — ending any session and disconnecting from the broker.");
        DDMMSConnection.IdAssigned -= onId;
        HeadlessContext.TempCodeChanged -= onCode;
        listener.Dispose();
        try { File.Delete(SocketPath); } catch (IOException) { }
        lock (s_helpers) { foreach (var h in s_helpers) h.Socket.Dispose(); s_helpers.Clear(); }
        UpdateHooks();
        // The session ends before the broker link, and the log is flushed last so these lines reach it.
        LinuxSession.StopCurrent("customer-exit");
        DDMMSConnection.Stop();
        AsyncFileLog.Shutdown(2000);
        return 0;
    }

    /// <summary>Any local user may connect (0666 on the socket); who may do what is decided per helper.</summary>
    static Socket Listen()
    {
        Directory.CreateDirectory(SocketDir);
        File.SetUnixFileMode(SocketDir, (UnixFileMode)Convert.ToInt32("755", 8));
        // A socket file left by a service that did not stop cleanly would make Bind fail.
        File.Delete(SocketPath);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(SocketPath));
        File.SetUnixFileMode(SocketPath, (UnixFileMode)Convert.ToInt32("666", 8));
        listener.Listen(8);
        return listener;
    }

    static void Accept(Socket listener)
    {
        while (!s_stop.IsSet)
        {
            Socket s;
            try { s = listener.Accept(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                if (!s_stop.IsSet) { s_log("[SERVICE] ⚠ accepting a helper: " + e.Message); Thread.Sleep(1000); }
                continue;
            }
            // A helper that stops reading must not hold up the others.
            s.SendTimeout = 2000;
            var h = new Helper(s, PeerUid(s));
            lock (s_helpers) s_helpers.Add(h);
            s_log($"[SERVICE] A tray helper connected (uid {h.Uid}{(IsYours(h) ? ", the desktop's user" : "")}).");
            new Thread(() => Serve(h)) { IsBackground = true, Name = "UiHelper" }.Start();
            PushState();
        }
    }

    static void Serve(Helper h)
    {
        try
        {
            var reader = new UiWire.LineReader(new NetworkStream(h.Socket, ownsSocket: false));
            while (reader.ReadLine() is { } line)
            {
                if (UiWire.Decode(line) is not { } m) continue;
                // An exception here would end the whole service, not just this helper.
                try { Handle(h, m); }
                catch (Exception e) { s_log($"[SERVICE] ⚠ '{m.T}' from uid {h.Uid} failed: {e.GetType().Name}: {e.Message}"); }
            }
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException) { }
        lock (s_helpers) s_helpers.Remove(h);
        h.Socket.Dispose();
        if (!s_stop.IsSet) s_log($"[SERVICE] A tray helper went away (uid {h.Uid}).");
        UpdateHooks();
    }

    static void Handle(Helper h, UiMessage m)
    {
        bool yours = IsYours(h);
        switch (m.T)
        {
            case "set-password" or "clear-password":
                Send(h, PasswordChange(yours, m));
                PushState();
                break;
            case "consent-answer" when yours && m.Result is "accept" or "decline" or "timeout":
                s_log($"[SERVICE] The customer answered the Accept box: {m.Result}{(m.Trust == true ? ", trusting the company" : "")}.");
                DDMMSConnection.SendConsentAction(m.Result, m.Trust == true);
                break;
            case "trust-remove" when yours && m.CompanyId is { } id:
                HeadlessContext.Trust.Remove(id);
                PushState();
                break;
            case "exit" when yours:
                s_log("[SERVICE] The desktop's user chose Exit in the tray helper.");
                s_stop.Set();
                break;
            default:
                s_log($"[SERVICE] '{m.T}' from uid {h.Uid} ignored" + (yours ? "." : " — only the desktop's user may change anything."));
                break;
        }
    }

    static UiMessage PasswordChange(bool yours, UiMessage m)
    {
        bool set = m.T == "set-password";
        string? why = !yours ? "Only the person whose desktop is on the screen can change this."
            : LinuxSession.IsActive ? "Not while a technician is connected."
            : set ? UnattendedStore.Problem(m.Password ?? "")
            : null;
        if (why is null)
        {
            try
            {
                if (set) HeadlessContext.Unattended.Set(m.Password!);
                else HeadlessContext.Unattended.Clear();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                why = "It could not be saved: " + e.Message;
                s_log("[SERVICE] ⚠ The unattended password could not be saved: " + e.Message);
            }
        }
        return new UiMessage { T = "password-result", Ok = why is null, Reason = why };
    }

    static bool IsYours(Helper h) => LiveDisplay.Now.Target is { } t && t.SessionUid == h.Uid;

    static UiMessage State(bool yours) => new()
    {
        T = "state",
        Yours = yours,
        Connected = DDMMSConnection.IsConnected,
        Session = LinuxSession.IsActive,
        // Only the desktop's own user is told how to reach it.
        Id = yours ? s_id : null,
        Code = yours ? HeadlessContext.TempCode : null,
        Trusted = yours ? HeadlessContext.Trust.Trusted.Select(c => new UiTrusted { Id = c.Id, Name = c.Name, Since = c.Since }).ToList() : null,
        PasswordSet = yours ? HeadlessContext.Unattended.Current is not null : null,
    };

    /// <summary>Sends each helper its state when it differs from the last one it got.</summary>
    static void PushState()
    {
        // Whether a yours helper is connected also changes with the screen; the hooks are in place
        // before a helper hears it is yours.
        UpdateHooks();
        Helper[] all;
        lock (s_helpers) all = s_helpers.ToArray();
        foreach (var h in all)
        {
            var line = UiWire.Encode(State(IsYours(h)));
            lock (h)
            {
                if (line.AsSpan().SequenceEqual(h.LastState)) continue;
                h.LastState = line;
                Send(h, line);
            }
        }
    }

    /// <summary>The Accept box goes to a yours helper while one is connected; otherwise the request
    /// falls to the terminal or is declined, as HoldConsentRequest says.</summary>
    static void UpdateHooks()
    {
        bool any;
        lock (s_helpers) any = !s_stop.IsSet && s_helpers.Any(IsYours);
        HeadlessContext.ConsentUi = any ? s_ask : null;
        HeadlessContext.DismissConsentUi = any ? s_dismiss : null;
    }

    static void ToYours(UiMessage m)
    {
        Helper[] all;
        lock (s_helpers) all = s_helpers.Where(IsYours).ToArray();
        foreach (var h in all) Send(h, m);
    }

    static void Send(Helper h, UiMessage m) => Send(h, UiWire.Encode(m));

    static void Send(Helper h, byte[] line)
    {
        try { lock (h) h.Socket.Send(line); }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            // Its reader then sees the end and drops it.
            try { h.Socket.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    struct UCred { public int Pid; public uint Uid; public uint Gid; }

    [LibraryImport("libc", SetLastError = true)]
    private static partial int getsockopt(nint socket, int level, int option, out UCred value, ref uint length);

    /// <summary>SO_PEERCRED: the kernel's record of who connected, which a helper cannot claim
    /// otherwise. A failed lookup is nobody's uid, so never yours.</summary>
    static uint PeerUid(Socket s)
    {
        uint len = (uint)Marshal.SizeOf<UCred>();
        return getsockopt(s.Handle, SolSocket, SoPeerCred, out var cred, ref len) == 0 ? cred.Uid : uint.MaxValue;
    }
}
