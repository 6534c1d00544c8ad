namespace PriviRen.RC.DDClientLinux.Host;

/// <summary>What logind says about one session, in the order <c>LibC.ActiveSeatSession</c> reads it.</summary>
internal sealed record SessionFacts(string Id, string Class, string Type, uint Uid, int Vt, string Display);

/// <summary>One Xorg process found under /proc: who runs it, its VT, the display it listens on and its -auth file.</summary>
internal sealed record XServerFacts(int Pid, uint Uid, int? Vt, int? DisplayNumber, string? Auth);
