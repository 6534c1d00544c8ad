namespace PriviRen.RC.DDClientLinux.Host;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class AgentService
{
    public static int Run(Func<string, Action<string>> startCore) => throw new NotImplementedException("issue 4");
}
