namespace ValneLio.Core.Settings;

/// <summary>Hover and pin state for the questioned-setting popover. Hover opens; leaving
/// schedules a close after CloseDelay; a click pins the popover open; clicking
/// elsewhere or Escape clears pin and hover.</summary>
public readonly record struct InfoPopoverState(bool Open, bool Pinned, bool Hovering)
{
    public static readonly InfoPopoverState Closed = new(false, false, false);
}

public enum InfoPopoverEvent
{
    PointerEntered, PointerExited, CloseDelayElapsed, Clicked, Escape, ClickedElsewhere,
}

/// <summary>
/// StartCloseTimer and CancelCloseTimer are instructions to the caller, which owns the timer. Step
/// itself never waits.
/// </summary>
public readonly record struct InfoPopoverStep(InfoPopoverState State,
    bool StartCloseTimer, bool CancelCloseTimer);

/// <summary>The popover's arithmetic, as testable functions.
/// Width 320 with 14 padding at 12pt.</summary>
public static class InfoPopoverLogic
{
    public const double TextWidth = 320;
    public const double Padding = 14;
    public const double TextSize = 12;
    public static readonly TimeSpan CloseDelay = TimeSpan.FromMilliseconds(150);

    /// <summary>
    /// Entering, clicking, Escape and clicking elsewhere all cancel a pending close, so an older
    /// timer cannot close a popover that was just reopened or pinned. A click on a pinned popover
    /// unpins and closes it. Escape and ClickedElsewhere leave Hovering unchanged. A
    /// CloseDelayElapsed that arrives while pinned or hovering changes nothing.
    /// </summary>
    public static InfoPopoverStep Step(InfoPopoverState state, InfoPopoverEvent input) => input switch
    {
        InfoPopoverEvent.PointerEntered => new InfoPopoverStep(
            state with { Open = true, Hovering = true }, false, true),
        InfoPopoverEvent.PointerExited => new InfoPopoverStep(
            state with { Hovering = false }, state.Open && !state.Pinned, false),
        InfoPopoverEvent.CloseDelayElapsed => new InfoPopoverStep(
            state.Pinned || state.Hovering ? state : state with { Open = false }, false, false),
        InfoPopoverEvent.Clicked when !state.Pinned => new InfoPopoverStep(
            state with { Open = true, Pinned = true }, false, true),
        InfoPopoverEvent.Clicked => new InfoPopoverStep(
            state with { Open = false, Pinned = false }, false, true),
        InfoPopoverEvent.Escape or InfoPopoverEvent.ClickedElsewhere => new InfoPopoverStep(
            state with { Open = false, Pinned = false }, false, true),
        _ => new InfoPopoverStep(state, false, false),
    };

    /// <summary>Folds a sequence of inputs, for tests and for composing scripted behavior.</summary>
    public static InfoPopoverState Run(InfoPopoverState state, params InfoPopoverEvent[] inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        // Run drops the timer flags, so a close must be scripted explicitly. For example,
        // PointerEntered, PointerExited, CloseDelayElapsed from Closed ends with all three flags
        // false.
        foreach (InfoPopoverEvent input in inputs) state = Step(state, input).State;
        return state;
    }
}
