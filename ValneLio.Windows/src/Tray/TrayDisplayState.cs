using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Tray;

/// <summary>
/// The tray icon's display states and the worker-to-icon mapping (§20).
/// Maintenance outranks paused: the worker no-ops under maintenance, so showing
/// Paused would be a lie. Capturing covers both capturing and analyzing.
/// </summary>
public enum TrayDisplayState
{
    Resting,
    Capturing,
    Paused,
    Maintenance,
}

public static class TrayDisplayStates
{
    /// <summary>
    /// The order of the checks is the precedence: maintenance, then paused, then the worker's
    /// state. Every other analysis state shows as Resting.
    /// </summary>
    public static TrayDisplayState Resolve(bool underMaintenance, bool paused, AnalysisState state)
    {
        if (underMaintenance)
            return TrayDisplayState.Maintenance;
        if (paused)
            return TrayDisplayState.Paused;
        return state is AnalysisState.Capturing or AnalysisState.Analyzing
            ? TrayDisplayState.Capturing
            : TrayDisplayState.Resting;
    }

    /// <summary>No maintenance source: the mapping in isolation.</summary>
    public static TrayDisplayState Resolve(bool paused, AnalysisState state) =>
        Resolve(underMaintenance: false, paused, state);

    /// <summary>
    /// The default arm covers Resting and any value outside the enum.
    /// </summary>
    public static string Label(this TrayDisplayState state) => state switch
    {
        TrayDisplayState.Capturing => "Capturing",
        TrayDisplayState.Paused => "Paused",
        TrayDisplayState.Maintenance => "Under maintenance",
        _ => "Resting",
    };

    /// <summary>
    /// The state with the update fact appended, as plain words.
    /// </summary>
    public static string Label(this TrayDisplayState state, UpdateState update,
                               string? version)
    {
        // A null or whitespace version gives no suffix, and the version is trimmed. Paused with
        // Available and " 1.2 " gives "Paused, update 1.2 available". Other update states add
        // nothing.
        var suffix = string.IsNullOrWhiteSpace(version) ? "" : " " + version.Trim();
        return update switch
        {
            UpdateState.Available => $"{state.Label()}, update{suffix} available",
            UpdateState.ReadyToInstall => $"{state.Label()}, update{suffix} ready to install",
            _ => state.Label(),
        };
    }

    // The product name and the state separated by an em dash.
    public static string ToolTip(this TrayDisplayState state) =>
        "ValneLio — " + state.Label();

    /// <summary>
    /// Same prefix as the state-only tooltip, with the update fact appended.
    /// </summary>
    public static string ToolTip(this TrayDisplayState state, UpdateState update,
                                 string? version) =>
        "ValneLio — " + state.Label(update, version);
}
