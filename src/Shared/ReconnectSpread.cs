using System;

namespace PriviRen.RC.Shared;

/// <summary>What the link carried before it went down — because they warrant
/// different treatment.</summary>
public enum ReconnectCause
{
    /// <summary>The broker answered "session ended".</summary>
    SessionEnded,
    /// <summary>A live leg went down.</summary>
    LostLeg,
    /// <summary>The last leg went down, so the console knows NOTHING about the
    /// machine until it comes back.</summary>
    LostIdleConnection,
}

/// <summary>How long to wait before dialling again.</summary>
public readonly struct ReconnectWait
{
    public ReconnectWait(int waitMs, string reason) { WaitMs = waitMs; Reason = reason; }
    public int WaitMs { get; }
    public string Reason { get; }
}

/// <summary>
/// The reconnect spread, as a pure function so the wait it computes is testable
/// apart from the socket that follows it.
///
/// Why a spread at all: when the broker restarts, every machine loses its link
/// at the same moment, and without a spread they would all redial in the same
/// second — the restart would meet the whole fleet in one burst.
/// </summary>
public static class ReconnectSpread
{
    /// <summary>The short pause after a session end.</summary>
    public const int SessionEndedMs = 200;

    /// <summary>Lost idle presence is re-established somewhere between these
    /// two bounds, picked at random.</summary>
    public const int LostIdleMinMs = 2000;

    public const int LostIdleMaxMs = 30000;

    /// <summary>How far (as a fraction of the step) the wait is moved either
    /// way around the step.</summary>
    public const double StepSpread = 0.5;

    /// <summary>The longest any one reconnect wait can be, for watchdogs.</summary>
    public static int MaxWaitMs => 45000;

    /// <summary>
    /// Pure: <paramref name="downMs"/> is how long that link has been dead.
    /// <paramref name="roll"/> is a random double in [0, 1), passed in
    /// so the ends of the range can be taken as well as the middle.
    /// </summary>
    public static ReconnectWait Decide(ReconnectCause cause, long downMs, double roll)
    {
        // NaN becomes 0 and the roll is held below 1, so every wait stays under its upper bound.
        // The idle range tops out at 2000 + 27999 = 29999 ms.
        roll = double.IsNaN(roll) ? 0 : Math.Clamp(roll, 0d, 0.999999);

        // A session end always waits 200 ms; roll and downMs are ignored.
        if (cause == ReconnectCause.SessionEnded)
            return new ReconnectWait(SessionEndedMs, "session ended");

        // downMs plays no part here. Example: roll 0.5 gives 2000 + 14000 = 16000 ms.
        if (cause == ReconnectCause.LostIdleConnection)
        {
            // Any reconnect of the idle leg, spread over the whole range.
            int wait = LostIdleMinMs + (int)(roll * (LostIdleMaxMs - LostIdleMinMs));
            return new ReconnectWait(wait,
                $"picked at random from {LostIdleMinMs / 1000}-{LostIdleMaxMs / 1000} s " +
                "so a broker restart does not bring every machine back at once");
        }

        // min = 0.5*step, max = 1.5*step, mean = the step.
        int step = StepMs(downMs);
        // The wait is step × (0.5 + roll). Step 5000 with roll 0.25 gives 2500 + 1250 = 3750 ms.
        // The largest step, 30000, peaks at 44999 ms, just under MaxWaitMs.
        int spread = (int)(step * 0.5 + roll * step * 2 * StepSpread);
        return new ReconnectWait(spread,
            $"the {step / 1000} s step, moved at random by up to half");
    }

    /// <summary>
    /// The step depends on how long the link has been down: under 20 s gives 5 s, under 45 s gives
    /// 10 s, under 90 s gives 20 s, and beyond that 30 s (LostIdleMaxMs). downMs 30000 gives 10000.
    /// </summary>
    public static int StepMs(long downMs) =>
        downMs < 20000 ? 5000 :
        downMs < 45000 ? 10000 :
        downMs < 90000 ? 20000 : LostIdleMaxMs;
}
