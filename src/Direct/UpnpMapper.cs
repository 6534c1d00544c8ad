using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;

namespace PriviRen.RC.Direct;

/// <summary>
/// UPnP-IGD port mapping on the caller's default gateway (router-UPnP leg).
/// Sequence: SSDP M-SEARCH from each local IPv4 (socket bound to that local IP, multicast
/// TTL 2) for InternetGatewayDevice → device description XML →
/// WANIPConnection/WANPPPConnection service → AddPortMapping for the listener's port
/// (external == internal) + GetExternalIPAddress → direct *dial-in* candidate.
/// Every failure mode lands at the SAME fallback: no mapping → the outbound lanes are used
/// exactly as before this leg existed.
/// </summary>
internal sealed class UpnpMapper
{
    /// <summary>
    /// The M-SEARCH sends MX: 2, which lets devices delay their reply by up to 2 s, so 2500 ms
    /// leaves about 500 ms for late replies to arrive.
    /// </summary>
    private const int DiscoverBudgetMs = 2500;  // SSDP window
    /// <summary>
    /// This caps every single HTTP request, both the description fetch and each SOAP action.
    /// </summary>
    private const int HttpTimeoutMs = 4000;
    private const string SsdpAddr = "239.255.255.250";
    private const int SsdpPort = 1900;
    private const string Description = "PriviRen RC";

    private readonly string _controlUrl;
    private readonly string _serviceType;
    private readonly string _internalIp;
    private readonly int _internalPort;
    private readonly Action<string> _log;

    /// <summary>Public WAN IP as the gateway reports it (may be RFC1918 = double NAT);
    /// empty when the gateway didn't report one.</summary>
    public string? ExternalIp { get; }
    /// <summary>
    /// This always equals the internal port, because the only constructor call passes internalPort
    /// for both.
    /// </summary>
    public int ExternalPort { get; }

    private UpnpMapper(string controlUrl, string serviceType, string internalIp, int internalPort, int externalPort, string? externalIp, Action<string> log)
    {
        _controlUrl = controlUrl;
        _serviceType = serviceType;
        _internalIp = internalIp;
        _internalPort = internalPort;
        ExternalPort = externalPort;
        ExternalIp = externalIp;
        _log = log;
    }

    /// <summary>Discover + map. Returns null on every soft failure (silent SSDP, SOAP refusal)
    /// with the reason logged. Never throws; never blocks past the SSDP budget + ~3 HTTP hops.</summary>
    public static async Task<UpnpMapper?> TryMapAsync(int internalPort, Action<string> log, CancellationToken ct)
    {
        try
        {
            // Multi-homed hosts: SSDP once per local IPv4 (each binds to its own interface);
            // the first gateway that yields a working service and a mapping wins.
            var found = await DiscoverAsync(log, ct).ConfigureAwait(false);
            if (found.Count == 0)
            {
                log("[UPNP] no Internet Gateway Device found (SSDP silent) — router may have UPnP off.");
                return null;
            }
            foreach (var location in found)
            {
                if (ct.IsCancellationRequested) return null;
                var svc = await FindWanServiceAsync(location, log, ct).ConfigureAwait(false);
                if (svc == null) continue;
                // the interface that reaches THIS gateway is the only internal IP it will map to
                var internalIp = DirectLane.DefaultSourceIp(svc.GatewayHost, 80);
                if (string.IsNullOrEmpty(internalIp))
                {
                    log($"[UPNP] can't resolve a local IP toward gateway {svc.GatewayHost} — skipping.");
                    continue;
                }
                // 1) clear a stale rule from an earlier ungraceful run (refusal is fine)
                await SoapAsync(svc, "DeletePortMapping", DeleteBody(internalPort), ct).ConfigureAwait(false);
                // 2) map: permanent first, then a one-hour lease
                if (!await AddMappingAsync(svc, internalPort, internalIp, ct).ConfigureAwait(false))
                {
                    log($"[UPNP] AddPortMapping refused by gateway for :{internalPort} — falling back.");
                    continue;
                }
                // A gateway that refuses the call or returns something that isn't an IP leaves ""
                // here, so ExternalIp is empty rather than null on this path.
                var wan = await GetExternalIpAsync(svc, ct).ConfigureAwait(false) ?? "";
                log($"[UPNP] mapped external :{internalPort} → {internalIp}:{internalPort} on the router"
                    + (wan.Length > 0 ? $"; public IP {wan}." : " (external IP unknown)."));
                return new UpnpMapper(svc.ControlUrl, svc.ServiceType, internalIp, internalPort, internalPort, wan, log);
            }
            log("[UPNP] a gateway responded but exposed no WAN connection service — falling back.");
            return null;
        }
        catch (Exception ex)
        {
            log($"[UPNP] map attempt failed ({ex.Message}) — falling back.");
            return null;
        }
    }

