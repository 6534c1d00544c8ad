using System.Text;

namespace DDRemote;

/// <summary>
/// How long and from what alphabet a REMOTE password may be.
/// </summary>
internal static class PasswordRules
{
    /// <summary>The ceiling. Checked on UTF-8 BYTES, not characters.</summary>
    internal const int MaxBytes = 1000;

    /// <summary>One sentence the operator screens show. Plain words on purpose — the
    /// character classes stay in Problem() below.</summary>
    internal const string Summary =
        "Letters, digits and symbols; spaces only in the middle (not at the start or end).";

    /// <summary>
    /// Why the password cannot be used, or null when it can. The clipboard carries things
    /// a screen cannot show (control and format characters), so those are refused first.
    /// </summary>
    internal static string Problem(string password)
    {
        // Returning early here also keeps password[0] below from running on an empty string.
        if (password.Length == 0) return null;   // no new password at all is for the daemon to decide

        // Category Control covers \t, \n, \r and U+0085; format characters are the
        // invisible rest.
        foreach (char c in password)
        {
            // Each char is checked alone. A character outside the basic plane arrives as two
            // surrogate halves, which are neither Control nor Format, so it passes.
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
            if (category is System.Globalization.UnicodeCategory.Control or
                System.Globalization.UnicodeCategory.Format)
                return "It holds an invisible control character, usually from a copy-paste. "
                     + "Paste it into a plain-text box first, or retype it.";
        }

        // char.IsWhiteSpace also matches the no-break space. Blanks between other characters are
        // allowed.
        if (char.IsWhiteSpace(password[0]) || char.IsWhiteSpace(password[password.Length - 1]))
            return "It starts or ends with a blank (a space, tab or no-break space). "
                 + "Remove it; spaces are only allowed in the middle.";

        // The limit counts bytes, not characters. For example, 400 characters that take 3 bytes
        // each come to 1200 bytes and are refused.
        if (Encoding.UTF8.GetByteCount(password) > MaxBytes) return $"It is too long (over {MaxBytes} bytes).";
        return null;
    }

    /// <summary>The password with surrounding blanks removed.</summary>
    internal static string Trimmed(string password) => password.Trim();
}
