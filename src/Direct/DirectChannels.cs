namespace PriviRen.RC.Direct;

/// <summary>
/// What the operator offered for a direct lane, and the file pin. The Linux agent builds no
/// direct lane (<c>DDMMSConfig.DirectDataLaneCapable</c> is false), so offers are only recorded.
/// The file pin is the switch that stops a transfer's bytes: marking it broken makes the
/// transfer engine stop sending and receiving.
/// </summary>
internal static class DirectChannels
{
    /// <summary>The hole-punch endpoint the operator declared, null when none.</summary>
    public static string? OperatorPunch { get; private set; }
    public static bool OperatorOffersMux { get; private set; }

    /// <summary>Where a punch answer would go; kept for the session that set it.</summary>
    public static Action<string>? PunchAnswerSender;

    private static int s_transfers;
    private static volatile bool s_filePinBroken;

    /// <summary>True once the running transfer's bytes must stop.</summary>
    public static bool FilePinBroken => s_filePinBroken;

    public static void NoteOperatorPunch(string? endpoint) => OperatorPunch = endpoint;

    public static void NoteOperatorOffersMux(bool mux) => OperatorOffersMux = mux;

    /// <summary>A transfer starts. The first one in flight starts with a whole pin, so a cancel
    /// that came when nothing ran does not stop the next transfer.</summary>
    public static void EnterFileTransfer()
    {
        if (Interlocked.Increment(ref s_transfers) == 1) s_filePinBroken = false;
    }

    /// <summary>A transfer ended. When none is left, the pin is whole again.</summary>
    public static void ExitFileTransfer()
    {
        if (Interlocked.Decrement(ref s_transfers) <= 0)
        {
            Interlocked.Exchange(ref s_transfers, 0);
            s_filePinBroken = false;
        }
    }

    public static void MarkFilePinBroken() => s_filePinBroken = true;
}
