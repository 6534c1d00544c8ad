using System.Runtime.InteropServices;

namespace PriviRen.RC.DDClientLinux.X11;

/// <summary>
/// P/Invoke surface for the X11 client path: display setup, windows and
/// selections, properties, XRandR monitors, XFixes cursor, XTest input and
/// the XShm / XGetImage screenshot path. The event union is kept opaque
/// (XEventBytes long).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static unsafe partial class X11Native {
    /// <summary>
    /// The XEvent union is 24 C longs, so 192 bytes on 64-bit Linux. Every buffer handed to
    /// XNextEvent or XSendEvent must be at least this large.
    /// </summary>
    public const int XEventBytes = 192;

    /// <summary>
    /// Versioned sonames load without the unversioned development symlink.
    /// </summary>
    private const string LibX11 = "libX11.so.6";
    private const string LibXext = "libXext.so.6";
    private const string LibXrandr = "libXrandr.so.2";
    private const string LibXfixes = "libXfixes.so.3";
    private const string LibXtst = "libXtst.so.6";
    private const string LibC = "libc";

    // ----- display -----

    [LibraryImport(LibX11)] public static partial nint XOpenDisplay(nint displayName);
    [LibraryImport(LibX11)] public static partial int XCloseDisplay(nint display);
    [LibraryImport(LibX11)] public static partial int XDefaultScreen(nint display);
    [LibraryImport(LibX11)] public static partial nuint XRootWindow(nint display, int screen);
    [LibraryImport(LibX11)] public static partial nint XDefaultVisual(nint display, int screen);
    [LibraryImport(LibX11)] public static partial int XDefaultDepth(nint display, int screen);
    [LibraryImport(LibX11)] public static partial int XDisplayWidth(nint display, int screen);
    [LibraryImport(LibX11)] public static partial int XDisplayHeight(nint display, int screen);
    [LibraryImport(LibX11)] public static partial int XSync(nint display, int discard);

    // ----- window / selection -----

    [LibraryImport(LibX11)]
    public static partial nuint XCreateSimpleWindow(nint display, nuint parent, int x, int y,
        uint width, uint height, uint borderWidth, nuint border, nuint background);

    [DllImport(LibX11)] public static extern int XDestroyWindow(nint display, nuint window);
    [DllImport(LibX11)] public static extern int XSetSelectionOwner(nint display, nuint selection, nuint owner, nuint time);
    [DllImport(LibX11)] public static extern nuint XGetSelectionOwner(nint display, nuint selection);
    [DllImport(LibX11)] public static extern int XConvertSelection(nint display, nuint selection, nuint target,
        nuint property, nuint requestor, nuint time);
    [DllImport(LibX11)] public static extern int XPending(nint display);
    /// <summary>
    /// eventReturn must point to at least XEventBytes writable bytes.
    /// </summary>
    [DllImport(LibX11)] public static extern int XNextEvent(nint display, byte* eventReturn);
    /// <summary>
    /// nElements counts items of the given format, not bytes. With format 32, each item is a native
    /// long, which is 8 bytes here, not 4.
    /// </summary>
    [DllImport(LibX11)] public static extern int XChangeProperty(nint display, nuint window, nuint property,
        nuint type, int format, int mode, byte* data, int nElements);
    [DllImport(LibX11)] public static extern int XDeleteProperty(nint display, nuint window, nuint property);
    [DllImport(LibX11)] public static extern int XSendEvent(nint display, nuint window, int propagate,
        nint eventMask, byte* eventSend);
    [DllImport(LibXfixes)] public static extern void XFixesSelectSelectionInput(nint display, nuint window,
        nuint selection, nuint eventMask);

    /// <summary>
    /// With onlyIfExists nonzero, an atom that was never interned returns None (0) instead of being
    /// created.
    /// </summary>
    [LibraryImport(LibX11, StringMarshalling = StringMarshalling.Utf8)]
    public static partial nuint XInternAtom(nint display, string name, int onlyIfExists);

    /// <summary>
    /// Releases buffers that Xlib allocated, such as the prop of XGetWindowProperty, XGetAtomName
    /// results and XFixes cursor images.
    /// </summary>
    [LibraryImport(LibX11)]
    public static partial int XFree(nint data);

    /// <summary>
    /// offset and length are in 32-bit units. A nonzero bytesAfter means the property was cut
    /// short. A non-null prop must go to XFree. Format-32 items are native longs.
    /// </summary>
    [LibraryImport(LibX11)]
    public static partial int XGetWindowProperty(nint display, nuint window, nuint property,
        nint offset, nint length, int delete, nuint reqType,
        out nuint actualType, out int actualFormat, out nuint nItems, out nuint bytesAfter,
        out byte* prop);

    [LibraryImport(LibX11, EntryPoint = "XGetGeometry")]
    public static partial int XGetGeometry(nint display, nuint drawable, out nuint root,
        out int x, out int y, out uint width, out uint height, out uint border, out uint depth);

    [LibraryImport(LibX11)] public static partial nint XGetAtomName(nint display, nuint atom);
    [LibraryImport(LibX11)] public static partial nint XServerVendor(nint display);
    [LibraryImport(LibX11)] public static partial int XVendorRelease(nint display);

    // ----- XRandR / XFixes (monitors + cursor) -----

    [DllImport(LibXrandr, EntryPoint = "XRRFreeMonitors")] public static extern void XRRFreeMonitors(XRRMonitorInfo* monitors);

    /// <summary>
    /// count is written alongside the array. A non-null result is released with XRRFreeMonitors.
    /// </summary>
    [LibraryImport(LibXrandr, EntryPoint = "XRRGetMonitors")]
    public static partial XRRMonitorInfo* XRRGetMonitors(nint display, nuint window,
        int getActive, out int count);

    [LibraryImport(LibXfixes, EntryPoint = "XFixesQueryExtension")]
    public static partial int XFixesQueryExtension(nint display, out int eventBase, out int errorBase);

    /// <summary>
    /// major and minor go in as the client's supported version and come back as the server's.
    /// XFixes expects this call before its other requests.
    /// </summary>
    [LibraryImport(LibXfixes, EntryPoint = "XFixesQueryVersion")]
    public static partial int XFixesQueryVersion(nint display, ref int major, ref int minor);

    /// <summary>
    /// Each pixel is an unsigned long holding ARGB in its low 32 bits.
    /// </summary>
    [DllImport(LibXfixes, EntryPoint = "XFixesGetCursorImage")]
    public static extern XFixesCursorImage* XFixesGetCursorImage(nint display);

    // ----- XTest input injection -----

    [LibraryImport(LibXtst)]
    public static partial int XTestQueryExtension(nint display, out int eventBase, out int errorBase,
        out int major, out int minor);
    /// <summary>
    /// A screen of -1 targets the screen the pointer is on. delay is in milliseconds, and 0 means
    /// immediate.
    /// </summary>
    [LibraryImport(LibXtst)]
    public static partial int XTestFakeMotionEvent(nint display, int screen, int x, int y, nuint delay);
    /// <summary>
    /// Buttons 4 and 5 are the vertical wheel.
    /// </summary>
    [LibraryImport(LibXtst)]
    public static partial int XTestFakeButtonEvent(nint display, uint button, int isPress, nuint delay);
    [LibraryImport(LibXtst)]
    public static partial int XTestFakeKeyEvent(nint display, uint keycode, int isPress, nuint delay);
    /// <summary>
    /// Returns 0 when the keysym is not mapped to any keycode.
    /// </summary>
    [LibraryImport(LibX11)]
    public static partial byte XKeysymToKeycode(nint display, nuint keysym);
    /// <summary>
    /// XTest requests stay in the output buffer until flushed.
    /// </summary>
    [LibraryImport(LibX11)]
    public static partial int XFlush(nint display);
    /// <summary>
    /// keys32 must hold 32 bytes, one bit per keycode from 0 to 255.
    /// </summary>
    [LibraryImport(LibX11)]
    public static unsafe partial int XQueryKeymap(nint display, byte* keys32);
    /// <summary>
    /// Returns 0 when the pointer is on a different screen from window.
    /// </summary>
    [LibraryImport(LibX11)]
    public static unsafe partial int XQueryPointer(nint display, nuint window, out nuint root,
        out nuint child, out int rootX, out int rootY, out int winX, out int winY, out uint mask);

    // ----- live screenshot: XShm + XGetImage -----

    [DllImport(LibXext)] public static extern unsafe int XShmAttach(nint display, XShmSegmentInfo* info);
    [DllImport(LibXext)] public static extern unsafe int XShmDetach(nint display, XShmSegmentInfo* info);
    /// <summary>
    /// info's shmid and shmaddr must be filled and attached before the image is read into.
    /// </summary>
    [DllImport(LibXext)] public static extern unsafe XImage* XShmCreateImage(nint display, nint visual,
        uint depth, int format, nint data, XShmSegmentInfo* info, uint width, uint height);
    [DllImport(LibXext)] public static extern unsafe int XShmGetImage(nint display, nuint drawable, XImage* image,
        int x, int y, nuint planeMask);
    [DllImport(LibXext)] public static extern int XShmQueryExtension(nint display);
    [DllImport(LibX11)] public static extern unsafe XImage* XGetImage(nint display, nuint drawable, int x, int y,
        uint width, uint height, nuint planeMask, int format);

    // ----- SysV shared memory (XShmSegmentInfo backing) -----

    public const int IPC_PRIVATE = 0;
    /// <summary>
    /// Linux octal values: IPC_CREAT is 01000 (512), and mode 0600 is 384.
    /// </summary>
    public const int IPC_CREAT = 0x200;
    public const int IPC_RMID = 0;
    public const int ShmMode0600 = 0x180;

    [LibraryImport(LibC, SetLastError = true)]
    public static partial int shmget(int key, nuint size, int flags);
    /// <summary>
    /// Failure returns (void*)-1, not 0.
    /// </summary>
    [LibraryImport(LibC, SetLastError = true)]
    public static partial nint shmat(int shmid, nint addr, int flags);
    [LibraryImport(LibC, SetLastError = true)]
    public static partial int shmdt(nint addr);
    /// <summary>
    /// IPC_RMID frees the segment only after the last attachment is detached.
    /// </summary>
    [LibraryImport(LibC, SetLastError = true)]
    public static partial int shmctl(int shmid, int cmd, nint buf);

    // ----- helpers -----

    /// <summary>X11 AllPlanes: (unsigned long)(~0), the full native word,
    /// used as the plane-mask argument of XGetImage / XShmGetImage.</summary>
    public static readonly nuint AllPlanes = nuint.MaxValue;

    public const int ZPixmap = 2;
    public const int LSBFirst = 0;

    /// <summary>
    /// Does not free p.
    /// </summary>
    public static string? Utf8(nint p) => p == 0 ? null : Marshal.PtrToStringUTF8(p);

    /// <summary>
    /// Xlib's XDestroyImage is a macro: the image frees itself through its own function table.
    /// </summary>
    public static void DestroyImage(XImage* image) => image->destroy_image(image);
}
