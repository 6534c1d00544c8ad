namespace PriviRen.RC.DDClientLinux.Wayland;

internal static class PasswdLookup
{
    /// <summary>
    /// The first line of <c>/etc/passwd</c> text (<c>name:password:uid:gid:gecos:home:shell</c>)
    /// whose uid is <paramref name="uid"/>, or null. Lines that do not parse, such as comments
    /// or NIS "+" entries, are skipped.
    /// </summary>
    public static PasswdEntry? Find(string passwdText, uint uid)
    {
        foreach (var line in passwdText.Split('\n'))
        {
            var f = line.TrimEnd('\r').Split(':');
            if (f.Length >= 7 && f[0].Length > 0 && uint.TryParse(f[2], out uint u) && u == uid && uint.TryParse(f[3], out uint gid))
                return new PasswdEntry(f[0], u, gid, f[5]);
        }
        return null;
    }
}
