namespace PriviRen.RC.DDClientLinux.Wayland;

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class WaylandSourceChild
{
    public static int Run() => throw new NotImplementedException("issue 8");
}
