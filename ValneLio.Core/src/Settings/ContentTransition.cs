namespace ValneLio.Core.Settings;

/// <summary>Which way the detail column travels. Moving forward in the page order is
/// Forward; back is Backward.</summary>
public enum SlideDirection
{
    Forward,
    Backward
}

/// <summary>The detail column's push transition, as testable functions/constants. The
/// sliding distance is 28; the reduced-motion cross-fade is 160ms.</summary>
public static class ContentSlideLogic
{
    public const double Distance = 28;
    public static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(280);
    public static readonly TimeSpan ReducedFadeDuration = TimeSpan.FromMilliseconds(160);

    /// <summary>The fade timing: the old pane fades out over ExitDuration and the new one
    /// starts after EntryDelay.</summary>
    public static readonly TimeSpan ExitDuration = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// EntryDelay (60ms) is shorter than ExitDuration (100ms), so the two panes overlap for 40ms
    /// while one fades out and the other fades in.
    /// </summary>
    public static readonly TimeSpan EntryDelay = TimeSpan.FromMilliseconds(60);

    /// <summary>Travel compares the two panes' positions in the given order: a later or equal
    /// position is Forward, an earlier one Backward; a pane not in the order tells Forward.</summary>
    public static SlideDirection Travel<T>(T from, T to, IReadOnlyList<T> order)
    {
        ArgumentNullException.ThrowIfNull(order);
        int fromIndex = -1, toIndex = -1;
        for (int i = 0; i < order.Count; i++)
        {
            // Only the first match counts, so a pane listed twice takes its earliest position.
            if (fromIndex < 0 && EqualityComparer<T>.Default.Equals(order[i], from)) fromIndex = i;
            if (toIndex < 0 && EqualityComparer<T>.Default.Equals(order[i], to)) toIndex = i;
        }
        // A pane missing from the order, or an empty order, falls back to Forward.
        if (fromIndex < 0 || toIndex < 0) return SlideDirection.Forward;
        // Equal positions count as Forward, so moving to the page already shown enters from the
        // right.
        return toIndex >= fromIndex ? SlideDirection.Forward : SlideDirection.Backward;
    }

    /// <summary>Where the new pane starts before it slides to rest: a forward move enters
    /// from the right (+Distance); a backward move enters from the left (−Distance).</summary>
    public static double EntryOffset(SlideDirection direction) =>
        direction == SlideDirection.Forward ? Distance : -Distance;
}
