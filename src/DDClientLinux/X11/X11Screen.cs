using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using PriviRen.RC.DDClientLinux.Capture;
using PriviRen.RC.DDClientLinux.Host;

namespace PriviRen.RC.DDClientLinux.X11
{
    /// <summary>
    /// An open connection to the X server, watching its root window.
    ///
    /// <list type="bullet">
    /// <item><description>
    /// MIT-SHM rather than XGetImage when the server allows it; XGetImage stays
    /// the fallback.
    /// </description></item>
    /// <item><description>
    /// Asks <b>XFixes</b> where the cursor is, rather than <c>XQueryPointer</c>.
    /// </description></item>
    /// </list>
    /// </summary>
    [SupportedOSPlatform("linux")]
    internal sealed class X11Screen : IDisposable
    {
        private nint _display;
        private readonly nuint _root;
        private readonly nint _visual;
        private readonly int _depth;

        private unsafe XShmSegmentInfo* _shm;
        private unsafe XImage* _shmImage;

        public int Width { get; }
        public int Height { get; }
        public int Depth => _depth;
        public string ServerVendor { get; }
        public int ServerRelease { get; }

        /// What reads each frame, so a wrong number is visible rather than silent.
        public unsafe string CapturePath => _shmImage != null ? "MIT-SHM" : "XGetImage";

        private X11Screen(nint display)
        {
            _display = display;
            int screen = X11Native.XDefaultScreen(display);
            _root = X11Native.XRootWindow(display, screen);
            _visual = X11Native.XDefaultVisual(display, screen);
            _depth = X11Native.XDefaultDepth(display, screen);
            Width = X11Native.XDisplayWidth(display, screen);
            Height = X11Native.XDisplayHeight(display, screen);
            ServerVendor = X11Native.Utf8(X11Native.XServerVendor(display)) ?? "(unknown)";
            ServerRelease = X11Native.XVendorRelease(display);
        }

        public static X11Screen Open(out string why) => Open(null, out why);

        /// <summary>
        /// Opens the display the caller reaches <i>now</i>, whatever it has named.
        ///
        /// A null target is today's behaviour — whatever DISPLAY says this process
        /// inherited, which is correct when the daemon is started from the desktop
        /// it serves and wrong when it outlived the user's X server.
        /// </summary>
        public static X11Screen Open(DisplayTarget? target, out string why)
        {
            nint display = X11Connect.Open(target);
            if (display == IntPtr.Zero)
            {
                why = target is null
                    ? "XOpenDisplay failed — no X display reachable with this DISPLAY and XAUTHORITY"
                    : $"XOpenDisplay failed for display {target.Display} with cookie {target.Auth ?? "(none)"}";
                return null!;
            }
            why = null!;
            // The server uid and pid are set after construction, so both stay null when Open is
            // called without a target.
            return new X11Screen(display) { _serverUid = target?.ServerUid, _serverPid = target?.ServerPid };
        }

        private uint? _serverUid;
        private int? _serverPid;

        /// <summary>
        /// The desktop's size, if something changed it.
        ///
        /// Null while the root window still has the size it had when opened, or
        /// when its geometry cannot be read.
        /// </summary>
        public (int Width, int Height)? SizeChange()
        {
            if (X11Native.XGetGeometry(_display, _root, out _, out _, out _,
                    out var nowW, out var nowH, out _, out _) == 0)
                return null;
            // Width and Height are fixed at construction, so after a resize this keeps reporting
            // the new size on every call for as long as this instance lives.
            return (int)nowW != Width || (int)nowH != Height ? ((int)nowW, (int)nowH) : null;
        }

        /// <summary>True once the X server's process is gone.</summary>
        public bool ServerGone => _serverPid is int p && !System.IO.Directory.Exists($"/proc/{p}");

