using System.Security.Cryptography;
using System.Text.Json;

namespace PriviRen.RC.DDClientLinux.Host;

/// <summary>
/// The unattended password, held only as a salted PBKDF2-SHA256 hash in an owner-only file. The
/// broker gets the hash in every HELLO; the text itself is never kept.
/// </summary>
internal sealed class UnattendedStore
{
    public sealed record Held(string Salt, string Hash, int Iterations);

    /// <summary>OWASP's current figure for PBKDF2-SHA256.</summary>
    const int Iterations = 600_000;

    readonly string _path;
    readonly Action<string> _log;
    volatile Held? _current;

    public UnattendedStore(string dir, Action<string> log)
    {
        _path = Path.Combine(dir, "unattended.json");
        _log = log;
        if (!File.Exists(_path)) return;
        try
        {
            _current = JsonSerializer.Deserialize<Held>(File.ReadAllText(_path));
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // Nothing better to fall back on than no password: every connection then asks first.
            log($"[UNATTENDED] ⚠ {_path} would not load ({e.Message}) — no unattended password is set.");
        }
    }

    public Held? Current => _current;

    /// <summary>Why this password will not do, or null when it will.</summary>
    public static string? Problem(string password)
        => password.Length < 8 ? "Use at least 8 characters." : DDRemote.PasswordRules.Problem(password);

    /// <summary>Hashes the password with a new random salt and saves the hash.</summary>
    public void Set(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
        var held = new Held(Convert.ToBase64String(salt), Convert.ToBase64String(hash), Iterations);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Owner-only from the moment the file exists, then moved over the old one in one step.
        DDClient.IdentityKeyFile.WritePrivateFile(_path, JsonSerializer.SerializeToUtf8Bytes(held));
        _current = held;
        _log("[UNATTENDED] An unattended password was set (kept as a PBKDF2-SHA256 hash).");
    }

    public void Clear()
    {
        File.Delete(_path);
        _current = null;
        _log("[UNATTENDED] The unattended password was removed.");
    }
}
