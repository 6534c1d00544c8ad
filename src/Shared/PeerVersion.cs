using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace PriviRen.RC.Shared;

/// <summary>
/// The per-module versions a peer reported, as parsed from its version bundle.
/// </summary>
internal sealed class ModuleVersions
{
    public Version? Oldest { get; set; }
    public bool Mixed { get; set; }
    public bool Any { get; set; }
    public Dictionary<string, string> ByModule { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> Unreadable { get; } = new();
    public string OldestText { get; set; } = "";
    public string CommonCommit { get; set; } = "";
}

/// <summary>
/// The versions a peer reports, made comparable.
///
/// A bundle is "Module=version+commit" entries joined by ';'. Module names are
/// not fixed — older machines report the legacy names — so every entry is
/// read, and an entry that cannot be parsed is recorded rather than ending
/// the comparison.
/// </summary>
internal static class VersionCompare
{
    /// <summary>
    /// The one module that moves itself, and therefore the one a pair is
    /// ALLOWED to differ on.
    /// </summary>
    public const string ApplierModule = RcModules.Updater;

    /// <summary>
    /// "2026.10.1502+d523f3a8d11f", "2026.5.114-beta" or "2026" to a three-part
    /// version. Anything from '+' or '-' on is ignored. Null when unparseable.
    /// </summary>
    public static Version? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var s = raw.Trim();
        var plus = s.IndexOf('+');
        // The value is cut at '+' first, then at '-': "2026.5.114-beta" becomes "2026.5.114".
        if (plus >= 0) s = s.Substring(0, plus);
        var dash = s.IndexOf('-');
        if (dash >= 0) s = s.Substring(0, dash);
        s = s.Trim();
        if (s.Length == 0) return null;

        // Only the first three components count: "2027.5.1118.10210" becomes 2027.5.1118, and
        // "2026" becomes 2026.0.0.
        var parts = s.Split('.');
        for (var i = 0; i < 3; i++)
        {
            // a missing component counts as 0
            if (i >= parts.Length)
            {
                continue;
            }

            // NumberStyles.None rejects signs and spaces. An empty component ("2026..1") or one
            // beyond int range also makes the whole value null.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out _))
            {
                return null;
            }
        }

