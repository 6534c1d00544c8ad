using System.Diagnostics;
using System.Drawing;

namespace PriviRen.RC.Frame;

/// <summary>One picture in tight BGRX: 4 bytes a pixel, no row padding.</summary>
internal sealed class FrameBuffer(byte[] pixels, int width, int height)
{
    public byte[] Pixels { get; } = pixels;
    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Stride => Width * 4;
}

/// <summary>Turns one rectangle of a frame into a JPEG.</summary>
internal interface IJpegCompressor
{
    byte[] Compress(FrameBuffer frame, Rectangle r, int quality);
}

/// <summary>One encoded frame: the body to send (null when nothing changed), the rects in it,
/// and whether it is a keyframe.</summary>
internal readonly record struct TileFrame(byte[]? Body, int TilesWritten, bool IsKey);

/// <summary>
/// The live settings one session owns. The session's receive thread changes them while the
/// picture thread reads them; each is a single word, so a reader sees the old or the new value.
/// </summary>
internal sealed class TileSettings
{
    /// <summary>30 fps, a 33 ms frame budget.</summary>
    public int TargetFps { get; set; } = 30;
    public int FrameBudgetMs => 1000 / Math.Max(1, TargetFps);
    public int JpegLow { get; set; } = 40;
    public int JpegHigh { get; set; } = 80;
    /// <summary>Average dirty fraction that flips tile → full, and full → tile.</summary>
    public double FullThreshold { get; set; } = 0.80;
    public double TileThreshold { get; set; } = 0.40;
    /// <summary>A frame at least this dirty counts toward an immediate flip to full.</summary>
    public double ImmediateFlip { get; set; } = 0.90;
    public string Profile { get; set; } = QualityPolicy.Balanced;
    public bool AdaptiveEnabled { get; set; } = true;
    /// <summary>Frames averaged for the mode decision, and frames a mode is kept at least.</summary>
    public int AdaptiveWindow { get; set; } = 10;
    public int AdaptiveDwell { get; set; } = 30;
    public int TileColumns { get; set; } = 8;
    public int TileRows { get; set; } = 8;
    public int KeyFrameSeconds { get; set; } = 10;
}

/// <summary>A monotonic clock in 100 ns ticks; wall-clock changes do not move it.</summary>
internal static class MonoClock
{
    public static long Ticks => (long)(Stopwatch.GetTimestamp() * (10_000_000.0 / Stopwatch.Frequency));
}

/// <summary>When the adaptive quality steps down (cost above dropCost) and up (cost below raiseCost).</summary>
internal static class QualityPolicy
{
    public const string Balanced = "balanced";

    public static (double DropCost, double RaiseCost) Thresholds(string profile) => (0.90, 0.60);
}
