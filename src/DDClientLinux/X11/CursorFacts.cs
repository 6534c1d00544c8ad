namespace PriviRen.RC.DDClientLinux.X11
{
    /// <summary>
    /// What the X server reports about the pointer, via XFixes rather than
    /// XQueryPointer / XTest.
    /// </summary>
    internal readonly record struct CursorFacts(
        int Width, int Height, int HotX, int HotY, int X, int Y,
        string Name, int VisiblePixels, ulong Serial);
}
