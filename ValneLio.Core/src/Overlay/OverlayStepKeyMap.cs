namespace ValneLio.Core.Overlay;

/// <summary>Maps a key to the overlay step it performs.</summary>
public static class OverlayStepKeyMap
{
    /// <summary>Returns the step a key performs when the overlay is showing, or throws for an unknown key.</summary>
    public static OverlayStepAction Action(this OverlayStepKey key) => key switch
    {
        OverlayStepKey.Left or OverlayStepKey.Up => OverlayStepAction.Previous,
        OverlayStepKey.Right or OverlayStepKey.Down => OverlayStepAction.Next,
        OverlayStepKey.ShiftUp => OverlayStepAction.ScrollUp,
        OverlayStepKey.ShiftDown => OverlayStepAction.ScrollDown,
        _ => throw new ArgumentOutOfRangeException(nameof(key)),
    };

    /// <summary>Every key that performs a step — mirrors macOS OverlayStepKeyMap.allCases.</summary>
    public static IReadOnlyList<OverlayStepKey> All { get; } =
        [OverlayStepKey.Left, OverlayStepKey.Right, OverlayStepKey.Up, OverlayStepKey.Down, OverlayStepKey.ShiftUp, OverlayStepKey.ShiftDown];

    /// <summary>The directional keys — mirrors OverlayStepKeyMap.directionKeys.</summary>
    public static IReadOnlyList<OverlayStepKey> DirectionKeys { get; } =
        [OverlayStepKey.Left, OverlayStepKey.Right, OverlayStepKey.Up, OverlayStepKey.Down];
}
