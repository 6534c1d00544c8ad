using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PriviRen.RC.Direct;

/// <summary>
/// This machine's own addresses, as a direct lane would offer them.
/// </summary>
internal static class DirectLane
{
    /// <summary>The IPv4 addresses of every interface that is up, loopback left out.</summary>
    public static List<IPAddress> LocalIPv4s()
    {
        var list = new List<IPAddress>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var a in nic.GetIPProperties().UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && !list.Contains(a.Address))
                    list.Add(a.Address);
        }
        return list;
    }

    /// <summary>
    /// The local address the routing table picks toward host:port, or null when there is no
    /// route. A UDP connect only chooses the route; nothing is sent.
    /// </summary>
    public static string? DefaultSourceIp(string host, int port)
    {
        try
        {
            using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Connect(host, port);
            return (s.LocalEndPoint as IPEndPoint)?.Address.ToString();
        }
        catch (SocketException) { return null; }
    }
}
