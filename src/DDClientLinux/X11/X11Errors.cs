using System.Runtime.InteropServices;

namespace PriviRen.RC.DDClientLinux.X11;

/// <summary>
/// Process-wide X error handler. Counts X errors and remembers the last
/// error and request codes instead of crashing on an X error.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static partial class X11Errors {
  private static int s_count;
  private static byte s_lastCode, s_lastRequest;

  /// <summary>Raised when Xlib reports a fatal I/O error (the connection to
  /// the server is gone); receives the name of the reporting thread.</summary>
  public static Action<string>? ConnectionLost;

  /// <summary>
  /// If this handler returns, Xlib exits the process, so the thread blocks forever instead.
  /// </summary>
  [UnmanagedCallersOnly]
  private static int OnConnectionLost(nint display) {
    try { ConnectionLost?.Invoke(Thread.CurrentThread.Name ?? "?"); }
    catch { /* never propagate into Xlib */ }
    // Sleep, never return into Xlib.
    Thread.Sleep(Timeout.Infinite);
    // Unreachable; required by the handler signature.
    return 0;
  }

  /// <summary>
  /// Returning lets Xlib carry on; the return value is ignored.
  /// </summary>
  [UnmanagedCallersOnly]
  private static unsafe int OnError(nint display, XErrorEvent* e) {
    ++s_count;
    s_lastCode = e->error_code;
    s_lastRequest = e->request_code;
    return 0;
  }

  private static int s_installed;

  [LibraryImport("libX11.so.6")]
  private static unsafe partial nint XSetErrorHandler(delegate* unmanaged<nint, XErrorEvent*, int> handler);

  [LibraryImport("libX11.so.6")]
  private static unsafe partial nint XSetIOErrorHandler(delegate* unmanaged<nint, int> handler);

  /// <summary>Puts both handlers in place. Called before every open, so only the first call
  /// does anything.</summary>
  public static unsafe void Install() {
    if (Interlocked.Exchange(ref s_installed, 1) != 0) return;
    XSetErrorHandler(&OnError);
    XSetIOErrorHandler(&OnConnectionLost);
  }

  /// <summary>Reads the error count with the last error and request codes,
  /// then resets the count.</summary>
  public static (int Count, byte LastCode, byte LastRequest) Take() {
    // The count is reset but the last codes are kept, so they may belong to an earlier batch when
    // Count is 0.
    var r = (s_count, s_lastCode, s_lastRequest);
    s_count = 0;
    return r;
  }
}
