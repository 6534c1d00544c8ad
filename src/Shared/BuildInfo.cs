using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace PriviRen.RC.Shared;

internal static class BuildInfo
{
    /// <summary>
    /// File timestamp of the running executable, yyyy-MM-dd HH:mm:ss local —
    /// answers "do you have the most recent build?".
    ///
    /// EXECUTABLE, not the directory: several modules share a directory, and
    /// any sibling's write moves a directory's timestamp — "most recent build"
    /// must be this process's own binary.
    /// </summary>
    internal static string Stamp(string fallback = "(unknown)")
    {
        try
        {
            var path = Environment.ProcessPath;
            // ProcessPath can be null, in which case the fallback is returned. The time is local,
            // not UTC.
            if (path is not null)
                return File.GetLastWriteTime(path).ToString("yyyy-MM-dd HH:mm:ss");
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// Version of the running executable: the informational version up to
    /// its '+' commit suffix. The fallback ("" by default) when unreadable.
    /// </summary>
    internal static string Version(string fallback = "")
    {
        try
        {
            // GetExecutingAssembly is the assembly this code is compiled into.
            var info = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (string.IsNullOrEmpty(info)) return fallback;

            // "2027.5.1118.10210+7e56e7193e36" → the part before '+'.
            var plus = info.IndexOf('+');
            // A value that starts with '+', or has none, is returned whole.
            return plus > 0 ? info.Substring(0, plus) : info;
        }
        catch { }
        return fallback;
    }

    /// <summary>
    /// The operating system this binary is running on, as one human-readable
    /// line ("Windows 10 22H2 (19045)", "macOS 15.4", "Ubuntu 24.04 LTS"). Best
    /// effort: "" when none of it can be determined.
    ///
    /// The value is sent in the hello, which is "Key=Value" pairs joined by
    /// ';', so it is sanitised here (<see cref="OsLabel.Clean"/>): a ';' or
    /// '=' in a value would overwrite another field.
    /// </summary>
    internal static string Os()
    {
        try
        {
            // Windows is checked first. Each branch returns, and any exception gives "".
            if (OperatingSystem.IsWindows()) return WindowsOs();
            if (OperatingSystem.IsMacOS())
            {
                var v = Environment.OSVersion.Version;
                // Only major.minor are reported.
                return OsLabel.Clean($"macOS {v.Major}.{v.Minor}");
            }
            if (OperatingSystem.IsLinux())
            {
                // <name> <version> — the distribution's own words
                if (File.Exists("/etc/os-release"))
                    foreach (var line in File.ReadLines("/etc/os-release"))
                        if (line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
                            return OsLabel.Clean(line["PRETTY_NAME=".Length..].Trim().Trim('"', '\''));
                // Reached when /etc/os-release is absent or has no PRETTY_NAME line.
                return "Linux";
            }
        }
        catch { }
        return "";
    }

    // ProductName still reports "Windows 10" on Windows 11 (documented Microsoft
    // behaviour), so the build number, not the registry, names the family.
    [SupportedOSPlatform("windows")]
    private static string WindowsOs()
    {
        string? product = null, display = null;
        try
        {
            // A missing key leaves k null, so both values stay null and the version numbers alone
            // name the system.
            using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            product = k?.GetValue("ProductName") as string;
            // DisplayVersion is tried first and ReleaseId when it is absent. A value that is not a
            // string counts as none.
            display = (k?.GetValue("DisplayVersion") ?? k?.GetValue("ReleaseId")) as string;   // "22H2"
        }
        catch { /* registry unreadable (Wine) — version numbers alone still answer */ }
        return OsLabel.Windows(Environment.OSVersion.Version, product, display);
    }

    /// <summary>
    /// The commit a running binary was built from — the part of the
    /// informational version after '+'. Without a '+' suffix the whole
    /// informational version is returned; the fallback only when it is
    /// unreadable.
    /// </summary>
    internal static string Commit(string fallback = "(unknown)")
    {
        try
        {
            var info = Assembly.GetExecutingAssembly()
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (string.IsNullOrEmpty(info)) return fallback;

            // "2027.5.1118.10210+7e56e7193e36" → the part after '+'
            var plus = info.IndexOf('+');
            // With '+' last or absent the whole string is returned:
            // "2027.5.1118.10210+7e56e7193e36" gives "7e56e7193e36".
            return plus >= 0 && plus < info.Length - 1 ? info.Substring(plus + 1) : info;
        }
        catch { }
        return fallback;
    }
}

/// <summary>
/// Producers and gate for the operating system line a machine reports. PURE —
/// the contract is the STRING, so it can be tested apart from the machine.
/// </summary>
internal static class OsLabel
{
    /// Room for "macOS 15.4.1 (Darwin 24.4.0)" and
    /// "Windows 10, version 24H2 (build 26100)" with margin.
    public const int MaxLength = 64;

    /// <summary>NT major/minor/build → the family name; build 22000 is the
    /// documented Windows 11 floor. Server keeps ProductName. The display
    /// version and, from Windows 10 on, the build number follow.</summary>
    public static string Windows(Version v, string? productName, string? displayVersion)
    {
        var name = (productName ?? "").Trim();
        string family;
        // Below NT 10 the product name is kept, or "Windows 6.1"-style numbers when there is none.
        // No build number follows.
        if (v.Major < 10) family = name.Length > 0 ? name : $"Windows {v.Major}.{v.Minor}";
        else if (name.Contains("Server", StringComparison.OrdinalIgnoreCase)) family = name;
        else family = v.Build >= 22000 ? "Windows 11" : "Windows 10";

        var display = (displayVersion ?? "").Trim();
        var mark = v.Major >= 10 ? $" ({v.Build})" : "";
        return Clean(family + (display.Length > 0 ? " " + display : "") + mark);
    }

    /// <summary>Sanitise and bound. ' ' for control characters, ';' and '='
    /// because a separator inside a hello value would overwrite another
    /// field; runs of spaces collapse to one.</summary>
    public static string Clean(string? raw)
    {
        // Null or blank input gives "".
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var neutral = new System.Text.StringBuilder(raw.Length);
        // Control characters, ';' and '=' become spaces: "a;b=c" becomes "a b c".
        foreach (var c in raw) neutral.Append(char.IsControl(c) || c == ';' || c == '=' ? ' ' : c);
        // Splitting on spaces drops leading, trailing and repeated ones.
        var s = string.Join(' ', neutral.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // The result is cut to MaxLength and trimmed, so it is at most 64 characters and never
        // ends in a space.
        return s.Length <= MaxLength ? s : s.Substring(0, MaxLength).TrimEnd();
    }
}
