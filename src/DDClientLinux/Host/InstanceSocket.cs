/*
 * Lets a second copy of the agent hand off to the one already running, through a Unix stream
 * socket whose path both sides build with SocketPath. TryShowRunning connects and sends the text
 * "SHOW\n", while Listen serves that socket on a background thread and calls onShow for each such
 * message.
 */
using System.Net.Sockets;
using System.Text;

namespace PriviRen.RC.DDClientLinux.Host;

internal static class InstanceSocket
{
    static string SocketPath()
    {
        string dir = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR");
        // An unset or empty XDG_RUNTIME_DIR falls back to the temp directory, so both copies must
        // see the same environment to meet at the same path.
        return Path.Combine(dir is { Length: > 0 } ? dir : Path.GetTempPath(), "priviren-rc-agent.sock");
    }

    public static bool TryShowRunning()
    {
        try
        {
            using var c = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            c.Connect(new UnixDomainSocketEndPoint(SocketPath()));
            c.Send(Encoding.ASCII.GetBytes("SHOW\n"));
            // True means only that the connection was accepted; nothing is read back.
            return true;
        }
        catch (SocketException) { return false; }   // refused/not-found = nobody listening
    }

    public static void Listen(Action onShow, Action<string> log)
    {
        string path = SocketPath();
        // A socket file left by an earlier process would make Bind fail with "address in use", so
        // it is removed first.
        try { if (File.Exists(path)) File.Delete(path); } catch { /* best effort */ }

        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen(4);

        var thread = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    using var accepted = listener.Accept();
                    var buf = new byte[16];
                    int n = accepted.Receive(buf);
                    // Only the prefix is checked, and onShow runs on this listener thread; any
                    // exception is logged and the loop pauses a second before accepting again.
                    if (Encoding.ASCII.GetString(buf, 0, n).StartsWith("SHOW", StringComparison.Ordinal)) onShow();
                }
                catch (Exception ex) { log("[INSTANCE] " + ex.Message); Thread.Sleep(1000); }
            }
        }) { IsBackground = true, Name = "InstanceSocket" };
        thread.Start();
    }
}
