using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using PriviRen.RC.Frame;
using PriviRen.RC.Shared;
using PriviRen.RC.Transport;
using PriviRen.RC.Wire;
using PriviRen.RC.DDClientLinux.Clipboard;
using PriviRen.RC.DDClientLinux.Host;
using PriviRen.RC.DDClientLinux.Input;
using PriviRen.RC.DDClientLinux.Wayland;
using PriviRen.RC.DDClientLinux.X11;
using PriviRen.RC.DDClientLinux.Xfer;
using PriviRen.RC.Direct;

namespace PriviRen.RC.DDClientLinux.Session;

/// <summary>
/// One operator session, on Linux. Single-slot: a second session while this one runs is
/// refused. It connects to the operator's hop, answers its challenge, then sends the screen
/// as tiles and takes the operator's input, clipboard and file-transfer messages, all on
/// that one stream.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed class LinuxSession
{
    static int s_running;                       // single-slot: never two sessions
    static volatile LinuxSession? s_current;

    readonly Action<string> _log;
    volatile NetworkStream? _stream;
    SessionTransport _tx = null!;
    volatile bool _keyframeWanted;   // operator asked for a fresh full frame — next capture
    IInputSink? _input;
    volatile X11Clipboard? _clip;
    volatile LinuxFileTransfers? _files;
    readonly CancellationTokenSource _cts = new();
    readonly HashSet<string> _saidOnce = new();
    readonly TileSettings _st = new();
    // The operator may turn the screen OFF. Input, clipboard and files all keep working
    // with the picture off.
    volatile bool _screenWanted = true;
    volatile string _stats = "FPS=0.0|MBPS=0.00";
    // Which view the operator wants; -1 = not asked yet, and the session opens on the
    // primary monitor. Set by RC_MONITOR_SET|/RC_MONITOR_NEXT, and by the capture once it
    // has chosen. _viewCount means "the whole screen".
    volatile int _viewWanted = -1;
    volatile string _mons = "";              // the customer's real monitors, for MONS=/MONACTIVE=
    /// <summary>What is on the glass as of this capture.</summary>
    volatile int _viewNow;
    volatile int _viewCount;    // monitors to offer beyond the whole screen (0 = nothing to offer)
    /// <summary>Where the shown view starts on the whole screen.</summary>
    volatile int _originX, _originY;

    private LinuxSession(Action<string> log) => _log = log;

    /// <summary>Whether a session is currently live.</summary>
    public static bool IsActive => s_current is not null;

    /// <summary>
    /// Open the connection to the operator, answer its challenge, and run the session until
    /// it ends. Returns false when one is already running.
    /// </summary>
    public static bool TryStart(string host, int port, byte[]? token, Action<string> log)
    {
        // Only one caller can move s_running from 0 to 1. The session thread's finally moves it
        // back, so a new session is possible only once the previous thread is done.
        if (Interlocked.CompareExchange(ref s_running, 1, 0) != 0)
        {
            log("[SESSION] Already in a session — refusing a second one.");
            return false;
        }
        var s = new LinuxSession(log);
        // This is set before the thread starts, so IsActive and StopCurrent see the session at
        // once.
        s_current = s;
        new Thread(() =>
        {
            try { s.Run(host, port, token); }
            catch (Exception ex) { log("[SESSION] ended with " + ex.GetType().Name + ": " + ex.Message); }
            finally { s_current = null; Interlocked.Exchange(ref s_running, 0); }
        }) { IsBackground = true, Name = "LinuxSession" }.Start();
        return true;
    }

    /// <summary>Tell the operator we are going, then end the live session.</summary>
    public static void StopCurrent(string reason)
    {
        // The field is copied to a local because the session thread may clear s_current at any
        // moment.
        var s = s_current; if (s is null) return;
        s._tx?.SendGoodbye("RC_PEER_BYE|" + reason);
        s._cts.Cancel();
        try { s._stream?.Close(); } catch { }
    }

    public static void DropCurrent()   // the server walked away — no goodbye to send
    {
        var s = s_current; if (s is null) return;
        s._cts.Cancel();
        try { s._stream?.Close(); } catch { }
    }

    // ---------------------------------------------------------------------------------

    void Run(string host, int port, byte[]? token)
    {
        // NoDelay stops small command frames from waiting to be coalesced. The send buffer is 1 <<
        // 17 = 131072 bytes.
        using var tcp = new TcpClient { NoDelay = true, SendBufferSize = 1 << 17 };
        tcp.Connect(host, port);
        var stream = tcp.GetStream();
        // A hop token, when there is one, goes first, before anything else.
        if (token is not null) BridgeHop.SendToken(stream, token);
        if (!AnswerChallenge(stream))
        {
            _log("[SESSION] The viewer's challenge failed — ending.");
            return;
        }
        // _stream is published only after the challenge is answered. Until then, StopCurrent has
        // no stream to close and no transport to say goodbye on.
        _stream = stream;
        _tx = new SessionTransport(() => _stream, new object(), _log);
        _files = new LinuxFileTransfers(_log, _tx);
        _log("[SESSION] ✓ Session live — sending the screen.");
        // With LiveDisplay on, the sink is opened lazily by Input() for each screen generation
        // instead.
        _input = LiveDisplay.Enabled ? null : new XTestInjector(_log, null);   // fixed-screen tool

        try
        {
            var picture = new Thread(PictureLoop) { IsBackground = true, Name = "Picture", Priority = ThreadPriority.AboveNormal };
            var heart = new Thread(HeartbeatLoop) { IsBackground = true, Name = "Heartbeat" };
            var clipLoop = new Thread(ClipboardLoop) { IsBackground = true, Name = "Clipboard" };
            picture.Start(); heart.Start(); clipLoop.Start();
            try
            {
                ReceiveLoop(stream);   // <- the operator's commands; returns when the stream dies
            }
            finally
            {
                // The order matters. Cancel first, then clear _stream so the transport's stream
                // getter returns null, then close the socket to unblock any stuck write. Only then
                // join each worker, for at most 3 s each, so up to 9 s in all.
                _cts.Cancel();
                _stream = null;
                try { stream.Close(); } catch { }
                picture.Join(TimeSpan.FromSeconds(3));
                heart.Join(TimeSpan.FromSeconds(3));
                clipLoop.Join(TimeSpan.FromSeconds(3));
            }
        }
        finally
        {
            // Input and file transfers are disposed only after the workers above have been joined
            // or given up on.
            _input?.Dispose();
            _input = null;
            var files = _files;
            _files = null;
            files?.Dispose();
        }
        _log("[SESSION] Session ended.");
    }

    /// <summary>The input path for what is on the glass now.</summary>
    IInputSink? Input()
    {
        if (!LiveDisplay.Enabled) return _input;
        var now = LiveDisplay.Now;
        // _inputGen starts at -1, so the first call always opens a sink. This is reached only from
        // the receive thread, through Handle.
        if (now.Generation == _inputGen) return _input;
        _inputGen = now.Generation;
        var old = _input;
        _input = now.Target is { } t
            ? (t.IsWayland ? OpenWaylandInput(t) : new XTestInjector(_log, t))
            : null;
        if (_input is null) _log($"[INPUT] ⚠ no screen to drive ({now.Why}) — input is dropped until there is one.");
        // The old sink is disposed on its own thread, so a slow dispose does not hold up the input
        // that follows.
        if (old is not null) new Thread(old.Dispose) { IsBackground = true, Name = "InputRetire" }.Start();
        return _input;
    }

    /// <summary>
    /// Borrow (or start) the Wayland helper for this screen and wrap it as the input sink.
    /// </summary>
    IInputSink? OpenWaylandInput(DisplayTarget target)
    {
        var src = WaylandSource.Acquire(target, _log, out var why);
        if (src is null) { _log($"[INPUT] ⚠ cannot start the Wayland helper ({why}) — input is dropped."); return null; }
        return new WaylandInputSink(src);
    }

    // ---------------------------------------------------------------------------------

    /// <summary>Read the viewer's 16-byte challenge and write the answer. Fixed frames, no parser.</summary>
    bool AnswerChallenge(NetworkStream stream)
    {
        try
        {
            // These 5 s limits cover only the challenge. The finally sets -1 (no timeout), so
            // later reads in ReceiveLoop wait indefinitely.
            stream.ReadTimeout = 5000; stream.WriteTimeout = 5000;
            var nonce = new byte[16];
            // A stream that ends before 16 bytes throws here, and the method returns false.
            stream.ReadExactly(nonce);
            stream.Write(LegacyLanAuth.Respond(nonce));
            stream.Flush();
            return true;
        }
        catch (Exception ex) { _log("[SESSION] challenge: " + ex.Message); return false; }
        finally { try { stream.ReadTimeout = -1; stream.WriteTimeout = -1; } catch { } }
    }

    void PictureLoop()
    {
        var ct = _cts.Token;
        long reportedGen = -1;   // the generation whose missing screen was already reported

        while (!ct.IsCancellationRequested)
        {
            if (LiveDisplay.Enabled)
            {
                var now = LiveDisplay.Now;
                if (now.Target is null)
                {
                    // Nothing to show right now. Said once per cause rather than once per retry.
                    if (reportedGen != now.Generation)
                    {
                        reportedGen = now.Generation;
                        _log($"[PICTURE] No screen to send: {now.Why}. Waiting for one.");
                    }
                    _stats = "FPS=0.0|MBPS=0.00|NOSCREEN=" + DisplayChoice.NoScreenCode(now.Session);
                    ct.WaitHandle.WaitOne(500);
                    continue;
                }
                // Every screen change ends the capture below; keep starting until the
                // cancel is asked.
                var again = true;
                var pictureThread = new Thread(() => again = PictureOn(now.Target, now.Generation, ct))
                {
                    IsBackground = true, Name = "Picture " + now.Target.Display, Priority = ThreadPriority.AboveNormal,
                };
                pictureThread.Start();
                // Timed, not blocking, so a change of screen is seen even while the capture
                // is stuck.
                while (!pictureThread.Join(200) && !ct.IsCancellationRequested && LiveDisplay.Now.Generation == now.Generation) { }
                // A capture that does not stop within 3 s more is left behind rather than
                // holding up the whole session.
                if (pictureThread.IsAlive && !pictureThread.Join(3000))
                {
                    _log($"[PICTURE] The capture of {now.Target.Display} did not stop (its X server went away under it) — leaving it behind.");
                    continue;
                }
                // False means PictureOn stopped for good, on cancel or an error that has already
                // ended the session.
                if (!again) return;
                continue;    // a changed screen — show that one
            }
            // With a fixed screen there is no generation to watch. PictureOn is re-entered for as
            // long as it asks to start again.
            while (!ct.IsCancellationRequested && PictureOn(null, 0, ct)) { }
            return;
        }
    }

    /// <summary>What to capture; ends when the screen is gone.</summary>
    IPictureSource? OpenPictureSource(DisplayTarget? target, out string why)
    {
        if (target is not null && target.IsWayland)
        {
            // A Wayland desktop: the pictures come from the helper.
            var src = WaylandSource.Acquire(target, _log, out why);
            if (src is null) return null;
            var wps = new WaylandPictureSource(src);
            // This waits up to 15 s for the helper's first picture. On failure, the wrapper is
            // disposed before null is returned.
            if (!src.WaitForPicture(TimeSpan.FromSeconds(15), out why)) { wps.Dispose(); return null; }
            return wps;
        }

        var screen = X11Screen.Open(target, out why);
        if (screen is null) return null;
        if (!screen.TryUseSharedMemory(out var shmWhy))
            _log($"[PICTURE] plain XGetImage ({shmWhy}).");
        return new X11PictureSource(screen);
    }

    /// <summary>
    /// Send the picture of one screen as tiles until it changes or goes. True means start
    /// again; false means stop.
    /// </summary>
    bool PictureOn(DisplayTarget? target, long generation, CancellationToken ct)
    {
        const int reopenDelayMs = 2000;
        try
        {
            using var screen = OpenPictureSource(target, out var why);
            if (screen is null)
            {
                _log($"[PICTURE] ⚠ cannot open the screen: {why} — no picture{(LiveDisplay.Enabled ? "; trying again in 2 s" : "")}.");
                if (!LiveDisplay.Enabled) return false;  // fixed-screen tool: nothing to wait for
                ct.WaitHandle.WaitOne(reopenDelayMs);
                return true;
            }
            _log($"[PICTURE] {screen.Width}x{screen.Height} on {target?.Display ?? "$DISPLAY"}, capture {screen.CapturePath}.");

            var view = ChooseView(screen, out var vx, out var vy, out var vw, out var vh);
            // _viewNow is written after ChooseView, so RC_MONITOR_NEXT counts from the view
            // actually on the glass.
            _viewNow = view;   // only after ChooseView has measured _viewCount
            _originX = vx; _originY = vy;
            if (_viewCount > 0) _viewWanted = view;   // say which view was chosen, while there are views to choose from
            bool cropped = vw != screen.Width || vh != screen.Height;
            if (cropped) _log($"[PICTURE] Showing {(view == _viewCount ? "the whole screen" : "monitor " + (view + 1))}: {vw}x{vh} at {vx},{vy} of {screen.Width}x{screen.Height}.");
            var settings = _st;
            var enc = new TileFrameEncoder(_log, new SkiaJpegCompressor(), settings);
            // The sizes are multiplied as long so a large screen does not overflow int. For
            // example, 3840x2160 at 4 bytes per pixel is 33,177,600 bytes.
            var src = new byte[screen.Width * (long)screen.Height * 4];         // the whole screen
            // When the view is the whole screen, both names share one buffer. The capture then
            // lands directly in what is encoded, with no copy.
            var viewBuf = cropped ? new byte[vw * (long)vh * 4] : src;  // what is shown
            var viewFrame = new FrameBuffer(viewBuf, vw, vh);
            _stats = Stats(0, 0, enc, 0, 0, 0, 0, 0, vw, vh);
            int frames = 0;
            long bytesInSec = 0, tilesInSec = 0;
            double capMsSum = 0, encMsSum = 0, sndMsSum = 0;
            long secStart = Stopwatch.GetTimestamp();

            while (!ct.IsCancellationRequested)
            {
                // The one watch for "this session should show a different screen".
                if (LiveDisplay.Enabled && LiveDisplay.Now.Generation != generation) { _log("[PICTURE] The screen changed — switching to it."); return true; }
                // -1 ("not asked yet") and anything above _viewCount are ignored here. Only a
                // valid, different view restarts the capture.
                if (_viewCount > 0 && _viewWanted != view && _viewWanted >= 0 && _viewWanted <= _viewCount)
                { _log("[MON] Switching the picture to " + (_viewWanted == _viewCount ? "the whole screen" : "monitor " + (_viewWanted + 1)) + "."); return true; }   // the keeper re-enters PictureOn with _viewWanted now in force
                long t0 = Stopwatch.GetTimestamp();
                if (_screenWanted)
                {
                    // A fresh full frame on the operator's request; a changed quality range
                    // is taken up here too.
                    if (_keyframeWanted) { _keyframeWanted = false; enc.RequestKeyframe("operator asked"); }
                    enc.ServiceQualityRangeChange(settings);
                    if (!screen.Capture(src, out var capErr))
                    {
                        if (!screen.Alive) { _log($"[PICTURE] The screen source ended: {screen.WhyNotAlive} — opening it again."); ct.WaitHandle.WaitOne(reopenDelayMs); return true; }
                        // A changed size is not a failure: start the picture again at the new size.
                        if (screen.SizeChange() is { } newSize) { _log($"[PICTURE] The screen is now {newSize.Width}x{newSize.Height} (was {screen.Width}x{screen.Height}) — starting the picture again at the new size."); return true; }
                        _log($"[PICTURE] ⚠ capture failed: {capErr} — retrying in 1 s.");
                        ct.WaitHandle.WaitOne(1000);
                        continue;
                    }
                    if (cropped)
                    {
                        // The view's own pixels, from the whole screen into the view's buffer.
                        int row = vw * 4;
                        for (int r = 0; r < vh; r++)
                            Buffer.BlockCopy(src, ((vy + r) * screen.Width + vx) * 4, viewBuf, r * row, row);
                    }
                    long t1 = Stopwatch.GetTimestamp();
                    var frame = enc.Encode(viewFrame, settings);
                    long t2 = Stopwatch.GetTimestamp();
                    // The encoder commits only once the frame has really been sent. A frame that
                    // was not sent does not advance what the encoder thinks the operator has.
                    if (frame.Body is { } body && _tx.Send(5, body, body.Length))
                    {
                        enc.Commit();
                        long t3 = Stopwatch.GetTimestamp();
                        // Only a sent frame's times count: the report divides them by the frames sent.
                        frames++; bytesInSec += body.Length; tilesInSec += frame.TilesWritten;
                        capMsSum += Stopwatch.GetElapsedTime(t0, t1).TotalMilliseconds;
                        encMsSum += Stopwatch.GetElapsedTime(t1, t2).TotalMilliseconds;
                        sndMsSum += Stopwatch.GetElapsedTime(t2, t3).TotalMilliseconds;
                    }
                }

                // One second's report, for the heartbeat and the front stats.
                double secs = Stopwatch.GetElapsedTime(secStart).TotalSeconds;
                if (secs >= 1.0)
                {
                    if (screen.SizeChange() is { } newSize) { _log($"[PICTURE] The screen is now {newSize.Width}x{newSize.Height} (was {screen.Width}x{screen.Height}) — starting the picture again at the new size."); return true; }
                    // n is at least 1 so the averages do not divide by zero in a second with no
                    // frames, such as when the screen is off.
                    int n = Math.Max(1, frames);
                    enc.ServiceAdaptiveQuality(encMsSum / n, sndMsSum / n, frames, settings);
                    // Bits per second, in millions. For example, 2,500,000 bytes in 1.0 s gives
                    // 20.00.
                    _stats = Stats(frames / secs, bytesInSec * 8 / secs / 1e6, enc, tilesInSec, bytesInSec,
                        capMsSum / n, encMsSum / n, sndMsSum / n, vw, vh);
                    frames = 0; bytesInSec = 0; tilesInSec = 0;
                    sndMsSum = encMsSum = capMsSum = 0;
                    secStart = Stopwatch.GetTimestamp();
                }

                int frameBudget = settings.FrameBudgetMs;
                // This sleeps only for what is left of the frame budget. With a 33 ms budget and
                // 20 ms spent, it waits 13 ms; over budget, the next frame starts at once.
                int pace = frameBudget - (int)Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
                if (pace > 0) ct.WaitHandle.WaitOne(pace);
            }
            return false;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            _log(SessionTransport.SessionIsOver(ex) ? "[PICTURE] stopped — the session was ending." : "[PICTURE] stopped: " + ex.GetType().Name + ": " + ex.Message);
            EndSession();
            return false;
        }
        catch { return false; }
    }

    /// <summary>
    /// Which view the operator gets: the one asked for, else the monitor the desktop says is
    /// primary — only when the screen really is made of several monitors. Returns the view
    /// index and sets the rectangle it shows and the list it offers. Indices 0..N-1 are the
    /// monitors; index N is the whole screen.
    /// </summary>
    int ChooseView(IPictureSource screen, out int ox, out int oy, out int ow, out int oh)
    {
        ox = 0; oy = 0; ow = screen.Width; oh = screen.Height;
        _viewCount = 0; _mons = "";
        // Only an X display has monitors to name.
        var monitors = (screen as X11PictureSource)?.Screen.Monitors(out _);
        // With one monitor or none, or with a source that is not X11, the result is view 0 on the
        // whole screen, _viewCount 0 and an empty _mons. No monitor choice is then offered.
        if (monitors is null || monitors.Count <= 1) return 0;      // nothing to choose between

        // What the operator last asked for; the desktop's primary when there is no
        // standing preference yet, the first monitor when the primary cannot be found.
        int count = monitors.Count;
        int view = _viewWanted;
        // view == count is a valid choice and means the whole screen.
        if (view < 0 || view > count)
        {
            view = monitors.FindIndex(m => m.Primary);
            if (view < 0) view = 0;
        }
        if (view < count)
        {
            var m = monitors[view];
            int x = Math.Max(0, m.X), y = Math.Max(0, m.Y);
            // The width and height are trimmed to what fits on the screen. For example, on a
            // 3000-wide screen, a monitor at X=1920 that is 1920 wide becomes 1080 wide.
            int w = Math.Min(m.Width, screen.Width - x), h = Math.Min(m.Height, screen.Height - y);
            if (w > 0 && h > 0) { ox = x; oy = y; ow = w; oh = h; }
            else { view = count; }     // a monitor off the visible screen — whole screen rather than nothing
        }

        // index:WxH:number:X:Y for each monitor (":P" on the primary), then the whole screen.
        var mons = new StringBuilder("MONS=");
        for (int i = 0; i < count; i++)
        {
            var m = monitors[i];
            // For example, "0:1920x1080:1:0:0:P," for a primary monitor at the origin.
            mons.Append(i).Append(':').Append(m.Width).Append('x').Append(m.Height).Append(':').Append(i + 1).Append(':').Append(m.X).Append(':').Append(m.Y);
            if (m.Primary) mons.Append(":P");
            mons.Append(',');
        }
        mons.Append(count).Append(':').Append(screen.Width).Append('x').Append(screen.Height).Append(":0:0:0");
        mons.Append("|MONACTIVE=").Append(view);
        // _mons is filled before _viewCount is published, so anything that sees a nonzero count
        // also sees the list.
        _mons = mons.ToString(); _viewCount = count;
        return view;
    }

    string Stats(double fps, double mbps, TileFrameEncoder enc, long tiles, long bytes,
        double capMs, double encMs, double sndMs, int w, int h)
    {
        return $"FPS={fps:F1}|MBPS={mbps:F2}|Q={enc.CurrentQuality}|DIR={enc.AdaptDirection}"
             + $"|CAP=X11|MODE={(_screenWanted ? enc.SubMode : "—")}"   // screen off: no mode
             + "|CODEC=JPEG|USERON=1"
             + $"|TC={tiles}|TZ={bytes}|TCAP={capMs:F1}|TENC={encMs:F1}|TSND={sndMs:F1}"
             + (_mons.Length > 0 ? "|" + _mons : "")
             + $"|SRCRES={w}x{h}"
             + "|SECURE=0"
             + "|NOSCREEN="
             + "|ICAPS=7";
    }

    // ---------------------------------------------------------------------------------
    // The customer's clipboard, kept on the screen being shown.
    // ---------------------------------------------------------------------------------

    void ClipboardLoop()
    {
        var ct = _cts.Token;
        // long.MinValue never matches a generation, so the first pass always sets up a clipboard.
        long clipGen = long.MinValue;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                if (!LiveDisplay.Enabled)
                {
                    if (_clip is null)
                        _clip = new X11Clipboard(_log, null, OnCustomerCopied);
                }
                else
                {
                    var now = LiveDisplay.Now;
                    if (now.Generation != clipGen)
                    {
                        // Every screen change gets a new clipboard; the old one is retired
                        // off this thread.
                        clipGen = now.Generation;
                        var old = _clip; _clip = null;
                        if (old is not null) new Thread(old.Dispose) { IsBackground = true, Name = "ClipRetire" }.Start();
                        if (now.Target is { } wt && wt.IsWayland) Once("wlclip", "[CLIP] Clipboard text is not available on a Wayland desktop yet.");
                        else if (now.Target is not null) _clip = new X11Clipboard(_log, now.Target, OnCustomerCopied);
                    }
                }
                ct.WaitHandle.WaitOne(500);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { _log("[CLIP] stopped: " + ex.GetType().Name + ": " + ex.Message); }
        catch { }
        finally { var c = _clip; _clip = null; c?.Dispose(); }
    }

    /// <summary>
    /// The customer's machine made a copy. Wrap it up and send it, unasked.
    /// </summary>
    void OnCustomerCopied(string? text)
    {
        var frame = ClipText.Encode(text);
        if (frame is null) { Once("clipbig", "[CLIP] A copy that is empty or over 256 KB is not sent."); return; }
        try { _tx.SendCommand(frame); }
        catch (Exception ex) { _log("[CLIP] could not send the customer's copy: " + ex.Message); }
    }

    // ---------------------------------------------------------------------------------

    void HeartbeatLoop()
    {
        var ct = _cts.Token;
        try
        {
            // WaitOne returns true on cancel, which ends the loop. Otherwise the stats go out once
            // a second.
            while (!ct.WaitHandle.WaitOne(1000))
            {
                var b = Encoding.ASCII.GetBytes(_stats);
                _tx.Send(4, b, b.Length);
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { _log(SessionTransport.SessionIsOver(ex) ? "[HEARTBEAT] stopped — the session was ending." : "[HEARTBEAT] stopped: " + ex.Message); EndSession(); }
        catch { }
    }

    void ReceiveLoop(NetworkStream stream)
    {
        var tagBuf = new byte[1];
        var lenBuf = new byte[4];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // A read of 0 means the operator closed its end.
                if (stream.Read(tagBuf, 0, 1) <= 0) { _log("[SESSION] The operator closed the session."); break; }
                var type = tagBuf[0];
                // Only the tag byte is read for type 11; types 9 and 10 carry a 4-byte length, in
                // this machine's byte order, then a body. The length is capped at 1 << 26
                // (67,108,864 bytes) before the buffer is allocated. Type 10 goes to file
                // transfers and type 9 is an ASCII command.
                if (type != 11) { if (type != 9 && type != 10) { _log($"[SESSION] ⚠ unexpected packet type {type} — ending the session."); break; } stream.ReadExactly(lenBuf); int bodyLen = BitConverter.ToInt32(lenBuf, 0); if (bodyLen < 0 || bodyLen > 1 << 26) { _log($"[SESSION] ⚠ packet length {bodyLen} — ending."); break; } var body = new byte[bodyLen]; stream.ReadExactly(body);
                    if (type == 10) _files?.PushInbound(body); else Handle(Encoding.ASCII.GetString(body));
                }
            }
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested) { _log(SessionTransport.SessionIsOver(ex) || ex is EndOfStreamException ? "[SESSION] The connection closed." : "[SESSION] receive: " + ex.GetType().Name + ": " + ex.Message); }
        catch { }
    }

    void Handle(string cmd)
    {
        // Anything without the RC_ prefix is taken as an input message.
        if (!cmd.StartsWith("RC_", StringComparison.Ordinal))
        {
            // An input message, for the display the picture is coming from now.
            var inp = Input();
            // Message coordinates are in the view's own space; the injector adds where
            // the view starts on the whole screen.
            if (inp is XTestInjector xtest) xtest.SetOrigin(_originX, _originY);
            inp?.Post(cmd);
            return;
        }
        if (cmd.StartsWith("RC_PING|", StringComparison.Ordinal))
        {
            // 8 is the length of "RC_PING|"; the rest is echoed back unchanged.
            _tx.SendCommand("RC_PONG|" + cmd.Substring(8));
            return;
        }
        if (cmd.StartsWith("RC_CAPS|", StringComparison.Ordinal))
        {
            SessionCaps.TryParse(cmd, out var caps);
            DirectChannels.NoteOperatorPunch(caps.PunchEndpoint);
            // Each RC_CAPS replaces the answer sender with one bound to this session's transport.
            DirectChannels.PunchAnswerSender = answer => _tx.SendCommand(answer);
            DirectChannels.NoteOperatorOffersMux(caps.Mux);
            _log("[CAPS] Operator declared " + caps.Describe() + ".");
            return;
        }

        // File-transfer commands are tried before the clipboard and the switch below, so they take
        // precedence.
        if (_files?.TryHandleCommand(cmd) ?? false) return;

        if (cmd.StartsWith("RC_CLIPTEXT|", StringComparison.Ordinal))
        {
            // The operator's copy, for the customer's clipboard.
            var text = ClipText.Decode(cmd, out var why);
            if (text is null) { Once("clipbad", "[CLIP] A copy from the operator was refused: " + why + "."); return; }
            if (_clip is { } c) c.SetText(text);                // placed on THIS screen's clipboard
            else Once("noclip", "[CLIP] The operator's copy was dropped: there is no clipboard on this screen.");
            return;
        }

        switch (cmd.Split('|')[0])
        {
            case "RC_DDR_DISCONNECTING": case "RC_PEER_BYE":
                _log("[SESSION] The operator is disconnecting (" + cmd + ").");
                EndSession();
                break;

            case "RC_SCREEN_WANT_ON":  _screenWanted = true; _keyframeWanted = true; break;   // the next frame is full, not tiles
            case "RC_SCREEN_WANT_OFF": _screenWanted = false; break;

            case "RC_MONITOR_SET":
                if (Arg(cmd, 1) is { } set)
                {
                    // An out-of-range number is ignored by the picture loop, and ChooseView falls
                    // back to the primary monitor.
                    _viewWanted = set;        // a number we exposed in MONS=; clamped at capture
                    _log($"[MON] RC_MONITOR_SET|{set}.");
                }
                break;
            case "RC_MONITOR_NEXT":
                // For example, with 2 monitors, the views are 0, 1 and 2 (the whole screen), and
                // from 2 it goes (2 + 1) % 3 = 0.
                if (_viewCount > 0) _viewWanted = (_viewNow + 1) % (_viewCount + 1);   // the next view, the whole screen last
                break;

            case "RC_TARGET_FPS":
                if (Arg(cmd, 1) is { } fps)
                {
                    _st.TargetFps = Math.Clamp(fps, 5, 60);      // taken up live, every frame
                    _log($"[CMD] RC_TARGET_FPS — {_st.TargetFps} fps.");
                }
                break;
            case "RC_JPEG_RANGE":
                if (Arg(cmd, 1) is { } lo && Arg(cmd, 2) is { } hi)
                {
                    lo = Math.Clamp(lo, 10, 100); hi = Math.Clamp(hi, 10, 100);
                    // Reversed bounds are swapped, so "90|40" becomes 40..90.
                    if (lo > hi) (lo, hi) = (hi, lo);
                    _st.JpegLow = lo; _st.JpegHigh = hi;
                    _log($"[CMD] RC_JPEG_RANGE — JPEG quality {lo}..{hi}.");
                }
                break;
            case "RC_TILE_TRIGGER":
                if (Arg(cmd, 1) is { } pct)
                {
                    // For example, 80 gives full at 0.80 and tile at 0.40. 20 is clamped to 0.30,
                    // and tile becomes max(0.05, -0.10) = 0.05.
                    double full = Math.Clamp(pct / 100.0, 0.30, 0.98);
                    _st.FullThreshold = full;
                    _st.TileThreshold = Math.Max(0.05, full - 0.40);
                    _log($"[CMD] RC_TILE_TRIGGER — tile→full at {full:P0}, full→tile at {_st.TileThreshold:P0}.");
                }
                break;

            // Anything else: said once per command, then ignored.
            default:
                // This is keyed by the command name, so each unknown command is logged only once
                // per session.
                Once(cmd.Split('|')[0], "[SESSION] '" + cmd.Split('|')[0] + "' is not built for Linux yet — ignored.");
                break;
        }
    }

    // ---------------------------------------------------------------------------------

    /// <summary>An RC_ command's nth |-separated argument as an integer, or null.</summary>
    static int? Arg(string cmd, int i)
    {
        var parts = cmd.Split('|');
        // A missing or non-integer argument gives null, and the caller then leaves the setting
        // alone.
        return parts.Length > i && int.TryParse(parts[i], out var v) ? v : null;
    }

    /// <summary>
    /// This ends the session without a goodbye. Closing the stream unblocks the read in
    /// ReceiveLoop.
    /// </summary>
    void EndSession() { _cts.Cancel(); try { _stream?.Close(); } catch { } }
    long _inputGen = -1;
    /// <summary>
    /// The set is checked under the lock, but the line is logged outside it.
    /// </summary>
    void Once(string key, string line) { lock (_saidOnce) { if (!_saidOnce.Add(key)) return; } _log(line); }
    /// <summary>The current stream, or null when there is none.</summary>
    NetworkStream? CurrentStream() => _stream;
}
