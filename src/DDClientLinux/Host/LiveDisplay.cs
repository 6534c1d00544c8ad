using System.Runtime.Versioning;

namespace PriviRen.RC.DDClientLinux.Host;

/// Watches what the machine's screen is showing, for the whole life of the agent.
///
/// Which desktop is up, and whether there is one at all, changes while the agent is running: a login
/// that finishes after the agent started replaces the login screen with a desktop.
///
/// This thread polls `logind` and `/proc` once a second and keeps a published snapshot that consumers
/// read; each change bumps the generation and is logged once.
[SupportedOSPlatform("linux")]
internal static class LiveDisplay
{
    public sealed record Snapshot(DisplayTarget? Target, long Generation, string Why, SessionFacts? Session);

    /// <summary>
    /// The snapshot is immutable and replaced whole. volatile makes another thread see the new
    /// reference, never a half-built one.
    /// </summary>
    static volatile Snapshot s_now = new(null, 0, "not started", null);
    static Action<string> s_log = _ => { };

    /// Set only when `Start` runs.
    public static bool Enabled { get; private set; }

    public static Snapshot Now => s_now;

    /// First observation synchronously, so a consumer that asks before the first tick already has an answer.
    public static void Start(Action<string> log)
    {
        // Enabled is set before the first poll, so it is already true by the time a snapshot
        // exists.
        s_log = log; Enabled = true;
        Poll();
        new Thread(() =>
        {
            // Start has already polled, so the loop sleeps first. A failing tick is logged and the
            // loop keeps running.
            while (true) { Thread.Sleep(1000); try { Poll(); } catch (Exception e) { s_log("[DISPLAY] ⚠ " + e.GetType().Name + ": " + e.Message); } }
        }) { IsBackground = true, Name = "LiveDisplay" }.Start();
    }

    static void Poll()
    {
        SessionFacts? seat;
        try { seat = LibC.ActiveSeatSession(); }
        catch (Exception e) { seat = null; Once("sd", "[DISPLAY] ⚠ cannot ask logind (" + e.Message + ")."); }
        // Only an X11 session needs an Xorg server; for anything else the /proc scan is skipped.
        var servers = seat?.Type == "x11" ? ScanXServers() : Array.Empty<XServerFacts>();
        var target = DisplayChoice.Choose(seat, servers, out string why);

        var now = s_now;
        // With a target, a change in why alone is not republished. With no target, a new reason
        // is, so the log says why nothing is showing.
        if (Equals(now.Target, target) && (target is not null || now.Why == why)) return;
        s_now = new Snapshot(target, now.Generation + 1, why, seat);
        s_log(target is not null
            ? "[DISPLAY] The screen showing is " + target.Describe() + (why.Length > 0 ? " — " + why : "") + "."
            : "[DISPLAY] No screen to show: " + why + ".");
    }

    /// The Xorg servers in the agent's own pid namespace, with the display each is listening on.
    static IReadOnlyList<XServerFacts> ScanXServers()
    {
        var found = new List<XServerFacts>();
        // A server in a different pid namespace is not a candidate, since its pids do not match
        // this /proc view.
        string ourPidNs = NsOf("self");
        Dictionary<long, int> sockets;
        // If /proc/net/unix cannot be read, the display comes only from the command line's ":n".
        try { sockets = DisplayChoice.XSocketInodes(File.ReadAllText("/proc/net/unix")); }
        catch { sockets = new(); }
        foreach (string dir in Directory.EnumerateDirectories("/proc"))
        {
            string name = Path.GetFileName(dir);
            if (!int.TryParse(name, out int pid)) continue;
            try
            {
                if (File.ReadAllText(Path.Combine(dir, "comm")).Trim() != "Xorg" || NsOf(name) != ourPidNs) continue;
                var (auth, vt, display) = DisplayChoice.ParseArgs(File.ReadAllText(Path.Combine(dir, "cmdline"))
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries));
                // uint.MaxValue marks a status with no readable Uid line.
                uint uid = DisplayChoice.StatusUid(File.ReadAllText(Path.Combine(dir, "status"))) ?? uint.MaxValue;
                int? socketDisplay = null;
                foreach (string fd in Directory.EnumerateFileSystemEntries(Path.Combine(dir, "fd")))
                {
                    // An fd can close while the directory is being listed; that entry is just
                    // skipped.
                    string? target; try { target = new FileInfo(fd).LinkTarget; } catch { continue; }
                    if (DisplayChoice.SocketInode(target) is { } inode && sockets.TryGetValue(inode, out int d)) { socketDisplay = d; break; }
                }
                // The display a socket is actually bound to wins over the one the command line
                // names.
                found.Add(new XServerFacts(pid, uid, vt, socketDisplay ?? display, auth));
            }
            catch { /* process exited between readdir and open — the next tick sees what is actually there */ }
        }
        return found;
    }

    static string NsOf(string pid) { try { return new FileInfo("/proc/" + pid + "/ns/pid").LinkTarget ?? ""; } catch { return ""; } }

    static readonly HashSet<string> s_said = new();
    /// <summary>
    /// Each key is logged only once per process, so a logind failure that repeats every second
    /// appears a single time.
    /// </summary>
    static void Once(string key, string line) { lock (s_said) if (!s_said.Add(key)) return; s_log(line); }
}
