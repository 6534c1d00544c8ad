using System.Diagnostics;

// The tests share one X display and one pointer, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DDClientLinux.Tests;

/// <summary>Runs the real ddclient-linux beside the tests, as a user would from a shell.</summary>
internal static class Exe
{
    public static string Path => System.IO.Path.Combine(AppContext.BaseDirectory, "ddclient-linux");

    public static ProcessStartInfo Info(params string[] args)
    {
        var psi = new ProcessStartInfo(Path) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        foreach (var a in args) psi.ArgumentList.Add(a);
        return psi;
    }

    /// <summary>Runs to the end (at most <paramref name="timeoutMs"/>) and gives the exit code and what it printed.</summary>
    public static (int Code, string Out) Run(ProcessStartInfo psi, int timeoutMs = 60000)
    {
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        if (!p.WaitForExit(timeoutMs)) { p.Kill(true); throw new TimeoutException(string.Join(' ', psi.ArgumentList) + " did not end"); }
        return (p.ExitCode, output.Result + err.Result);
    }

    public static (int Code, string Out) Run(params string[] args) => Run(Info(args));
}

/// <summary>The test's X display.</summary>
internal static class Display
{
    /// <summary>Paints the whole root window one colour (imagemagick's display), so a picture of the
    /// display can be checked against it.</summary>
    public static void Paint(string colour)
    {
        var png = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"paint-{Guid.NewGuid():N}.png");
        try
        {
            Process.Start("convert", $"-size 1280x800 xc:{colour} {png}")!.WaitForExit();
            Process.Start("display", $"-window root {png}")!.WaitForExit();
        }
        finally { File.Delete(png); }
    }
}

/// <summary>
/// LiveDisplay in the test process. Its Start cannot be undone, so it is started once and switched
/// off after each test that needs it: the X11 session tests need sessions on $DISPLAY.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class LiveSeat
{
    static bool s_started;
    static readonly System.Reflection.PropertyInfo Enabled =
        typeof(PriviRen.RC.DDClientLinux.Host.LiveDisplay).GetProperty(nameof(PriviRen.RC.DDClientLinux.Host.LiveDisplay.Enabled))!;

    public static void On()
    {
        if (s_started) { Enabled.SetValue(null, true); return; }
        s_started = true;
        PriviRen.RC.DDClientLinux.Host.LiveDisplay.Start(_ => { });
    }

    /// <summary>The service started it in this process.</summary>
    public static void StartedByTheService() => s_started = true;

    public static void Off() => Enabled.SetValue(null, false);
}

internal static class Poll
{
    /// <summary>Asks <paramref name="ok"/> every <paramref name="stepMs"/> until it says yes (true)
    /// or <paramref name="ms"/> have passed (false).</summary>
    public static bool Until(Func<bool> ok, int ms, int stepMs)
    {
        var sw = Stopwatch.StartNew();
        while (!ok()) { if (sw.ElapsedMilliseconds > ms) return false; Thread.Sleep(stepMs); }
        return true;
    }
}
