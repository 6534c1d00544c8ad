namespace PriviRen.RC.DDClientLinux.Wayland
{
    /// <summary>One line of <c>/etc/passwd</c>, which is all the daemon uses.</summary>
    internal sealed record PasswdEntry(string Name, uint Uid, uint Gid, string Home);
}
