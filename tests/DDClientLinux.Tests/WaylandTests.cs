using System.Diagnostics;
using PriviRen.RC.DDClientLinux.Host;
using PriviRen.RC.DDClientLinux.Session;
using PriviRen.RC.DDClientLinux.Wayland;

namespace DDClientLinux.Tests;

/// <summary>
/// A real headless mutter on the seat (stubs/wayland-desktop.sh), started once for these tests
/// and taken down after them, with a fullscreen foot terminal on it: two cells of known colours
/// on a known background, and mouse reports (SGR, in pixels) and typed keys written to a file.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public sealed class WaylandDesktop : IDisposable
{
    public const string User = "ddwayland";
    /// <summary>
    /// Each colour is R&lt;&lt;16|G&lt;&lt;8|B. For red, 200,30,40 gives 0xc81e28. The B,G,R,X
    /// bytes of a pixel read as one little-endian uint give that value once the top byte is masked
    /// off.
    /// </summary>
    public const uint Red = 0xc81e28, Green = 0x14b43c, Back = 0x102030;   // BGRX read as a little-endian uint, less X
    public readonly uint Uid;
    public readonly string Reports = "/tmp/ddwayland-reports";
    readonly Process _foot;

    public WaylandDesktop()
    {
        Stub("start");
        Uid = uint.Parse(WaylandTests.Run("id", "-u", User).Trim());
        File.WriteAllText(Reports, "");
        // 0x1b6 is octal 666, so the user foot runs as can write the report file this process
        // created.
        File.SetUnixFileMode(Reports, (UnixFileMode)0x1b6);
        // Hide the cursor, report every motion in pixels, paint 6 red and 6 green cells.
        var paint = @"printf '\033[2J\033[H\033[?25l\033[?1003h\033[?1016h\033[48;2;200;30;40m      \033[48;2;20;180;60m      \033[0m'; stty raw -echo; exec cat >" + Reports;
        // env -i leaves foot only these variables; the last two point it at mutter's socket for
        // the user.
        _foot = Process.Start(new ProcessStartInfo("setpriv", ["--reuid=" + User, "--regid=" + User, "--init-groups", "env", "-i",
            "PATH=/usr/bin:/bin", "HOME=/home/" + User, "LANG=C.UTF-8", $"XDG_RUNTIME_DIR=/run/user/{Uid}", "WAYLAND_DISPLAY=wayland-0",
            "foot", "--fullscreen", "-o", "pad=0x0", "-o", "colors.background=102030", "sh", "-c", paint])
        { RedirectStandardOutput = true, RedirectStandardError = true })!;
    }

    static void Stub(string what)
    {
        var (code, output) = Exe.Run(new ProcessStartInfo(Path.Combine(WaylandTests.Repo, "stubs/wayland-desktop.sh"), [User, what])
        { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true }, 30000);
        Assert.True(code == 0, "wayland-desktop.sh " + what + ": " + output);
    }

    public void Dispose()
    {
        // Kill throws if foot has already exited. That is ignored so the desktop is still stopped.
        try { _foot.Kill(); } catch { }
        Stub("stop");
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class WaylandTests : IClassFixture<WaylandDesktop>
{
    readonly WaylandDesktop _desk;
    readonly List<string> _log = new();
    public WaylandTests(WaylandDesktop desk)
    {
        _desk = desk;
        // xUnit builds a new instance for each test while the desktop is shared, so each test
        // starts only once the previous test's helper is gone.
        Assert.True(Wait(() => Helpers().Length == 0, 8000), "the last test's helper ended");
    }

    void Log(string l) { lock (_log) _log.Add(l); }

    DisplayTarget Seat()
    {
        // What LiveDisplay publishes each second, from the same logind records.
        var t = DisplayChoice.Choose(LibC.ActiveSeatSession(), [], out var why);
        Assert.True(t is { IsWayland: true }, "the seat shows no Wayland desktop: " + why);
        Assert.Equal(_desk.Uid, t!.SessionUid);
        return t;
    }

    [Fact]
    public void PicturesAreMuttersAndInputReachesIt()
    {
        var src = WaylandSource.Acquire(Seat(), Log, out var why) ?? throw new Exception(why);
        try
        {
            Assert.True(src.WaitForPicture(TimeSpan.FromSeconds(15), out why), why);
            Assert.Equal((800, 600), (src.Width, src.Height));
            var bgrx = new byte[800 * 600 * 4];
            // Each pixel is one of foot's three colours: 6 red cells, 6 green ones, the background.
            Assert.True(Wait(() =>
            {
                if (!src.Capture(bgrx, out _)) return false;
                var px = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(bgrx);
                int red = 0, green = 0, back = 0;
                foreach (var p in px) switch (p & 0xffffff) { case WaylandDesktop.Red: red++; break; case WaylandDesktop.Green: green++; break; case WaylandDesktop.Back: back++; break; }
                // The first pixel lies in the first red cell and the last in the background. Equal
                // red and green counts follow from six cells of each. Requiring every pixel to be
                // one of the three leaves no room for a cursor or padding.
                return (px[0] & 0xffffff) == WaylandDesktop.Red && (px[^1] & 0xffffff) == WaylandDesktop.Back && red > 0 && red == green
                    && red + green + back == px.Length;
            }, 10000), "foot's picture in the frames");

            foreach (var bad in new[] { "MM|1", "MD|9", "ZZ" }) src.Post(bad);
            // foot is handed the remote pointer and keyboard only some events after they appear
            // on this headless seat, which has no others; so each is repeated until it shows.
            // SGR pixel reports count from 1.
            Assert.True(Wait(() => { src.Post("MM|320|233"); src.Post("MM|321|234"); return File.ReadAllText(_desk.Reports).Contains("\e[<35;322;235M"); }, 10000), "mutter's pointer");
            src.Post("MD|3"); src.Post("MU|3"); src.Post("MW|1");
            // SGR codes: 2 is the right button, ending in M when pressed and m when released; 64
            // is wheel up.
            var want = new[] { "\e[<2;322;235M", "\e[<2;322;235m", "\e[<64;322;235M" };
            Assert.True(Wait(() => want.All(File.ReadAllText(_desk.Reports).Contains), 5000),
                "right button and wheel up: " + File.ReadAllText(_desk.Reports).Replace("\e", "ESC"));
            Assert.True(Wait(() => { src.Post("KD|97"); src.Post("KU|97"); return File.ReadAllText(_desk.Reports).Contains('a'); }, 10000), "the key");
            // Three bad messages were posted, yet exactly one log line may mention malformed.
            Assert.Single(Lines(), l => l.Contains("malformed"));
        }
        finally { src.Release(); }
    }

    [Fact]
    public void ASessionOnTheDesktopShowsMutterAndMovesItsPointer()
    {
        Seat();
        // As the service starts: LiveDisplay reads the seat, the session follows what it publishes.
        LiveSeat.On();
        try
        {
            Assert.True(Wait(() => LiveDisplay.Now.Target is { IsWayland: true } t && t.SessionUid == _desk.Uid, 3000), "LiveDisplay shows the user's Wayland desktop");
            using var op = SessionTests.Operator.Start();
            op.Next(5, 15000);   // the helper's first picture can take a while
            static bool Is(SkiaSharp.SKBitmap p, int x, int y, uint rgb) => SessionTests.Near(p.GetPixel(x, y), rgb);
            // Point (2,2) lies in the first red cell. Green must appear somewhere along that row
            // within the first 400 pixels.
            op.Picture(p => p.Width == 800 && p.Height == 600 && Is(p, 2, 2, WaylandDesktop.Red) && Is(p, 400, 300, WaylandDesktop.Back)
                && Is(p, 799, 599, WaylandDesktop.Back) && Enumerable.Range(0, 400).Any(x => Is(p, x, 2, WaylandDesktop.Green)));
            // 501,401 is reported as 502;402.
            Assert.True(Wait(() => { op.Send("MM|500|400"); op.Send("MM|501|401"); return File.ReadAllText(_desk.Reports).Contains("\e[<35;502;402M"); }, 10000), "mutter's pointer");
            op.Send("RC_PEER_BYE");
            Assert.True(op.EndsWithin(5000));
            Assert.True(Wait(() => Helpers().Length == 0, 8000), "the helper ended with the session");
        }
        finally
        {
            // LiveSeat is turned off only after the session has ended, whether or not the test
            // passed.
            Wait(() => !LinuxSession.IsActive, 10000);
            LiveSeat.Off();
        }
    }

    [Fact]
    public void PictureAndInputShareOneHelperThatEndsWithTheLastRelease()
    {
        var t = Seat();
        var a = WaylandSource.Acquire(t, Log, out var why) ?? throw new Exception(why);
        var b = WaylandSource.Acquire(t, Log, out why) ?? throw new Exception(why);
        // Each holder releases once, whatever fails, so the next test finds no helper.
        var picture = new WaylandPictureSource(a);
        var input = new WaylandInputSink(b);
        try
        {
            Assert.Same(a, b);
            var pid = Assert.Single(Helpers());
            // The pid is setpriv's until it has become the user and exec'd the helper.
            Assert.True(Wait(() => Uid(pid) == _desk.Uid, 5000), "the helper runs as the user");

            Assert.True(a.WaitForPicture(TimeSpan.FromSeconds(15), out why), why);
            // A second Dispose must not count as a second release. If it did, it would drop the
            // input's hold and the helper would be gone before the next checks.
            picture.Dispose(); picture.Dispose();
            // Gives a helper that was ended too early time to go.
            Thread.Sleep(1500);
            Assert.False(a.Dead);
            Assert.Equal([pid], Helpers());
            input.Dispose();
            Assert.True(Wait(() => Helpers().Length == 0, 8000), "the helper ended with the last holder");
        }
        finally { picture.Dispose(); input.Dispose(); }

        var c = WaylandSource.Acquire(t, Log, out why) ?? throw new Exception(why);
        c.Release();
        // After the last release, Acquire starts afresh instead of handing back the ended source.
        Assert.NotSame(a, c);
    }

    [Fact]
    public void AHelperThatDiesIsTheSourceEnding()
    {
        var t = Seat();
        var src = WaylandSource.Acquire(t, Log, out var why) ?? throw new Exception(why);
        var picture = new WaylandPictureSource(src);
        try
        {
            Assert.True(src.WaitForPicture(TimeSpan.FromSeconds(15), out why), why);
            Assert.True(picture.Alive);
            Process.GetProcessById(Assert.Single(Helpers())).Kill();
            Assert.True(Wait(() => !picture.Alive, 5000));
            Assert.Contains("the screen helper ended", picture.WhyNotAlive);
            Assert.False(picture.Capture(new byte[800 * 600 * 4], out why));
            Assert.Contains("ended", why);

            // The next holder gets a new helper, not the dead one.
            var again = WaylandSource.Acquire(t, Log, out why) ?? throw new Exception(why);
            Assert.NotSame(src, again);
            Assert.True(again.WaitForPicture(TimeSpan.FromSeconds(15), out why), why);
            again.Release();
        }
        finally { picture.Dispose(); }
    }

    [Fact]
    public void TheHelperIsOnlyForAUserWithASession()
    {
        // The text holds a comment, a + line, a line with too few fields, CRLF endings and a
        // second entry for uid 1001. The first full entry for a uid is the one found.
        const string passwd = "# local\nroot:x:0:0:root:/root:/bin/bash\n+nis\nbad:x:12:\r\nann:x:1001:1002:Ann,,,:/home/ann:/bin/sh\r\nann2:x:1001:7:dup:/x:/bin/sh\n";
        Assert.Equal(new PasswdEntry("ann", 1001, 1002, "/home/ann"), PasswdLookup.Find(passwd, 1001));
        Assert.Equal("root", PasswdLookup.Find(passwd, 0)?.Name);
        Assert.Null(PasswdLookup.Find(passwd, 12));
        Assert.Null(PasswdLookup.Find("", 0));

        Assert.Null(WaylandSource.Acquire(Target(4000000), Log, out var why));
        Assert.Contains("no entry in /etc/passwd", why);
        // Root has a passwd entry, so this fails one step later.
        Assert.Null(WaylandSource.Acquire(Target(0), Log, out why));
        Assert.Contains("no session bus", why);
    }

    static DisplayTarget Target(uint uid) => new("wayland", null!, 0, uid, "2", "user", uid, 7, IsWayland: true);

    string[] Lines() { lock (_log) return _log.ToArray(); }

    /// <summary>The running <c>--wayland-source</c> helpers.</summary>
    static int[] Helpers() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => int.TryParse(n, out _))
        .Where(n => { try { return File.ReadAllText($"/proc/{n}/cmdline").EndsWith("\0--wayland-source\0") && !File.ReadAllText($"/proc/{n}/stat").Contains(") Z"); } catch { return false; } })
        .Select(int.Parse).ToArray();

    static uint Uid(int pid) => DisplayChoice.StatusUid(File.ReadAllText($"/proc/{pid}/status"))!.Value;

    internal static string Repo
    {
        get
        {
            var d = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(d.FullName, "stubs/seat.sh"))) d = d.Parent ?? throw new Exception("no stubs/ above the tests");
            return d.FullName;
        }
    }

    internal static string Run(string file, params string[] args) => Exe.Run(new ProcessStartInfo(file, args) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true }).Out;

    static bool Wait(Func<bool> ok, int ms) => Poll.Until(ok, ms, 200);
}
