using System;

namespace PriviRen.RC.Shared;

/// <summary>
/// Which platform an agent runs on, read from the module names in its
/// version bundle: the Linux and macOS agents report their own module,
/// everything else is taken to be Windows.
/// </summary>
internal static class AgentPlatform
{
    public const string Windows = "windows";
    public const string Mac = "mac";
    public const string Linux = "linux";
    public const string Unknown = "unknown";

    /// <summary>
    /// Unknown comes back only for a null or blank bundle. A bundle naming neither the Linux nor
    /// the Mac module, even one with no known module at all, is Windows.
    /// </summary>
    public static string OfBundle(string? bundle)
    {
        if (string.IsNullOrWhiteSpace(bundle)) return Unknown;

        foreach (var entry in bundle.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = entry.IndexOf('=');
            // An entry without '=', or one starting with it, is taken whole as the name.
            var name = (eq > 0 ? entry.Substring(0, eq) : entry).Trim();
            if (name.Equals(RcModules.AgentLinux, StringComparison.OrdinalIgnoreCase)) return Linux;
            if (name.Equals(RcModules.AgentMac, StringComparison.OrdinalIgnoreCase)) return Mac;
        }
        return Windows;
    }

    /// <summary>Only Windows agents take their updates through the broker.</summary>
    public static bool GetsBrokerUpdates(string? platform) => platform == Windows;
}
