namespace PriviRen.RC.DDClientLinux.Host;

internal static class AsyncFileLog
{
    public static void Start(string dir, string name) => throw new NotImplementedException("issue 4");
    public static void Write(string line) => throw new NotImplementedException("issue 4");
    public static void Shutdown(int ms) => throw new NotImplementedException("issue 4");
}
