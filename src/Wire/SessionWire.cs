using System.Security.Cryptography;
using System.Text;

namespace PriviRen.RC.Wire;

/// <summary>
/// The session's opening challenge. The operator sends 16 random bytes; the answer is
/// SHA-256 over a fixed context label followed by those bytes. Both ends compute it; the
/// secret that proves the peer is the hop token sent before it.
/// </summary>
internal static class LegacyLanAuth
{
    /// <summary>The context label, so the answer cannot be mistaken for a hash made for
    /// anything else.</summary>
    public const string Label = "rc-session-challenge-v1";

    public static byte[] Respond(byte[] nonce)
    {
        var label = Encoding.ASCII.GetBytes(Label);
        var input = new byte[label.Length + nonce.Length];
        label.CopyTo(input, 0);
        nonce.CopyTo(input, label.Length);
        return SHA256.HashData(input);
    }
}

/// <summary>
/// Clipboard text on the command channel: <c>RC_CLIPTEXT|&lt;Base64 of the UTF-8 text&gt;</c>.
/// Text that is empty or over 256 KB (as UTF-8) is not carried either way.
/// </summary>
internal static class ClipText
{
    public const string Prefix = "RC_CLIPTEXT|";
    public const int MaxBytes = 256 * 1024;

    // Strict, so bytes that are not UTF-8 are refused rather than turned into U+FFFD.
    static readonly UTF8Encoding s_utf8 = new(false, true);

    /// <summary>The command for this text; null when it is empty or too big.</summary>
    public static string? Encode(string? text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        var bytes = s_utf8.GetBytes(text);
        return bytes.Length > MaxBytes ? null : Prefix + Convert.ToBase64String(bytes);
    }

    /// <summary>The text an RC_CLIPTEXT command carries; null with the reason when it is
    /// not one, is empty or too big, or is not Base64 UTF-8.</summary>
    public static string? Decode(string cmd, out string why)
    {
        if (!cmd.StartsWith(Prefix, StringComparison.Ordinal)) { why = "not an RC_CLIPTEXT command"; return null; }
        var b64 = cmd.AsSpan(Prefix.Length);
        if (b64.Length == 0) { why = "the text is empty"; return null; }
        // Checked before decoding, so an oversized body costs no buffer.
        if (b64.Length > (MaxBytes + 2) / 3 * 4) { why = "the text is over 256 KB"; return null; }
        var bytes = new byte[b64.Length / 4 * 3 + 3];
        if (!Convert.TryFromBase64Chars(b64, bytes, out int n)) { why = "the body is not Base64"; return null; }
        if (n == 0) { why = "the text is empty"; return null; }
        if (n > MaxBytes) { why = "the text is over 256 KB"; return null; }
        try { why = ""; return s_utf8.GetString(bytes, 0, n); }
        catch (DecoderFallbackException) { why = "the text is not UTF-8"; return null; }
    }
}

/// <summary>
/// What the operator declares it can do: <c>RC_CAPS|PUNCH=&lt;endpoint&gt;|MUX=&lt;0|1&gt;</c>.
/// Fields may come in any order; unknown ones are skipped, missing ones mean "not offered".
/// </summary>
internal readonly record struct SessionCaps(string? PunchEndpoint, bool Mux)
{
    /// <summary>False when the command is not RC_CAPS; caps are then "nothing offered".</summary>
    public static bool TryParse(string cmd, out SessionCaps caps)
    {
        caps = default;
        var parts = cmd.Split('|');
        if (parts[0] != "RC_CAPS") return false;
        string? punch = null; bool mux = false;
        foreach (var p in parts.AsSpan(1))
        {
            if (p.StartsWith("PUNCH=", StringComparison.Ordinal)) punch = p.Length > 6 ? p[6..] : null;
            else if (p.StartsWith("MUX=", StringComparison.Ordinal)) mux = p == "MUX=1";
        }
        caps = new SessionCaps(punch, mux);
        return true;
    }

    public string Describe() =>
        (PunchEndpoint is null ? "no punch endpoint" : "punch endpoint " + PunchEndpoint)
        + (Mux ? ", a multiplexed lane" : ", no multiplexed lane");
}
