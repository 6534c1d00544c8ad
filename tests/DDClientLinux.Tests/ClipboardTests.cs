using System.Diagnostics;
using System.Text;
using PriviRen.RC.DDClientLinux.Clipboard;
using PriviRen.RC.DDClientLinux.Host;

namespace DDClientLinux.Tests;

/// <summary>
/// The clipboard on the tests' X display, checked against xclip, another client on it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
public class ClipboardTests
{
    [Fact]
    public void SelfTestPassesOnThisDisplay()
    {
        var (code, output) = Exe.Run("--selftest-clipboard");
        Assert.True(code == 0, output);
        Assert.Contains("VERDICT: PASS", output);
        Assert.DoesNotContain("FAIL", output);
    }

    [Fact]
    public void SetTextIsWhatXclipPrints_InPiecesWhenLarge()
    {
        using var clip = Up(_ => { });
        var small = "héllo wörld — 日本語\nzweite Zeile";
        clip.SetText(small);
        Assert.Equal(small, Eventually(() => XclipOut(), small));
        // 256 KB and more in UTF-8, past the largest single property, so it goes in INCR pieces.
        var big = string.Concat(Enumerable.Repeat("ça 日本 ", 40 * 1024));
        Assert.True(Encoding.UTF8.GetByteCount(big) > 256 * 1024);
        clip.SetText(big);
        Assert.Equal(big, Eventually(() => XclipOut(), big));
        Assert.Contains("UTF8_STRING", XclipOut("TARGETS"));
    }

    [Fact]
    public void XclipCopiesReachTheCallback_RepeatsToo_OwnTextNever()
    {
        var got = new List<string?>();
        using var clip = Up(t => { lock (got) got.Add(t); });
        var xclips = new List<Process>();
        try
        {
            // Set twice: neither comes back, and neither stops the next copies from arriving.
            clip.SetText("this side's own copy");
            clip.SetText("this side's own copy");
            Assert.Equal("this side's own copy", Eventually(() => XclipOut(), "this side's own copy"));
            Thread.Sleep(400);

            var text = "copié ailleurs — 中文";
            xclips.Add(XclipIn(text));
            WaitFor(got, text, 1);
            // The same text again is a new copy and is reported again.
            xclips.Add(XclipIn(text));
            WaitFor(got, text, 2);
            // Bigger than xclip puts in one property (1 MB with BIG-REQUESTS), so it comes in INCR pieces.
            var big = string.Concat(Enumerable.Repeat("ü漢x", 500 * 1024));
            xclips.Add(XclipIn(big));
            WaitFor(got, big, 1);
            lock (got) Assert.DoesNotContain("this side's own copy", got);
        }
        finally
        {
            foreach (var p in xclips) { if (!p.HasExited) p.Kill(); p.Dispose(); }
        }
    }

    [Fact]
    public void DisposeReleasesTheDisplay_AndNoDisplayIsNotUp()
    {
        var before = Fds();
        var clip = Up(_ => { });
        clip.SetText("held");
        Assert.Equal("held", Eventually(() => XclipOut(), "held"));
        // Only the connection's socket and the wake-up eventfd; xclip's pipes come and go.
        var opened = Fds().Except(before).Where(f => f.Link.StartsWith("socket:") || f.Link.Contains("eventfd")).ToList();
        Assert.Contains(opened, f => f.Link.StartsWith("socket:"));
        clip.Dispose();
        // The connection is closed, so its window and the selection it held are gone.
        Assert.Empty(Fds().Intersect(opened));
        Assert.NotEqual("held", XclipOut());

        var auth = Environment.GetEnvironmentVariable("XAUTHORITY") ?? "";
        using var nowhere = new X11Clipboard(_ => { }, new DisplayTarget(":187", auth, 0, 0, "", "user", 0, 0), _ => { });
        Assert.False(nowhere.WaitUntilUp(TimeSpan.FromSeconds(5)));
    }

    static X11Clipboard Up(Action<string?> onCopied)
    {
        var clip = new X11Clipboard(_ => { }, null, onCopied);
        Assert.True(clip.WaitUntilUp(TimeSpan.FromSeconds(5)), "the clipboard did not come up on " + Environment.GetEnvironmentVariable("DISPLAY"));
        return clip;
    }

    static HashSet<(string Fd, string Link)> Fds() =>
        new DirectoryInfo("/proc/self/fd").GetFileSystemInfos()
            .Select(f => (f.Name, f.LinkTarget ?? "")).ToHashSet();

    static string Eventually(Func<string> read, string want)
    {
        string now = read();
        for (var until = DateTime.UtcNow.AddSeconds(5); now != want && DateTime.UtcNow < until; Thread.Sleep(100)) now = read();
        return now;
    }

    static void WaitFor(List<string?> got, string text, int times)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            lock (got) if (got.Count(t => t == text) >= times) return;
            Thread.Sleep(50);
        }
        Assert.Fail($"a copy of {text.Length} characters did not arrive {times} time(s)");
    }

    static Process XclipIn(string text)
    {
        // -quiet keeps xclip in the foreground, holding the selection until someone takes it.
        var psi = new ProcessStartInfo("xclip", "-quiet -selection clipboard -i") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEndAsync();
        using (var stdin = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false))) stdin.Write(text);
        return p;
    }

    static string XclipOut(string target = "UTF8_STRING")
    {
        var psi = new ProcessStartInfo("xclip", $"-o -selection clipboard -t {target}")
        { RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        using var p = Process.Start(psi)!;
        p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(5000)) { p.Kill(); throw new TimeoutException("xclip -o did not end"); }
        return output.Result;
    }
}
