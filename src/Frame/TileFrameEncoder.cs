using System.Drawing;
using SkiaSharp;

namespace PriviRen.RC.Frame;

/// <summary>
/// The tile/full frame encoder: dirty-tile hashing, adaptive mode and adaptive
/// quality. This is the *logic* — it produces a compressed body. How/where it
/// is sent stays with the caller.
///
/// NOT THREAD-SAFE — single-consumer: all members run on the one sender thread,
/// except <see cref="RequestKeyframe"/>, which only writes a flag and a reason.
/// The one worker touch is the explicit <see cref="Parallel.For"/> inside
/// HashAndDetectDirty/Compress, which joins before returning.
/// </summary>
internal sealed class TileFrameEncoder
{
    private readonly Action<string> _log;
    private readonly IJpegCompressor _jpeg;

    private const int MaxFullFrameStrips = 8;
    private const int MinStripHeight = 128;

    public TileFrameEncoder(Action<string> log, IJpegCompressor jpeg, TileSettings settings)
    {
        _log = log;
        _jpeg = jpeg;
        _quality = settings.JpegHigh;
        _rangeLow = settings.JpegLow;
        _rangeHigh = settings.JpegHigh;
    }

    // Hash-tile state (a reconnect gets a full keyframe first).
    private ulong[,]? _prevHashes;
    private int _prevCols = -1, _prevRows = -1, _prevW = -1, _prevH = -1;
    private long _lastKeyFrameTicks = long.MinValue; // MonoClock.Ticks; MinValue = the first frame gets a keyframe
    private bool _keyPending = true; // set by RequestKeyframe()
    private string _keyReason = "session start"; // why the pending keyframe was requested (diagnostic only)

    // Adaptive mode: sliding window of per-frame dirty fractions → hysteresis
    // between FULL and TILE with a dwell. FULL sends the whole desktop as strips instead of tiles.
    private readonly Queue<double> _dirtyWindow = new Queue<double>();
    private bool _full;
    private int _framesInMode;
    private int _immediateFlipStreak;
    // Hash computed this frame, committed only on send success (keyframe discipline).
    private ulong[,]? _pendingHashes;

    // Adaptive quality: step down on cost/wire pressure, step up on
    // cheap frames with a 2s dwell.
    private int _quality;
    private long _lastQualityChangeTicks;
    private string _adaptDirection = "HOLD";

    // Diagnostics readout
    public string SubMode => _full ? "FULL" : "TILE";
    public string AdaptDirection => _adaptDirection;
    public int CurrentQuality => _quality;

    // The encoder's effective floor/ceiling, tracked so a LIVE Settings
    // quality-range change reaches it.
    private int _rangeLow, _rangeHigh;

    /// <summary>
    /// Marks the next frame as a keyframe (every tile dirty), e.g. for a new
    /// consumer that needs a complete first frame.
    /// </summary>
    public void RequestKeyframe(string why)
    {
        _keyPending = true;
        _keyReason = why;
    }

    /// <summary>
    /// Quality range changed from Settings: follow it LIVE (snap the JPG
    /// quality into the new range, invalidate the baseline, force a key).
    /// </summary>
    public void ServiceQualityRangeChange(TileSettings st)
    {
        int newLow = st.JpegLow, newHigh = st.JpegHigh;
        if (newLow == _rangeLow && newHigh == _rangeHigh)
            return;
        // A changed ceiling always snaps quality to the new ceiling; otherwise the current quality
        // is clamped into the new range. Example: quality 55, range 40..80 becomes 60..80, so
        // quality becomes 60. If the clamp leaves quality unchanged, only the range is stored,
        // with no reset and no keyframe.
        int newQ = newHigh != _rangeHigh ? newHigh : Math.Min(newHigh, Math.Max(newLow, _quality));
        _rangeLow = newLow;
        _rangeHigh = newHigh;
        if (newQ != _quality)
        {
            SetQuality(newQ);
            ResetBaseline();
            RequestKeyframe("quality range changed");
            _log($"[ADAPT] quality range live — JPG quality snapped to {_quality} (range {newLow}..{newHigh}); keyframe forced.");
        }
    }

