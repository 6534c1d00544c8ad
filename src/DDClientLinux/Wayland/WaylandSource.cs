using PriviRen.RC.DDClientLinux.Host;

namespace PriviRen.RC.DDClientLinux.Wayland;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class WaylandSource
{
    public static WaylandSource? Acquire(DisplayTarget target, Action<string> log, out string why) => throw new NotImplementedException("issue 8");
    public bool WaitForPicture(TimeSpan timeout, out string why) => throw new NotImplementedException("issue 8");
    public int Width => throw new NotImplementedException("issue 8");
    public int Height => throw new NotImplementedException("issue 8");
    public bool Dead => throw new NotImplementedException("issue 8");
    public string? Failure => throw new NotImplementedException("issue 8");
    public bool Capture(byte[] bgrx, out string why) => throw new NotImplementedException("issue 8");
    public void Post(string input) => throw new NotImplementedException("issue 8");
    public void Release() => throw new NotImplementedException("issue 8");
}
