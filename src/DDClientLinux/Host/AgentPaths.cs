using System.Runtime.Versioning;

namespace PriviRen.RC.DDClientLinux.Host;

/// <summary>
/// Where the agent keeps its data and logs: the system folders for root, the XDG folders for
/// anyone else. The directories systemd hands the unit (STATE_DIRECTORY, LOGS_DIRECTORY) win.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class AgentPaths
{
    public static string Data => Pick("STATE_DIRECTORY", "/var/lib/priviren-rc", "XDG_DATA_HOME", ".local/share");

    public static string Logs => Pick("LOGS_DIRECTORY", "/var/log/priviren-rc", "XDG_STATE_HOME", ".local/state");

    static string Pick(string systemd, string rootDir, string xdg, string xdgDefault)
    {
        // systemd may list several directories, separated by ':'; the unit names one.
        if (Environment.GetEnvironmentVariable(systemd) is { Length: > 0 } given) return given.Split(':')[0];
        if (LibC.IsRoot) return rootDir;
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var baseDir = Environment.GetEnvironmentVariable(xdg) is { Length: > 0 } x ? x : Path.Combine(home, xdgDefault);
        return Path.Combine(baseDir, "priviren-rc");
    }
}
