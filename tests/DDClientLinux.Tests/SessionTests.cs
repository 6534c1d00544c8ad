using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using DDClient;
using PriviRen.RC.DDClientLinux.Session;
using PriviRen.RC.DDClientLinux.X11;
using PriviRen.RC.Direct;
using PriviRen.RC.Shared;
using PriviRen.RC.Wire;
using SkiaSharp;

namespace DDClientLinux.Tests;

/// <summary>An operator's session on the test's X display, started as the broker's grant starts
/// it, with the test playing the operator's console over loopback.</summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class SessionTests
{
    [Fact]
    public void SessionSendsTheScreenAnswersPingAndEndsOnBye()
    {
        // The top-right quarter is orange and the rest blue, so the first picture shows whether
        // tiles land in the right place.
        Paint("xc:#3366cc -fill '#cc6633' -draw 'rectangle 640,0 1279,399'");
        using var op = Operator.Start();
        // While a session holds the slot a second grant is refused; port 9 is never reached.
        Assert.False(HeadlessContext.TryAcceptDDMMSBridge("127.0.0.1", 9, BridgeHop.NewToken()));   // single slot

        // Type 4 is the stats report, in ASCII.
        var stats = Encoding.ASCII.GetString(op.Next(4, 2500));
        Assert.StartsWith("FPS=", stats);
        Assert.Contains("SRCRES=1280x800", stats);
        // Near allows 12 a channel for JPEG loss. Picture keeps taking frames until the orange
        // quarter shows.
        var pic = op.Picture(p => Near(p.GetPixel(960, 200), 0xcc6633));
        Assert.True(Near(pic.GetPixel(320, 400), 0x3366cc) && Near(pic.GetPixel(960, 600), 0x3366cc));

        // A change on the glass comes as the next frame.
        Paint("xc:#22aa44");
        op.Picture(p => Near(p.GetPixel(960, 200), 0x22aa44) && Near(p.GetPixel(100, 700), 0x22aa44));

        op.Send("RC_PING|42");
        Assert.Equal("RC_PONG|42", op.Command("RC_PONG|"));
        op.Send("RC_PEER_BYE");
        Assert.True(op.EndsWithin(5000));
    }

    [Fact]
    public void InputMovesTheRealPointerButtonsWheelAndKeys()
    {
        // xev on the root logs each button event, and wheel clicks show up as buttons 4 and 5.
        using var xev = Process.Start(new ProcessStartInfo("xev", "-root -event button") { RedirectStandardOutput = true })!;
        var seen = new StringBuilder();
        xev.OutputDataReceived += (_, e) => { lock (seen) seen.AppendLine(e.Data); };
        xev.BeginOutputReadLine();
        nint d = X11Native.XOpenDisplay(0);
        try
        {
            using var op = Operator.Start();
            op.Next(5, 5000);
            var root = X11Native.XRootWindow(d, 0);
            // 0xffe1 is the Shift_L keysym, the same number as the 65505 sent in KD and KU.
            byte shift = X11Native.XKeysymToKeycode(d, 0xffe1);

            op.Send("MM|321|123");
            op.Send("MD|1"); op.Send("MD|3"); op.Send("KD|65505");
            // 0x500 is Button1Mask (0x100) with Button3Mask (0x400).
            Assert.True(Wait(() => Pointer(d, root) == (321, 123, 0x500) && KeyDown(d, shift)), "pointer, buttons 1+3 and Shift down");
            op.Send("MU|1"); op.Send("MU|3"); op.Send("KU|65505");
            op.Send("MW|2"); op.Send("MW|-1");
            Assert.True(Wait(() => Pointer(d, root).Mask == 0 && !KeyDown(d, shift)), "all up again");
            // MW|2 makes two clicks of button 4 and MW|-1 one click of button 5; each click is a
            // press and a release, hence 4 and 2.
            Assert.True(Wait(() => { lock (seen) return Count(seen, "button 4,") == 4 && Count(seen, "button 5,") == 2; }), "wheel clicks, each a press and a release: " + seen);

            // Malformed ones are dropped, said once, and what follows still works.
            foreach (var bad in new[] { "MM|1", "MD|9", "KD|x", "ZZ|1" }) op.Send(bad);
            op.Send("MM|700|500");
            Assert.True(Wait(() => Pointer(d, root) is (700, 500, _)));
            // Of the four bad messages, only the first is named in a warning.
            Assert.Single(op.Lines, l => l.Contains("[INPUT] ⚠ A malformed input message was dropped: 'MM|1'"));
            Assert.DoesNotContain(op.Lines, l => l.Contains("'MD|9'") || l.Contains("'ZZ|1'"));
        }
        finally { X11Native.XCloseDisplay(d); xev.Kill(); }
    }

    [Fact]
    public void ClipboardGoesBothWays()
    {
        using var op = Operator.Start();
        op.Next(5, 5000);
        // Encode gives null for empty or oversize text; this text is neither.
        op.Send(ClipText.Encode("from the operator ✓")!);
        Assert.True(Wait(() => Run("xclip", "-o -selection clipboard") == "from the operator ✓"), "the operator's copy on the display");

        // With -quiet, xclip stays in the foreground and owns the selection until it is killed.
        var xclip = Process.Start(new ProcessStartInfo("xclip", "-quiet -i -selection clipboard") { RedirectStandardInput = true, RedirectStandardError = true })!;
        try
        {
            xclip.StandardInput.Write("copied on the display ✓");
            xclip.StandardInput.Close();
            Assert.Equal("copied on the display ✓", ClipText.Decode(op.Command("RC_CLIPTEXT|"), out _));
        }
        finally { xclip.Kill(); }
    }

    [Fact]
    public void OperatorCommandsFollowTheRules()
    {
        Paint("xc:#808080");
        using var op = Operator.Start();
        op.Picture(p => Near(p.GetPixel(640, 400), 0x808080));

        // The range is given high first; the log shows it as 40..90.
        op.Send("RC_JPEG_RANGE|90|40");
        op.Send("RC_TILE_TRIGGER|20"); op.Send("RC_TILE_TRIGGER|150");
        // 1000 fps is asked for, and the log shows 60 fps.
        op.Send("RC_TARGET_FPS|1000");
        // One monitor on Xvfb: there is nothing to choose, so the whole screen stays.
        op.Send("RC_MONITOR_SET|1"); op.Send("RC_MONITOR_NEXT");
        op.Send("RC_NOT_A_COMMAND|1"); op.Send("RC_NOT_A_COMMAND|2");
        // RC_CAPS fields come in any order. They set DirectChannels' statics, which are checked
        // below.
        op.Send("RC_CAPS|PUNCH=203.0.113.5:4000|MUX=1");
        Assert.True(Wait(() => op.Has("JPEG quality 40..90") && op.Has("RC_TARGET_FPS — 60 fps") && op.Has("RC_MONITOR_SET|1")
            && op.Has("[CAPS] Operator declared punch endpoint 203.0.113.5:4000, a multiplexed lane.")));
        Assert.True(DirectChannels.OperatorPunch == "203.0.113.5:4000" && DirectChannels.OperatorOffersMux && DirectChannels.PunchAnswerSender is not null);
        Assert.Contains(op.Lines, l => l.Contains("tile→full at 30") && l.Contains("full→tile at 5"));
        Assert.Contains(op.Lines, l => l.Contains("tile→full at 98") && l.Contains("full→tile at 58"));
        // Two unknown commands of one name bring a single warning.
        Assert.Single(op.Lines, l => l.Contains("'RC_NOT_A_COMMAND' is not built"));
        // The new ceiling is taken up.
        Assert.True(Wait(() => Encoding.ASCII.GetString(op.Next(4, 2000)).Contains("|Q=90|"), 5000));
        Assert.DoesNotContain(op.Lines, l => l.Contains("[MON] Switching"));

        // Screen off: a change on the glass sends nothing. On: a whole frame, changed or not.
        op.Send("RC_SCREEN_WANT_OFF");
        // Let any frame already on its way arrive before the paint, so what follows can only be
        // caused by the paint.
        op.Quiet(400);
        Paint("xc:#aa2222");
        Assert.Throws<TimeoutException>(() => op.Next(5, 1200));
        op.Send("RC_SCREEN_WANT_ON");
        op.Next(5, 3000);
        var on = op.Current!;
        // The pixel near the bottom-left corner shows the whole frame was repainted, not only a
        // changed tile.
        Assert.True(Near(on.GetPixel(640, 400), 0xaa2222) && Near(on.GetPixel(5, 795), 0xaa2222));
        Assert.Equal((1280, 800), (on.Width, on.Height));   // still the whole screen
        op.Quiet(400);
        op.Send("RC_SCREEN_WANT_ON");
        op.Next(5, 2000);
        // A second ON with nothing changed still paints every pixel: 1280 × 800.
        Assert.Equal(1280 * 800, op.LastArea);
    }

    [Fact]
    public void AScreenThatChangesOnceASecondKeepsItsQuality()
    {
        Paint("xc:#808080");
        using var op = Operator.Start();
        op.Next(5, 5000);
        op.Quiet(1200);   // past the keyframe's second: that one whole frame may cost what it costs
        int Drops() => op.Lines.Count(l => l.Contains("[ADAPT]") && l.Contains("dropping"));
        int before = Drops();
        // A small change about once a second: each is a cheap frame, and the passes between them
        // send nothing, so they cost nothing.
        for (int i = 0; i < 5; i++)
        {
            Paint($"xc:#808080 -fill white -draw 'rectangle {i * 20},0 {i * 20 + 15},15'");
            op.Next(4, 2500);
        }
        Assert.Equal(before, Drops());
        // A whole second with no frame: the one report sent before it may still count the last.
        op.Quiet(1200);
        op.Next(4, 2500);
        // The report after the skipped one covers a second with no frame, so every count and time
        // is zero.
        Assert.Contains("|TC=0|TZ=0|TCAP=0.0|TENC=0.0|TSND=0.0|", Encoding.ASCII.GetString(op.Next(4, 2500)));
    }

    [Fact]
    public void SessionEndsOnStopCurrentAndOnAWrongPacket()
    {
        using (var op = Operator.Start())
        {
            LinuxSession.StopCurrent("customer-exit");
            Assert.Equal("RC_PEER_BYE|customer-exit", op.Command("RC_PEER_BYE"));
            Assert.True(op.EndsWithin(5000));
        }
        using (var op = Operator.Start())
        {
            // One byte is the whole packet, with no length field.
            op.Raw(new byte[] { 11 });                 // type 11 carries no body and is fine
            op.Send("RC_PING|x");
            op.Command("RC_PONG|");
            // Type 7 with a zero length is not allowed from the operator, and the session ends.
            op.Raw(new byte[] { 7, 0, 0, 0, 0 });
            Assert.True(op.EndsWithin(5000));
            Assert.Contains(op.Lines, l => l.Contains("unexpected packet type 7"));
        }
        using (var op = Operator.Start())
        {
            // Four 0xFF bytes read as the Int32 -1.
            op.Raw(new byte[] { 9, 0xff, 0xff, 0xff, 0xff });
            Assert.True(op.EndsWithin(5000));
            Assert.Contains(op.Lines, l => l.Contains("packet length -1"));
        }
    }

    [Fact]
    public void WireRules()
    {
        Assert.Null(ClipText.Encode(""));
        Assert.Null(ClipText.Encode(null));
        Assert.NotNull(ClipText.Encode(new string('a', 256 * 1024)));
        Assert.Null(ClipText.Encode(new string('a', 256 * 1024 + 1)));
        Assert.Null(ClipText.Encode(new string('é', 128 * 1024 + 1)));   // 2 bytes each in UTF-8
        Assert.Equal("ü €", ClipText.Decode(ClipText.Encode("ü €")!, out _));
        Assert.Null(ClipText.Decode("RC_CLIPTEXT|", out var empty));
        Assert.Contains("empty", empty);
        Assert.Null(ClipText.Decode("RC_CLIPTEXT|not base64!", out var bad));
        Assert.Contains("Base64", bad);
        Assert.Null(ClipText.Decode("RC_CLIPTEXT|" + Convert.ToBase64String(new byte[256 * 1024 + 1]), out var big));
        Assert.Contains("256 KB", big);
        Assert.Null(ClipText.Decode("RC_CLIPTEXT|" + Convert.ToBase64String(new byte[] { 0xff, 0xfe }), out var notUtf8));
        Assert.Contains("UTF-8", notUtf8);

        Assert.True(SessionCaps.TryParse("RC_CAPS|MUX=1|PUNCH=203.0.113.5:4000|X=1", out var caps));
        Assert.Equal(new SessionCaps("203.0.113.5:4000", true), caps);
        Assert.True(SessionCaps.TryParse("RC_CAPS|PUNCH=|MUX=0", out var none));
        Assert.Equal("no punch endpoint, no multiplexed lane", none.Describe());
        Assert.False(SessionCaps.TryParse("RC_CAPSX|MUX=1", out _));

        // The operator's console computes the same: SHA-256 of the label, then the nonce.
        var n = RandomNumberGenerator.GetBytes(16);
        // The hash input is the label's bytes followed by the 16 nonce bytes.
        Assert.Equal(SHA256.HashData([.. "rc-session-challenge-v1"u8, .. n]), LegacyLanAuth.Respond(n));

        Assert.Equal("127.0.0.1", DirectLane.DefaultSourceIp("127.0.0.1", 80));
        Assert.All(DirectLane.LocalIPv4s(), a => Assert.True(a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)));
    }

    // ------------------------------------------------------------------------------------

    /// <summary>The operator's console: the hop's listener, the challenge, then packets.</summary>
    internal sealed class Operator : IDisposable
    {
        readonly TcpClient _tcp;
        readonly NetworkStream _s;
        /// <summary>
        /// The reader thread fills this queue and Next empties it.
        /// </summary>
        readonly BlockingCollection<(byte Type, byte[] Body)> _in = new();
        readonly ManualResetEventSlim _ended = new();
        public readonly List<string> Log;
        SKBitmap? _picture;
        public long LastArea;   // pixels the last frame painted

        Operator(TcpClient tcp, List<string> log) { _tcp = tcp; _s = tcp.GetStream(); Log = log; }

        public static Operator Start()
        {
            // There is one session slot, so the previous test's session must be gone first.
            Assert.True(Wait(() => !LinuxSession.IsActive, 10000), "the last session ended");
            var log = new List<string>();
            // The session keeps the log it was started with.
            HeadlessContext.SetLog(l => { lock (log) log.Add(l); });
            using var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var token = BridgeHop.NewToken();
            // The hop has 5 s to connect and present the token.
            using var cts = new CancellationTokenSource(5000);
            var accept = BridgeHop.AcceptWithTokenAsync(listener, token, cts.Token);
            Assert.True(HeadlessContext.TryAcceptDDMMSBridge("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, token));
            var tcp = accept.Result.Winner ?? throw new Exception("no session connected with the token");
            var op = new Operator(tcp, log);
            // The timeout covers only the challenge. It is lifted afterwards so the background
            // reader can block for as long as it needs.
            op._s.ReadTimeout = 5000;
            var nonce = RandomNumberGenerator.GetBytes(16);
            op._s.Write(nonce);
            var answer = new byte[32];
            op._s.ReadExactly(answer);
            // The answer is 32 bytes, the length of a SHA-256 digest.
            Assert.Equal(LegacyLanAuth.Respond(nonce), answer);
            op._s.ReadTimeout = -1;
            new Thread(op.Read) { IsBackground = true }.Start();
            return op;
        }

        void Read()
        {
            try
            {
                // The header is one type byte and an Int32 body length in BitConverter's byte
                // order.
                var head = new byte[5];
                while (true)
                {
                    _s.ReadExactly(head);
                    var body = new byte[BitConverter.ToInt32(head, 1)];
                    _s.ReadExactly(body);
                    _in.Add((head[0], body));
                }
            }
            catch { _ended.Set(); }
        }

        public void Send(string cmd)
        {
            var b = Encoding.UTF8.GetBytes(cmd);
            // Text commands go as type 9 packets.
            Raw([9, .. BitConverter.GetBytes(b.Length), .. b]);
        }

        public void Raw(byte[] bytes) => _s.Write(bytes);

        public string[] Lines { get { lock (Log) return Log.ToArray(); } }
        public bool Has(string text) => Lines.Any(l => l.Contains(text));

        /// <summary>The next packet of this type; others on the way are passed over.</summary>
        public byte[] Next(byte type, int ms)
        {
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            // The time left is worked out again on each pass. It is floored at 0 because TryTake
            // reads -1 as wait forever.
            while (_in.TryTake(out var p, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                // Frames are painted even while another type is awaited, so Current stays in step
                // with the console.
                if (p.Type == 5) Paint(p.Body);
                if (p.Type == type) return p.Body;
            }
            throw new TimeoutException($"no packet of type {type} in {ms} ms");
        }

        public string Command(string prefix)
        {
            while (true)
            {
                var c = Encoding.UTF8.GetString(Next(9, 5000));
                if (c.StartsWith(prefix, StringComparison.Ordinal)) return c;
            }
        }

        /// <summary>Waits (5 s at most) until no frame has come for this long.</summary>
        public void Quiet(int ms)
        {
            var sw = Stopwatch.StartNew();
            // Each Next waits up to ms for a frame, and a timeout means quiet. Frames still coming
            // after 5 s fail the test.
            try { while (sw.ElapsedMilliseconds < 5000) Next(5, ms); } catch (TimeoutException) { return; }
            throw new TimeoutException("the frames never stopped");
        }

        /// <summary>The frames so far painted one over another, as a console shows them.</summary>
        public SKBitmap? Current => _picture;

        /// <summary>Takes frames until the picture passes the check.</summary>
        public SKBitmap Picture(Func<SKBitmap, bool> done)
        {
            var until = DateTime.UtcNow.AddSeconds(6);
            while (DateTime.UtcNow < until)
            {
                // The check runs before a frame is taken, so a picture that already passes returns
                // at once.
                if (_picture is not null && done(_picture)) return _picture;
                Next(5, 6000);
            }
            throw new TimeoutException("the picture never showed what was expected");
        }

        void Paint(byte[] f)
        {
            // A frame is width, height and tile count as UInt16s, then per tile x, y, w, h as
            // UInt16s and an Int32 JPEG length, followed by the JPEG.
            int w = BitConverter.ToUInt16(f, 0), h = BitConverter.ToUInt16(f, 2), n = BitConverter.ToUInt16(f, 4), at = 6;
            // The bitmap is kept across frames of the same size, so partial frames paint over the
            // last picture.
            if (_picture is null || _picture.Width != w || _picture.Height != h) _picture = new SKBitmap(w, h);
            using var canvas = new SKCanvas(_picture);
            LastArea = 0;
            for (int i = 0; i < n; i++)
            {
                int x = BitConverter.ToUInt16(f, at), y = BitConverter.ToUInt16(f, at + 2), len = BitConverter.ToInt32(f, at + 8);
                // Only tiles that carry a picture count towards the painted area.
                if (len > 0) LastArea += BitConverter.ToUInt16(f, at + 4) * BitConverter.ToUInt16(f, at + 6);
                at += 12;
                if (len > 0) using (var tile = SKBitmap.Decode(f.AsSpan(at, len))) canvas.DrawBitmap(tile, x, y);
                at += len;
            }
        }

        /// <summary>
        /// Both the socket and the session's own flag must show the end.
        /// </summary>
        public bool EndsWithin(int ms) => _ended.Wait(ms) && Wait(() => !LinuxSession.IsActive, ms);

        public void Dispose()
        {
            _tcp.Dispose();
            Assert.True(Wait(() => !LinuxSession.IsActive, 10000), "the session ended with the operator gone");
            // Later output must not land in this operator's log.
            HeadlessContext.SetLog(_ => { });
        }
    }

    internal static bool Near(SKColor c, uint rgb) =>
        Math.Abs(c.Red - (int)(rgb >> 16 & 0xff)) <= 12 && Math.Abs(c.Green - (int)(rgb >> 8 & 0xff)) <= 12 && Math.Abs(c.Blue - (int)(rgb & 0xff)) <= 12;

    static bool Wait(Func<bool> ok, int ms = 3000) => Poll.Until(ok, ms, 20);

    static (int X, int Y, uint Mask) Pointer(nint d, nuint root)
    {
        X11Native.XQueryPointer(d, root, out _, out _, out int x, out int y, out _, out _, out uint mask);
        // 0x1f00 covers Button1Mask to Button5Mask.
        return (x, y, mask & 0x1f00);   // the button bits only
    }

    static unsafe bool KeyDown(nint d, byte code)
    {
        byte* keys = stackalloc byte[32];
        X11Native.XQueryKeymap(d, keys);
        // The keymap is 256 bits, one per keycode: byte code >> 3, bit code & 7.
        return (keys[code >> 3] & (1 << (code & 7))) != 0;
    }

    /// <summary>
    /// The number of occurrences is one less than the number of pieces the split gives.
    /// </summary>
    static int Count(StringBuilder s, string what) => s.ToString().Split(what).Length - 1;

    static string Run(string file, string args)
    {
        using var p = Process.Start(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        // Stdout is read to the end before waiting, so a full pipe cannot stall the child.
        var o = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return o;
    }

    /// <summary>Puts an imagemagick picture on the whole root window.</summary>
    static void Paint(string picture)
    {
        var png = Path.Combine(Path.GetTempPath(), $"session-{Guid.NewGuid():N}.png");
        try
        {
            // convert writes the 1280x800 picture, and display puts it on the root window.
            Process.Start("sh", ["-c", $"convert -size 1280x800 {picture} {png} && display -window root {png}"])!.WaitForExit();
        }
        finally { File.Delete(png); }
    }
}
