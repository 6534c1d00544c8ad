namespace DDClient;

internal static class DDMMSConnection
{
    public static event Action<string>? IdAssigned;
    public static Action<byte[]>? OnDirectFilePayload;
    public static bool IsConnected => throw new NotImplementedException("issue 5");
    public static void Start(Action<string> log) => throw new NotImplementedException("issue 5");
    public static void Stop() => throw new NotImplementedException("issue 5");
    public static void SendConsentAction(string action, bool trust) => throw new NotImplementedException("issue 5");
    public static void SendLogAnswerDeclined(string request) => throw new NotImplementedException("issue 5");
}
