using System;
using System.IO;
using static PriviRen.RC.Crypto.PeerAuth;
using PriviRen.RC.DDClientLinux.Host;

namespace DDClient;

/// <summary>
/// The persisted P-256 machine identity for the Linux peer, kept in an owner-only file
/// under the agent's data directory. An empty marker disables the marker check.
/// </summary>
internal static class MachineIdentityStore
{
    /// <summary>Memoized: callers load the identity repeatedly.</summary>
    static Identity? s_cached;

    public static Identity LoadOrCreate(Action<string> log)
    {
        // After the first call the cached identity is returned. A later log argument and a changed
        // machine id have no effect.
        if (s_cached != null) return s_cached;
        // Only a "linux-" machine id serves as the marker; any other leaves it empty.
        var m = PriviRen.RC.LogUpload.MachineId();
        // The prefix test is ordinal and case-sensitive. An id with any other prefix gives an
        // empty marker, so the key is never replaced for a marker mismatch.
        var marker = m.StartsWith("linux-", StringComparison.Ordinal) ? m : "";
        return s_cached = IdentityKeyFile.LoadOrCreate(DefaultDirectory(), marker, log);
    }
    
    internal static string DefaultDirectory()
    {
        // Off Linux this throws, so the identity and the HeadlessContext stores cannot be opened
        // there.
        if (!OperatingSystem.IsLinux()) throw new PlatformNotSupportedException("the Linux agent's key lives on Linux");
        return Path.Combine(AgentPaths.Data, "identity");
    }
}
