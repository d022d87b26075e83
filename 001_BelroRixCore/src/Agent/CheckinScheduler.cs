namespace BelroRix.Core.Agent;

using System;

/// <summary>
/// Pure policy: converts the check-in response's scheduler hint (next_checkin_seconds)
/// into a sleep interval, clamped to sane bounds. Missing/non-positive falls back to
/// the minimum (check-in unknown/invalid must not disable the cadence).
/// </summary>
public static class CheckinScheduler
{
    public static readonly TimeSpan Min = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Max = TimeSpan.FromHours(1);

    public static TimeSpan IntervalFromNext(long nextSeconds)
    {
        // Zero or negative hints fall back to Min rather than stopping check-ins.
        if (nextSeconds <= 0) return Min;
        var interval = TimeSpan.FromSeconds(nextSeconds);
        if (interval < Min) return Min;
        // Example: 10 gives 30 s, 600 gives 10 min, 7200 gives 1 h.
        return interval > Max ? Max : interval;
    }
}
