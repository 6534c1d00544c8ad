namespace PriviRen.RC.DDClientLinux.Host;

internal static class AgentPaths
{
    public static string Data => throw new NotImplementedException("issue 4");
    public static string Logs => throw new NotImplementedException("issue 4");
}