        /// <summary>
        /// MIT-SHM, answered by the server rather than assumed.
        ///
        /// <c>shmat</c> succeeding is not it working: the attach is confirmed by
        /// syncing with the server and checking for any X error it raised.
        /// </summary>
        public unsafe bool TryUseSharedMemory(out string why)
        {
            // A second call reuses the attached segment instead of creating another.
            if (_shmImage != null) { why = null!; return true; }
            if (X11Native.XShmQueryExtension(_display) == 0)
            {
                why = "the X server has no MIT-SHM extension";
                return false;
            }

            // Every failure path below frees this block through FreeShmInfo, leaving _shm null
            // again.
            _shm = (XShmSegmentInfo*)NativeMemory.AllocZeroed((nuint)sizeof(XShmSegmentInfo));
            var image = X11Native.XShmCreateImage(_display, _visual, (uint)_depth, X11Native.ZPixmap,
                IntPtr.Zero, _shm, (uint)Width, (uint)Height);
            if (image == null) { FreeShmInfo(); why = "XShmCreateImage returned nothing"; return false; }

            // nsize is the image's scanline backing store: pitch times height.
            nuint nsize = (nuint)((long)image->bytes_per_line * image->height);
            // With mode 0600 only the segment's owner can use it, which is why an X server running
            // as another user needs the handover below.
            int id = X11Native.shmget(X11Native.IPC_PRIVATE, nsize, X11Native.IPC_CREAT | X11Native.ShmMode0600);
            if (id < 0)
            {
                int err = Marshal.GetLastPInvokeError();
                X11Native.DestroyImage(image);
                FreeShmInfo();
                why = $"shmget for {nsize} bytes failed (errno {err})";
                return false;
            }

            // shmget gives us the segment only at the credentials we ask for.
            // When the X server runs as someone else we cannot choose those up
            // front, so the segment is handed over after it is created.
            string? handoverError = null;
            // The handover is only tried when running as root and the server's user is not root. A
            // failed handover is not fatal here; it is only reported if the attach is refused.
            if (_serverUid is uint owner && owner != 0 && LibC.IsRoot)
                GiveSegmentTo(id, owner, out handoverError);

            nint addr = X11Native.shmat(id, IntPtr.Zero, 0);
            if (addr == (IntPtr)(-1))
            {
                int err = Marshal.GetLastPInvokeError();
                X11Native.shmctl(id, X11Native.IPC_RMID, IntPtr.Zero);
                X11Native.DestroyImage(image);
                FreeShmInfo();
                why = $"shmat failed (errno {err})";
                return false;
            }

            _shm->shmid = id;
            _shm->shmaddr = addr;
            _shm->readOnly = 0;
            image->data = addr;

            // This discards errors left over from earlier requests, so the check below counts only
            // what the attach itself caused.
            X11Errors.Take();
            int attached = X11Native.XShmAttach(_display, _shm);
            // XSync makes the server process the attach now, so any error it raises is already
            // queued when X11Errors.Take reads it. Without it the refusal would surface on some
            // later request.
            X11Native.XSync(_display, 0);
            var (attachError, errorCode, errorRequest) = X11Errors.Take();
            // Marking the segment for removal only after XSync has made the server attach it lets
            // it live on while both sides are attached. The kernel then frees it when the last one
            // detaches, so it cannot outlive this process even if Dispose never runs.
            X11Native.shmctl(id, X11Native.IPC_RMID, IntPtr.Zero);

            if (attached == 0 || attachError > 0)
            {
                X11Native.DestroyImage(image);
                X11Native.shmdt(addr);
                FreeShmInfo();
                why = attachError > 0
                    ? $"the X server refused to share memory (X error {errorCode} on request {errorRequest}) — expected over SSH, or when the X server runs as a different user than this program (it cannot open our private memory)"
                    : "XShmAttach returned false";
                if (handoverError is not null)
                    why += "; handing the memory to the X server's user failed: " + handoverError;
                return false;
            }

            _shmImage = image;
            why = null!;
            return true;
        }

