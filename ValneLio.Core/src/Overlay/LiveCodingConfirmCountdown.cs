using System;

namespace ValneLio.Core.Overlay;

/// <summary>The confirmation's lapse as a clock reading: how much is left at a given moment, in time, whole seconds, and as a fill fraction.</summary>
public sealed class LiveCodingConfirmCountdown
{
    public LiveCodingConfirmCountdown(TimeSpan total, DateTimeOffset startedAt)
    {
        Total = total;
        StartedAt = startedAt;
    }

    public TimeSpan Total { get; }

    public DateTimeOffset StartedAt { get; }

    /// <summary>Time left, kept between zero and <see cref="Total"/>.</summary>
    public TimeSpan Remaining(DateTimeOffset now)
    {
        // Capped at Total so that a now before StartedAt never reads more than the full lapse.
        var left = Total - (now - StartedAt);
        if (left < TimeSpan.Zero) return TimeSpan.Zero;
        return left > Total ? Total : left;
    }

    /// <summary>Whole seconds left, rounded up.</summary>
    public int SecondsRemaining(DateTimeOffset now) => (int)Math.Ceiling(Remaining(now).TotalSeconds - 1e-9);

    /// <summary>The bar's fill from 1 to 0 — smooth, or stepped once per whole second.</summary>
    public double Fraction(DateTimeOffset now, bool stepped)
    {
        // A zero or negative lapse reads as empty, which also avoids dividing by zero.
        if (Total <= TimeSpan.Zero) return 0;
        // Stepped example: 10 s total with 4.2 s left rounds up to 5, giving 0.5. The epsilon in
        // SecondsRemaining keeps exactly 4 s reading 4, not 5.
        return stepped
            ? Math.Clamp(SecondsRemaining(now) / Total.TotalSeconds, 0, 1)
            : Math.Clamp(Remaining(now).TotalMilliseconds / Total.TotalMilliseconds, 0, 1);
    }
}
