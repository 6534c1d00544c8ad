/*
 * Opens the X display named by DISPLAY, confirms the server has XTEST, then fakes pointer motion
 * to three points and a Shift_L press and release, reading each back through XQueryPointer and
 * XQueryKeymap. X11Errors.Install runs before the display is opened, and X11Errors.Take is read at
 * the end for the error count, last error code and request. It prints one prose line per step and
 * returns 0 only when all three moves land exactly and the key is seen down and then up; X errors
 * are reported but do not change the verdict.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using PriviRen.RC.DDClientLinux.X11;

namespace PriviRen.RC.DDClientLinux.SelfTest;

/// <summary>
/// Tries the X display XTEST gives this session and reports what happened:
/// moves the pointer and reads it back, then taps Shift and reads the
/// keyboard state back.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class InputSelfTest
{
    private const nuint XK_Shift_L = 0xffe1;   // harmless to tap: nothing else is held

    public static int Run()
    {
        Say($"IXRORIO Remote Agent (Linux) — input self-test, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Say("session    DISPLAY=" + (Environment.GetEnvironmentVariable("DISPLAY") ?? "(not set)") + "  uid=" + Environment.UserName);
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY"))) return Fail("DISPLAY is not set.");

        X11Errors.Install();
        // A null display name makes Xlib use the DISPLAY variable; failure returns a null pointer,
        // so no close is needed on that path.
        IntPtr d = X11Native.XOpenDisplay(IntPtr.Zero);
        if (d == IntPtr.Zero) return Fail("XOpenDisplay failed — no X display reachable with this DISPLAY and XAUTHORITY");
        try
        {
            // The event and error bases are discarded; only the version is kept for the report.
            if (X11Native.XTestQueryExtension(d, out _, out _, out int maj, out int min) == 0) return Fail("the X server has no XTEST extension");
            Say($"xtest      {maj}.{min}");

            int screen = X11Native.XDefaultScreen(d);
            nuint root = X11Native.XRootWindow(d, screen);
            int w = X11Native.XDisplayWidth(d, screen), h = X11Native.XDisplayHeight(d, screen);
            if (!Where(d, root, out int x0, out int y0)) return Fail("XQueryPointer failed");
            Say($"pointer    starts at {x0},{y0} on a {w}x{h} screen");

            int moved = 0;
            // Integer division picks the targets; on a 1920x1080 screen they are 960,540, then
            // 480,270, then 1440,810.
            foreach ((int x, int y) in new[] { (w / 2, h / 2), (w / 4, h / 4), (w * 3 / 4, h * 3 / 4) })
            {
                X11Native.XTestFakeMotionEvent(d, screen, x, y, 0);
                // XSync flushes the fake event and waits for the server to process it, so the read
                // back that follows sees its effect rather than the old position.
                X11Native.XSync(d, 0);
                Thread.Sleep(50);
                Where(d, root, out int gx, out int gy);
                // Only an exact match in root coordinates counts toward the three moves the
                // verdict needs.
                bool ok = gx == x && gy == y;
                if (ok) moved++;
                Say($"move       to {x},{y} -> read back {gx},{gy} {(ok ? "OK" : "DIFFERENT")}");
            }
            // Restores the starting position so the test leaves the pointer where the user had it.
            X11Native.XTestFakeMotionEvent(d, screen, x0, y0, 0); X11Native.XSync(d, 0);  // put it back

            // Keys go through the keyboard mapping rather than being assumed
            // ASCII.
            byte code = X11Native.XKeysymToKeycode(d, XK_Shift_L);
            // Stays false when the layout has no Shift_L, so a skipped key test makes the verdict
            // FAIL.
            bool keyOk = false;
            if (code == 0) Say("key        Shift_L is on no key of this layout — key test skipped");
            else
            {
                X11Native.XTestFakeKeyEvent(d, code, 1, 0); X11Native.XSync(d, 0); Thread.Sleep(50);
                keyOk = KeyDown(d, code);
                X11Native.XTestFakeKeyEvent(d, code, 0, 0); X11Native.XSync(d, 0); Thread.Sleep(50);
                bool up = !KeyDown(d, code);
                Say($"key        Shift_L (keycode {code}) held -> {(keyOk ? "seen down" : "NOT seen down")}, released -> {(up ? "seen up" : "STILL DOWN")}");
                // The key passes only if it was seen down while held and up after release.
                keyOk &= up;
            }

            (int errors, byte errorCode, byte request) = X11Errors.Take();
            if (errors > 0) Say($"x errors   {errors} (last: code {errorCode} on request {request})");
            bool pass = moved == 3 && keyOk;
            Say(pass ? "VERDICT: PASS" : "VERDICT: FAIL");
            return pass ? 0 : 1;
        }
        finally { X11Native.XCloseDisplay(d); }
    }

    private static bool Where(IntPtr d, nuint root, out int x, out int y)
    {
        // Xlib returns zero when the pointer is not on the same screen as root; x and y are
        // root-relative coordinates.
        return X11Native.XQueryPointer(d, root, out _, out _, out x, out y, out _, out _, out _) != 0;
    }
    private static unsafe bool KeyDown(IntPtr d, byte keycode)
    {
        // The keymap is a 256-bit vector, one bit per keycode; keycode 50 is byte 6, bit 2.
        byte* keys = stackalloc byte[32];
        X11Native.XQueryKeymap(d, keys);
        return (keys[keycode >> 3] & (1 << (keycode & 7))) != 0;
    }

    internal static void Say(string s) => Console.WriteLine(s);
    internal static int Fail(string s) { Console.WriteLine("FAIL  " + s); Console.WriteLine("VERDICT: FAIL"); return 1; }
}
