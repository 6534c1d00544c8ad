namespace PriviRen.RC.DDClientLinux.X11
{
    /// <summary>
    /// One monitor from RandR, in the root window's coordinate space.
    /// <para>
    /// X11's root window is one canvas; this is a rectangle on that canvas that
    /// is some number of visible screens jammed together edge to edge. A pixel
    /// at (5000, 300) therefore belongs to whichever monitor covers that point,
    /// and to no one else — which is the whole reason this type exists.
    /// </para>
    /// </summary>
    internal readonly record struct MonitorRect(
        string Name, bool Primary, int X, int Y, int Width, int Height, int WidthMm, int HeightMm);
}
