namespace PriviRen.RC.DDClientLinux.Host;

internal sealed class CompanyTrustStore
{
    public CompanyTrustStore(string dir, Action<string> log) => throw new NotImplementedException("issue 4");
    public bool IsTrusted(string companyId) => throw new NotImplementedException("issue 4");
    public bool IsBlocked(string companyId) => throw new NotImplementedException("issue 4");
    public void AddTrusted(string companyId, string name) => throw new NotImplementedException("issue 4");
    public string Rename(string from, string to, string name) => throw new NotImplementedException("issue 4");
}
