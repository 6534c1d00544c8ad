using System.Runtime.InteropServices;

namespace PriviRen.RC.DDClientLinux.X11;

// Xlib's structs as they lie in memory on 64-bit Linux: C long and XID are 8 bytes (nuint),
// pointers are nint. Sequential layout gives the same padding the C compiler does.

/// <summary>Xlib's XImage, with the six function pointers of its <c>f</c> table at the end.</summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct XImage {
  public int width, height;
  public int xoffset;
  public int format;
  public nint data;
  public int byte_order;
  public int bitmap_unit;
  public int bitmap_bit_order;
  public int bitmap_pad;
  public int depth;
  public int bytes_per_line;
  public int bits_per_pixel;
  public nuint red_mask;
  public nuint green_mask;
  public nuint blue_mask;
  public nint obdata;
  public nint create_image;
  public delegate* unmanaged<XImage*, int> destroy_image;
  public nint get_pixel;
  public nint put_pixel;
  public nint sub_image;
  public nint add_pixel;
}

/// <summary>MIT-SHM's segment record: the server's id for it, the SysV id and our mapping.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XShmSegmentInfo {
  public nuint shmseg;
  public int shmid;
  public nint shmaddr;
  public int readOnly;
}

/// <summary>One entry of XRRGetMonitors.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XRRMonitorInfo {
  public nuint name;
  public int primary;
  public int automatic;
  public int noutput;
  public int x, y;
  public int width, height;
  public int mwidth, mheight;
  public nint outputs;
}

/// <summary>XFixesGetCursorImage's answer; pixels are C longs holding ARGB.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XFixesCursorImage {
  public short x, y;
  public ushort width, height;
  public ushort xhot, yhot;
  public nuint cursor_serial;
  public nint pixels;
  public nuint atom;
  public nint name;
}

/// <summary>What Xlib hands the error handler.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct XErrorEvent {
  public int type;
  public nint display;
  public nuint resourceid;
  public nuint serial;
  public byte error_code;
  public byte request_code;
  public byte minor_code;
}
