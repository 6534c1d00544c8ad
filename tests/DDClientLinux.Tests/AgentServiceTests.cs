using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DDClient;
using PriviRen.RC.DDClientLinux.Host;
using PriviRen.RC.DDClientLinux.Session;
using PriviRen.RC.DDClientLinux.Ui;

namespace DDClientLinux.Tests;

/// <summary>The root service and its helper socket, as the tray helper meets them; the seat is the
/// stand-in (stubs/seat.sh), so "yours" is whoever it says is signed in.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class AgentServiceTests
{
    [Fact]
    public void ServiceServesTheDesktopUsersHelper()
    {
        using var dirs = new Dirs();
        // Written to the state folder before the service starts, so it loads both companies at
        // start.
        var trust = new CompanyTrustStore(dirs.State, _ => { });
        trust.AddTrusted("c-1", "First Co");
        trust.AddTrusted("c-2", "Second Co");
        // The seat shows root's desktop before the service starts, so its first look at the
        // display finds user 0, and the client, connecting as root, is "yours".
        using var seat = new Seat("root");
        using var svc = new Service(dirs);
        Assert.Contains("[DISPLAY] The screen showing is user 0's desktop", svc.Out);

        using var c = new Client();
        var s = c.Next("state");
        Assert.True(s.Yours);
        Assert.False(s.Connected);
        Assert.False(s.Session);
        Assert.False(s.PasswordSet);
        Assert.Equal(["c-1", "c-2"], s.Trusted!.Select(t => t.Id));

        c.Send(new UiMessage { T = "set-password", Password = "short" });
        // "short" is five characters, below the minimum of eight.
        Assert.Equal("Use at least 8 characters.", c.Next("password-result").Reason);
        c.Send(new UiMessage { T = "set-password", Password = "correct horse 9" });
        Assert.True(c.Next("password-result").Ok);
        // The predicate skips any state sent before the change landed.
        c.Next("state", m => m.PasswordSet == true);
        var file = Path.Combine(dirs.State, "unattended.json");
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(file));
        Assert.DoesNotContain("correct horse", File.ReadAllText(file));
        var held = new UnattendedStore(dirs.State, _ => { }).Current!;
        // Recomputing PBKDF2 with the stored salt and iterations shows only the hash is kept.
        Assert.Equal(held.Hash, Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2("correct horse 9",
            Convert.FromBase64String(held.Salt), held.Iterations, HashAlgorithmName.SHA256, 32)));

        c.Send(new UiMessage { T = "trust-remove", CompanyId = "c-1" });
        Assert.Equal(["c-2"], c.Next("state", m => m.Trusted!.Count == 1).Trusted!.Select(t => t.Id));
        // A fresh store reads the file, so the removal was written, not just held in memory.
        Assert.Equal(["c-2"], new CompanyTrustStore(dirs.State, _ => { }).Trusted.Select(t => t.Id));

        c.Send(new UiMessage { T = "clear-password" });
        Assert.True(c.Next("password-result").Ok);
        c.Next("state", m => m.PasswordSet == false);
        // Clearing deletes the file rather than leaving an empty one.
        Assert.False(File.Exists(file));

        c.Send(new UiMessage { T = "exit" });
        Assert.True(svc.P.WaitForExit(10000));
        Assert.Equal(0, svc.P.ExitCode);
        Assert.Contains("[SERVICE] Stopping", File.ReadAllText(Path.Combine(dirs.Logs, "ddclient-linux.log")));
        // The socket file is removed on a clean stop.
        Assert.False(File.Exists("/run/priviren-rc/ui.sock"));
    }

    [Fact]
    public void OnlyTheDesktopsUserMayChangeAnything()
    {
        using var dirs = new Dirs();
        new CompanyTrustStore(dirs.State, _ => { }).AddTrusted("c-1", "First Co");
        using var seat = new Seat("rcseat");
        using var svc = new Service(dirs);

        // Root's helper is not the signed-in user's: it learns the agent is up, and nothing else.
        using var c = new Client();
        var s = c.Next("state");
        Assert.False(s.Yours);
        Assert.Null(s.Id);
        Assert.Null(s.Code);
        Assert.Null(s.Trusted);
        Assert.Null(s.PasswordSet);
        c.Send(new UiMessage { T = "set-password", Password = "correct horse 9" });
        var refused = c.Next("password-result");
        Assert.False(refused.Ok);
        Assert.Equal("Only the person whose desktop is on the screen can change this.", refused.Reason);
        c.Send(new UiMessage { T = "trust-remove", CompanyId = "c-1" });
        c.Send(new UiMessage { T = "exit" });

        // A helper that goes away leaves the others served.
        using (var other = new Client()) other.Next("state");
        svc.WaitFor("[SERVICE] A tray helper went away");

        // The screen changing hands changes what the helper is told, unasked.
        seat.Show("root");
        s = c.Next("state", m => m.Yours == true);
        Assert.Equal(["c-1"], s.Trusted!.Select(t => t.Id));
        Assert.False(s.PasswordSet);
        Assert.False(svc.P.HasExited);

        // SIGTERM, so exit code 0 shows a graceful stop on a signal.
        using (var kill = Process.Start("bash", ["-c", "kill -TERM " + svc.P.Id])) kill.WaitForExit();
        Assert.True(svc.P.WaitForExit(10000));
        Assert.Equal(0, svc.P.ExitCode);
        Assert.Contains("[SERVICE] Stopping", svc.Out);
    }

    /// <summary>In this process, so the test can play the broker behind the TLS layer (the pins stay
    /// on the real link) and hold a session open.</summary>
    [Fact]
    public async Task ABrokersRequestReachesTheDesktopsUserAndTheAnswerGoesBack()
    {
        // HeadlessContext's stores and the identity key load once a process, from a folder of the run's own.
        if (Environment.GetEnvironmentVariable("STATE_DIRECTORY") is not { Length: > 0 })
            Environment.SetEnvironmentVariable("STATE_DIRECTORY", Directory.CreateTempSubdirectory("rc-state").FullName);
        using var seat = new Seat("root");
        void Log(string l) { }
        // Run blocks until the service stops, so it goes to the pool.
        var run = Task.Run(() => AgentService.Run(_ => { HeadlessContext.SetLog(Log); return Log; }));
        LiveSeat.StartedByTheService();
        // A fresh id per run, so a state folder shared through STATE_DIRECTORY cannot already
        // trust it.
        var company = "co-" + Guid.NewGuid().ToString("N");
        var password = HeadlessContext.Unattended.Current;
        try
        {
            using (var c = new Client())
            {
                Assert.False(c.Next("state").Connected);
                using (var b = new BrokerConnectionTests.Broker())
                {
                    b.Say("WELCOME;Id=123456789");
                    b.Say("TEMP-CODE;Code=AB12CD34");
                    var s = c.Next("state", m => m.Connected == true && m.Id == "123456789" && m.Code == "AB12CD34");
                    Assert.DoesNotContain(s.Trusted!, t => t.Id == company);

                    b.Say(Request("t1", company));
                    Assert.Equal("Acme", c.Next("consent").Fields!["COMPANY"]);
                    // A withdrawn request closes the consent prompt it opened.
                    b.Say("CONNECT-WITHDRAWN;Token=t1");
                    c.Next("consent-close");

                    b.Say(Request("t2", company));
                    c.Next("consent");
                    // Accepting with Trust both answers the broker and adds the company to the
                    // trusted list.
                    c.Send(new UiMessage { T = "consent-answer", Result = "accept", Trust = true });
                    Assert.Equal("CONSENT;Token=t2;Answer=accept", b.Read());
                    c.Next("state", m => m.Trusted!.Any(t => t.Id == company && t.Name == "Acme"));
                }
                // Disposing the broker drops the link, which the helper is told about.
                c.Next("state", m => m.Connected == false);

                // A session is live from the moment it starts; the password is locked until it ends.
                var viewer = new TcpListener(IPAddress.Loopback, 0);
                viewer.Start();
                try
                {
                    Assert.True(LinuxSession.TryStart("127.0.0.1", ((IPEndPoint)viewer.LocalEndpoint).Port, null, Log));
                    using var held = viewer.AcceptSocket();
                    c.Next("state", m => m.Session == true);
                    c.Send(new UiMessage { T = "set-password", Password = "correct horse 9" });
                    Assert.Equal("Not while a technician is connected.", c.Next("password-result").Reason);
                }
                finally { viewer.Stop(); }
                // Stopping the listener and disposing the accepted socket end the session.
                Until(() => !LinuxSession.IsActive);
                Assert.Equal(password, HeadlessContext.Unattended.Current);
            }
            // With no helper of the desktop's user left, a request falls to the terminal or is declined.
            Until(() => HeadlessContext.ConsentUi is null && HeadlessContext.DismissConsentUi is null);
        }
        finally
        {
            // Sent in finally, so the service stops even when an assertion failed; WaitAsync
            // throws after 10 s if it does not.
            using (var c = new Client()) c.Send(new UiMessage { T = "exit" });
            await run.WaitAsync(TimeSpan.FromSeconds(10));
            // Removed because the state folder may outlive the run.
            HeadlessContext.Trust.Remove(company);
            LiveSeat.Off();
        }
        Assert.Equal(0, await run);
    }

    static string Request(string token, string companyId) =>
        $"CONNECT-REQUEST;Token={token};COMPANY={B64("Acme")};COMPANYID={B64(companyId)};STARS={B64("4")}";

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    static void Until(Func<bool> ok) => Assert.True(Poll.Until(ok, 10000, 50), "timed out");

    internal sealed class Dirs : IDisposable
    {
        public readonly string State = Directory.CreateTempSubdirectory("rc-state").FullName;
        public readonly string Logs = Directory.CreateTempSubdirectory("rc-logs").FullName;
        public void Dispose() { Directory.Delete(State, true); Directory.Delete(Logs, true); }
    }

    /// <summary>The seat stand-in; runs of these tests are wrapped in `flock /tmp/seat.lock`, as
    /// everything that uses it is.</summary>
    sealed class Seat : IDisposable
    {
        public Seat(string user) => Show(user);

        public void Show(string user) => Script("x11", user);

        static void Script(params string[] args)
        {
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/seat.sh"))) dir = Path.GetDirectoryName(dir)!;
            var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(dir, "stubs/seat.sh"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            // Output is drained before waiting, so a full pipe cannot stall the script.
            p.StandardOutput.ReadToEnd();
            Assert.True(p.WaitForExit(10000));
            Assert.Equal(0, p.ExitCode);
        }

        public void Dispose() => Script("stop");
    }

    /// <summary>`ddclient-linux --service` with its state and logs in the test's folders.</summary>
    sealed class Service : IDisposable
    {
        public readonly Process P;
        readonly StringBuilder _out = new();

        public Service(Dirs dirs)
        {
            var psi = Exe.Info("--service");
            psi.Environment["STATE_DIRECTORY"] = dirs.State;
            psi.Environment["LOGS_DIRECTORY"] = dirs.Logs;
            P = Process.Start(psi)!;
            // Both streams feed one buffer; the lock is needed because the events arrive on
            // different threads.
            P.OutputDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            P.ErrorDataReceived += (_, e) => { lock (_out) _out.AppendLine(e.Data); };
            P.BeginOutputReadLine();
            P.BeginErrorReadLine();
            // The constructor returns only once the service is serving, so clients can connect at
            // once.
            WaitFor("[SERVICE] Serving the tray helpers");
        }

        public string Out { get { lock (_out) return _out.ToString(); } }

        public void WaitFor(string text) => Until(() => Out.Contains(text));

        public void Dispose()
        {
            // Kills the whole process tree, so nothing keeps the socket or the folders.
            if (!P.HasExited) P.Kill(true);
            P.Dispose();
        }
    }

    /// <summary>A tray helper's end of the socket, as UiClient speaks it.</summary>
    sealed class Client : IDisposable
    {
        /// <summary>
        /// A 10 s receive timeout makes a missing message fail the test instead of hanging it.
        /// </summary>
        readonly Socket _s = new(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified) { ReceiveTimeout = 10000 };
        readonly UiWire.LineReader _r;

        public Client()
        {
            // The socket may not exist yet; connecting is retried for up to 10 s.
            Until(() =>
            {
                try { _s.Connect(new UnixDomainSocketEndPoint("/run/priviren-rc/ui.sock")); return true; }
                catch (SocketException) { return false; }
            });
            _r = new UiWire.LineReader(new NetworkStream(_s));
        }

        public void Send(UiMessage m) => _s.Send(UiWire.Encode(m));

        /// <summary>The next message of type <paramref name="t"/> (that <paramref name="when"/> takes).</summary>
        public UiMessage Next(string t, Func<UiMessage, bool>? when = null)
        {
            while (true)
            {
                // A null line means the service closed the socket.
                var m = UiWire.Decode(_r.ReadLine() ?? throw new EndOfStreamException("the service hung up"))!;
                if (m.T == t && (when is null || when(m))) return m;
            }
        }

        public void Dispose() => _s.Dispose();
    }
}
