using System.Text.Json;

namespace PriviRen.RC.DDClientLinux.Host;

/// <summary>
/// The companies the customer ticked "Trust this company" for, whose requests are accepted without
/// asking, and the blocked ones, whose requests are declined. Kept in one owner-only file.
/// </summary>
internal sealed class CompanyTrustStore
{
    public sealed record Company(string Id, string Name, string Since);

    sealed class Saved
    {
        public List<Company> Trusted { get; set; } = [];
        public List<string> Blocked { get; set; } = [];
    }

    readonly string _path;
    readonly Action<string> _log;
    readonly object _lock = new();
    Saved _saved = new();

    public CompanyTrustStore(string dir, Action<string> log)
    {
        _path = Path.Combine(dir, "trust.json");
        _log = log;
        if (!File.Exists(_path)) return;
        try
        {
            _saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(_path)) ?? new();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            // An empty list only means every request asks first, which is the safe side.
            log($"[TRUST] ⚠ {_path} would not load ({e.Message}) — starting with no trusted or blocked companies.");
        }
    }

    public IReadOnlyList<Company> Trusted { get { lock (_lock) return _saved.Trusted.ToList(); } }

    public bool IsTrusted(string companyId) { lock (_lock) return _saved.Trusted.Any(c => c.Id == companyId); }

    public bool IsBlocked(string companyId) { lock (_lock) return _saved.Blocked.Contains(companyId); }

    public void AddTrusted(string companyId, string name)
    {
        lock (_lock)
        {
            if (_saved.Trusted.Any(c => c.Id == companyId)) return;
            _saved.Trusted.Add(new Company(companyId, name, DateTime.Now.ToString("yyyy-MM-dd")));
            Save();
        }
        _log($"[TRUST] {name} ({companyId}) is now trusted — its requests are accepted without asking.");
    }

    /// <summary>True when the company was on the list.</summary>
    public bool Remove(string companyId)
    {
        lock (_lock)
        {
            if (_saved.Trusted.RemoveAll(c => c.Id == companyId) == 0) return false;
            Save();
        }
        _log($"[TRUST] Company {companyId} is no longer trusted.");
        return true;
    }

    /// <summary>The broker says company <paramref name="from"/> is now <paramref name="to"/>, called
    /// <paramref name="name"/>: trust and blocks follow it, keeping the date trust was given.</summary>
    public string Rename(string from, string to, string name)
    {
        lock (_lock)
        {
            int i = _saved.Trusted.FindIndex(c => c.Id == from);
            bool blocked = _saved.Blocked.Remove(from);
            if (i < 0 && !blocked) return $"[TRUST] Company {from} was renamed to {name} ({to}); it is neither trusted nor blocked here.";
            if (blocked && !_saved.Blocked.Contains(to)) _saved.Blocked.Add(to);
            if (i >= 0)
            {
                var renamed = _saved.Trusted[i] with { Id = to, Name = name };
                _saved.Trusted[i] = renamed;
                // Both ids may have been trusted; the renamed one is kept once.
                _saved.Trusted.RemoveAll(c => c.Id == to && !ReferenceEquals(c, renamed));
            }
            Save();
            return $"[TRUST] {(i >= 0 ? "Trusted" : "Blocked")} company {from} is now {name} ({to}).";
        }
    }

    /// <summary>Owner-only from the moment the file exists, then moved over the old one in one step.</summary>
    void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        DDClient.IdentityKeyFile.WritePrivateFile(_path, JsonSerializer.SerializeToUtf8Bytes(_saved));
    }
}