    /// <summary>
    /// Adaptive quality. cost = (encode + send ms) / the frame budget; wire
    /// pressure = send time above half the budget. Step down one notch under
    /// pressure (cost above the profile's drop threshold or wire pressure), step
    /// up one notch when cheap (cost below the raise threshold), hold in between.
    /// </summary>
    public void ServiceAdaptiveQuality(double avgEncodeMs, double avgSendMs, int framesLastSecond, TileSettings st)
    {
        // 2s dwell: a step changes JPG bytes/frame, which changes the wire cost
        // itself — never step faster than the next stats window can measure.
        if (MonoClock.Ticks - _lastQualityChangeTicks < 2000L * 10000L || framesLastSecond <= 0)
            return;
        int budget = st.FrameBudgetMs;
        // Cost is a fraction of the frame budget. Example: 10 ms encode plus 8 ms send against a
        // 33 ms budget gives about 0.55. Math.Max keeps a zero budget from dividing by zero.
        double cost = (avgEncodeMs + avgSendMs) / Math.Max(1, budget);
        // Example: a 20 ms send against a 33 ms budget is above 16.5 ms, so it is pressure even
        // when the total cost is under the drop threshold.
        bool wirePressure = avgSendMs > budget * 0.5;
        var (dropCost, raiseCost) = QualityPolicy.Thresholds(st.Profile);
        if ((wirePressure || cost > dropCost) && _quality > st.JpegLow)
        {
            // Steps are always one notch and never go below the profile's JpegLow, so a large
            // overload still takes several 2 s dwells to work off.
            SetQuality(Math.Max(st.JpegLow, _quality - 1));
            _adaptDirection = "DOWN";
            _log($"[ADAPT] {(wirePressure ? $"WIRE-PRESS snd={avgSendMs:F1}ms" : $"cost={cost:F2} > {dropCost:F2}")} — dropping JPG quality to {_quality}.");
        }
        else if (!wirePressure && cost < raiseCost && _quality < st.JpegHigh)
        {
            SetQuality(Math.Min(st.JpegHigh, _quality + 1));
            _adaptDirection = "UP";
            _log($"[ADAPT] cost={cost:F2} < {raiseCost:F2} — raising JPG quality to {_quality}.");
        }
        else
            _adaptDirection = "HOLD";
    }

    private void SetQuality(int q)
    {
        _quality = q;
        _lastQualityChangeTicks = MonoClock.Ticks;
    }

    /// <summary>
    /// Adaptive tile/full state machine: per-frame dirty estimate into a
    /// sliding window → hysteresis flip with dwell.
    /// </summary>
    private void ServiceSubmode(int dirtyCount, int totalTiles, TileSettings st)
    {
        // With no tiles (frame smaller than the grid), the fraction is 0, which pushes the window
        // toward TILE.
        double frac = totalTiles > 0 ? (double)dirtyCount / totalTiles : 0;
        _dirtyWindow.Enqueue(frac);
        while (_dirtyWindow.Count > st.AdaptiveWindow) _dirtyWindow.Dequeue();
        // A frame at or above the immediate-flip fraction counts toward an
        // immediate flip; two in a row go to FULL without waiting for the
        // window to fill. One isolated heavy frame does not.
        bool immediateFlip = st.AdaptiveEnabled && !_full && frac >= st.ImmediateFlip;
        // The streak only builds while in TILE. Any lighter frame resets it at the else branch.
        // The mode counter restarts at 0 and is bumped to 1 below on this same frame.
        if (immediateFlip) { if (++_immediateFlipStreak >= 2) { _full = true; _framesInMode = 0; _immediateFlipStreak = 0; _log($"[ADAPT-MODE] tile→full IMMEDIATE ({frac:P0} dirty x2+ consecutive)"); } }
        else
        {
            _immediateFlipStreak = 0;
            // Averaging waits for a full window and for the dwell, so a flip cannot be followed by
            // another flip within AdaptiveDwell frames.
            if (st.AdaptiveEnabled && _dirtyWindow.Count >= st.AdaptiveWindow && _framesInMode >= st.AdaptiveDwell)
            {
                double sum = 0;
                foreach (double x in _dirtyWindow) sum += x;
                double avg = sum / _dirtyWindow.Count;
                // Full and tile thresholds form the hysteresis band. The window is not cleared on
                // a flip, so the frames that caused it still count toward the next decision.
                if (!_full && avg >= st.FullThreshold) { _full = true; _framesInMode = 0; _log($"[ADAPT-MODE] tile→full ({avg:P0} dirty avg over {_dirtyWindow.Count} frames)"); }
                else if (_full && avg <= st.TileThreshold) { _full = false; _framesInMode = 0; _log($"[ADAPT-MODE] full→tile ({avg:P0} dirty avg over {_dirtyWindow.Count} frames)"); }
            }
        }
        // Counts every frame, including the one that flipped the mode.
        _framesInMode++;
    }

