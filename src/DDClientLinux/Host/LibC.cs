/*
 * P/Invoke bindings to libc and libsystemd. ActiveSeatSession asks logind for seat0's active
 * session id, then queries that id for its class, type, display and VT. Every string systemd
 * returns is passed through Take, which copies it into a managed string and frees the native one.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PriviRen.RC.DDClientLinux.Host;

/// The libc calls the agent needs, and what logind says is showing on seat0.
[SupportedOSPlatform("linux")]
internal static unsafe partial class LibC
{
    /// <summary>
    /// The versioned soname is used, so no unversioned symlink is needed at run time.
    /// </summary>
    const string LibSystemd = "libsystemd.so.0";

    [LibraryImport("libc")]
    private static partial uint geteuid();

    /// <summary>
    /// This checks the effective uid, so a process running with root's effective uid counts as
    /// root.
    /// </summary>
    public static bool IsRoot => geteuid() == 0;

    [LibraryImport("libc")]
    public static partial void free(nint p);

    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int setenv(string name, string value, int overwrite);

    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int unsetenv(string name);

    [LibraryImport("libc", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int chown(string path, uint owner, uint group);

    [LibraryImport(LibSystemd, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int sd_seat_get_active(string seat, out nint session, out uint uid);

    [LibraryImport(LibSystemd, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int sd_session_get_class(string session, out nint value);

    [LibraryImport(LibSystemd, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int sd_session_get_type(string session, out nint value);

    [LibraryImport(LibSystemd, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int sd_session_get_display(string session, out nint value);

    [LibraryImport(LibSystemd, StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int sd_session_get_vt(string session, out uint vt);

    /// What logind says is showing on seat0 now, or null when there is no active session.
    public static SessionFacts? ActiveSeatSession()
    {
        // The sd_* calls return a negative errno on failure, and a null session pointer is treated
        // the same as no active session.
        if (sd_seat_get_active("seat0", out nint sp, out uint uid) < 0 || sp == 0) return null;
        string id = Take(sp) ?? "";
        // If one query fails, only that field becomes "" and the others are still filled in. For
        // example, a session with no display gives Display "".
        string cls = Str(sd_session_get_class(id, out nint cp), cp);
        string type = Str(sd_session_get_type(id, out nint tp), tp);
        string display = Str(sd_session_get_display(id, out nint dp), dp);
        // -1 stands for "no VT"; Choose matches Xorg servers by this number.
        int vt = sd_session_get_vt(id, out uint v) >= 0 ? (int)v : -1;
        return new SessionFacts(id, cls, type, uid, vt, display);
    }

    /// <summary>
    /// p is only read when rc is non-negative.
    /// </summary>
    static string Str(int rc, nint p) => rc < 0 ? "" : Take(p) ?? "";

    static string? Take(nint p)   // systemd's strings are malloc'd; the caller frees
    {
        if (p == 0) return null;
        // The finally block frees p even if the conversion throws, so each returned string is
        // freed once, and p must not be used afterwards.
        try { return Marshal.PtrToStringUTF8(p); }
        finally { free(p); }
    }
}
