using System.Runtime.InteropServices;

namespace PriviRen.RC.DDClientLinux.X11;

/// <summary>
/// The rest of what the clipboard needs: request limits, event masks on other clients'
/// windows, and a wakeable wait on the display's socket.
/// </summary>
internal static unsafe partial class X11Native {
    /// <summary>
    /// Both are in 4-byte units; the extended one is 0 when the server has no BIG-REQUESTS.
    /// </summary>
    [LibraryImport(LibX11)] public static partial nint XExtendedMaxRequestSize(nint display);
    [LibraryImport(LibX11)] public static partial nint XMaxRequestSize(nint display);
    [LibraryImport(LibX11)] public static partial int XConnectionNumber(nint display);
    [LibraryImport(LibX11)] public static partial int XSelectInput(nint display, nuint window, nint eventMask);

    [StructLayout(LayoutKind.Sequential)]
    public struct PollFd { public int fd; public short events; public short revents; }

    public const short POLLIN = 1;
    /// <summary>
    /// EFD_NONBLOCK | EFD_CLOEXEC.
    /// </summary>
    public const int EfdFlags = 0x800 | 0x80000;

    [LibraryImport(LibC, SetLastError = true)] public static partial int poll(PollFd* fds, nuint nfds, int timeoutMs);
    [LibraryImport(LibC, SetLastError = true)] public static partial int eventfd(uint initval, int flags);
    [LibraryImport(LibC, SetLastError = true)] public static partial nint read(int fd, void* buf, nuint count);
    [LibraryImport(LibC, SetLastError = true)] public static partial nint write(int fd, void* buf, nuint count);
    [LibraryImport(LibC, SetLastError = true)] public static partial int close(int fd);
}
