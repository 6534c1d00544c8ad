using System.Net.Sockets;
using System.Text;

namespace PriviRen.RC.Transport;

/// <summary>
/// The sending half of a session's one stream. Every packet is <c>[type][int32 length][body]</c>,
/// the length in BitConverter's order, as the receive loop reads them. Types: 4 stats, 5 frame,
/// 9 command, 10 file.
/// </summary>
internal sealed class SessionTransport
{
    private readonly Func<NetworkStream?> _stream;
    private readonly object _writeLock;
    private readonly Action<string> _log;

    public SessionTransport(Func<NetworkStream?> stream, object writeLock, Action<string> log)
    {
        _stream = stream;
        _writeLock = writeLock;
        _log = log;
    }

    /// <summary>False when there is no stream or the write fails; the session notices on its own.</summary>
    public bool Send(byte type, byte[] body, int length)
    {
        var s = _stream();
        if (s is null) return false;
        var head = new byte[5];
        head[0] = type;
        BitConverter.TryWriteBytes(head.AsSpan(1), length);
        try
        {
            // One lock for the header and body, so the picture, heartbeat and command senders never
            // interleave inside a packet.
            lock (_writeLock)
            {
                s.Write(head);
                s.Write(body, 0, length);
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or InvalidOperationException)
        {
            return false;
        }
    }

    public void SendCommand(string cmd)
    {
        var b = Encoding.UTF8.GetBytes(cmd);
        if (!Send(9, b, b.Length)) _log("[TRANSPORT] '" + cmd.Split('|')[0] + "' not sent — the session stream is gone.");
    }

    /// <summary>The last word: sent when it can be, never a failure when it cannot.</summary>
    public void SendGoodbye(string cmd)
    {
        try { var b = Encoding.UTF8.GetBytes(cmd); Send(9, b, b.Length); }
        catch { }
    }

    /// <summary>True for an error that only means the stream was closed under the caller.</summary>
    public static bool SessionIsOver(Exception ex) => ex switch
    {
        ObjectDisposedException or OperationCanceledException => true,
        SocketException se => se.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionAborted
            or SocketError.Shutdown or SocketError.OperationAborted or SocketError.Interrupted or SocketError.NotConnected,
        IOException { InnerException: { } inner } => SessionIsOver(inner),
        _ => false,
    };
}
