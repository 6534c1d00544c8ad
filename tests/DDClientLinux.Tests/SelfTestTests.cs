using System.Drawing;
using PriviRen.RC.DDClientLinux.Capture;
using PriviRen.RC.DDClientLinux.SelfTest;
using PriviRen.RC.Frame;
using SkiaSharp;

namespace DDClientLinux.Tests;

/// <summary>The self-test modes and the command line, run as a user runs them, and the rules they rest on.</summary>
public class SelfTestTests
{
    [Fact]
    public void CaptureSelfTestPassesAndItsPictureShowsTheDisplay()
    {
        // A fresh name in the temp folder for each run, removed in the finally even when an assert
        // fails.
        var png = Path.Combine(Path.GetTempPath(), $"shot-{Guid.NewGuid():N}.png");
        try
        {
            Display.Paint("#3366cc");
            var (code, output) = Exe.Run("--selftest-capture", png);
            Assert.True(code == 0, output);
            Assert.Contains("VERDICT: PASS", output);
            Assert.Contains("monitors   1", output);
            Assert.Contains("cursor     ", output);

            using var shot = SKBitmap.Decode(png);
            Assert.Equal(new SKSizeI(1280, 800), shot.Info.Size);
            // PNG is lossless, so the centre pixel of the 1280x800 shot must match the painted
            // colour exactly.
            Assert.Equal(new SKColor(0x33, 0x66, 0xcc), shot.GetPixel(640, 400));
        }
        finally { File.Delete(png); }
    }

    [Fact]
    public void InputSelfTestPasses()
    {
        var (code, output) = Exe.Run("--selftest-input");
        Assert.True(code == 0, output);
        Assert.Contains("VERDICT: PASS", output);
    }

    [Fact]
    public void CommandLineModes()
    {
        var (agent, agentOut) = Exe.Run("--agent");
        Assert.Equal(0, agent);
        Assert.Contains("sudo bash install.sh", agentOut);

        var (bogus, bogusOut) = Exe.Run("--bogus");
        Assert.Equal(2, bogus);
        Assert.Contains("Usage:", bogusOut);

        var noDisplay = Exe.Info("--selftest-capture", Path.Combine(Path.GetTempPath(), "never.png"));
        // This changes only the child's environment; the test process keeps its own DISPLAY.
        noDisplay.Environment.Remove("DISPLAY");
        var (code, output) = Exe.Run(noDisplay);
        Assert.Equal(1, code);
        Assert.Contains("FAIL  DISPLAY is not set", output);
    }

    [Fact]
    public void OnlyTightBgrxIsTakenAndPadBytesAreForcedOpaque()
    {
        // A null refusal means the layout is taken: depth 24 or 32 in 32-bit pixels, least
        // significant byte first, red in the high mask.
        Assert.Null(X11PixelLayout.Refusal(24, 32, 0, 0xFF0000, 0xFF00, 0xFF));
        Assert.Null(X11PixelLayout.Refusal(32, 32, 0, 0xFF0000, 0xFF00, 0xFF));
        Assert.Contains("16 bits deep", X11PixelLayout.Refusal(16, 16, 0, 0xF800, 0x7E0, 0x1F));
        Assert.Contains("24 bits a pixel", X11PixelLayout.Refusal(24, 24, 0, 0xFF0000, 0xFF00, 0xFF));
        Assert.Contains("most significant byte first", X11PixelLayout.Refusal(24, 32, 1, 0xFF0000, 0xFF00, 0xFF));
        Assert.Contains("red 0xFF", X11PixelLayout.Refusal(24, 32, 0, 0xFF, 0xFF00, 0xFF0000));

        // Two rows of two pixels, each source row padded to 12 bytes; three pad bytes are not 0xFF.
        byte[] src =
        [
            1, 2, 3, 0x00, 4, 5, 6, 0xFF, 9, 9, 9, 9,
            7, 8, 9, 0x10, 10, 11, 12, 0x80, 9, 9, 9, 9,
        ];
        var dst = new byte[16];
        // The return is the count of pad bytes that were not already 0xFF: 0x00, 0x10 and 0x80
        // make 3. Each 12-byte source row becomes 8 bytes, and its last four bytes are dropped.
        Assert.Equal(3, X11PixelLayout.CopyNormalisingPad(src, 12, dst, 2, 2));
        Assert.Equal(new byte[] { 1, 2, 3, 0xFF, 4, 5, 6, 0xFF, 7, 8, 9, 0xFF, 10, 11, 12, 0xFF }, dst);
    }

    [Fact]
    public void EncoderSendsAKeyFirstThenOnlyWhatChangedSinceTheLastCommit()
    {
        var settings = new TileSettings();
        var enc = new TileFrameEncoder(_ => { }, new SkiaJpegCompressor(), settings);
        var pixels = new byte[256 * 256 * 4];
        var frame = new FrameBuffer(pixels, 256, 256);

        var first = enc.Encode(frame, settings);
        Assert.True(first.IsKey);
        Assert.Equal(settings.TileColumns * settings.TileRows, first.TilesWritten);
        enc.Commit();
        // After a commit, an unchanged frame has no body, so nothing would go out.
        Assert.Null(enc.Encode(frame, settings).Body);
        enc.Commit();

        // One pixel changes: one tile goes out, and until a commit says it arrived it goes out again.
        pixels[(100 * 256 + 100) * 4] = 0xFF;
        Assert.Equal(1, enc.Encode(frame, settings).TilesWritten);
        // Without a commit in between, the same tile is sent again.
        Assert.Equal(1, enc.Encode(frame, settings).TilesWritten);
        enc.Commit();
        Assert.Null(enc.Encode(frame, settings).Body);

        // A new quality ceiling is taken up at once and forces a keyframe.
        settings.JpegLow = 20; settings.JpegHigh = 50;
        enc.ServiceQualityRangeChange(settings);
        // The quality jumps straight to the new ceiling of 50 rather than stepping towards it.
        Assert.Equal(50, enc.CurrentQuality);
        var key = enc.Encode(frame, settings);
        Assert.True(key.IsKey);
        Assert.NotNull(key.Body);
    }

    [Fact]
    public void PngWriterWritesTheBgrxPixelsAsRgb()
    {
        // Blue, green, red and grey, in B,G,R,X order.
        byte[] bgrx = [255, 0, 0, 0, 0, 255, 0, 0, 0, 0, 255, 0, 40, 80, 120, 0];
        using var ms = new MemoryStream();
        // The X byte is 0 here, yet the pixels decode fully opaque: X is not read as alpha.
        PngWriter.Write(ms, bgrx, 2, 2);
        using var back = SKBitmap.Decode(ms.ToArray());
        Assert.Equal(SKColors.Blue, back.GetPixel(0, 0));
        Assert.Equal(new SKColor(0, 255, 0), back.GetPixel(1, 0));
        Assert.Equal(SKColors.Red, back.GetPixel(0, 1));
        Assert.Equal(new SKColor(120, 80, 40), back.GetPixel(1, 1));
    }
}