        // shmid_ds begins with ipc_perm, whose uid sits at offset 4.
        const int IPC_SET = 1, IPC_STAT = 2, ShmPermUidOffset = 4, ShmidDsBytes = 256;

        /// <summary>
        /// Transfers the segment's ownership to <paramref name="uid"/> while
        /// keeping it readable and writable by the collector.
        ///
        /// IPC_SET may legitimately change only uid, gid and the perm mode; the
        /// creation credentials and the ipc_perm.seq sequence number are
        /// preserved.
        /// </summary>
        private static unsafe bool GiveSegmentTo(int id, uint uid, out string? why)
        {
            var ds = (nint)NativeMemory.AllocZeroed(ShmidDsBytes);
            try
            {
                if (X11Native.shmctl(id, IPC_STAT, ds) != 0)
                { why = $"IPC_STAT errno {Marshal.GetLastPInvokeError()}"; return false; }
                // Only the uid is changed in the buffer IPC_STAT filled, so IPC_SET writes back
                // the gid and mode exactly as they were read.
                Marshal.WriteInt32(ds, ShmPermUidOffset, (int)uid);
                if (X11Native.shmctl(id, IPC_SET, ds) != 0)
                { why = $"IPC_SET errno {Marshal.GetLastPInvokeError()}"; return false; }
                why = null;
                return true;
            }
            finally { NativeMemory.Free((void*)ds); }
        }

        /// <summary>
        /// Copies the root window into <paramref name="bgrx"/>, which must be at
        /// least <c>Width*Height*4</c> bytes.
        /// </summary>
        /// <param name="padNotFF">
        /// How many padding bytes were not 0xFF, as counted while the copy
        /// normalises them.
        /// </param>
        public unsafe bool Capture(byte[] bgrx, bool useFallback, out long padNotFF, out string why)
        {
            padNotFF = 0;
            // Clearing stale errors first means a failed XGetImage reports the error code of its
            // own request.
            X11Errors.Take();

            bool useShm = _shmImage != null && !useFallback;
            XImage* img;
            if (useShm)
            {
                img = _shmImage;
                if (X11Native.XShmGetImage(_display, _root, img, 0, 0, X11Native.AllPlanes) == 0)
                { why = "XShmGetImage failed"; return false; }
            }
            else
            {
                img = X11Native.XGetImage(_display, _root, 0, 0, (uint)Width, (uint)Height,
                    X11Native.AllPlanes, X11Native.ZPixmap);
                if (img == null)
                {
                    var (_, code, request) = X11Errors.Take();
                    why = $"XGetImage returned nothing (X error {code} on request {request})";
                    return false;
                }
            }

            try
            {
                why = X11PixelLayout.Refusal(img->depth, img->bits_per_pixel, img->byte_order,
                    img->red_mask, img->green_mask, img->blue_mask);
                if (why != null) return false;

                // The image may differ from the size recorded at open, for example after a resize.
                // The copy is bounded by both, so bgrx, sized from Width and Height, is never
                // overrun.
                int copyW = Math.Min(img->width, Width);
                int copyH = Math.Min(img->height, Height);
                var src = new ReadOnlySpan<byte>((void*)img->data, img->bytes_per_line * img->height);
                padNotFF = X11PixelLayout.CopyNormalisingPad(src, img->bytes_per_line, bgrx, copyW, copyH);
                return true;
            }
            finally
            {
                // The shared-memory image is reused for every frame; only the image that XGetImage
                // allocated for this one call is destroyed.
                if (!useShm) X11Native.DestroyImage(img);
            }
        }