        static int Component(string[] parts, int i) => i < parts.Length
            ? int.Parse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture)
            : 0;
        return new Version(Component(parts, 0), Component(parts, 1), Component(parts, 2));
    }

    /// <summary>True only when both parse AND the candidate is strictly
    /// newer. Anything that cannot be parsed answers false.</summary>
    public static bool IsNewer(string? candidate, string? installed)
    {
        Version? c = Normalize(candidate);
        Version? i = Normalize(installed);
        // Equal versions answer false.
        return c is not null && i is not null && c > i;
    }

    /// <summary>"DDClient=2026.1023.0329+aaaaaaa;DDService=2026.5.114;…" into per-module versions,
    /// pulling the commit out of a `+hash` suffix when a build stamped one.</summary>
    public static ModuleVersions ParseBundle(string? bundle)
    {
        var result = new ModuleVersions();
        if (string.IsNullOrWhiteSpace(bundle)) return result;

        var commits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in bundle.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = entry.IndexOf('=');
            // An entry with no '=' or an empty name is skipped outright; it is not listed as
            // unreadable.
            if (eq <= 0) continue;

            var name = entry.Substring(0, eq).Trim();
            var raw = entry.Substring(eq + 1).Trim();
            if (name.Length == 0) continue;
            // Names compare case-insensitively. On a repeated name the later raw value replaces
            // the earlier one in ByModule, while both entries still count toward Oldest.
            result.ByModule[name] = raw;

            // An empty value or "?" marks the module unreadable, and that alone makes Classify
            // answer "partial".
            if (raw.Length == 0 || raw == "?") { result.Unreadable.Add(name); continue; }

            var version = raw;
            var commit = "";
            var plus = raw.IndexOf('+');
            if (plus >= 0)
            {
                version = raw.Substring(0, plus);
                commit = raw.Substring(plus + 1).Trim();
            }

            var parsed = Normalize(version);
            if (parsed is null) { result.Unreadable.Add(name); continue; }
            result.Any = true;
            // Only entries whose version parses contribute a commit.
            if (commit.Length > 0) commits.Add(commit);

            // Versions compare as numbers, so 2026.5.114 is older than 2026.10.1502 even though it
            // sorts after it as text.
            if (result.Oldest is null || parsed < result.Oldest)
            {
                result.Oldest = parsed;
                result.OldestText = version;
            }
        }

        // Exactly one distinct commit becomes CommonCommit, and two or more set Mixed. Entries
        // without a commit affect neither, so a bundle with no commits stays unmixed with an empty
        // CommonCommit.
        if (commits.Count == 1) foreach (var c in commits) { result.CommonCommit = c; break; }
        else if (commits.Count > 1) result.Mixed = true;
        return result;
    }

    /// <summary>
    /// Classify one peer's hello against the target this installer ships.
    /// "current" means these EXACT bits — the only answer that needs no ordering
    /// guess. The ordering answers exist so a reader can tell two failures apart:
    /// "partial" is leftover bytes, "behind" is an update a peer has not applied.
    /// </summary>
    public static string Classify(ModuleVersions? m, Version? targetVersion, string? targetCommit)
    {
        if (m is null || !m.Any) return "unknown";
        // This is checked before the target, so a mixed or unreadable report is "partial" even
        // when no target is known.
        if (m.Mixed || m.Unreadable.Count > 0) return "partial";
        if (targetVersion is null) return "unknown";
        // A commit match answers "current" whatever the version numbers say.
        if (!string.IsNullOrEmpty(targetCommit) && m.CommonCommit.Length > 0
            && string.Equals(m.CommonCommit, targetCommit, StringComparison.OrdinalIgnoreCase))
            return "current";
        // Oldest is set whenever Any is, so it is not null here, and the oldest module decides the
        // answer.
        if (m.Oldest! < targetVersion) return "behind";
        if (m.Oldest! > targetVersion) return "ahead";
        // Same three-part version, but not matched to the target commit.
        return "same-day";
    }

    /// <summary>
    /// Name what IS on a machine whose report contains no single commit:
    /// which modules sit on which build. "" when there is nothing to name.
    /// </summary>
    public static string DescribeMixed(ModuleVersions? m)
    {
        if (m is null || !m.Mixed) return "";

        // Group the modules by commit, remembering the version each commit came with.
        var groups = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        var verForCommit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in m.ByModule)
        {
            // Values without a '+' commit are left out of the grouping.
            var raw = kv.Value?.Trim() ?? "";
            var plus = raw.IndexOf('+');
            if (plus < 0) continue;
            var commit = raw[(plus + 1)..].Trim();
            if (commit.Length == 0) continue;
            if (!groups.TryGetValue(commit, out var names))
            {
                groups[commit] = names = new List<string>();
                // The version shown for a commit is taken from the first module seen with it.
                verForCommit[commit] = raw[..plus].Trim();
            }
            names.Add(kv.Key);
        }
        // Fewer than two commits: nothing to tell apart.
        if (groups.Count < 2) return "";

        // Smallest group first, ties broken by first module name, so a lone updater group lands at
        // index 0.
        var ordered = groups.Select(g => (Commit: g.Key, Names: g.Value, Ver: verForCommit[g.Key]))
                            .OrderBy(g => g.Names.Count).ThenBy(g => g.Names[0], StringComparer.OrdinalIgnoreCase)
                            .ToList();

        // Example: DDUpdate on one commit and the other three on another gives the
        // apply-did-not-finish sentence.
        if (ordered.Count == 2 && ordered[0].Names.Count == 1
            && string.Equals(ordered[0].Names[0], ApplierModule, StringComparison.OrdinalIgnoreCase))
        {
            return $"{ApplierModule} is on {Stamp(ordered[0])}, the other {ordered[1].Names.Count} "
                 + $"are on {Stamp(ordered[1])} — an apply was started and did not finish; the "
                 + "modules that talk to each other agree";
        }
        return string.Join("; ", ordered.Select(g =>
            $"{string.Join(", ", g.Names)} on {Stamp(g)}")) + " — a half-applied install looks like this";
    }

    /// <summary>"2027.1.0+449c663" — the version, then the commit cut to seven
    /// characters.</summary>
    static string Stamp((string Commit, List<string> Names, string Ver) g)
        => g.Ver + "+" + (g.Commit.Length <= 7 ? g.Commit : g.Commit[..7]);
}
