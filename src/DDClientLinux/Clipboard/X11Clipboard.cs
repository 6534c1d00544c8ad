using PriviRen.RC.DDClientLinux.Host;

namespace PriviRen.RC.DDClientLinux.Clipboard;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class X11Clipboard : IDisposable
{
    public X11Clipboard(Action<string> log, DisplayTarget? target, Action<string?> onCopied) => throw new NotImplementedException("issue 3");
    public bool WaitUntilUp(TimeSpan limit) => throw new NotImplementedException("issue 3");
    public void SetText(string text) => throw new NotImplementedException("issue 3");
    public void Dispose() => throw new NotImplementedException("issue 3");
}