    /// <summary>Best-effort graceful teardown.</summary>
    public async Task UnmapAsync(CancellationToken ct)
    {
        try
        {
            // Only ControlUrl and ServiceType are used by SoapAsync, so GatewayHost is left empty.
            // SoapAsync swallows its failures, so only its flag tells a removal from a refusal.
            var (ok, _) = await SoapAsync(new WanService { ControlUrl = _controlUrl, ServiceType = _serviceType }, "DeletePortMapping", DeleteBody(ExternalPort), ct).ConfigureAwait(false);
            _log(ok ? $"[UPNP] removed mapping for external :{ExternalPort}."
                : "[UPNP] unmap failed (gateway refused or unreachable) — router will expire it on lease/reboot.");
        }
        catch (Exception ex) { _log($"[UPNP] unmap failed ({ex.Message}) — router will expire it on lease/reboot."); }
    }

    /// <summary>Re-apply the same mapping. Reuses the remembered control URL — no
    /// re-discovery. True on success.</summary>
    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        try
        {
            // The same permanent-then-lease order applies. If only the 3600 s lease is accepted,
            // the rule lapses unless it is refreshed within the hour.
            return await AddMappingAsync(new WanService { ControlUrl = _controlUrl, ServiceType = _serviceType }, _internalPort, _internalIp, ct).ConfigureAwait(false);
        }
        catch { return false; }
    }

    private static async Task<bool> AddMappingAsync(WanService svc, int internalPort, string internalIp, CancellationToken ct)
    {
        // A lease of 0 asks for a permanent rule. Gateways that refuse it get a one-hour lease
        // instead, and the second refusal ends the attempt.
        foreach (var leaseSecs in new[] { 0, 3600 })
        {
            var (ok, _) = await SoapAsync(svc, "AddPortMapping", AddBody(internalPort, internalPort, internalIp, leaseSecs), ct).ConfigureAwait(false);
            if (ok) return true;
        }
        return false;
    }

    private static async Task<string?> GetExternalIpAsync(WanService svc, CancellationToken ct)
    {
        var (ok, xml) = await SoapAsync(svc, "GetExternalIPAddress",
            $"<u:GetExternalIPAddress xmlns:u=\"{Xml(svc.ServiceType)}\"></u:GetExternalIPAddress>", ct).ConfigureAwait(false);
        if (!ok) return null;
        var ip = FirstValue(xml, "NewExternalIPAddress");
        return IPAddress.TryParse(ip, out _) ? ip : null;
    }

    /// <summary>
    /// An empty NewRemoteHost matches any remote host. Only TCP is mapped, and __SVC__ is filled in
    /// by SoapAsync.
    /// </summary>
    private static string AddBody(int ext, int intr, string client, int lease) =>
        $"<u:AddPortMapping xmlns:u=\"{ServiceTypePlaceholder}\">" +
        "<NewRemoteHost></NewRemoteHost>" +
        $"<NewExternalPort>{ext}</NewExternalPort>" +
        "<NewProtocol>TCP</NewProtocol>" +
        $"<NewInternalPort>{intr}</NewInternalPort>" +
        $"<NewInternalClient>{Xml(client)}</NewInternalClient>" +
        "<NewEnabled>1</NewEnabled>" +
        $"<NewPortMappingDescription>{Xml(Description)}</NewPortMappingDescription>" +
        $"<NewLeaseDuration>{lease}</NewLeaseDuration>" +
        "</u:AddPortMapping>";

    /// <summary>
    /// The external port and protocol must match AddBody's, or the router deletes nothing.
    /// </summary>
    private static string DeleteBody(int ext) =>
        $"<u:DeletePortMapping xmlns:u=\"{ServiceTypePlaceholder}\">" +
        "<NewRemoteHost></NewRemoteHost>" +
        $"<NewExternalPort>{ext}</NewExternalPort>" +
        "<NewProtocol>TCP</NewProtocol></u:DeletePortMapping>";

    // ---------------------------------------------------------------- SSDP

    // Sends M-SEARCH ST: InternetGatewayDevice:1 (twice) from every local IPv4 for a capped
    // budget and collects the distinct `LOCATION:` headers. Each socket is bound to its own
    // local IP with multicast TTL 2. The budget bounds the wall time. No multicast access at
    // all is normal on VPN'd and client-isolated networks: returns empty (caller falls through).
    private static async Task<List<string>> DiscoverAsync(Action<string> log, CancellationToken ct)
    {
        var msearch = Encoding.ASCII.GetBytes(
            "M-SEARCH * HTTP/1.1\r\n" +
            $"HOST: {SsdpAddr}:{SsdpPort}\r\n" +
            "MAN: \"ssdp:discover\"\r\nMX: 2\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        var target = new IPEndPoint(IPAddress.Parse(SsdpAddr), SsdpPort);
        // Both repeated sends and several interfaces can report the same gateway, and the set
        // collapses those duplicates. The lock is needed because every interface task adds to the
        // set concurrently.
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var gate = new object();
        // The budget is linked to ct, so either the 2500 ms window or caller cancellation ends
        // every receive loop.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(DiscoverBudgetMs);
        // one listener per local IPv4
        var locals = DirectLane.LocalIPv4s();
        var tasks = new List<Task>();
        foreach (var localIp in locals)
        {
            tasks.Add(Task.Run(async () =>
            {
                using var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                try
                {
                    sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    // Port 0 takes an ephemeral port, and gateways answer by unicast to that port
                    // on this interface.
                    sock.Bind(new IPEndPoint(localIp, 0));
                    sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    for (var i = 0; i < 2; i++) // UDP one-shot; cheap insurance against a dropped packet
                        await sock.SendToAsync(msearch, SocketFlags.None, target, budget.Token).ConfigureAwait(false);
                    var buf = new byte[4096];
                    var ep = new IPEndPoint(IPAddress.Any, 0);
                    // The loop only exits when ReceiveFromAsync throws OperationCanceledException
                    // as the budget fires, and that exception is caught below.
                    while (!budget.IsCancellationRequested)
                    {
                        var r = await sock.ReceiveFromAsync(buf, SocketFlags.None, ep, budget.Token).ConfigureAwait(false);
                        // Replies longer than 4096 bytes are cut off, so a LOCATION header past
                        // that point is lost.
                        var location = HeaderValue(Encoding.ASCII.GetString(buf, 0, r.ReceivedBytes), "LOCATION");
                        if (location.Length > 0 && Uri.TryCreate(location, UriKind.Absolute, out _))
                            lock (gate) found.Add(location);
                    }
                }
                catch (OperationCanceledException) { }
                catch { /* per-interface socket failure: keep the others */ }
            }, budget.Token));
        }
        // Each task already swallows its own failures, so this only guards WhenAll itself.
        try { await Task.WhenAll(tasks).ConfigureAwait(false); } catch { }
        return found.ToList();
    }

    // ---------------------------------------------------------------- description + service

    private sealed class WanService
    {
        public string ControlUrl = "";
        public string ServiceType = "";
        public string GatewayHost = "";
    }

    private static async Task<WanService?> FindWanServiceAsync(string location, Action<string> log, CancellationToken ct)
    {
        try
        {
            if (!Uri.TryCreate(location, UriKind.Absolute, out var locUri)) return null;
            using var http = NewHttp();
            var xml = await http.GetStringAsync(location, ct).ConfigureAwait(false);
            var doc = ParseXmlHardened(xml);
            if (doc == null) return null;

            // UPnP Device 1.1 lets URLBase override the base taken from the SSDP LOCATION.
            var urlBase = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value?.Trim();
            var baseUri = !string.IsNullOrEmpty(urlBase) && Uri.TryCreate(urlBase, UriKind.Absolute, out var ub)
                ? ub : new Uri($"{locUri.Scheme}://{locUri.Authority}");

            // WANIPConnection is preferred, and WANPPPConnection is tried only when no IP service
            // resolves.
            return FindServiceIn("WANIPConnection") ?? FindServiceIn("WANPPPConnection");

            WanService? FindServiceIn(string wanType)
            {
                foreach (var svcEl in doc.Descendants().Where(e => e.Name.LocalName == "service"))
                {
                    var type = svcEl.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value?.Trim() ?? "";
                    // This is a substring match, so any service version, such as ...:1 or ...:2,
                    // is accepted.
                    if (type.IndexOf(wanType, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    var ctrl = svcEl.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value?.Trim() ?? "";
                    // A relative controlURL is resolved against baseUri, while an absolute one
                    // stays as it is.
                    if (ctrl.Length == 0 || !Uri.TryCreate(baseUri, ctrl, out var ctrlUri)) continue;
                    return new WanService { ControlUrl = ctrlUri.ToString(), ServiceType = type, GatewayHost = locUri.Host };
                }
                return null;
            }
        }
        catch (Exception ex)
        {
            log($"[UPNP] gateway description at {location} unreadable ({ex.Message}).");
            return null;
        }
    }

    // ---------------------------------------------------------------- SOAP

    private const string ServiceTypePlaceholder = "__SVC__"; // replaced by the real type string

    /// <summary>POST one UPnP SOAP action. Returns (HTTP success?, response body).</summary>
    private static async Task<(bool Ok, string Body)> SoapAsync(WanService svc, string action, string innerBody, CancellationToken ct)
    {
        try
        {
            var body = innerBody.Replace(ServiceTypePlaceholder, Xml(svc.ServiceType));
            var envelope = "<?xml version=\"1.0\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                $"<s:Body>{body}</s:Body></s:Envelope>";
            using var http = NewHttp();
            using var req = new HttpRequestMessage(HttpMethod.Post, svc.ControlUrl);
            req.Content = new StringContent(envelope, Encoding.UTF8, "text/xml");
            // UPnP expects the quoted form "serviceType#action" here.
            req.Headers.TryAddWithoutValidation("SOAPACTION", $"\"{svc.ServiceType}#{action}\"");
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // Ok reflects only the HTTP status. UPnP reports SOAP faults with HTTP 500, so a
            // refusal reads as false.
            return (resp.IsSuccessStatusCode, text);
        }
        catch { return (false, ""); }
    }

    /// <summary>
    /// A new client is created per call with Connection: close, so no pooled connection outlives
    /// one action.
    /// </summary>
    private static HttpClient NewHttp() => new()
    {
        Timeout = TimeSpan.FromMilliseconds(HttpTimeoutMs),
        DefaultRequestHeaders = { ConnectionClose = true },
    }; // a gateway must not be able to stall us past the timeout

    /// <summary>Parse a gateway-supplied response as XML with DTD processing prohibited, the
    /// entity-expansion sink capped and no resolver, so a hostile LAN device can neither blow
    /// memory with an entity-expansion document nor trigger an external fetch. Returns null on
    /// any parse/limit failure.</summary>
    private static XDocument? ParseXmlHardened(string xml)
    {
        try
        {
            var settings = new System.Xml.XmlReaderSettings
            {
                DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                XmlResolver = null,
                MaxCharactersFromEntities = 1024, // tiny cap kills entity-expansion attempts
            };
            using var sr = new System.IO.StringReader(xml);
            using var xr = System.Xml.XmlReader.Create(sr, settings);
            return XDocument.Load(xr);
        }
        catch { return null; }
    }

    private static string FirstValue(string xml, string localName)
    {
        var doc = ParseXmlHardened(xml);
        // Returns "" when parsing fails or the element is absent, and IPAddress.TryParse then
        // rejects it.
        return doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim() ?? "";
    }

    private static string HeaderValue(string raw, string header)
    {
        // Trim removes the \r left by splitting on \n. colon > 0 skips lines with no header name.
        foreach (var line in raw.Split('\n'))
        {
            var colon = line.IndexOf(':');
            if (colon > 0 && line.AsSpan(0, colon).Trim().Equals(header.AsSpan(), StringComparison.OrdinalIgnoreCase))
                return line[(colon + 1)..].Trim();
        }
        return "";
    }

    /// <summary>
    /// &amp; is replaced first, so the entities added by the later replacements are not escaped a
    /// second time.
    /// </summary>
    private static string Xml(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
}
