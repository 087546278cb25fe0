using ValneLio.Core.Models;

namespace ValneLio.Core.Platform;

/// <summary>
/// Everything the trigger monitor needs to know about activation.
/// Pure value — no timers, no window handles.
/// </summary>
public sealed record TriggerConfiguration(
    ActivationMode Mode,
    ScreenCorner Corner,
    double CornerSize,
    double DwellSeconds,
    double PollSeconds,
    HotKey? HotKey);
