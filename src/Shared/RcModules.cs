using System.Collections.Generic;

namespace PriviRen.RC.Shared;

/// <summary>
/// The names the RC programs are known by on disk and in the event log.
/// One copy, used by the broker reader, the repair task and anything else
/// that asks "is this install swapped", so a future rename touches one place.
///
/// The agent's client and user-capture modules were renamed (they now install
/// as IXRORIORemoteAgent/IXRORIORemote, formerly DDClient/DDUserCapture). A machine
/// that has not been migrated yet still runs and logs under the legacy names,
/// so code that looks at a real machine carries both sets.
/// </summary>
internal static class RcModules
{
    // ---- the agent's modules: current name ----
    public const string Service = "DDService";
    /// <summary>
    /// Client and UserCapture are the current names; a machine not yet migrated logs under
    /// ClientLegacy and UserCaptureLegacy instead.
    /// </summary>
    public const string Client = "IXRORIORemoteAgent";
    /// <summary>
    /// UserCapture is a prefix of the console's Remote name, so the two can only be told apart by
    /// comparing whole names.
    /// </summary>
    public const string UserCapture = "IXRORIORemote";
    /// <summary>
    /// Updater is in Reported and Payload but not in Swapped, because it does not swap label with
    /// the other three.
    /// </summary>
    public const string Updater = "DDUpdate";

    // ---- the agent's modules: legacy names ----
    public const string ClientLegacy = "DDClient";
    /// <summary>
    /// SecureCapture and InputEngine have no current-name counterpart here. They appear only among
    /// the log sources in DdcLogs.
    /// </summary>
    public const string UserCaptureLegacy = "DDUserCapture";
    public const string SecureCapture = "DDSecureCapture";
    public const string InputEngine = "DDInputEngine";

    // ---- the console's module ----
    public const string Remote = "IXRORIORemote_IT";
    /// <summary>The console's legacy name.</summary>
    public const string RemoteLegacy = "DDRemote";

    // ---- the other platforms' agent ----
    public const string AgentLinux = "IXRORIORemoteAgentLinux";
    /// <summary>
    /// AgentPlatform.OfBundle looks for these two names in a version bundle, and reads any bundle
    /// without them as Windows.
    /// </summary>
    public const string AgentMac = "IXRORIORemoteAgentMac";

    /// <summary>
    /// The three modules that swap label together — service, client,
    /// user-capture.
    /// </summary>
    public static readonly IReadOnlyList<string> Swapped = new[]
    {
        Service, Client, UserCapture,
    };

    /// <summary>
    /// The four the agent reports in its hello: the three that swap label,
    /// then the updater.
    /// </summary>
    public static readonly IReadOnlyList<string> Reported = new[]
    {
        Service, Client, UserCapture, Updater,
    };

    /// <summary>
    /// What is INSTALLED on a customer machine: the payload the swap
    /// musters. The console is not installed there, so it is not listed.
    /// </summary>
    public static readonly IReadOnlyList<string> Payload = new[]
    {
        Service, Client, UserCapture, Updater,
    };

    /// <summary>Where the agent's own log lines live, current names first.
    /// A renamed module still carries old lines on machines that have not
    /// been touched since.</summary>
    public static readonly IReadOnlyList<string> DdcLogs = new[]
    {
        Client, Service, UserCapture, ClientLegacy, UserCaptureLegacy,
        SecureCapture, InputEngine,
    };

    /// <summary>
    /// The console's log sources, current name before legacy, in the same order DdcLogs uses.
    /// </summary>
    public static readonly IReadOnlyList<string> DdrLogs = new[]
    {
        Remote, RemoteLegacy,
    };
}
