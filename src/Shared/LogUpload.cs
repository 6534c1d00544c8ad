namespace PriviRen.RC;

/// <summary>The machine's identity as logs and the broker see it.</summary>
internal static class LogUpload
{
    /// <summary>
    /// <c>linux-</c> and the systemd machine id. When /etc/machine-id cannot be read, the host
    /// name, without the prefix, so the identity key's machine marker is off.
    /// </summary>
    public static string MachineId()
    {
        try
        {
            var id = File.ReadAllText("/etc/machine-id").Trim();
            if (id.Length > 0) return "linux-" + id;
        }
        catch { }
        return Environment.MachineName;
    }
}
