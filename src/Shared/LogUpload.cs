namespace PriviRen.RC;

internal static class LogUpload
{
    public static string MachineId() => throw new NotImplementedException("issue 4");
}
