using PriviRen.RC.DDClientLinux.Host;

namespace PriviRen.RC.DDClientLinux.Input;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class XTestInjector : IInputSink
{
    public XTestInjector(Action<string> log, DisplayTarget? target) => throw new NotImplementedException("issue 6");
    public void SetOrigin(int x, int y) => throw new NotImplementedException("issue 6");
    public void Post(string cmd) => throw new NotImplementedException("issue 6");
    public void Dispose() => throw new NotImplementedException("issue 6");
}
