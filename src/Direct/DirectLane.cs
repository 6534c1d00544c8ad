using System.Net;

namespace PriviRen.RC.Direct;

internal static class DirectLane
{
    public static List<IPAddress> LocalIPv4s() => throw new NotImplementedException("issue 6");
    public static string? DefaultSourceIp(string host, int port) => throw new NotImplementedException("issue 6");
}
