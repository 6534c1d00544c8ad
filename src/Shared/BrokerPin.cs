using System;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace PriviRen.RC.Shared;

/// <summary>
/// Which of the two baked-in pins a broker certificate satisfied.
/// </summary>
public enum BrokerPinMatch { None, Current, Spare }

/// <summary>
/// TLS certificate pinning for the agent and console connections to the broker.
/// The broker serves a self-signed certificate, so standard chain validation
/// cannot apply; instead the client accepts the server only if the SHA-256 of
/// its SubjectPublicKeyInfo equals a pin baked into the program. This stops
/// another process on a shared VM — or anything on the network path — from
/// impersonating the broker to read command/event traffic.
///
/// Two pins, by design. <see cref="CurrentPin"/> is the one in ordinary use.
/// <see cref="SparePin"/> is the answer to a key leak: if the private key of
/// the broker's certificate ever gets out, the certificate is regenerated with
/// the spare key, and every program already installed still verifies the
/// broker because it carries both pins.
/// </summary>
public static class BrokerPin
{
    /// <summary>The primary pin. With neither pin set every connection is
    /// refused (the "never ship empty" contract).</summary>
    private const string CurrentPin = "As6GYofPNkWeEdya2BFFjhDNBAJfnw63v17ENzZTj0s=";

    /// <summary>The spare: the expected SHA-256 of the spare key's
    /// SubjectPublicKeyInfo. A bake with neither pin refuses every
    /// connection — the same safe failure as a mis-bake.</summary>
    private const string SparePin = "uIlVH1LprjFbW4acQnfN75NmPOCHWDflHTJpHSLDkKM=";

    /// <summary>Whether the "spare key in use" line has been said. Once, not
    /// per connection — a fleet reconnecting all day would otherwise drown the
    /// log.</summary>
    private static int s_spareSaid;

    /// <summary>
    /// This hashes the SubjectPublicKeyInfo rather than the whole certificate, so a reissued
    /// certificate with the same key still matches.
    /// </summary>
    public static string Of(X509Certificate2 cert) =>
        Convert.ToBase64String(SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo()));

    /// <summary>Which baked pin a presented SHA-256 matches.</summary>
    public static BrokerPinMatch Match(string pin) => MatchAgainst(pin, CurrentPin, SparePin);

    /// <summary>The comparison, with the two baked constants as parameters so
    /// it can be tested in isolation — an empty candidate must match NOTHING,
    /// and neither must an empty baked pin.</summary>
    internal static BrokerPinMatch MatchAgainst(string pin, string current, string spare)
    {
        // An empty candidate is refused before any comparison, so it can never match an empty
        // baked pin.
        if (string.IsNullOrEmpty(pin)) return BrokerPinMatch.None;
        if (Same(pin, current)) return BrokerPinMatch.Current;
        if (Same(pin, spare)) return BrokerPinMatch.Spare;
        return BrokerPinMatch.None;
    }

    private static bool Same(string pin, string baked)
    {
        // An empty baked pin matches nothing. FixedTimeEquals also answers false when the two byte
        // lengths differ.
        if (string.IsNullOrEmpty(baked)) return false;
        return CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(pin), Encoding.ASCII.GetBytes(baked));
    }

    /// <summary>
    /// RemoteCertificateValidationCallback enforcing the baked pins. Returns false
    /// (connection refused) on any mismatch — including when neither pin is baked,
    /// so a mis-built binary fails closed instead of silently accepting anything.
    /// The accepted path says so only for the spare, the one key an operator has
    /// to be able to find in the log after the fact.
    /// </summary>
    public static bool Check(X509Certificate cert, string tag, Action<string> log)
    {
        // This fails closed when neither pin is set, before the certificate is even looked at.
        if (string.IsNullOrEmpty(CurrentPin) && string.IsNullOrEmpty(SparePin))
        {
            log($"{tag} No broker pin is built into this program — refusing (never ship empty).");
            return false;
        }
        // A certificate that is absent or is not an X509Certificate2 cannot be hashed here, so the
        // connection is refused.
        if (cert is not X509Certificate2 cert2)
        {
            log($"{tag} TLS: no server certificate — refusing.");
            return false;
        }

        try
        {
            string actual = Of(cert2);
            // Current is accepted silently; only the spare path writes to the log.
            switch (Match(actual))
            {
                case BrokerPinMatch.Current:
                    return true;
                case BrokerPinMatch.Spare:
                    // Interlocked.Exchange lets only the first caller on any thread see 0, so the
                    // spare-key line is logged once per process.
                    if (Interlocked.Exchange(ref s_spareSaid, 1) == 0)
                        log(tag + " The broker is using the SPARE key (pin " + actual + ") — the emergency "
                            + "replacement built into this program. Accepted. (Said once per run.)");
                    return true;
                default:
                    log(
                        $"{tag} TLS PIN MISMATCH — broker key {actual} matches neither pin built into " +
                        $"this program (current {CurrentPin}, spare {Shown(SparePin)}). Refusing connection."
                    );
                    return false;
            }
        }
        catch (Exception ex)
        {
            // Any failure while hashing or matching refuses the connection rather than accepting
            // it.
            log(tag + " TLS pin check error: " + ex.Message + " — refusing.");
            return false;
        }
    }

    /// <summary>
    /// One sentence saying which pin a given value is, for wherever a program
    /// reports its own state — a bare hash means nothing to whoever reads it.
    /// </summary>
    public static string Verdict(string pin) => Match(pin) switch
    {
        BrokerPinMatch.Current =>
            "the CURRENT pin built into the programs",
        BrokerPinMatch.Spare =>
            "the SPARE pin built into the programs — the emergency key is in use",
        _ =>
            "⚠ NEITHER pin built into the programs from this commit — customer "
            + "machines and consoles carrying them will REFUSE this broker",
    };

    /// <summary>
    /// An empty pin is shown as "(none)" so the mismatch line never prints a blank.
    /// </summary>
    private static string Shown(string pin) => pin.Length == 0 ? "(none)" : pin;
}
