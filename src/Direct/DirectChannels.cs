namespace PriviRen.RC.Direct;

internal static class DirectChannels
{
    public static Action<string>? PunchAnswerSender;
    public static void NoteOperatorPunch(string? endpoint) => throw new NotImplementedException("issue 6");
    public static void NoteOperatorOffersMux(bool mux) => throw new NotImplementedException("issue 6");
    public static void EnterFileTransfer() => throw new NotImplementedException("issue 6");
    public static void ExitFileTransfer() => throw new NotImplementedException("issue 6");
    public static void MarkFilePinBroken() => throw new NotImplementedException("issue 6");
}
