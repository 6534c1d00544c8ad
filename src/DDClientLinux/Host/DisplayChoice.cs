using System.Net.Sockets;

namespace PriviRen.RC.DDClientLinux.Host;

/// The X server a session is using — never put it in an environment variable.
internal sealed record DisplayTarget(string Display, string Auth,
    int ServerPid, uint ServerUid,
    string SessionId, string SessionClass, uint SessionUid,
    int Vt, bool IsWayland = false)
{
    /// <summary>
    /// logind reports the class "greeter" for a login screen and "user" for a signed-in desktop.
    /// </summary>
    public bool IsLoginScreen => SessionClass == "greeter";

    /// <summary>
    /// A Wayland target has no X display or Xorg process, so it is described by session and VT
    /// instead.
    /// </summary>
    public string Describe() => IsWayland
        ? $"user {SessionUid}'s Wayland desktop — session {SessionId} on VT {Vt} (through GNOME's screen sharing)"
        : $"{(IsLoginScreen ? "the login screen" : $"user {SessionUid}'s desktop")} — display {Display} on VT {Vt} " +
          $"(Xorg pid {ServerPid}, run by uid {ServerUid}, session {SessionId})";
}

/// <summary>
/// Everything here takes text that was already read, so it can run without touching /proc or
/// logind.
/// </summary>
internal static class DisplayChoice
{
    /// Why there is no screen: a Wayland login screen is told apart from having nothing to show at all.
    public static string NoScreenCode(SessionFacts? s) =>
        s is not null && s.Type == "wayland" && s.Class == "greeter" ? "wayland-login" : "none";

    /// An Xorg command line → its `-auth` file, its `vt<n>` and its `:<n>` display.
    public static (string? Auth, int? Vt, int? Display) ParseArgs(IReadOnlyList<string> argv)
    {
        string? auth = null; int? vt = null, display = null;
        // Starts at 1 because argv[0] is the program itself.
        for (int i = 1; i < argv.Count; i++)
        {
            string a = argv[i];
            // The pre-increment consumes the path so it is not parsed again as a vt or display; a
            // trailing "-auth" with no value is ignored.
            if (a == "-auth" && i + 1 < argv.Count) { auth = argv[++i]; continue; }
            // "vt7" gives 7; a bare "vt" is skipped by the length check.
            if (a.Length > 2 && a.StartsWith("vt", StringComparison.Ordinal) && int.TryParse(a.AsSpan(2), out int v)) { vt = v; continue; }
            // ":1" gives 1; if several appear, the last one wins.
            if (a.Length > 1 && a[0] == ':' && int.TryParse(a.AsSpan(1), out int d)) display = d;   // ":0.0" → not this
        }
        return (auth, vt, display);
    }

    /// `/proc/net/unix` → inode of a socket → display number, for sockets bound to `/tmp/.X11-unix/X<n>`.
    public static Dictionary<long, int> XSocketInodes(string procNetUnix)
    {
        var result = new Dictionary<long, int>();
        // Unnamed sockets have only seven fields and are skipped. The header line has eight, but
        // "Inode" does not parse as a number.
        foreach (var line in procNetUnix.Split('\n'))
        {
            var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 8) continue;
            string path = parts[^1];
            // at is 0 for a normal path and 1 when the path is prefixed with '@'.
            int at = path.IndexOf("/tmp/.X11-unix/X", StringComparison.Ordinal);
            if (at < 0 || at > 1) continue;                       // abstract sockets show up with a leading '@'
            if (!int.TryParse(path.AsSpan(at + "/tmp/.X11-unix/X".Length), out int display)) continue;
            // "... 12345 /tmp/.X11-unix/X0" maps inode 12345 to display 0. A repeated inode keeps
            // the last display seen.
            if (long.TryParse(parts[6], out long inode)) result[inode] = display;
        }
        return result;
    }

    // ── What the screen is showing ──────────────────────────────────────────

    /// The inode of a socket fd — the `/proc` entry is a `readlink`, and reading `socket:[inode]` needs no permission.
    public static long? SocketInode(string? linkTarget) =>
        linkTarget is not null && linkTarget.StartsWith("socket:[", StringComparison.Ordinal) && linkTarget.EndsWith(']')
            && long.TryParse(linkTarget.AsSpan(8, linkTarget.Length - 9), out long inode) ? inode : null;

    /// The UID out of a `/proc/<pid>/status`, for naming the session a server was started for in the explanation.
    public static uint? StatusUid(string status)
    {
        // The line is "Uid:" followed by real, effective, saved and filesystem ids; the first one,
        // the real UID, is taken.
        foreach (var line in status.Split('\n'))
            if (line.StartsWith("Uid:", StringComparison.Ordinal)
                && line[4..].Split((char[])null!, StringSplitOptions.RemoveEmptyEntries) is { Length: > 0 } f
                && uint.TryParse(f[0], out uint u)) return u;
        // Returned when no Uid line parses.
        return null;
    }

    /// What to display, given what systemd says the seat is doing and which Xorg servers were found.
    /// Pure: the numbers go in, the decision comes out. `why` is empty when there is nothing to say.
    ///
    /// A Wayland desktop needs no X server and is shown through GNOME's screen sharing; a Wayland login
    /// screen cannot be shared and is declined.
    public static DisplayTarget? Choose(SessionFacts? s, IReadOnlyList<XServerFacts> servers, out string why)
    {
        if (s is null) { why = "nobody's screen is showing (logind reports no active session on seat0)"; return null; }

        // Used only to word the explanation.
        string whose = s.Class == "greeter" ? "the login screen" : "the signed-in desktop";

        if (s.Type == "wayland")
        {
            // A Wayland desktop has no X server, so the display is the literal "wayland",
            // ServerPid is 0 and ServerUid is the session's own uid.
            if (s.Class == "user") { why = ""; return new DisplayTarget("wayland", null, 0, s.Uid, s.Id, s.Class, s.Uid, s.Vt, IsWayland: true); }
            why = $"{whose} is a Wayland screen that GNOME does not let anyone share — it cannot be viewed";
            return null;
        }
        // This also catches an empty type, which is what a failed logind lookup yields.
        if (s.Type != "x11") { why = $"a {s.Type} session is on the screen (a text console?), not a desktop"; return null; }

        // The X server on the session's VT, as its command line says, with a display it is listening on.
        List<XServerFacts> here = servers.Where(x => x.Vt == s.Vt && x.DisplayNumber.HasValue).ToList();
        // Several servers on one VT are resolved by list order, which is the order /proc was
        // enumerated.
        var server = here.Count >= 1 ? here[0] : null;
        // This fallback applies only when no server matched the VT. For example, logind's ":1"
        // selects the server listening on display 1.
        if (server is null && s.Display.StartsWith(':') && int.TryParse(s.Display.AsSpan(1), out int n))
            server = servers.FirstOrDefault(x => x.DisplayNumber == n);        // logind names the display, too
        if (server is null) { why = $"{whose} is an X11 session on VT {s.Vt}, but no Xorg serving it was found"; return null; }

        why = here.Count > 1 ? $"{here.Count} X servers on VT {s.Vt} — using the first" : "";
        // DisplayNumber is non-null here: either the VT filter required it, or it equalled n.
        return new DisplayTarget(":" + server.DisplayNumber, server.Auth, server.Pid, server.Uid, s.Id, s.Class, s.Uid, s.Vt);
    }
}