        /// <summary>The monitors by their real limits and names, in order they are reported.</summary>
        public unsafe List<MonitorRect>? Monitors(out string why)
        {
            XRRMonitorInfo* infos;
            int n;
            // The 1 asks for active monitors only. A missing libXrandr or a missing 1.5 entry
            // point becomes a reason string instead of an exception.
            try { infos = X11Native.XRRGetMonitors(_display, _root, 1, out n); }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            { why = "XRandR 1.5 is not available (" + e.GetType().Name + ")"; return null; }
            if (infos == null) { why = "XRRGetMonitors returned nothing"; return null; }

            var list = new List<MonitorRect>(n);
            try
            {
                for (int i = 0; i < n; i++)
                {
                    var m = infos[i];
                    var namePtr = X11Native.XGetAtomName(_display, m.name);
                    // A monitor whose atom has no name is labelled by its position in the list.
                    string name = X11Native.Utf8(namePtr) ?? $"monitor {i}";
                    if (namePtr != IntPtr.Zero) X11Native.XFree(namePtr);
                    list.Add(new MonitorRect(name, m.primary != 0, m.x, m.y, m.width, m.height,
                        m.mwidth, m.mheight));
                }
            }
            finally { X11Native.XRRFreeMonitors(infos); }
            why = null!;
            return list;
        }

        /// <summary>Where the server has the cursor, asked of the server.</summary>
        public unsafe CursorFacts? Cursor(out string why)
        {
            try
            {
                if (X11Native.XFixesQueryExtension(_display, out _, out _) == 0)
                { why = "the X server has no XFIXES extension"; return null; }

                // XFixes demands a version handshake before any other request.
                int major = 6, minor = 0;
                X11Native.XFixesQueryVersion(_display, ref major, ref minor);

                var img = X11Native.XFixesGetCursorImage(_display);
                if (img == null) { why = "XFixesGetCursorImage returned nothing"; return null; }
                try
                {
                    int visible = 0;
                    var pixels = (ulong*)img->pixels;
                    int count = img->width * img->height;
                    for (int i = 0; i < count; i++)
                        if ((pixels[i] >> 24 & 0xFF) != 0) visible++;

                    // Cursor names exist only from XFixes 2 onward. The major version read here is
                    // the one the server answered with, not the 6 that was asked for.
                    string? name = major >= 2 ? X11Native.Utf8(img->name) : null;
                    why = null!;
                    return new CursorFacts(img->width, img->height, img->xhot, img->yhot,
                        img->x, img->y, string.IsNullOrEmpty(name) ? null! : name, visible,
                        img->cursor_serial);
                }
                finally { X11Native.XFree((IntPtr)img); }
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            { why = "libXfixes is not available (" + e.GetType().Name + ")"; return null; }
        }

        private unsafe void FreeShmInfo()
        {
            if (_shm != null) { NativeMemory.Free(_shm); _shm = null; }
        }

        /// <summary>
        /// Releases the connection and the shared memory.
        ///
        /// When the X server's process is gone there is no request to make: the
        /// client-side resources are released directly and the connection handle
        /// is abandoned.
        /// </summary>
        public unsafe void Dispose()
        {
            if (_display == IntPtr.Zero) return;

            if (ServerGone)
            {
                if (_shmImage != null)
                {
                    var addr = _shm->shmaddr;
                    X11Native.DestroyImage(_shmImage);
                    X11Native.shmdt(addr);
                    _shmImage = null;
                }
                FreeShmInfo();
                // XCloseDisplay is skipped and the handle is zeroed, so any later Dispose returns
                // at the first check.
                _display = IntPtr.Zero;
                return;
            }

            if (_shmImage != null)
            {
                // Detaching and syncing before shmdt lets the server drop its mapping first. Since
                // the segment is already marked for removal, the last detach frees it.
                X11Native.XShmDetach(_display, _shm);
                X11Native.XSync(_display, 0);
                var addr = _shm->shmaddr;
                X11Native.DestroyImage(_shmImage);
                X11Native.shmdt(addr);
                _shmImage = null;
            }
            FreeShmInfo();
            X11Native.XCloseDisplay(_display);
            _display = IntPtr.Zero;
        }
    }
}
