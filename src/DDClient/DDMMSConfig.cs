namespace DDClient;

/// <summary>
/// Where the broker is: <c>/etc/priviren-rc/ddmms.conf</c>, one <c>Key=Value</c> a line, with
/// <c>Host=</c> and <c>Port=</c>. No file (or no usable pair) means no broker, and the agent runs
/// without one.
/// </summary>
internal static class DDMMSConfig
{
    internal const string FilePath = "/etc/priviren-rc/ddmms.conf";

    /// <summary>No direct data lane is built for Linux; the HELLO says so.</summary>
    public static bool DirectDataLaneCapable => false;

    /// <summary>The broker's host name or address; null when none is configured.</summary>
    internal static string? Host { get; private set; }
    internal static int Port { get; private set; }

    public static void Load(Action<string> log)
    {
        Host = null;
        Port = 0;
        if (!File.Exists(FilePath))
        {
            log($"[BROKER] No {FilePath} — no broker is configured, so this machine stays offline.");
            return;
        }
        string? host = null, port = null;
        try
        {
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                // Blank lines, comments and lines without '=' carry no setting.
                if (line.StartsWith('#') || eq <= 0) continue;
                var key = line[..eq].Trim();
                var value = line[(eq + 1)..].Trim();
                if (key.Equals("Host", StringComparison.OrdinalIgnoreCase)) host = value;
                else if (key.Equals("Port", StringComparison.OrdinalIgnoreCase)) port = value;
            }
        }
        catch (Exception ex)
        {
            log($"[BROKER] ⚠ {FilePath} could not be read ({ex.GetType().Name}: {ex.Message}) — no broker.");
            return;
        }
        if (string.IsNullOrEmpty(host))
        {
            log($"[BROKER] ⚠ {FilePath} has no Host= line — no broker.");
            return;
        }
        if (!int.TryParse(port, out var p) || p < 1 || p > 65535)
        {
            log($"[BROKER] ⚠ {FilePath} has no usable Port= line (found '{port ?? ""}') — no broker.");
            return;
        }
        Host = host;
        Port = p;
        log($"[BROKER] Broker {host}:{p} (from {FilePath}).");
    }
}
