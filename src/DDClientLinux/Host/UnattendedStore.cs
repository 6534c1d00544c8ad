namespace PriviRen.RC.DDClientLinux.Host;

internal sealed class UnattendedStore
{
    public sealed record Held(string Salt, string Hash, int Iterations);
    public UnattendedStore(string dir, Action<string> log) => throw new NotImplementedException("issue 4");
    public Held? Current => throw new NotImplementedException("issue 4");
    public static string? Problem(string password) => throw new NotImplementedException("issue 4");
}
