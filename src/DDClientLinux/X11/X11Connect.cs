using System.Runtime.InteropServices;
using PriviRen.RC.DDClientLinux.Host;

namespace PriviRen.RC.DDClientLinux.X11;

/// <summary>
/// Opens an X display. Without a target, $DISPLAY/$XAUTHORITY are used as
/// they are; with one, the target's authority file is exported through
/// XAUTHORITY (or the variable is cleared) before XOpenDisplay, under a lock
/// because the environment is process-wide.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class X11Connect {
  private static readonly object s_lock = new();

  public static nint Open(DisplayTarget? target) {
    // Runs on every Open, so Install must tolerate repeated calls.
    X11Errors.Install();
    if (target is null)
      return X11Native.XOpenDisplay(nint.Zero); // $DISPLAY/$XAUTHORITY as-is

    // XOpenDisplay reads XAUTHORITY, so setting it and opening must not interleave with another
    // target.
    lock (s_lock) {
      string? auth = target.Auth;
      // An empty or null auth clears the variable so an earlier target's file is not reused.
      if (auth is { Length: > 0 })
        LibC.setenv("XAUTHORITY", auth, overwrite: 1);
      else
        LibC.unsetenv("XAUTHORITY");

      nint p = Marshal.StringToCoTaskMemUTF8(target.Display);
      // Returns 0 when the connection fails.
      try { return X11Native.XOpenDisplay(p); }
      finally { Marshal.FreeCoTaskMem(p); }
    }
  }
}
