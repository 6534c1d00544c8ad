using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Runtime.Versioning;
using PriviRen.RC.DDClientLinux.X11;
using PriviRen.RC.Frame;
using SkiaSharp;

namespace PriviRen.RC.DDClientLinux.SelfTest;

/// <summary>
/// Captures one screen through exactly the code the remote agent uses and
/// reports what happened.
///
/// It must pass on a PLAIN Ubuntu desktop before the program is worth
/// anything more. It is written as straight prose lines,
/// because these runs are read and pasted by hand rather than parsed.
///
/// It shares TileFrameEncoder and SkiaJpegCompressor with the remote agent
/// rather than reimplementing JPEG.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class CaptureSelfTest
{
    /// <summary>Frames timed after the first one.</summary>
    private const int TimedFrames = 20;

    /// <summary>
    /// Returns 1 on the first failure and 0 otherwise; warnings are printed and counted but never
    /// change the exit code. The VERDICT line is always the last line printed.
    /// </summary>
    public static int Run(string pngPath)
    {
        void Say(string s) => Console.WriteLine(s);
        int Fail(string why)
        {
            Console.WriteLine("FAIL  " + why);
            Console.WriteLine("VERDICT: FAIL");
            return 1;
        }

        int warnings = 0;
        void Warn(string why)
        {
            warnings++;
            Console.WriteLine("WARN  " + why);
        }

        Say($"IXRORIO Remote Agent (Linux) — capture self-test (L1a), {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Say("build      " + BuildLabel());
        Say($"session    XDG_SESSION_TYPE={Env("XDG_SESSION_TYPE")}  DISPLAY={Env("DISPLAY")}  XAUTHORITY={(Environment.GetEnvironmentVariable("XAUTHORITY") is { Length: > 0 } ? "set" : "(not set)")}");

        // Only X11 is supported here, and the test says so rather than
        // guessing — so this is checked before anything else.
        if (string.Equals(Environment.GetEnvironmentVariable("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase))
            Warn("this is a WAYLAND session. Only X11 is supported; the picture will show little or nothing. Log out and pick \"Ubuntu on Xorg\" at the gear icon.");

        // Checked before X11Screen.Open so that a missing DISPLAY gets its own message.
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return Fail("DISPLAY is not set. Run this in a Terminal window on the desktop itself, not over SSH.");

        X11Screen? screen = X11Screen.Open(out string openNote);
        if (screen == null) return Fail(openNote);

        using (screen)
        {
            Say($"server     {screen.ServerVendor} release {screen.ServerRelease}");
            Say($"screen     {screen.Width}x{screen.Height}, depth {screen.Depth}");
            if (screen.TryUseSharedMemory(out string shmNote)) Say("capture    MIT-SHM (shared memory)"); else Warn("MIT-SHM unavailable, using plain XGetImage: " + shmNote);

            // Computed in long so width*height*4 cannot overflow int before the allocation.
            byte[] frame = new byte[(long)screen.Width * screen.Height * 4];

            // ---- the first grab is the one that can fail -------------------
            long t0 = Stopwatch.GetTimestamp();
            if (!screen.Capture(frame, useFallback: false, out long firstFix, out string captureNote))
                return Fail("could not read the screen: " + captureNote);
            double firstMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;

            long pixels = (long)screen.Width * screen.Height;
            Say("format     32 bits per pixel, B,G,R,X in memory — accepted");
            // Percentage of all pixels, e.g. 20,736 fixed of 1920x1080 = 2,073,600 gives 1%.
            Say($"pad byte   {firstFix:N0} of {pixels:N0} pixels had a pad byte other than 0xFF ({100.0 * firstFix / pixels:0.##}%) — forced to 0xFF");
            Say($"first grab {firstMs:0.0} ms");

            // Everything-black is the classic Wayland symptom, so say it out
            // loud rather than leaving it to be noticed in the PNG.
            if (IsAllBlack(frame)) Warn("the picture is entirely black. Usual causes: a Wayland session, or the screen is switched off.");

            // ---- steady-state timing ---------------------------------------
            byte[] second = new byte[frame.Length];
            // Holds only the grabs after the first. Once sorted, gaps[TimedFrames / 2] is
            // gaps[10], the upper middle value of 20.
            var gaps = new double[TimedFrames];
            for (int i = 0; i < TimedFrames; i++)
            {
                long t = Stopwatch.GetTimestamp();
                // Every timed grab overwrites `second`, so after the loop it holds the last grab,
                // which the stability line compares with the first.
                if (!screen.Capture(second, false, out _, out captureNote))
                    return Fail($"grab {i + 2} failed: {captureNote}");
                gaps[i] = Stopwatch.GetElapsedTime(t).TotalMilliseconds;
            }
            Array.Sort(gaps);
            Say($"timing     {TimedFrames} grabs via {screen.CapturePath}: median {gaps[TimedFrames / 2]:0.0} ms, fastest {gaps[0]:0.0} ms, slowest {gaps[^1]:0.0} ms");

            // The screen does not change between grabs of an idle desktop, so
            // two grabs of the same screen should agree almost everywhere.
            Say($"stability  {DifferingPixels(frame, second):N0} pixels differ between the first and last grab (0 on an idle screen; the mouse pointer is not in the picture)");

            // ---- the plain-XGetImage fallback, same screen, second opinion -
            if (screen.CapturePath == "MIT-SHM")
            {
                // Runs only when shared memory is the active path, so this compares two different
                // capture paths on the same screen.
                byte[] fallback = new byte[frame.Length];
                long t = Stopwatch.GetTimestamp();
                if (screen.Capture(fallback, useFallback: true, out _, out string fbNote))
                    Say($"fallback   plain XGetImage also works: {Stopwatch.GetElapsedTime(t).TotalMilliseconds:0.0} ms, {DifferingPixels(second, fallback):N0} pixels differ from the shared-memory grab");
                else
                    Warn("plain XGetImage failed: " + fbNote);
            }

            // ---- monitors and cursor ----------------------------------------
            IReadOnlyList<MonitorRect>? monitors = screen.Monitors(out string monNote);
            if (monitors == null)
            {
                Warn("monitors unknown: " + monNote);
            }
            else
            {
                Say($"monitors   {monitors.Count}");
                foreach (MonitorRect m in monitors)
                {
                    // A monitor reaching past the screen adds to the warning count but prints no
                    // WARN line, only the marker on its row.
                    bool inside = m.X >= 0 && m.Y >= 0 && m.X + m.Width <= screen.Width && m.Y + m.Height <= screen.Height;
                    Say($"           {m.Name}{(m.Primary ? " (primary)" : "")}: {m.Width}x{m.Height} at {m.X},{m.Y}, {m.WidthMm}x{m.HeightMm} mm" + (inside ? "" : "  <- extends past the screen"));
                    if (!inside) warnings++;
                }
                // An empty list is a separate warning from a null one (null means the query itself
                // failed).
                if (monitors.Count == 0) Warn("XRandR reported no monitors");
            }

            CursorFacts? cursor = screen.Cursor(out string cursorNote);
            if (cursor is { } c)
                Say($"cursor     {c.Width}x{c.Height}, hot spot {c.HotX},{c.HotY}, at {c.X},{c.Y}, {c.VisiblePixels} visible pixels, name {c.Name ?? "(none)"}, serial {c.Serial}");
            else
                Warn("cursor unknown: " + cursorNote);

            // ---- the picture written to disk for a human to look at --------
            try
            {
                // A failed PNG write only warns, so the verdict can still be PASS.
                using (var png = File.Create(pngPath)) PngWriter.Write(png, frame, screen.Width, screen.Height);
                Say($"picture    {pngPath} ({new FileInfo(pngPath).Length:N0} bytes) — open it and check it shows this desktop");
            }
            catch (Exception ex)
            {
                Warn("could not write " + pngPath + ": " + ex.Message);
            }

            // ---- JPEG + tiling: the shared code the agent actually runs ----
            try
            {
                var fb = new FrameBuffer(frame, screen.Width, screen.Height);
                var encoder = new TileFrameEncoder(_ => { }, new SkiaJpegCompressor(), new TileSettings());

                long e0 = Stopwatch.GetTimestamp();
                TileFrame full = encoder.Encode(fb, new TileSettings());
                double fullMs = Stopwatch.GetElapsedTime(e0).TotalMilliseconds;
                // Commit makes the first frame the reference. The second Encode of the same buffer
                // is then expected to return a null Body.
                encoder.Commit();

                long e1 = Stopwatch.GetTimestamp();
                TileFrame unchanged = encoder.Encode(fb, new TileSettings());
                double unchangedMs = Stopwatch.GetElapsedTime(e1).TotalMilliseconds;

                Say($"encode     full picture: {full.TilesWritten} squares, {full.Body.Length:N0} bytes, {fullMs:0.0} ms (quality {encoder.CurrentQuality}); " +
                    $"unchanged screen: {(unchanged.Body == null ? "nothing to send" : $"{unchanged.Body.Length:N0} bytes ⚠")}, {unchangedMs:0.0} ms");
                if (unchanged.Body != null) Warn("an unchanged frame produced data to send");

                // Decode one square's worth of the JPEG and check it is the
                // right colour at the right place — this is the single most
                // likely place for a red/blue swap to hide.
                var square = new Rectangle(screen.Width / 2, screen.Height / 2, Math.Min(64, screen.Width / 2), Math.Min(64, screen.Height / 2));
                // Quality 100 keeps compression loss small, so a large difference points to
                // swapped channels rather than JPEG loss.
                byte[] jpeg = new SkiaJpegCompressor().Compress(fb, square, 100);
                using SKBitmap? decoded = SKBitmap.Decode(jpeg);
                double differ = 0;
                for (int y = 0; y < square.Height; y++)
                    for (int x = 0; x < square.Width; x++)
                    {
                        // If decoding returned null, the exception lands in the catch below and
                        // becomes a FAIL.
                        SKColor got = decoded!.GetPixel(x, y);
                        // Byte offset into the BGRX frame, e.g. ((540+0)*1920 + 960+0)*4 =
                        // 4,151,040; bytes are B, G, R, pad.
                        int src = ((square.Y + y) * screen.Width + square.X + x) * 4;
                        differ += Math.Abs(got.Blue - frame[src]) + Math.Abs(got.Green - frame[src + 1]) + Math.Abs(got.Red - frame[src + 2]);
                    }
                // Averaged over three colours per pixel; the pad byte is not compared.
                differ /= square.Width * square.Height * 3.0;
                Say($"jpeg check a {square.Width}x{square.Height} square decoded back differs from the screen by {differ:0.00} per colour on average (0–255)");
                if (differ > 8) Warn("the decoded JPEG does not match the screen closely — colours may be swapped");
            }
            catch (Exception ex)
            {
                return Fail("the shared JPEG path failed: " + ex.GetType().Name + ": " + ex.Message);
            }

            // Warnings change only the wording; the exit code stays 0.
            Console.WriteLine(warnings == 0 ? "VERDICT: PASS" : $"VERDICT: PASS with {warnings} warning(s)");
            return 0;
        }
    }

    private static string Env(string name)
    {
        string? v = Environment.GetEnvironmentVariable(name);
        return v is { Length: > 0 } ? v : "(not set)";
    }

    private static string BuildLabel()
    {
        var asm = typeof(CaptureSelfTest).Assembly;
        return asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? asm.GetName().Version?.ToString() ?? "(unknown)";
    }

    /// <summary>
    /// Only B, G and R are tested; the pad byte is ignored.
    /// </summary>
    private static bool IsAllBlack(byte[] bgrx)
    {
        for (int i = 0; i < bgrx.Length; i += 4)
            if ((bgrx[i] | bgrx[i + 1] | bgrx[i + 2]) != 0) return false;
        return true;
    }

    /// <summary>
    /// Compares all four bytes per pixel, and walks the length of `a`, so `b` must be at least as
    /// long.
    /// </summary>
    private static long DifferingPixels(byte[] a, byte[] b)
    {
        long n = 0;
        for (int i = 0; i < a.Length; i += 4)
            if (a[i] != b[i] || a[i + 1] != b[i + 1] || a[i + 2] != b[i + 2] || a[i + 3] != b[i + 3]) n++;
        return n;
    }
}
