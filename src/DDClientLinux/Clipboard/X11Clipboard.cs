using System.Text;
using PriviRen.RC.DDClientLinux.Host;
using PriviRen.RC.DDClientLinux.X11;
using static PriviRen.RC.DDClientLinux.X11.X11Native;

namespace PriviRen.RC.DDClientLinux.Clipboard;

/// <summary>
/// Text on one X display's CLIPBOARD, both ways. It owns the selection after SetText and
/// hands the text to whoever asks; when another client takes the selection, it fetches the
/// new text and reports it. Its own display connection, hidden window and thread: Xlib
/// connections must stay on one thread, so SetText and Dispose only leave a note and wake it.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal sealed unsafe class X11Clipboard : IDisposable
{
    // Event types and masks from X.h and Xfixes.h.
    const int PropertyNotify = 28, SelectionRequest = 30, SelectionNotify = 31;
    const int PropertyDelete = 1;
    const nint PropertyChangeMask = 1 << 22;
    const nuint SetSelectionOwnerNotifyMask = 1;
    const nuint XA_ATOM = 4, XA_STRING = 31;
    const int PropModeReplace = 0;
    // A transfer in pieces whose requestor stops reading is dropped after this long.
    static readonly TimeSpan IncrIdle = TimeSpan.FromSeconds(10);

    readonly Action<string> _log;
    readonly DisplayTarget? _target;
    readonly Action<string?> _onCopied;
    readonly Thread _thread;
    readonly ManualResetEventSlim _settled = new();
    readonly object _gate = new();
    readonly int _wake;
    volatile bool _up, _stop;
    string? _pending;                       // the latest SetText not yet applied, under _gate

    // Everything below belongs to the clipboard thread.
    nint _d;
    nuint _win, _clipboard, _targets, _utf8, _incr, _inProp;
    int _fixesEvent, _chunk;
    // SetText calls whose own owner-change notice has not come back yet.
    int _ownNotices;
    string _text = "";
    byte[] _utf8Text = [];
    // One fetch at a time: a new owner replaces an unfinished one.
    bool _fetching, _fetchIncr;
    nuint _fetchTime;
    readonly MemoryStream _fetched = new();
    readonly List<Outgoing> _out = new();

    sealed class Outgoing
    {
        public nuint Requestor, Property, Type;
        public byte[] Data = [];
        public int Offset;
        public bool Done;
        public DateTime Last;
    }

    public X11Clipboard(Action<string> log, DisplayTarget? target, Action<string?> onCopied)
    {
        _log = log;
        _target = target;
        _onCopied = onCopied;
        _wake = eventfd(0, EfdFlags);
        _thread = new Thread(Run) { IsBackground = true, Name = "X11Clipboard" };
        _thread.Start();
    }

    /// <summary>
    /// True once the display is open and XFixes watches the selection; false when either
    /// failed or the limit passed first.
    /// </summary>
    public bool WaitUntilUp(TimeSpan limit) => _settled.Wait(limit) && _up;

    /// <summary>Puts the text on the clipboard; this clipboard's own callback does not hear it.</summary>
    public void SetText(string text)
    {
        lock (_gate) _pending = text;
        Wake();
    }

    public void Dispose()
    {
        if (_stop) return;
        _stop = true;
        Wake();
        // The thread closes the display itself. A thread stuck in Xlib after the server died
        // is left behind (it is a background thread), and so is the eventfd it polls.
        if (_thread.Join(TimeSpan.FromSeconds(2)) && _wake >= 0) close(_wake);
    }

    void Wake()
    {
        ulong one = 1;
        if (_wake >= 0) write(_wake, &one, 8);
    }

    void Run()
    {
        string where = _target?.Display ?? Environment.GetEnvironmentVariable("DISPLAY") ?? "(no DISPLAY)";
        try
        {
            if (!Open(where)) return;
            _up = true;
            _settled.Set();
            _log($"[CLIP] Watching the clipboard on display {where}.");
            Loop();
        }
        catch (Exception ex) { _log("[CLIP] stopped: " + ex.GetType().Name + ": " + ex.Message); }
        finally
        {
            _settled.Set();
            if (_d != 0) XCloseDisplay(_d);
            _d = 0;
        }
    }

    bool Open(string where)
    {
        if (_wake < 0) { _log("[CLIP] Could not make the clipboard's wake-up descriptor."); return false; }
        _d = X11Connect.Open(_target);
        if (_d == 0) { _log($"[CLIP] Could not open display {where} for the clipboard."); return false; }
        int major = 5, minor = 0;
        if (XFixesQueryExtension(_d, out _fixesEvent, out _) == 0 || XFixesQueryVersion(_d, ref major, ref minor) == 0)
        {
            _log($"[CLIP] Display {where} has no XFixes, so copies there cannot be seen.");
            return false;
        }
        _win = XCreateSimpleWindow(_d, XRootWindow(_d, XDefaultScreen(_d)), 0, 0, 1, 1, 0, 0, 0);
        XSelectInput(_d, _win, PropertyChangeMask);
        _clipboard = XInternAtom(_d, "CLIPBOARD", 0);
        _targets = XInternAtom(_d, "TARGETS", 0);
        _utf8 = XInternAtom(_d, "UTF8_STRING", 0);
        _incr = XInternAtom(_d, "INCR", 0);
        _inProp = XInternAtom(_d, "CLIP_TEXT_IN", 0);
        XFixesSelectSelectionInput(_d, _win, _clipboard, SetSelectionOwnerNotifyMask);
        // At most 256 KB a property, as common toolkits do, less room for the request's header;
        // anything bigger goes in INCR pieces.
        long units = XExtendedMaxRequestSize(_d);
        if (units == 0) units = XMaxRequestSize(_d);
        _chunk = (int)Math.Min(units * 4, 262144) - 100;
        XSync(_d, 0);
        return true;
    }

    void Loop()
    {
        var ev = stackalloc byte[XEventBytes];
        var fds = stackalloc PollFd[2];
        fds[0].fd = XConnectionNumber(_d);
        fds[1].fd = _wake;
        while (!_stop)
        {
            string? text;
            lock (_gate) { text = _pending; _pending = null; }
            if (text is not null) Own(text);
            // XPending flushes what was asked above, and reads what has arrived.
            while (!_stop && XPending(_d) > 0)
            {
                XNextEvent(_d, ev);
                Handle(ev);
            }
            _out.RemoveAll(o => o.Done || DateTime.UtcNow - o.Last > IncrIdle);
            // Xlib's queue is empty here, so anything new shows up on its socket.
            fds[0].events = fds[1].events = POLLIN;
            fds[0].revents = fds[1].revents = 0;
            poll(fds, 2, 1000);
            ulong n;
            if (fds[1].revents != 0) read(_wake, &n, 8);
        }
    }

    void Own(string text)
    {
        _text = text;
        _utf8Text = Encoding.UTF8.GetBytes(text);
        _ownNotices++;
        XSetSelectionOwner(_d, _clipboard, _win, 0);
        if (XGetSelectionOwner(_d, _clipboard) != _win) _log("[CLIP] The X server did not give this clipboard the selection.");
    }

    static nuint Word(byte* ev, int offset) => *(nuint*)(ev + offset);

    void Handle(byte* ev)
    {
        int type = *(int*)ev;
        if (type == _fixesEvent)
        {
            // XFixesSelectionNotifyEvent: owner at 48, selection at 56, selection_timestamp at 72.
            nuint owner = Word(ev, 48);
            if (Word(ev, 56) != _clipboard) return;
            // Our own SetText comes back here too; that is the echo, and it is dropped. Another
            // owner followed by a SetText of ours is already replaced, and asking would reach us.
            if (owner == _win) { if (_ownNotices > 0) _ownNotices--; }
            else if (owner != 0 && _ownNotices == 0) Fetch(Word(ev, 72));
        }
        else if (type == SelectionRequest)
            Answer(Word(ev, 40), Word(ev, 48), Word(ev, 56), Word(ev, 64), Word(ev, 72));
        else if (type == SelectionNotify && Word(ev, 32) == _win)
            Received(Word(ev, 56), Word(ev, 64));
        else if (type == PropertyNotify)
        {
            // XPropertyEvent: window at 32, atom at 40, state at 56.
            nuint window = Word(ev, 32), atom = Word(ev, 40);
            bool deleted = *(int*)(ev + 56) == PropertyDelete;
            if (window == _win && atom == _inProp && !deleted && _fetching && _fetchIncr) IncrPiece();
            else if (deleted)
                foreach (var o in _out)
                    if (o.Requestor == window && o.Property == atom && !o.Done) SendPiece(o);
        }
    }

    // ----- giving our text -----

    void Answer(nuint requestor, nuint selection, nuint target, nuint property, nuint time)
    {
        // A requestor from before ICCCM 2 names no property; the target's name is used.
        if (property == 0) property = target;
        bool ok = true;
        if (selection != _clipboard) ok = false;
        else if (target == _targets)
        {
            var list = stackalloc nuint[] { _targets, _utf8, XA_STRING };
            XChangeProperty(_d, requestor, property, XA_ATOM, 32, PropModeReplace, (byte*)list, 3);
        }
        else if (target == _utf8) Give(requestor, property, _utf8, _utf8Text);
        else if (target == XA_STRING) Give(requestor, property, XA_STRING, Encoding.Latin1.GetBytes(_text));
        else ok = false;

        // XSelectionEvent: requestor 32, selection 40, target 48, property 56, time 64.
        var ev = stackalloc byte[XEventBytes];
        new Span<byte>(ev, XEventBytes).Clear();
        *(int*)ev = SelectionNotify;
        *(nuint*)(ev + 32) = requestor;
        *(nuint*)(ev + 40) = selection;
        *(nuint*)(ev + 48) = target;
        *(nuint*)(ev + 56) = ok ? property : 0;
        *(nuint*)(ev + 64) = time;
        XSendEvent(_d, requestor, 0, 0, ev);
    }

    void Give(nuint requestor, nuint property, nuint type, byte[] data)
    {
        if (data.Length <= _chunk)
        {
            fixed (byte* p = data) XChangeProperty(_d, requestor, property, type, 8, PropModeReplace, p, data.Length);
            return;
        }
        // INCR: the size goes first; each time the requestor deletes the property, the next
        // piece follows, and an empty piece ends it.
        XSelectInput(_d, requestor, PropertyChangeMask);
        nint size = data.Length;
        XChangeProperty(_d, requestor, property, _incr, 32, PropModeReplace, (byte*)&size, 1);
        _out.Add(new Outgoing { Requestor = requestor, Property = property, Type = type, Data = data, Last = DateTime.UtcNow });
    }

    void SendPiece(Outgoing o)
    {
        int n = Math.Min(_chunk, o.Data.Length - o.Offset);
        fixed (byte* p = o.Data) XChangeProperty(_d, o.Requestor, o.Property, o.Type, 8, PropModeReplace, p + o.Offset, n);
        o.Offset += n;
        o.Last = DateTime.UtcNow;
        if (n > 0) return;
        o.Done = true;
        // The requestor's window keeps our event mask only while a transfer to it is running.
        if (!_out.Exists(x => x != o && x.Requestor == o.Requestor && !x.Done)) XSelectInput(_d, o.Requestor, 0);
    }

    // ----- taking another client's text -----

    void Fetch(nuint selectionTime)
    {
        // The owner echoes the request's time, which tells its answer from a late one to an
        // earlier owner.
        _fetching = true;
        _fetchIncr = false;
        _fetchTime = selectionTime;
        _fetched.SetLength(0);
        XDeleteProperty(_d, _win, _inProp);
        XConvertSelection(_d, _clipboard, _utf8, _inProp, _win, selectionTime);
    }

    void Received(nuint property, nuint time)
    {
        if (!_fetching || (time != _fetchTime && time != 0)) return;
        if (property == 0)
        {
            _fetching = false;
            _log("[CLIP] The new clipboard owner has no UTF-8 text to give.");
            return;
        }
        var type = ReadAndDelete();
        if (type == 0) { _fetching = false; return; }
        if (type == _incr) { _fetchIncr = true; _fetched.SetLength(0); return; }
        Deliver(type);
    }

    void IncrPiece()
    {
        long before = _fetched.Length;
        var type = ReadAndDelete();
        // No property at all is not the empty piece that ends the transfer.
        if (type != 0 && _fetched.Length == before) Deliver(type);
    }

    /// <summary>Appends our property's bytes to what was fetched, deletes it, and gives its type.</summary>
    nuint ReadAndDelete()
    {
        // The length is in 4-byte units: 256 MB, more than any text this takes.
        if (XGetWindowProperty(_d, _win, _inProp, 0, 1 << 26, 1, 0,
                out var type, out int format, out var items, out _, out var prop) != 0)
            return 0;
        if (prop != null)
        {
            if (format == 8 && type != _incr) _fetched.Write(new ReadOnlySpan<byte>(prop, (int)items));
            XFree((nint)prop);
        }
        return type;
    }

    void Deliver(nuint type)
    {
        _fetching = false;
        var bytes = _fetched.GetBuffer().AsSpan(0, (int)_fetched.Length);
        var text = type == XA_STRING ? Encoding.Latin1.GetString(bytes) : Encoding.UTF8.GetString(bytes);
        _fetched.SetLength(0);
        _onCopied(text);
    }
}