    /// <summary>
    /// Resets the hash baseline so the next tile body is a full keyframe.
    /// </summary>
    public void ResetBaseline() { _prevHashes = null; _prevCols = _prevRows = -1; _prevW = _prevH = -1; _pendingHashes = null; }

    /// <summary>
    /// Keyframe discipline: the newly-hashed baseline becomes the encoder's
    /// only after a successful send.
    /// </summary>
    public void Commit()
    {
        // Without a Commit, the old hashes stay as the baseline, so tiles lost in a failed send
        // differ again next frame and are resent.
        if (_pendingHashes is not null)
        {
            _prevHashes = _pendingHashes;
            _pendingHashes = null;
        }
    }

    /// <summary>
    /// One frame's encode: hash → dirty detect → service submode → full/tile
    /// branch. Returns the compressed body + the rect count + whether it is a
    /// keyframe. Nothing is written to the socket here; the caller writes iff the
    /// body is non-null.
    /// </summary>
    public TileFrame Encode(FrameBuffer frame, TileSettings st)
    {
        _pendingHashes = null; // anything cached BEFORE this frame belongs to a dead frame
        var rects = HashAndDetectDirty(frame, _keyPending, st, out int total, out bool isKey, out _pendingHashes);
        // The request is only consumed when the frame really was a keyframe. A frame too small for
        // the grid reports isKey false, so the request carries over.
        if (isKey) _keyPending = false;
        ServiceSubmode(rects.Count, total, st);
        // FULL always yields a body, even with zero dirty tiles. The rect count is strips plus
        // listed dirty tiles.
        if (_full)
            return new TileFrame(FullFrameBody(frame, rects, out int rectsWritten), rectsWritten, isKey);
        // In TILE mode with nothing changed, the body is null and nothing is sent, but isKey is
        // still reported.
        if (rects.Count > 0)
            return new TileFrame(TileBody(frame, rects), rects.Count, isKey);
        return new TileFrame(null, 0, isKey);
    }

    /// <summary>
    /// Tile-hash: split into a grid, hash each tile's pixels, send only the
    /// tiles that changed. A forced keyframe (requested, grid change, or the
    /// keyframe interval) marks every tile dirty, so the body IS a complete
    /// frame. Returns the dirty tile rects (empty = nothing changed).
    /// </summary>
    private List<Rectangle> HashAndDetectDirty(FrameBuffer f, bool forceKey, TileSettings st, out int totalTiles, out bool isKey, out ulong[,] newHashesOut)
    {
        // Grid settings below 1 are treated as 1.
        int cols = Math.Max(1, st.TileColumns), rows = Math.Max(1, st.TileRows);
        // The last column and row absorb the remainder. Example: width 1000 with 3 columns gives
        // tiles 333, 333 and 334 wide.
        int baseW = f.Width / cols, baseH = f.Height / rows;
        totalTiles = cols * rows;
        isKey = false;
        newHashesOut = null!;
        var dirty = new List<Rectangle>();
        // Returns before touching the baseline or the keyframe timer. totalTiles is still set for
        // the dirty fraction.
        if (baseW < 1 || baseH < 1) return dirty;
        bool callerKey = forceKey;

        // Frame size is part of the grid key, so a resolution change with the same grid still
        // forces a keyframe.
        bool gridChanged = _prevHashes is null || _prevCols != cols || _prevRows != rows || _prevW != f.Width || _prevH != f.Height;
        if (gridChanged)
        {
            // The zeroed array is installed immediately. That is harmless because forceKey marks
            // every tile dirty regardless of its contents.
            _prevHashes = new ulong[rows, cols];
            _prevCols = cols; _prevRows = rows; _prevW = f.Width; _prevH = f.Height;
            forceKey = true; // no comparison baseline → keyframe
        }

        long now = MonoClock.Ticks;
        bool intervalKey = false;
        // KeyFrameSeconds is scaled by 10,000,000 ticks per second, so 0 makes every frame a
        // keyframe. The MinValue check comes first because now minus long.MinValue would overflow.
        if (!forceKey && (_lastKeyFrameTicks == long.MinValue || now - _lastKeyFrameTicks >= st.KeyFrameSeconds * 10_000_000L))
        {
            forceKey = true;
            intervalKey = true;
        }
        // Any keyframe, requested or grid-forced, restarts the interval.
        if (forceKey) _lastKeyFrameTicks = now;
        isKey = forceKey;

        // Rows are hashed in parallel; each row collects its own dirty list,
        // merged in row order afterwards.
        var newHashes = new ulong[rows, cols];
        var prev = _prevHashes!;
        var rowDirty = new List<Rectangle>?[rows];
        // Copied to a local so the workers read a value that cannot change during the loop.
        bool keyLocal = forceKey;
        // Each worker writes only its own row of newHashes and its own rowDirty slot, so no
        // locking is needed. prev is only read.
        Parallel.For(0, rows, row =>
        {
            int y = row * baseH, th = row == rows - 1 ? f.Height - y : baseH;
            List<Rectangle>? local = null;
            for (int col = 0; col < cols; col++)
            {
                int x = col * baseW, tw = col == cols - 1 ? f.Width - x : baseW;
                ulong h = HashTile(f, x, y, tw, th);
                newHashes[row, col] = h;
                if (keyLocal || h != prev[row, col])
                    (local ??= new List<Rectangle>(cols)).Add(new Rectangle(x, y, tw, th));
            }
            rowDirty[row] = local;
        });
        // Merging in row order keeps rects top-to-bottom and left-to-right whatever order the
        // workers finished in. TileBody relies on dirty[i] matching jpegs[i].
        for (int row = 0; row < rows; row++)
            if (rowDirty[row] is { } local) dirty.AddRange(local);

        newHashesOut = newHashes;
        if (forceKey) _log($"[TILE-KEY] tiles={dirty.Count}/{totalTiles} caller={callerKey} grid={gridChanged} interval={intervalKey}" + (callerKey ? " why=" + _keyReason : ""));
        return dirty;
    }

