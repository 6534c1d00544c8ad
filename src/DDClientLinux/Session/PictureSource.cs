using System.Runtime.Versioning;
using PriviRen.RC.DDClientLinux.Input;
using PriviRen.RC.DDClientLinux.X11;

namespace PriviRen.RC.DDClientLinux.Session;

/// <summary>
/// The real screen, grabbed by X11 itself.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class X11PictureSource : IPictureSource
{
    private readonly X11Screen _s;
    public X11PictureSource(X11Screen s) { _s = s; }

    public X11Screen Screen => _s;

    public int Width => _s.Width;
    public int Height => _s.Height;
    public string CapturePath => _s.CapturePath;

    /// <summary>
    /// Always true; an X11 failure surfaces as Capture returning false with a reason instead.
    /// </summary>
    public bool Alive => true;
    public string? WhyNotAlive => null;

    public bool Capture(byte[] bgrx, out string why)
    {
        // The count of fixed pad bytes is not part of IPictureSource, so it is dropped here.
        return _s.Capture(bgrx, useFallback: false, out _, out why);
    }

    public (int Width, int Height)? SizeChange() => _s.SizeChange();

    public void Dispose() => _s.Dispose();
}

/// <summary>
/// The screen in a Wayland session, received through GNOME screen sharing
/// as a PipeWire stream. Disposing releases this holder's share of the
/// Wayland source once.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class WaylandPictureSource : IPictureSource
{
    private readonly PriviRen.RC.DDClientLinux.Wayland.WaylandSource _w;
    private int _released;
    public WaylandPictureSource(PriviRen.RC.DDClientLinux.Wayland.WaylandSource w) { _w = w; }

    public int Width => _w.Width;
    public int Height => _w.Height;
    public string CapturePath => "GNOME screen sharing (PipeWire)";

    public bool Alive => !_w.Dead;
    public string? WhyNotAlive => !_w.Dead ? null : _w.Failure ?? "the screen helper ended";

    public bool Capture(byte[] bgrx, out string why) => _w.Capture(bgrx, out why);

    /// <summary>
    /// Always null: the Wayland picture is never reported as changing size through this source.
    /// </summary>
    public (int Width, int Height)? SizeChange() => null;

    public void Dispose()
    {
        // Exchange makes a second or concurrent Dispose a no-op, so this holder calls Release at
        // most once.
        if (Interlocked.Exchange(ref _released, 1) == 0) _w.Release();
    }
}

/// <summary>
/// Mouse and keys for a Wayland session, posted through the same Wayland
/// source the picture comes from.
/// </summary>
[SupportedOSPlatform("linux")]
internal sealed class WaylandInputSink : IInputSink
{
    private readonly PriviRen.RC.DDClientLinux.Wayland.WaylandSource _w;
    private int _released;
    public WaylandInputSink(PriviRen.RC.DDClientLinux.Wayland.WaylandSource w) { _w = w; }
    public void Post(string cmd) => _w.Post(cmd);
    public void Dispose()
    {
        // Same once-only rule as the picture source; each holder releases its own share of the one
        // Wayland source.
        if (Interlocked.Exchange(ref _released, 1) == 0) _w.Release();
    }
}
