using System.Buffers.Binary;
using System.Diagnostics;
using Tmds.DBus.Protocol;

namespace PriviRen.RC.DDClientLinux.Wayland;

/// <summary>
/// <c>ddclient-linux --wayland-source</c>, run by the service as the desktop's user: shares that
/// GNOME desktop through mutter's RemoteDesktop and ScreenCast on the user's session bus.
/// Pictures go to stdout, each as <c>[int32 width][int32 height]</c> (little-endian) and then
/// width×height×4 bytes of BGRX; input messages come in on stdin, one a line; what it has to
/// say goes to stderr. It ends when stdin closes or GNOME ends the session.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class WaylandSourceChild
{
    const string RdName = "org.gnome.Mutter.RemoteDesktop", ScName = "org.gnome.Mutter.ScreenCast";
    const string RdSession = RdName + ".Session", ScSession = ScName + ".Session", ScStream = ScName + ".Stream";

    /// <summary>Writes a call's arguments; the writer is a ref struct, so it is passed by reference.</summary>
    delegate void Args(ref MessageWriter w);

    public static int Run()
    {
        try { return Share(); }
        catch (Exception e)
        {
            Say("cannot share the desktop: " + (e is DBusErrorReplyException d ? d.ErrorName + ": " + d.Message : e.Message));
            return 1;
        }
    }

    static void Say(string line) => Console.Error.WriteLine(line);

    /// <summary>
    /// Runs on the main thread throughout, because gst-launch-1.0 is told to die with the thread
    /// that started it.
    /// </summary>
    static int Share()
    {
        string address = DBusAddress.Session ?? throw new InvalidOperationException("no session bus (DBUS_SESSION_BUS_ADDRESS is not set)");
        using var bus = new DBusConnection(address);
        bus.ConnectAsync().GetAwaiter().GetResult();

        // The remote-desktop session carries the input; the screen cast linked to it carries the
        // pictures, and its stream is what absolute pointer positions are given against.
        string rd = CallForPath(bus, RdName, "/org/gnome/Mutter/RemoteDesktop", RdName, "CreateSession", "", null).GetAwaiter().GetResult();
        string id = GetProperty(bus, RdName, rd, RdSession, "SessionId").GetAwaiter().GetResult().GetString();
        string sc = CallForPath(bus, ScName, "/org/gnome/Mutter/ScreenCast", ScName, "CreateSession", "a{sv}",
            (ref MessageWriter w) => w.WriteDictionary(new Dictionary<string, VariantValue> { ["remote-desktop-session-id"] = id })).GetAwaiter().GetResult();
        // "" is the primary monitor: mutter's headless virtual monitor, or the real one.
        string stream = CallForPath(bus, ScName, sc, ScSession, "RecordMonitor", "sa{sv}",
            (ref MessageWriter w) => { w.WriteString(""); w.WriteDictionary(new Dictionary<string, VariantValue>()); }).GetAwaiter().GetResult();

        var end = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var node = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
        bus.WatchSignalAsync(null, stream, ScStream, "PipeWireStreamAdded",
            (m, _) => m.GetBodyReader().ReadUInt32(), (e, n) => { if (e is null) node.TrySetResult(n); }, null, false, ObserverFlags.None).GetAwaiter().GetResult();
        bus.WatchSignalAsync(null, rd, RdSession, "Closed",
            e => { if (e is null) end.TrySetResult("GNOME closed the screen-sharing session"); }, null, false, ObserverFlags.None).GetAwaiter().GetResult();
        // A linked screen cast is started through its remote-desktop session.
        Call(bus, RdName, rd, RdSession, "Start", "", null).GetAwaiter().GetResult();

        if (!node.Task.Wait(TimeSpan.FromSeconds(10))) throw new TimeoutException("mutter announced no PipeWire stream within 10 s");
        uint nodeId = node.Task.Result;
        var size = GetProperty(bus, ScName, stream, ScStream, "Parameters").GetAwaiter().GetResult().GetDictionary<string, VariantValue>()["size"];
        int width = size.GetItem(0).GetInt32(), height = size.GetItem(1).GetInt32();
        Say($"sharing the primary monitor, {width}x{height}, PipeWire node {nodeId}.");

        using var gst = StartPipeline(nodeId, width, height);
        new Thread(() => SendPictures(gst, width, height, end)) { IsBackground = true, Name = "Pictures" }.Start();
        new Thread(() => { string? l; while ((l = gst.StandardError.ReadLine()) != null) Say("gst: " + l); }) { IsBackground = true }.Start();
        new Thread(() => TakeInput(bus, rd, stream, end)) { IsBackground = true, Name = "Input" }.Start();
        _ = bus.DisconnectedAsync().ContinueWith(_ => end.TrySetResult("the session bus went away"));

        string why = end.Task.GetAwaiter().GetResult();
        Say("ending: " + why + ".");
        try { gst.Kill(); } catch { }
        try { Call(bus, RdName, rd, RdSession, "Stop", "", null).Wait(TimeSpan.FromSeconds(2)); } catch { }
        return 0;
    }

    static Process StartPipeline(uint node, int width, int height)
    {
        // The caps pin the size that mutter announced, so every buffer is exactly one picture.
        // setpriv makes gst die with this helper, even when the helper is killed.
        var psi = new ProcessStartInfo("setpriv") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in $"--pdeathsig KILL -- gst-launch-1.0 -q pipewiresrc path={node} always-copy=true ! videoconvert ! video/x-raw,format=BGRx,width={width},height={height} ! fdsink fd=1".Split(' '))
            psi.ArgumentList.Add(a);
        return Process.Start(psi) ?? throw new InvalidOperationException("gst-launch-1.0 did not start");
    }

    /// <summary>Reads gst's raw pictures and sends each one framed on stdout.</summary>
    static void SendPictures(Process gst, int width, int height, TaskCompletionSource<string> end)
    {
        var frame = new byte[8 + width * height * 4];
        BinaryPrimitives.WriteInt32LittleEndian(frame, width);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4), height);
        try
        {
            var from = gst.StandardOutput.BaseStream;
            using var to = Console.OpenStandardOutput();
            while (true)
            {
                from.ReadExactly(frame, 8, frame.Length - 8);
                to.Write(frame); to.Flush();
            }
        }
        catch (EndOfStreamException) { end.TrySetResult("the picture pipeline ended" + (gst.WaitForExit(1000) ? $" (gst-launch-1.0 exit code {gst.ExitCode})" : "")); }
        catch (IOException e) { end.TrySetResult("the pictures could not be passed on: " + e.Message); }
    }

    /// <summary>
    /// One input message a line, as X11 gets them: <c>MM|x|y</c>, <c>MD|b</c>, <c>MU|b</c>,
    /// <c>MW|n</c>, <c>KD|keysym</c>, <c>KU|keysym</c>. A closed stdin ends the helper.
    /// </summary>
    static void TakeInput(DBusConnection bus, string rd, string stream, TaskCompletionSource<string> end)
    {
        bool saidMalformed = false, saidFailed = false;
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            var call = Parse(line, stream, out string method, out string sig);
            if (call is null)
            {
                if (!saidMalformed) { saidMalformed = true; Say($"⚠ A malformed input message was dropped: '{line}' (later ones are dropped quietly)."); }
                continue;
            }
            try { Call(bus, RdName, rd, RdSession, method, sig, call).GetAwaiter().GetResult(); }
            catch (Exception e) when (!saidFailed) { saidFailed = true; Say($"GNOME refused {method} ({e.Message}); later refusals are not said."); }
            catch { }
        }
        end.TrySetResult("its stdin closed");
    }

    /// <summary>The D-Bus call for one input message, or null for a malformed one.</summary>
    static Args? Parse(string line, string stream, out string method, out string sig)
    {
        method = sig = "";
        var f = line.Split('|');
        if (f.Length == 3 && f[0] == "MM" && int.TryParse(f[1], out int x) && int.TryParse(f[2], out int y))
        { method = "NotifyPointerMotionAbsolute"; sig = "sdd"; return (ref MessageWriter w) => { w.WriteString(stream); w.WriteDouble(x); w.WriteDouble(y); }; }
        if (f.Length != 2 || !int.TryParse(f[1], out int n)) return null;
        switch (f[0])
        {
            case "MD" or "MU" when n is >= 1 and <= 3:
                // X's 1 left, 2 middle, 3 right → evdev's BTN_LEFT, BTN_MIDDLE, BTN_RIGHT.
                int button = n == 1 ? 0x110 : n == 2 ? 0x112 : 0x111;
                bool down = f[0] == "MD";
                method = "NotifyPointerButton"; sig = "ib";
                return (ref MessageWriter w) => { w.WriteInt32(button); w.WriteBool(down); };
            case "MW" when n != 0:
                // Axis 0 is vertical, where mutter counts steps down; the message counts them up.
                method = "NotifyPointerAxisDiscrete"; sig = "ui";
                return (ref MessageWriter w) => { w.WriteUInt32(0); w.WriteInt32(-n); };
            case "KD" or "KU" when n > 0:
                bool press = f[0] == "KD";
                method = "NotifyKeyboardKeysym"; sig = "ub";
                return (ref MessageWriter w) => { w.WriteUInt32((uint)n); w.WriteBool(press); };
        }
        return null;
    }

    static Task Call(DBusConnection bus, string dest, string path, string iface, string member, string sig, Args? args) =>
        bus.CallMethodAsync(Message(bus, dest, path, iface, member, sig, args));

    static Task<string> CallForPath(DBusConnection bus, string dest, string path, string iface, string member, string sig, Args? args) =>
        bus.CallMethodAsync(Message(bus, dest, path, iface, member, sig, args), (m, _) => m.GetBodyReader().ReadObjectPathAsString(), null);

    static MessageBuffer Message(DBusConnection bus, string dest, string path, string iface, string member, string sig, Args? args)
    {
        var w = bus.GetMessageWriter();
        w.WriteMethodCallHeader(destination: dest, path: path, @interface: iface, member: member, signature: sig.Length == 0 ? null : sig);
        args?.Invoke(ref w);
        return w.CreateMessage();
    }

    static Task<VariantValue> GetProperty(DBusConnection bus, string dest, string path, string iface, string name) =>
        bus.CallMethodAsync(Message(bus, dest, path, "org.freedesktop.DBus.Properties", "Get", "ss", (ref MessageWriter w) => { w.WriteString(iface); w.WriteString(name); }),
            (m, _) => m.GetBodyReader().ReadVariantValue(), null);
}