    /// <summary>FNV-1a-style hash over a tile's pixel bytes (width*4 per row),
    /// folding 8 bytes per step with a byte-wise tail.</summary>
    internal static ulong HashTile(FrameBuffer f, int x, int y, int w, int h)
    {
        // FNV-1a 64-bit offset basis and prime. A hash collision hides a change until the next
        // keyframe.
        ulong hash = 14695981039346656037UL;
        // Assumes 4 bytes per pixel. Example: w = 333 gives 1332 bytes, which is 166 words plus a
        // 4-byte tail.
        int bytesPerRow = w * 4;
        int words = bytesPerRow / 8;
        int tail = bytesPerRow - words * 8;
        var span = f.Pixels.AsSpan();
        for (int row = 0; row < h; row++)
        {
            // Each row slice starts at its stride offset and covers only the tile's bytes, so row
            // padding and neighbouring tiles never affect the hash.
            var rs = span.Slice((y + row) * f.Stride + x * 4, bytesPerRow);
            for (int i = 0; i < words; i++)
            {
                hash ^= System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(rs.Slice(i * 8, 8));
                hash *= 1099511628211UL;
            }
            for (int i = 0; i < tail; i++)
            {
                hash ^= rs[words * 8 + i];
                hash *= 1099511628211UL;
            }
        }
        return hash;
    }

