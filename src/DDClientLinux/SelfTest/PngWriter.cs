/*
 * Builds a minimal PNG in one pass: the signature, an IHDR chunk, a single IDAT holding
 * zlib-compressed rows, and an empty IEND. Each row starts with a filter byte of 0 followed by the
 * pixels reordered from B,G,R,X to R,G,B, with the X byte dropped. WriteChunk frames every chunk
 * with a big-endian length and a CRC-32 computed by the nested table-driven Crc32.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace PriviRen.RC.DDClientLinux.SelfTest;

/// <summary>
/// Writes an opaque 8-bit RGB PNG from a BGRX framebuffer, for the
/// self-test's picture of the screen.
/// </summary>
internal static class PngWriter
{
    static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// The BGRX framebuffer is 4 bytes per pixel, stride 4×Width. A buffer
    /// smaller than <paramref name="width"/> × <paramref name="height"/> × 4,
    /// or a size that is not positive, raises an exception up front.
    /// </summary>
    public static void Write(Stream output, ReadOnlySpan<byte> bgrx, int width, int height)
    {
        if (width <= 0 || height <= 0) throw new ArgumentException("an image needs a size");
        // The product is computed as long so the size check itself cannot overflow.
        if (bgrx.Length < (long)width * height * 4) throw new ArgumentException("buffer smaller than the image");

        output.Write(Signature);

        Span<byte> ihdr = stackalloc byte[13];
        BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
        BinaryPrimitives.WriteInt32BigEndian(ihdr[4..], height);
        ihdr[8] = 8;        // bit depth
        ihdr[9] = 2;        // colour type: truecolour
        ihdr[10] = 0;       // compression
        ihdr[11] = 0;       // filter method
        ihdr[12] = 0;       // no interlace
        WriteChunk(output, "IHDR", ihdr);

        using (var z = new MemoryStream())
        {
            // ZLibStream adds the zlib header and Adler-32 trailer that IDAT needs; disposing it
            // before the IDAT write flushes the last block, and leaveOpen keeps z readable.
            using (var d = new ZLibStream(z, CompressionLevel.Fastest, leaveOpen: true))
            {
                // One row buffer is reused for all scanlines; a 4-pixel-wide image gives 13 bytes.
                var row = new byte[1 + width * 3];
                row[0] = 0;  // filter: none
                for (int y = 0; y < height; y++)
                {
                    ReadOnlySpan<byte> src = bgrx.Slice(y * width * 4, width * 4);
                    for (int x = 0, o = 1; x < width; x++, o += 3)
                    {
                        row[o] = src[x * 4 + 2];     // R
                        row[o + 1] = src[x * 4 + 1]; // G
                        row[o + 2] = src[x * 4];     // B
                    }
                    d.Write(row);
                }
            }
            // GetBuffer may return a larger array than was written, so only the first Length bytes
            // are taken.
            WriteChunk(output, "IDAT", z.GetBuffer().AsSpan(0, (int)z.Length));
        }
        WriteChunk(output, "IEND", ReadOnlySpan<byte>.Empty);
    }

    private static void WriteChunk(Stream output, string type, ReadOnlySpan<byte> data)
    {
        Span<byte> len = stackalloc byte[4];
        // The length field counts only the data, not the type or the CRC.
        BinaryPrimitives.WriteInt32BigEndian(len, data.Length);
        output.Write(len);

        Span<byte> tag = stackalloc byte[4];
        Encoding.ASCII.GetBytes(type, tag);
        output.Write(tag);
        output.Write(data);

        // The CRC covers the type and the data but not the length; the len buffer is then reused
        // to write it.
        uint crc = Crc32.Update(Crc32.Start, tag);
        crc = Crc32.Update(crc, data);
        BinaryPrimitives.WriteUInt32BigEndian(len, Crc32.Finish(crc));
        output.Write(len);
    }

    internal static class Crc32
    {
        public const uint Start = 0xffffffffu;

        private static readonly uint[] Table = Build();

        private static uint[] Build()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                // 0xedb88320 is the bit-reversed CRC-32 polynomial, matching the
                // least-significant-bit-first processing.
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                t[i] = c;
            }
            return t;
        }

        public static uint Update(uint crc, ReadOnlySpan<byte> data)
        {
            foreach (byte b in data) crc = Table[(int)(crc ^ b) & 0xff] ^ (crc >> 8);
            return crc;
        }

        /// <summary>
        /// The final XOR with all ones completes the standard CRC-32 that starts from Start.
        /// </summary>
        public static uint Finish(uint crc) => crc ^ Start;
    }
}
