using System;

namespace ValneLio.Core.Analysis;

/// <summary>
/// Immutable UI-neutral recovery action carried from a mapped analysis error into the overlay's next state. App
/// owns wording and navigation; Core only distinguishes fresh automatic retry from opening existing settings or
/// asking for an ordinary restart.
/// </summary>
public enum AnalysisFailureAction
{
    /// <summary>
    /// Retry is the only action that reruns the analysis; the other two send the user elsewhere.
    /// </summary>
    Retry,
    OpenAccount,
    RestartApp
}

public static class AnalysisFailureActionExtensions
{
    /// <summary>
    /// A value outside the defined members throws instead of producing an empty label.
    /// </summary>
    public static string Label(this AnalysisFailureAction action) => action switch
    {
        AnalysisFailureAction.Retry => "Try again",
        AnalysisFailureAction.OpenAccount => "Open Account",
        AnalysisFailureAction.RestartApp => "Restart ValneLio",
        _ => throw new ArgumentOutOfRangeException(nameof(action))
    };
}