    private byte[] TileBody(FrameBuffer f, List<Rectangle> dirty)
    {
        var jpegs = Compress(f, dirty);

        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            // Body layout: width, height and rect count as uint16, then per rect x, y, w, h as
            // uint16, an int32 JPEG length and the JPEG bytes. BinaryWriter writes little-endian.
            bw.Write((ushort)f.Width);
            bw.Write((ushort)f.Height);
            bw.Write((ushort)dirty.Count);
            for (int i = 0; i < dirty.Count; i++)
            {
                var r = dirty[i];
                bw.Write((ushort)r.X); bw.Write((ushort)r.Y); bw.Write((ushort)r.Width); bw.Write((ushort)r.Height);
                bw.Write(jpegs[i].Length); bw.Write(jpegs[i]);
            }
            bw.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>
    /// FULL submode: the whole frame as full-width horizontal strips
    /// (16px-aligned bands, at most MaxFullFrameStrips, at least MinStripHeight
    /// tall, no more than one per core), encoded in parallel and written
    /// top-down so they cover the frame exactly. The dirty tiles follow as
    /// zero-length entries.
    /// </summary>
    private byte[] FullFrameBody(FrameBuffer f, List<Rectangle> dirty, out int written)
    {
        // Strip count is the core count, capped by height / 128 and clamped to 1..8. Example: 8
        // cores and 1080 rows give 8 strips. Any frame under 256 rows gives one strip.
        int strips = Math.Clamp(Math.Min(Environment.ProcessorCount, f.Height / MinStripHeight), 1, MaxFullFrameStrips);
        List<Rectangle> stripRects;
        if (strips <= 1) stripRects = new List<Rectangle> { new Rectangle(0, 0, f.Width, f.Height) }; // single strip
        else
        {
            // Ceiling of height / strips, rounded up to a multiple of 16. Example: 1080 / 8 = 135,
            // so the bands are 144 rows, with seven full bands and a last one of 72.
            int bandH = ((f.Height + strips - 1) / strips + 15) & ~15;
            stripRects = new List<Rectangle>(strips);
            for (int y = 0; y < f.Height; y += bandH)
                stripRects.Add(new Rectangle(0, y, f.Width, Math.Min(bandH, f.Height - y)));
        }
        var stripJpegs = Compress(f, stripRects);

        // Strips come first, so a receiver that paints in order gets the whole frame before the
        // empty dirty entries.
        written = stripRects.Count + dirty.Count;
        using var ms = new MemoryStream();
        using (var bw = new BinaryWriter(ms))
        {
            // Same layout as the tile body, different rect meaning.
            bw.Write((ushort)f.Width);
            bw.Write((ushort)f.Height);
            bw.Write((ushort)written);
            for (int i = 0; i < stripRects.Count; i++)
            {
                var r = stripRects[i];
                bw.Write((ushort)r.X); bw.Write((ushort)r.Y); bw.Write((ushort)r.Width); bw.Write((ushort)r.Height);
                bw.Write(stripJpegs[i].Length); bw.Write(stripJpegs[i]);
            }
            foreach (var r in dirty) // dirty tiles, listed without pixels
            {
                // Clamped to 0..65535 before the uint16 cast, so out-of-range values are written
                // as 0 or 65535.
                bw.Write((ushort)Math.Clamp(r.X, 0, 65535)); bw.Write((ushort)Math.Clamp(r.Y, 0, 65535));
                bw.Write((ushort)Math.Clamp(r.Width, 0, 65535)); bw.Write((ushort)Math.Clamp(r.Height, 0, 65535));
                bw.Write(0); // 0 length = no pixels
            }
            bw.Flush();
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Compress rects to JPEG. Fewer than 3 rects or a single-core host encode
    /// serially; otherwise the rects encode in parallel.
    /// </summary>
    private byte[][] Compress(FrameBuffer f, List<Rectangle> rects)
    {
        var jpegs = new byte[rects.Count][];
        // Every rect of one frame is encoded at the same quality.
        int q = _quality; // snapshot for workers
        // With fewer than 3 rects or one core, a parallel loop costs more than it saves. Both
        // paths fill jpegs by rect index, so the order matches.
        if (rects.Count < 3 || Environment.ProcessorCount < 2)
        {
            for (int i = 0; i < rects.Count; i++) jpegs[i] = _jpeg.Compress(f, rects[i], q);
        }
        else Parallel.For(0, rects.Count, i => jpegs[i] = _jpeg.Compress(f, rects[i], q));
        return jpegs;
    }
}

/// <summary>The Skia JPEG compressor.</summary>
internal sealed class SkiaJpegCompressor : IJpegCompressor
{
    public byte[] Compress(FrameBuffer frame, Rectangle r, int quality)
    {
        // The rect must be non-empty and lie wholly inside the frame, because the pixmap below
        // reads straight from the pinned buffer.
        if (r.X < 0 || r.Y < 0 || r.Right > frame.Width || r.Bottom > frame.Height || r.Width <= 0 || r.Height <= 0)
            throw new ArgumentOutOfRangeException(nameof(r), $"{r} is outside the {frame.Width}x{frame.Height} frame");
        var info = new SKImageInfo(r.Width, r.Height, SKColorType.Bgra8888, SKAlphaType.Opaque);
        // Pin the frame buffer and point a stride-aware pixmap at the rect —
        // no crop, no second copy. The pin is released when the encode returns.
        var pin = System.Runtime.InteropServices.GCHandle.Alloc(frame.Pixels, System.Runtime.InteropServices.GCHandleType.Pinned);
        try
        {
            // Byte offset of the rect's top-left pixel: row times stride plus 4 bytes per pixel.
            nint addr = pin.AddrOfPinnedObject() + r.Y * frame.Stride + r.X * 4;
            // Row bytes are the full frame stride, so the pixmap steps over the rest of each
            // source row.
            using var dest = new SKPixmap(info, addr, frame.Stride);
            var opts = new SKJpegEncoderOptions(
                Math.Clamp(quality, 1, 100),
                SKJpegEncoderDownsample.Downsample420,
                SKJpegEncoderAlphaOption.Ignore);
            using var data = dest.Encode(opts)
                ?? throw new InvalidOperationException($"Skia could not JPEG-encode {r}");
            // Copied out before the pin is freed in finally.
            return data.ToArray();
        }
        finally { pin.Free(); }
    }
}
