using ValneLio.Core.Overlay;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// The remaining time of one card's display limit: a deadline clock that
/// tolerates the card pausing.
///
/// The card's timeout is a promise about how long the card shows - "closes
/// after 10 seconds" must mean 10 of the seconds the user could actually read
/// it, not 10 wall-clock seconds during which the card closed under them. So
/// the deadline only moves while the card is counting.
/// Without the countdown - one that was never handed a timeout - there is
/// nothing to deplete.
/// </summary>
public sealed class Countdown
{
    /// <summary>The cadence at which the card's timer calls <see cref="Advance"/>.</summary>
    public static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>The most real time the countdown will spend stopped by hover.</summary>
    public static readonly TimeSpan HoverHoldLimit = TimeSpan.FromSeconds(60);

    private readonly TimeSpan _holdLimit;
    private TimeSpan _heldTotal;

    /// <param name="total">The limit to deplete, or <c>null</c> without a countdown.</param>
    public Countdown(TimeSpan? total, TimeSpan? holdLimit = null)
    {
        Total = total;
        Remaining = total;
        _holdLimit = holdLimit ?? HoverHoldLimit;
    }

    /// <summary>The limit this card was handed, if it has one.</summary>
    public TimeSpan? Total { get; }

    /// <summary>What is left, or <c>null</c> when there is no countdown to deplete.</summary>
    public TimeSpan? Remaining { get; private set; }

    /// <summary>Whether the last <see cref="Advance"/> was stopped by hover.</summary>
    public bool Paused { get; private set; }

    /// <summary>True once the limit has been spent.</summary>
    public bool Expired => Remaining is { } r && r <= TimeSpan.Zero;

    /// <summary>
    /// The remaining time as the card's readout shows it - clamped at
    /// zero and formatted by <see cref="OverlayPlan.CountdownText"/>.
    /// </summary>
    public string Readout => OverlayPlan.CountdownText(Remaining is { } r && r < TimeSpan.Zero ? TimeSpan.Zero : Remaining);

    /// <summary>The fraction of the limit left, 0 (spent) to 1 (full).</summary>
    public double Fraction =>
        Total is { } total && Remaining is { } remaining && total > TimeSpan.Zero
            ? Math.Clamp(remaining.TotalMilliseconds / total.TotalMilliseconds, 0, 1)
            : 1;

    /// <summary>
    /// Moves the deadline by the real time that passed.
    ///
    /// While the host is hovered the clock stops - but only up to a total hold;
    /// past it the card counts again so a card abandoned under the cursor
    /// cannot sit there forever. The real time spent stopped is remembered, so
    /// pausing can never make the card outlive <c>timeout + hold limit</c>,
    /// wherever the hovers fell.
    /// </summary>
    public void Advance(TimeSpan elapsed, bool hovered)
    {
        // A negative step, such as a clock that moved backwards, counts as no time passing, so it
        // can never give the card time back.
        if (elapsed < TimeSpan.Zero)
        {
            elapsed = TimeSpan.Zero;
        }

        // With no countdown, Paused still follows hover and Remaining stays null.
        if (Remaining is not { } remaining)
        {
            Paused = hovered;
            return;
        }

        if (!hovered)
        {
            Paused = false;
            Remaining = remaining - elapsed;
            return;
        }

        // This is the hover hold still unspent. If a hold limit below zero was passed in, it is
        // negative.
        var right = _holdLimit - _heldTotal;
        // The step is the part of this tick the hold absorbs, capped by what is left of the hold
        // and never below zero. For example, with a 60 s limit, 59.95 s already held and a 0.1 s
        // tick, the step is 0.05 s.
        var step = elapsed < right ? elapsed : right > TimeSpan.Zero ? right : TimeSpan.Zero;
        _heldTotal += step;
        // Paused is reported only when the hold absorbed the whole tick. A tick that uses up the
        // last of the hold reports counting.
        Paused = step > TimeSpan.Zero && step == elapsed;
        // Only the part of the tick the hold did not absorb is taken off, so the total time held
        // never exceeds the hold limit.
        Remaining = remaining - (elapsed - step);
    }
}
