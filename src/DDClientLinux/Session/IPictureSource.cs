namespace PriviRen.RC.DDClientLinux.Session;

internal interface IPictureSource : IDisposable
{
    int Width { get; }
    int Height { get; }
    string CapturePath { get; }
    bool Alive { get; }
    string? WhyNotAlive { get; }
    bool Capture(byte[] bgrx, out string why);
    (int Width, int Height)? SizeChange();
}
