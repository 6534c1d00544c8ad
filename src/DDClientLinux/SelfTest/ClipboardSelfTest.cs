using System.Runtime.Versioning;

namespace PriviRen.RC.DDClientLinux.SelfTest;

/// <summary>
/// Copies text between two X display connections in one process and reports
/// what happened.
/// </summary>
[SupportedOSPlatform("linux")]
internal static class ClipboardSelfTest
{
    public static int Run()
    {
        Console.WriteLine($"IXRORIO Remote Agent (Linux) — clipboard self-test, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        Console.WriteLine("session    DISPLAY=" + (Environment.GetEnvironmentVariable("DISPLAY") ?? "(not set)"));

        var aGot = new List<string>();
        var bGot = new List<string>();
        // Two separate clipboard objects stand in for two connections. The lists are locked
        // because Wait reads them under the same lock while the callbacks add to them.
        using var a = new Clipboard.X11Clipboard(s => Console.WriteLine("  A " + s), null, t => { lock (aGot) aGot.Add(t); });
        using var b = new Clipboard.X11Clipboard(s => Console.WriteLine("  B " + s), null, t => { lock (bGot) bGot.Add(t); });
        // Each side gets its own 5 s, so setup can take up to 10 s before failing.
        if (!a.WaitUntilUp(TimeSpan.FromSeconds(5)) || !b.WaitUntilUp(TimeSpan.FromSeconds(5)))
        {
            Console.WriteLine("FAIL  could not open the X display (or it has no XFixes).");
            Console.WriteLine("VERDICT: FAIL");
            return 1;
        }

        bool ok = true;

        var toA = "héllo wörld — 日本語 🙂\nsecond line\ttab";
        b.SetText(toA);
        ok &= Wait("B's copy reaches A (UTF-8, newline, tab, accents, CJK, emoji)", aGot, toA, TimeSpan.FromSeconds(3));

        // The hard one. B now owns the clipboard and may have heard about its
        // own copy come back. If it did, its viewer would be told to copy
        // something it already has, bounce it back again, and so on forever.
        Thread.Sleep(400);
        // The sleep before this gives a possible echo 400 ms to arrive before B's list is checked.
        lock (bGot)
        {
            bool echo = bGot.Contains(toA);
            Console.WriteLine(echo
                ? "FAIL  B heard its own copy back (an echo)"
                : "PASS  no echo: B did not hear its own copy");
            ok &= !echo;
        }

        var toB = "from A, going the other way";
        a.SetText(toB);
        ok &= Wait("A's copy reaches B (the selection changes hands)", bGot, toB, TimeSpan.FromSeconds(3));

        // Copying the same text twice in a row must still count as a change.
        lock (aGot) aGot.Clear();
        // aGot was cleared just before this, so only a fresh arrival passes; otherwise the first
        // copy of toA would satisfy Wait at once.
        b.SetText(toA);
        ok &= Wait("the same text copied again still arrives", aGot, toA, TimeSpan.FromSeconds(3));

        // Bigger than one transfer unit, so the chunked path is exercised.
        var big = new string('x', 256 * 1024 - 10);
        // All ASCII, so 262,134 characters give 262,134 bytes in UTF-8.
        b.SetText(big);
        ok &= Wait("a 256 KB copy arrives whole", aGot, big, TimeSpan.FromSeconds(5));

        Console.WriteLine(ok ? "VERDICT: PASS" : "VERDICT: FAIL");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Polls every 50 ms for an exact match anywhere in the list and takes the same lock the
    /// callbacks use. It returns false only once the limit has passed.
    /// </summary>
    internal static bool Wait(string what, List<string> got, string text, TimeSpan limit)
    {
        DateTime until = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < until)
        {
            lock (got)
                if (got.Contains(text))
                {
                    Console.WriteLine("PASS  " + what);
                    return true;
                }
            Thread.Sleep(50);
        }
        Console.WriteLine("FAIL  " + what);
        return false;
    }
}
