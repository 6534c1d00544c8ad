namespace PriviRen.RC.DDClientLinux.Capture;

/// <summary>
/// The one pixel layout the agent takes from the X server, and the copy that makes it tight
/// BGRX. Pure: no X connection, so the rules can be checked on their own.
/// </summary>
internal static class X11PixelLayout
{
    const int LSBFirst = 0;

    /// <summary>
    /// Null for 24 or 32 deep, 32 bits a pixel, LSBFirst with masks 0xFF0000/0xFF00/0xFF — that is
    /// B,G,R,X in memory. Anything else gets a sentence saying what was found instead.
    /// </summary>
    public static string? Refusal(int depth, int bitsPerPixel, int byteOrder, ulong redMask, ulong greenMask, ulong blueMask)
    {
        if (depth != 24 && depth != 32)
            return $"the screen is {depth} bits deep; only 24 or 32 is taken";
        if (bitsPerPixel != 32)
            return $"the screen stores {bitsPerPixel} bits a pixel; only 32 is taken";
        if (byteOrder != LSBFirst)
            return "the screen's pixels are stored most significant byte first; only LSBFirst is taken";
        if (redMask != 0xFF0000 || greenMask != 0xFF00 || blueMask != 0xFF)
            return $"the colour masks are red 0x{redMask:X}, green 0x{greenMask:X}, blue 0x{blueMask:X}; only 0xFF0000/0xFF00/0xFF (B,G,R,X) is taken";
        return null;
    }

    /// <summary>
    /// Copies <paramref name="height"/> rows of <paramref name="width"/> pixels from a source with
    /// its own stride into tight BGRX (stride width×4), sets every pad byte to 0xFF and returns how
    /// many pad bytes were something else before.
    /// </summary>
    public static long CopyNormalisingPad(ReadOnlySpan<byte> src, int srcStride, byte[] dst, int width, int height)
    {
        long notFF = 0;
        int row = width * 4;
        for (int y = 0; y < height; y++)
        {
            var to = dst.AsSpan(y * row, row);
            src.Slice(y * srcStride, row).CopyTo(to);
            for (int i = 3; i < row; i += 4)
            {
                if (to[i] == 0xFF) continue;
                notFF++;
                to[i] = 0xFF;
            }
        }
        return notFF;
    }
}
