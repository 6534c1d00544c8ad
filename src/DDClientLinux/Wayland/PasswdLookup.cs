namespace PriviRen.RC.DDClientLinux.Wayland;

internal static class PasswdLookup
{
    public static PasswdEntry? Find(string passwdText, uint uid) => throw new NotImplementedException("issue 8");
}
