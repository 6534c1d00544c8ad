using System.Net.Sockets;

namespace PriviRen.RC.Transport;

internal sealed class SessionTransport
{
    public SessionTransport(Func<NetworkStream?> stream, object writeLock, Action<string> log) => throw new NotImplementedException("issue 6");
    public bool Send(byte type, byte[] body, int length) => throw new NotImplementedException("issue 6");
    public void SendCommand(string cmd) => throw new NotImplementedException("issue 6");
    public void SendGoodbye(string cmd) => throw new NotImplementedException("issue 6");
    public static bool SessionIsOver(Exception ex) => throw new NotImplementedException("issue 6");
}
