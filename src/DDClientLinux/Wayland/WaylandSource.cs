using System.Buffers.Binary;
using System.Diagnostics;
using System.Text;
using PriviRen.RC.DDClientLinux.Host;

namespace PriviRen.RC.DDClientLinux.Wayland;

/// <summary>
/// The one <c>--wayland-source</c> helper for a Wayland desktop's user, run as that user because
/// GNOME's screen sharing answers only on the user's own session bus. The picture and the input
/// share it: each holder got it from <see cref="Acquire"/> and calls <see cref="Release"/> once,
/// and the last release ends the helper.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class WaylandSource
{
    /// <summary>The running helpers by the desktop user's uid; also the lock for holder counts.</summary>
    static readonly Dictionary<uint, WaylandSource> s_running = new();

    readonly Process _p;
    readonly uint _uid;
    readonly Action<string> _log;
    readonly object _gate = new();
    readonly ManualResetEventSlim _firstOrDead = new();
    byte[]? _picture;
    int _width, _height, _holders = 1, _saidBadInput;
    bool _stopped;
    volatile bool _dead;
    volatile string? _failure, _lastSaid;

    WaylandSource(Process p, uint uid, Action<string> log) { _p = p; _uid = uid; _log = log; }

    /// <summary>
    /// The helper for <paramref name="target"/>'s user, started if none is running; null with
    /// <paramref name="why"/> when it cannot be started.
    /// </summary>
    public static WaylandSource? Acquire(DisplayTarget target, Action<string> log, out string why)
    {
        lock (s_running)
        {
            why = "";
            // A helper that died is not shared; its holders still release it, which is harmless.
            if (s_running.TryGetValue(target.SessionUid, out var w) && !w.Dead) { w._holders++; return w; }
            s_running.Remove(target.SessionUid);
            w = Start(target.SessionUid, log, out why);
            if (w is not null) s_running[target.SessionUid] = w;
            return w;
        }
    }

    static WaylandSource? Start(uint uid, Action<string> log, out string why)
    {
        string passwd;
        try { passwd = File.ReadAllText("/etc/passwd"); } catch (Exception e) { why = "cannot read /etc/passwd: " + e.Message; return null; }
        if (PasswdLookup.Find(passwd, uid) is not { } user) { why = $"uid {uid} has no entry in /etc/passwd"; return null; }
        string run = "/run/user/" + uid;
        if (!File.Exists(run + "/bus")) { why = $"{user.Name} has no session bus at {run}/bus"; return null; }

        // This same program, whose directory is where the service's own executable lies.
        string exe = Path.Combine(AppContext.BaseDirectory, "ddclient-linux");
        var psi = new ProcessStartInfo("setpriv")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            WorkingDirectory = Directory.Exists(user.Home) ? user.Home : "/",
        };
        foreach (var a in new[] { $"--reuid={uid}", $"--regid={user.Gid}", "--init-groups", "--", exe, "--wayland-source" })
            psi.ArgumentList.Add(a);
        // Only what the user's side needs: nothing of the service's environment is handed over.
        var path = Environment.GetEnvironmentVariable("PATH");
        var dotnetRoot = Environment.GetEnvironmentVariable("DOTNET_ROOT");
        psi.Environment.Clear();
        psi.Environment["PATH"] = string.IsNullOrEmpty(path) ? "/usr/local/bin:/usr/bin:/bin" : path;
        if (!string.IsNullOrEmpty(dotnetRoot)) psi.Environment["DOTNET_ROOT"] = dotnetRoot;
        psi.Environment["HOME"] = user.Home;
        psi.Environment["USER"] = psi.Environment["LOGNAME"] = user.Name;
        psi.Environment["XDG_RUNTIME_DIR"] = run;
        psi.Environment["DBUS_SESSION_BUS_ADDRESS"] = "unix:path=" + run + "/bus";

        Process p;
        try { p = Process.Start(psi) ?? throw new InvalidOperationException("no process"); }
        catch (Exception e) { why = "cannot start the screen helper: " + e.Message; return null; }
        log($"[WAYLAND] Started the screen helper (pid {p.Id}) as {user.Name} (uid {uid}).");
        var w = new WaylandSource(p, uid, log);
        p.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } l) { w._lastSaid = l; log("[WAYLAND] " + l); } };
        p.BeginErrorReadLine();
        new Thread(w.ReadPictures) { IsBackground = true, Name = "WaylandPictures" }.Start();
        why = "";
        return w;
    }

    /// <summary>
    /// Takes the helper's pictures: each is <c>[int32 width][int32 height]</c>, little-endian,
    /// then width×height×4 bytes of BGRX. The stream's end is the helper's end.
    /// </summary>
    void ReadPictures()
    {
        var s = _p.StandardOutput.BaseStream;
        var head = new byte[8];
        byte[]? spare = null;
        try
        {
            while (true)
            {
                s.ReadExactly(head);
                int w = BinaryPrimitives.ReadInt32LittleEndian(head), h = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
                if (w <= 0 || h <= 0 || w > 16384 || h > 16384) { _lastSaid = $"the helper sent a picture of {w}x{h}"; break; }
                if (spare is null || spare.Length != w * h * 4) spare = new byte[w * h * 4];
                s.ReadExactly(spare);
                // The picture just read is swapped in whole, so Capture never sees half of one.
                lock (_gate) { (spare, _picture) = (_picture, spare); _width = w; _height = h; }
                _firstOrDead.Set();
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException) { }
        string code = _p.WaitForExit(2000) ? $"exit code {_p.ExitCode}" : "still running";
        _failure = $"the screen helper ended ({code})" + (_lastSaid is { } l ? ": " + l : "");
        _dead = true;
        _firstOrDead.Set();
        _log("[WAYLAND] " + _failure);
        // A helper that is still running after its pictures stopped is of no use to anyone.
        try { _p.Kill(true); } catch { }
    }

    /// <summary>Waits for the first picture; false with <paramref name="why"/> if the helper ends or the time is up first.</summary>
    public bool WaitForPicture(TimeSpan timeout, out string why)
    {
        _firstOrDead.Wait(timeout);
        lock (_gate)
            if (_picture is not null) { why = ""; return true; }
        why = _dead ? _failure ?? "the screen helper ended" : $"no picture from GNOME's screen sharing within {timeout.TotalSeconds:0} s";
        return false;
    }

    public int Width { get { lock (_gate) return _width; } }
    public int Height { get { lock (_gate) return _height; } }
    public bool Dead => _dead;
    public string? Failure => _failure;

    /// <summary>The latest picture into <paramref name="bgrx"/>, which must be Width×Height×4 bytes.</summary>
    public bool Capture(byte[] bgrx, out string why)
    {
        if (_dead) { why = _failure ?? "the screen helper ended"; return false; }
        lock (_gate)
        {
            if (_picture is null) { why = "no picture yet"; return false; }
            if (_picture.Length != bgrx.Length) { why = $"the picture is {_width}x{_height}, not the size asked for"; return false; }
            Buffer.BlockCopy(_picture, 0, bgrx, 0, bgrx.Length);
        }
        why = "";
        return true;
    }

    /// <summary>
    /// One input message for the helper, which checks and carries it out. A line break would
    /// make two messages of one, so such a message is dropped here.
    /// </summary>
    public void Post(string input)
    {
        if (input.AsSpan().IndexOfAny('\n', '\r') >= 0)
        {
            if (Interlocked.Exchange(ref _saidBadInput, 1) == 0) _log("[WAYLAND] ⚠ dropped an input message with a line break in it (later ones are dropped quietly).");
            return;
        }
        lock (_p)
        {
            if (_stopped || _dead) return;
            try { _p.StandardInput.WriteLine(input); _p.StandardInput.Flush(); }
            catch (IOException) { /* the helper is ending; ReadPictures reports it */ }
        }
    }

    /// <summary>One holder is done; the last one ends the helper by closing its stdin.</summary>
    public void Release()
    {
        lock (s_running)
        {
            if (--_holders > 0) return;
            if (s_running.TryGetValue(_uid, out var w) && w == this) s_running.Remove(_uid);
        }
        lock (_p)
        {
            if (_stopped) return;
            _stopped = true;
            try { _p.StandardInput.Close(); } catch (IOException) { }
        }
        _log("[WAYLAND] The screen helper is no longer needed — ending it.");
        // It ends by itself on the closed stdin; one that does not within 3 s is killed.
        new Thread(() => { if (!_p.WaitForExit(3000)) try { _p.Kill(true); } catch { } }) { IsBackground = true, Name = "WaylandEnd" }.Start();
    }
}
