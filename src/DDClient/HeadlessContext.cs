using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using PriviRen.RC.DDClientLinux.Host;

namespace DDClient;

/// <summary>
/// The Linux side the shared bridge code calls back into: the state it reads, and
/// every decision about what to answer.
/// </summary>
internal static class HeadlessContext
{
    /// <summary>The broker-chosen temporary code.</summary>
    static volatile string s_tempPw = "";

    /// <summary>
    /// Both stores are built on first use by the Unattended and Trust properties below, not at
    /// startup.
    /// </summary>
    static UnattendedStore? s_unattended;
    static CompanyTrustStore? s_trust;

    internal static volatile bool SessionAcceptedLocally;

    /// <summary>
    /// Raised when the presented code changes, so a UI can show the new digits.
    /// </summary>
    public static event Action<string>? TempCodeChanged;

    /// <summary>The presented share code.</summary>
    public static string TempCode => s_tempPw;
    
    // The log sink, set once from the platform layer at startup.
    static Action<string> s_log = _ => { };

    public static void SetLog(Action<string> log) => s_log = log;
    
    internal static bool GetDirectLaneForHello() => DDMMSConfig.DirectDataLaneCapable;

    internal static (bool has, int len, string set) GetTempPwConfigForHello()
        => (true, 8, "alnum"); // an alphanumeric code of 8
    
    /// <summary>
    /// The store sits in the parent of the identity directory, which is the agent's data directory.
    /// The lambda reads s_log at each call, so a SetLog made after the store exists still reaches
    /// it.
    /// </summary>
    public static UnattendedStore Unattended =>
        s_unattended ??= new(Path.GetDirectoryName(MachineIdentityStore.DefaultDirectory())!,
            l => s_log(l));
    
    /// <summary>The unattended password's hash while one is held, or an empty slot when
    /// none is — re-read on every HELLO.</summary>
    internal static (string saltB64, string hashB64, int iterations) GetUnattendedHashForHello()
        => Unattended.Current is { } u ? (u.Salt, u.Hash, u.Iterations) : ((string?)null, (string?)null, 0);
    
    /// <summary>No pending update is ever advertised here.</summary>
    internal static string PendingUpdateCommit()
    {
        return "";
    }
    
    /// <summary>
    /// A null code is stored as empty. Setting the same code again raises no event, so subscribers
    /// only hear about real changes.
    /// </summary>
    internal static void SetBrokerTempPw(string code)
    {
        code ??= "";
        if (code == s_tempPw) return;
        s_tempPw = code;
        TempCodeChanged?.Invoke(code);
    }
    
    /// <summary>The set of trusted and blocked companies.</summary>
    public static CompanyTrustStore Trust =>
        s_trust ??= new(Path.GetDirectoryName(MachineIdentityStore.DefaultDirectory())!,
            l => s_log(l));
    
    internal static bool IsTrustedCompany(string companyId) => Trust.IsTrusted(companyId);
    internal static bool IsBlockedCompany(string companyId) => Trust.IsBlocked(companyId);
    
    internal static string RenameTrustedCompany(string from, string to, string name)
        => Trust.Rename(from, to, name);
    
    /// <summary>Records a company as trusted.</summary>
    internal static void AddTrustedCompany(string companyId, string name)
        => Trust.AddTrusted(companyId, name);

    /// <summary>The tray helper's two hooks: one shows a connect request to the customer,
    /// the other takes the question off the screen.</summary>
    public static Action<string, Dictionary<string, string>>? ConsentUi;   // (token, the connect request's fields)
    public static Action? DismissConsentUi;                                // the helper took the answer

    /// <summary>At most one question in the terminal at a time.</summary>
    static int s_asking;

