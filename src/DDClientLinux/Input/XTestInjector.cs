using PriviRen.RC.DDClientLinux.Host;
using PriviRen.RC.DDClientLinux.X11;

namespace PriviRen.RC.DDClientLinux.Input;

/// <summary>
/// The operator's pointer and keys on an X display, through XTEST on a connection of its own.
/// Messages: <c>MM|x|y</c> pointer to x,y in the view; <c>MD|b</c>/<c>MU|b</c> button down/up
/// (1 left, 2 middle, 3 right); <c>MW|n</c> wheel, n &gt; 0 up; <c>KD|keysym</c>/<c>KU|keysym</c>
/// key down/up by X keysym (decimal). Malformed ones are dropped and said once.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class XTestInjector : IInputSink
{
    readonly Action<string> _log;
    nint _display;
    readonly int _screen;
    volatile int _originX, _originY;
    readonly HashSet<string> _saidOnce = new();

    public XTestInjector(Action<string> log, DisplayTarget? target)
    {
        _log = log;
        _display = X11Connect.Open(target);
        var where = target?.Display ?? "$DISPLAY";
        if (_display == 0) { _log($"[INPUT] ⚠ cannot open {where} — input is dropped."); return; }
        if (X11Native.XTestQueryExtension(_display, out _, out _, out _, out _) == 0)
        {
            // Without XTEST nothing can be injected; the connection is of no use.
            _log($"[INPUT] ⚠ {where} has no XTEST extension — input is dropped.");
            X11Native.XCloseDisplay(_display);
            _display = 0;
            return;
        }
        _screen = X11Native.XDefaultScreen(_display);
    }

    /// <summary>Where the shown view starts on the whole screen; added to every MM.</summary>
    public void SetOrigin(int x, int y) { _originX = x; _originY = y; }

    public void Post(string cmd)
    {
        var d = _display;
        if (d == 0) return;
        var p = cmd.Split('|');
        int a = 0, b = 0;
        bool ok = p.Length >= 2 && int.TryParse(p[1], out a)
            && (p[0] == "MM" ? p.Length == 3 && int.TryParse(p[2], out b) : p.Length == 2);
        switch (ok ? p[0] : "")
        {
            case "MM":
                X11Native.XTestFakeMotionEvent(d, _screen, a + _originX, b + _originY, 0);
                break;
            case "MD" or "MU" when a is >= 1 and <= 3:
                X11Native.XTestFakeButtonEvent(d, (uint)a, p[0] == "MD" ? 1 : 0, 0);
                break;
            case "MW":
                // Buttons 4 and 5 are the wheel, up and down; one press and release per click.
                uint wheel = a > 0 ? 4u : 5u;
                for (long i = Math.Abs((long)a); i > 0; i--)
                {
                    X11Native.XTestFakeButtonEvent(d, wheel, 1, 0);
                    X11Native.XTestFakeButtonEvent(d, wheel, 0, 0);
                }
                break;
            case "KD" or "KU":
                // The keyboard map says which key makes the keysym; the layout is never assumed.
                byte code = X11Native.XKeysymToKeycode(d, (nuint)(uint)a);
                if (code == 0) { Once("nokey" + a, $"[INPUT] No key makes keysym {a} on this keyboard — '{cmd}' dropped."); return; }
                X11Native.XTestFakeKeyEvent(d, code, p[0] == "KD" ? 1 : 0, 0);
                break;
            default:
                Once("malformed", $"[INPUT] ⚠ A malformed input message was dropped: '{(cmd.Length > 40 ? cmd[..40] + "…" : cmd)}' (said once).");
                return;
        }
        // XTEST requests wait in Xlib's buffer until flushed.
        X11Native.XFlush(d);
    }

    public void Dispose()
    {
        var d = _display;
        _display = 0;
        if (d != 0) X11Native.XCloseDisplay(d);
    }

    void Once(string key, string line) { lock (_saidOnce) { if (!_saidOnce.Add(key)) return; } _log(line); }
}
