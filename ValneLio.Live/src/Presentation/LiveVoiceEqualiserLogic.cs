namespace ValneLio.Live.Presentation;

/// <summary>
/// The pure, testable heart of the floating pill's voice equaliser: four bars, geometry from a
/// caller-supplied size, and a height function with three regimes (quantised steps when Reduced Motion
/// is on, breathing when the level is under <see cref="SilenceThreshold"/>, continuous wobble
/// otherwise).
/// </summary>
/// <remarks>
/// Deliberately void of UI so it is testable without a window; the consuming control owns a timer and
/// calls <see cref="Height"/> per bar each tick, using <see cref="FrameInterval"/> or
/// <see cref="ReducedInterval"/> as its interval.
/// </remarks>
public static class LiveVoiceEqualiserLogic
{
    /// <summary>The number of bars in the equaliser.</summary>
    public const int BarCount = 4;

    /// <summary>The resting height, in points, of every bar (and the floor of the breathing regime).</summary>
    public const double MinHeight = 2.4;

    /// <summary>Levels below this fraction breathe by themselves.</summary>
    public const double SilenceThreshold = 0.08;

    /// <summary>The nominal breathing height, in points.</summary>
    public const double BreathHeight = 4d;

    /// <summary>The breathing period, in seconds.</summary>
    public const double BreathPeriodSeconds = 2.4;

    /// <returns><paramref name="size"/> × 0.15.</returns>
    public static double BarWidth(double size) => size * 0.15;

    /// <returns><paramref name="size"/> × 0.11.</returns>
    public static double Gap(double size) => size * 0.11;

    /// <returns><c>4 × BarWidth(size) + 3 × Gap(size)</c>.</returns>
    public static double Width(double size) => BarCount * BarWidth(size) + (BarCount - 1) * Gap(size);

    /// <summary>The reduced-motion step boundaries on the 0-1 level scale.</summary>
    private const double MotionBoundaryLevel = 0.15;
    private const double ActiveBoundaryLevel = 0.55;

    /// <returns><c>0</c> below 0.15, <c>0.5</c> on [0.15, 0.55), <c>1</c> at or above 0.55. The
    /// boundaries are half-open.</returns>
    public static double Step(double level) => level < MotionBoundaryLevel
        ? 0d
        : level < ActiveBoundaryLevel ? 0.5 : 1d;

    /// <summary>The 0.7/1/0.85/0.6 per-bar weights of the reduced-motion size, indexed
    /// <c>(bar % 4 + 4) % 4</c>.</summary>
    public static IReadOnlyList<double> ReducedWeights { get; } = [0.7d, 1d, 0.85d, 0.6d];

    /// <summary>The level-regime tick interval (1/30 s, 33.33 ms).</summary>
    public static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1d / 30d);

    /// <summary>The reduced-motion bar retarget interval (1 s), used in place of the wobble.</summary>
    public static readonly TimeSpan ReducedInterval = TimeSpan.FromSeconds(1d);

    /// <returns>The height, in points, of bar <paramref name="bar"/> (0-3) at the given normalised
    /// <paramref name="level"/>, wall-clock <paramref name="timeSeconds"/> and equaliser
    /// <paramref name="size"/>, under the Reduced Motion flag.</returns>
    /// <remarks>
    /// <b>Reduced Motion</b> (checked first): the level is quantised by <see cref="Step"/> into the
    /// weighted size, <c>MinHeight + (size − MinHeight) × (Step == 0 ? 0.08 : Step × weight)</c>; this
    /// function returns the target per bar. <b>Breathing regime</b> (level &lt; 0.08):
    /// <c>MinHeight + 1.6 × (sin(t·2π/BreathPeriodSeconds − bar × 0.9) + 1) / 2</c>, a 0.9-radian
    /// per-bar stagger. <b>Wobble</b>: clamp the level to [0, 1], let
    /// <c>energy = 0.72 + 0.28·sin(t·9 + bar·1.7)</c>, then
    /// <c>MinHeight + (size − MinHeight) × min(1, level × energy)</c>.
    /// </remarks>
    public static double Height(int bar, double level, double timeSeconds, double size, bool reduceMotion)
    {
        // NaN or infinity counts as silence, so a broken level breathes (or steps to 0) instead of
        // filling the bars.
        var clampedLevel = Math.Min(1d, Math.Max(0d, double.IsFinite(level) ? level : 0));
        // Never negative, so a size below MinHeight pins every regime at MinHeight rather than
        // shrinking the bars.
        var aboveBase = Math.Max(0d, size - MinHeight);

        // Checked first, so silence under Reduced Motion gives a static 0.08 floor with no
        // breathing, and the result never depends on time.
        if (reduceMotion)
        {
            var step = Step(clampedLevel);
            // Same values and order as ReducedWeights; a change to one must be made to the other.
            double[] weights = [0.7d, 1d, 0.85d, 0.6d];
            // Wraps any index, including negatives: bar -1 gives 3 (0.6), bar 5 gives 1 (1.0).
            var weight = weights[(((bar % BarCount) + BarCount) % BarCount)];
            // Example: size 20 gives aboveBase 17.6; level 0.3 on bar 1 gives 2.4 + 17.6 × 0.5 =
            // 11.2, and level 0.1 gives 2.4 + 17.6 × 0.08 ≈ 3.81.
            return MinHeight + aboveBase * (step == 0 ? 0.08d : step * weight);
        }

        if (clampedLevel < SilenceThreshold)
        {
            var breath = timeSeconds * 2d * Math.PI / BreathPeriodSeconds - (bar * 0.9d);
            // Ignores size: the height swings from MinHeight to 2.4 + 1.6 = 4.0, which is
            // BreathHeight.
            return MinHeight + 1.6d * ((Math.Sin(breath) + 1d) / 2d);
        }

        // Ranges from 0.44 to 1.0, so even full level wobbles between 44% and 100% of aboveBase.
        var heightFactor = 0.72d + 0.28d * Math.Sin((timeSeconds * 9d) + (bar * 1.7d));
        // Example: size 20, level 0.5, factor 1 gives 2.4 + 17.6 × 0.5 = 11.2.
        return MinHeight + aboveBase * Math.Min(1d, clampedLevel * heightFactor);
    }
}
