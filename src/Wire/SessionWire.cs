namespace PriviRen.RC.Wire;

internal static class LegacyLanAuth
{
    public static byte[] Respond(byte[] nonce) => throw new NotImplementedException("issue 6");
}

internal static class ClipText
{
    public static string? Encode(string? text) => throw new NotImplementedException("issue 6");
    public static string? Decode(string cmd, out string why) => throw new NotImplementedException("issue 6");
}

internal readonly record struct SessionCaps(string? PunchEndpoint, bool Mux)
{
    public static bool TryParse(string cmd, out SessionCaps caps) => throw new NotImplementedException("issue 6");
    public string Describe() => throw new NotImplementedException("issue 6");
}