    /// <summary>Puts a connect request to the customer: through the tray helper when one
    /// is registered, otherwise in the terminal; with no terminal, it is declined.</summary>
    internal static void HoldConsentRequest(string token, Dictionary<string, string> fields)
    {
        // A missing or empty COMPANY falls back to "a technician" in every message below.
        fields.TryGetValue("COMPANY", out var company);
        var who = !string.IsNullOrEmpty(company) ? company : "a technician";
        // This reads the hook once, so the check and the call use the same delegate even if it is
        // cleared in between.
        var ask = ConsentUi;
        if (ask is not null)
        {
            s_log($"[LINUX] Connect request from {who} — putting it to the customer.");
            // The helper gets its own copy with case-insensitive keys. Later changes to the
            // caller's dictionary do not reach it.
            ask(token, new Dictionary<string, string>(fields, StringComparer.OrdinalIgnoreCase));
            return;
        }
        // Nobody to ask: a connect with no one at the console can only be refused.
        if (Console.IsInputRedirected)
        {
            s_log($"[LINUX] Connect request from {who}: no terminal to ask in — DECLINING.");
            DDMMSConnection.SendConsentAction("decline", false);
            return;
        }
        // One question on screen at a time, first awaiter wins.
        if (Interlocked.Exchange(ref s_asking, 1) == 1)
        {
            s_log($"[LINUX] Connect request from {who} — the question already on screen answers it.");
            return;
        }
        s_log($"[LINUX] Connect request from {who} — asking in the terminal.");
        // On its own thread: the caller must not sit in ReadLine.
        new Thread(() =>
        {
            // The flag is cleared in finally, so a failed read or send still lets the next request
            // ask.
            try
            {
                Console.WriteLine();
                Console.WriteLine($"    >>> {who} wants to connect to this computer.");
                Console.Write("    >>> Allow it? Type y and press Enter to accept, anything else to decline: ");
                // ReadLine returns null at end of input. That becomes an empty answer, which
                // declines.
                var answer = (Console.ReadLine() ?? "").Trim();
                var accept = answer.Equals("y", StringComparison.OrdinalIgnoreCase)
                          || answer.Equals("yes", StringComparison.OrdinalIgnoreCase);
                s_log($"[LINUX] The customer {(accept ? "ACCEPTED" : "declined")} in the terminal.");
                DDMMSConnection.SendConsentAction(accept ? "accept" : "decline", false);
            }
            finally { Interlocked.Exchange(ref s_asking, 0); }
        }) { IsBackground = true, Name = "ConsentPrompt" }.Start();
    }

    /// <summary>The connect request was withdrawn: take the question off the tray helper's
    /// screen.</summary>
    internal static void DismissRcRequestOnTray()
    {
        DismissConsentUi?.Invoke();
    }

    /// <summary>No reconnect token is ever armed on Linux, so every offered one is refused,
    /// and the refusal is logged.</summary>
    internal static bool TryConsumeReconnectToken(string proofB64)
    {
        s_log("[LINUX] Reconnect token offered — none is ever armed on Linux yet, so it does not verify.");
        return false;
    }

    /// <summary>Nothing to wipe here: there is no armed reconnect credential.</summary>
    internal static void WipeReconnectAuth(string reason)
    {
    }

    public static bool TryAcceptDDMMSBridge(string host, int port, byte[] token,
                                            Action<string>? log = null)
    {
        (log ?? s_log)("[LINUX] ✓ The broker GRANTED a session to this machine — starting it.");
        // TryStart is reached only on Linux; elsewhere this returns false. The "granted" line
        // above is logged either way.
        return OperatingSystem.IsLinux()
            && PriviRen.RC.DDClientLinux.Session.LinuxSession.TryStart(host, port, token, s_log);
    }

    internal static void PushReconnectToast(string text)
    {
        s_log("[LINUX] " + text);
    }
    
    internal static void OnUpdateAvailable(string release, string version, string sizeHint, string emergencyHint)
    {
        // Refused rather than ignored: updates are Windows builds, and an offer to a
        // Linux machine is worth saying.
        s_log($"[LINUX] ⚠ The broker offered update {release} ({version}). Ignored: updates are Windows builds and " +
              "a Linux machine must never be offered one — this offer is worth reporting.");
    }

    internal static void OnLogRequest(string request, string noteB64)
    {
        // Declined, and said, so the request does not go unanswered.
        s_log("[LINUX] Support asked for this machine's logs — log upload is not built for Linux yet; declining.");
        // The decline is sent back so the request gets an answer.
        DDMMSConnection.SendLogAnswerDeclined(request);
    }
}
