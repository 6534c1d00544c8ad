using System.Net.Sockets;
using PriviRen.RC.DDClientLinux.Host;

namespace PriviRen.RC.DDClientLinux.Ui;

/// <summary>
/// The process that actually links to PriviRen is not this one — it is the
/// unattended service. This is the UI end of that relationship: it connects to
/// the service over a local socket, receives its state, consent requests and
/// password results, and sends the customer's answers back. When the service is
/// not there it keeps retrying.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("linux")]
internal static class UiClient
{
    /// <summary>
    /// The socket is written by the loop thread and read by UI and send callers, hence volatile.
    /// </summary>
    private static volatile Socket? s_socket;
    private static readonly object s_sendLock = new();

    /// <summary>
    /// State is null before the first "state" message and after every disconnect.
    /// </summary>
    public static volatile UiMessage? State;

    /// <summary>True while connected to the service.</summary>
    public static bool Reachable => s_socket != null;

    public static event Action? Changed;
    public static event Action<Dictionary<string, string>>? ConsentOffered;
    public static event Action? ConsentClosed;
    public static event Action<bool, string>? PasswordResult;

    private static Action<string> s_log = _ => { };

    public static void Start(Action<string> log)
    {
        s_log = log;
        new Thread(Loop) { IsBackground = true, Name = "UiClient" }.Start();
    }

    private static void Loop()
    {
        // This makes the "not running" line log once per outage instead of every 2 s.
        bool gaveUp = false;

        while (true)
        {
            var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            try
            {
                s.Connect(new UnixDomainSocketEndPoint("/run/priviren-rc/ui.sock"));
            }
            catch (SocketException)
            {
                // No service. That does not mean stop trying.
                s.Dispose();
                // Changed fires once per outage so the window can show the service as off.
                if (!gaveUp) { gaveUp = true; s_log("[UI] The IXRORIO Remote service is not running (no socket) — trying every 2 s."); Changed?.Invoke(); }
                Thread.Sleep(2000);
                continue;
            }

            gaveUp = false;
            // The socket is published only after Connect succeeds, so Reachable never reports a
            // half-open socket.
            s_socket = s;
            s_log("[UI] Connected to the IXRORIO Remote service.");

            try
            {
                // The stream does not own the socket; the socket is disposed explicitly below.
                var reader = new UiWire.LineReader(new NetworkStream(s, ownsSocket: false));
                while (true)
                {
                    var line = reader.ReadLine();
                    // Null means the service closed the connection.
                    if (line == null) break;
                    var m = UiWire.Decode(line);
                    // Lines that do not decode are skipped rather than ending the connection.
                    if (m == null) continue;

                    switch (m.T)
                    {
                        case "state":         State = m; Changed?.Invoke(); break;
                        case "consent":       if (m.Fields != null) ConsentOffered?.Invoke(m.Fields); break;
                        case "consent-close": ConsentClosed?.Invoke(); break;
                        case "password-result": PasswordResult?.Invoke(m.Ok == true, m.Reason ?? ""); break;
                    }
                }
            }
            catch (Exception e) { s_log("[UI] service connection: " + e.Message); }

            // These are cleared before Changed fires, so Refresh sees the service as unreachable.
            s_socket = null;
            State = null;
            try { s.Dispose(); } catch { }
            s_log("[UI] The IXRORIO Remote service went away.");

            // Any consent window belongs to the connection that just ended.
            ConsentClosed?.Invoke();
            Changed?.Invoke();
            Thread.Sleep(2000);
        }
    }

    // ---- Sends ------------------------------------------------------------

    public static void SendConsent(string result, bool trust)
        => Send(new UiMessage { T = "consent-answer", Result = result, Trust = trust });

    public static void SendTrustRemove(string companyId)
        => Send(new UiMessage { T = "trust-remove", CompanyId = companyId });

    public static void SendExit() => Send(new UiMessage { T = "exit" });

    public static void SendSetPassword(string password)
        => Send(new UiMessage { T = "set-password", Password = password });

    public static void SendClearPassword() => Send(new UiMessage { T = "clear-password" });

    private static void Send(UiMessage m)
    {
        // The socket is read once into a local, so a disconnect on the loop thread cannot null it
        // between the check and the send.
        var s = s_socket;
        if (s == null) { s_log("[UI] '" + m.T + "' not sent — the service is not running."); return; }

        // The lock keeps two callers' messages from interleaving on the stream.
        lock (s_sendLock)
        {
            try { s.Send(UiWire.Encode(m)); }
            catch (Exception e) { s_log("[UI] '" + m.T + "' not sent: " + e.Message); }
        }
    }
}
