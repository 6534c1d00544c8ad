using PriviRen.RC.DDClientLinux.Host;
using PriviRen.RC.DDClientLinux.SelfTest;
using PriviRen.RC.DDClientLinux.Session;
using PriviRen.RC.DDClientLinux.Ui;
using PriviRen.RC.DDClientLinux.Wayland;
using PriviRen.RC.Shared;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
namespace PriviRen.RC.DDClientLinux;

/// <summary>
/// The IXRORIO Remote Agent's Linux entry point. The modes are:
///   ddclient-linux --service   root service: broker, key, trust list, sessions
///   ddclient-linux --ui        the user's tray icon and the consent/status windows
///   ddclient-linux --connect   terminal-only testing mode: connect and ask to accept in the terminal
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        // A self-test: grab this desktop once, save it as a PNG, and say what was found.
        if (args.Length >= 1 && args[0] == "--selftest-capture" && args.Length <= 2)
        {
            if (!OperatingSystem.IsLinux())
            {
                Console.WriteLine("This self-test reads an X11 desktop and only runs on Linux.");
                return 2;
            }
            // A given path is resolved against the current directory. Without one, the picture is
            // written into the current directory.
            return CaptureSelfTest.Run(args.Length == 2
                ? Path.GetFullPath(args[1])
                : Path.Combine(Environment.CurrentDirectory, "ddclient-linux-selftest.png"));
        }

        // Copies text between two clipboard clients over this X display and checks it arrives intact.
        if (args.Length == 1 && args[0] == "--selftest-clipboard")
        {
            if (!OperatingSystem.IsLinux()) { Console.WriteLine("This self-test uses an X11 clipboard and only runs on Linux."); return 2; }
            return ClipboardSelfTest.Run();
        }

        // Drives this X display through XTEST — a synthetic pointer move and a modifier tap — and reads both back.
        if (args.Length == 1 && args[0] == "--selftest-input")
        {
            if (!OperatingSystem.IsLinux()) { Console.WriteLine("This self-test drives an X11 desktop and only runs on Linux."); return 2; }
            return InputSelfTest.Run();
        }

        if (args.Length == 1 && args[0] == "--connect")
        {
            if (!OperatingSystem.IsLinux()) { Console.WriteLine("--connect is the Linux agent and only runs on Linux."); return 2; }
            return Connect();
        }

        // On a non-Linux system this mode, --service and --ui are not refused with a message. They
        // fall through to the usage text and return 2.
        if (args.Length == 1 && args[0] == "--wayland-source" && OperatingSystem.IsLinux())
            return WaylandSourceChild.Run();

        // The root service systemd runs at boot: broker, key, trust list, sessions.
        if (args.Length == 1 && args[0] == "--service" && OperatingSystem.IsLinux())
            return AgentService.Run(StartAgentCore);
        // The signed-in user's tray icon, Accept box and status window.
        if (args.Length >= 1 && args.Length <= 2 && (args[0] == "--ui") && (args.Length == 1 || args[1] == "--show")
            && OperatingSystem.IsLinux())
            return Helper(args.Length == 2);

        // These modes do not start anything. They print where the agent now lives and exit with 0,
        // not the usage code 2.
        if (args.Length == 1 && (args[0] == "--agent" || args[0] == "--show"))
        {
            Console.WriteLine("IXRORIO Remote now runs as a system service with a separate tray helper (--service, --ui). Reinstall it with: sudo bash install.sh");
            return 0;
        }

            // Unknown or malformed arguments end here with 2, the same code the non-Linux refusals
            // use.
            Console.WriteLine("Usage:");
            Console.WriteLine("  ddclient-linux --selftest-capture [picture.png]");
            Console.WriteLine("      Grabs this X11 desktop, saves it as a PNG, and reports what it found.");
            Console.WriteLine("  ddclient-linux --selftest-input");
            Console.WriteLine("      Moves the pointer and taps Left Shift through XTEST, and reads both back.");
            Console.WriteLine("  ddclient-linux --selftest-clipboard");
            Console.WriteLine("      Copies text between two clipboard clients on this X display and checks it arrives.");
            Console.WriteLine("  ddclient-linux --service");
            Console.WriteLine("      The root service systemd runs at boot: broker, key, trust list, sessions.");
            Console.WriteLine("  ddclient-linux --wayland-source");
            Console.WriteLine("      Run by the service as the signed-in user: shares that Wayland desktop (not for typing by hand).");
            Console.WriteLine("  ddclient-linux --ui [--show]");
            Console.WriteLine("      The signed-in user's tray icon, Accept box and status window (--show opens it).");
            Console.WriteLine("  ddclient-linux --connect");
            Console.WriteLine("      Terminal-only mode for testing: asks to accept in the terminal, Ctrl+C stops.");
            return 2;
    }

    /// <summary>
    /// Starts logging and the broker connection. Each log line goes to the log file and, timestamped, to stdout.
    /// Returns the log action.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static Action<string> StartAgentCore(string mode)
    {
        // The file line carries no timestamp of its own. Only the stdout copy gets the HH:mm:ss
        // prefix.
        void Log(string s) { AsyncFileLog.Write(s); Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {s}"); }
        var logsDir = LogDirectory();
        AsyncFileLog.Start(logsDir, "ddclient-linux");
        Log($"[LINUX] IXRORIO Remote Agent (Linux) {BuildInfo.Stamp()} — {mode}. Log: {logsDir}");
        Log("[LINUX] machine id " + LogUpload.MachineId());
        DDClient.HeadlessContext.SetLog(Log);
        DDClient.DDMMSConnection.OnDirectFilePayload = null;
        DDClient.DDMMSConfig.Load(Log);
        DDClient.DDMMSConnection.Start(Log);
        return Log;
    }

    /// <summary>
    /// The signed-in user's tray icon, Accept pop-up and status window. If a helper is already running,
    /// this one only asks it to show and stops.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static int Helper(bool show)
    {
        void log(string s) { AsyncFileLog.Write(s); Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {s}"); }
        // When another helper answers, this process exits with 0 whether or not --show was given.
        // Only the console line depends on it.
        if (InstanceSocket.TryShowRunning())
        {
            if (show) Console.WriteLine("IXRORIO Remote is already running — showing its window.");
            return 0;
        }
        var logDir = AgentPaths.Logs;
        AsyncFileLog.Start(logDir, "ixrorio-remote-ui");
        log($"[UI] IXRORIO Remote helper {BuildInfo.Stamp()} for uid {Environment.UserName}. Log: {logDir}");
        AgentApp.SetLog(log);
        AgentApp.ShowAtStart = show;
        try
        {
            return Avalonia.AppBuilder.Configure<AgentApp>()
                .UsePlatformDetect()
                .WithInterFont()
                .With(new Avalonia.Media.FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
                .With(new Avalonia.X11PlatformOptions { RenderingMode = new[] { Avalonia.X11RenderingMode.Software } })
                .StartWithClassicDesktopLifetime([], Avalonia.Controls.ShutdownMode.OnExplicitShutdown);
        }
        catch (Exception ex)
        {
            log($"[UI] ⚠ The windows could not start ({ex.GetType().Name}: {ex.Message}) — no desktop to show them on?");
            // Waits at most 2000 for queued log lines, so the failure line above is written before
            // the exit code 1 is returned.
            AsyncFileLog.Shutdown(2000);
            return 1;
        }
    }

    /// <summary>
    /// Terminal mode: starts the agent, prints the temp code and id as they arrive, and runs until SIGINT or
    /// SIGTERM, then ends any session and disconnects from the broker.
    /// </summary>
    [SupportedOSPlatform("linux")]
    private static int Connect()
    {
        var log = StartAgentCore("terminal mode");

        DDClient.HeadlessContext.TempCodeChanged += code => Console.WriteLine($"\n    >>> TEMP CODE for this machine: {code}\n");
        DDClient.DDMMSConnection.IdAssigned += id => Console.WriteLine($"\n    >>> DDR ID for this machine: {id}\n");

        using var stop = new ManualResetEventSlim();
        // Setting Cancel stops the runtime from ending the process at once, so the wait below
        // returns and the session and broker shutdown steps still run. SIGINT and SIGTERM share
        // this one event.
        using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, ctx => { ctx.Cancel = true; stop.Set(); });
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, ctx => { ctx.Cancel = true; stop.Set(); });
        // Blocks the main thread until one of the two signals arrives. The broker connection keeps
        // working meanwhile.
        stop.Wait();
        log("[LINUX] Stopping — ending any session and disconnecting from the broker.");
        // The session is ended before the broker connection is stopped, and the log is flushed
        // last so the shutdown lines reach the file.
        LinuxSession.StopCurrent("customer-exit");
        DDClient.DDMMSConnection.Stop();
        AsyncFileLog.Shutdown(2000);
        return 0;
    }

    // The log directory.
    [SupportedOSPlatform("linux")]
    private static string LogDirectory()
        => AgentPaths.Logs;

}
