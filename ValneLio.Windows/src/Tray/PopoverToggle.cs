using System;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Tray;

public enum PopoverAction { Ignore, Show, Hide }

/// <summary>
/// The popover's open state and its reopen guard. Clicking the tray icon while
/// the popover is open first closes it by deactivation; the click itself would
/// then open it again at once. The guard swallows that reopen for a moment.
///
/// Only a deactivation arms it; any other close is deliberate and an immediate
/// reopen must work. The guard is 400 ms.
/// </summary>
public sealed class PopoverToggle
{
    public static readonly TimeSpan ReopenGuard = TimeSpan.FromMilliseconds(400);

    private readonly IClock _clock;
    private DateTimeOffset? _closedByDeactivation;

    public PopoverToggle(IClock clock) => _clock = clock;

    public bool IsOpen { get; private set; }

    /// <summary>How the icon should react now. Ignore answers the guard.</summary>
    public PopoverAction Request()
    {
        // While open, every click hides, whatever the guard holds.
        if (IsOpen) return PopoverAction.Hide;
        if (_closedByDeactivation is { } closed && _clock.UtcNow - closed < ReopenGuard)
            return PopoverAction.Ignore;
        return PopoverAction.Show;
    }

    /// <summary>The popover reports it opened — not the request succeeded.</summary>
    public void Opened()
    {
        IsOpen = true;
        // Opening clears any pending guard, so it never outlives the popover it was armed for.
        _closedByDeactivation = null;
    }

    /// <summary>The popover reports it closed. Only deactivation arms the
    /// guard.</summary>
    public void Closed(bool byDeactivation)
    {
        // A duplicate close report neither re-arms nor clears the guard.
        if (!IsOpen) return;
        IsOpen = false;
        // A deliberate close clears the guard, so the next click opens at once.
        _closedByDeactivation = byDeactivation ? _clock.UtcNow : null;
    }
}
