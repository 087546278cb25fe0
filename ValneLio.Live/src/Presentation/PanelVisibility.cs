using ValneLio.Live.Pipeline;

namespace ValneLio.Live.Presentation;

/// <summary>Decides whether the teleprompter strip may show. Pure so it can be tested.</summary>
/// <remarks>
/// Gated on the session position, not merely on a teleprompter existing.
/// </remarks>
public static class PanelVisibility
{
    /// <summary>The teleprompter strip, in teleprompter mode, shown only while a session speaks.</summary>
    public static bool TeleprompterVisible(
        TeleprompterDisplayMode display, SessionState state, bool hidden) =>
        display == TeleprompterDisplayMode.Teleprompter
        && state is SessionState.Running or SessionState.Flushing
        && !hidden;

    /// <summary>The AnswersPanel only in Verbose mode.</summary>
    public static bool AnswersPanel(TeleprompterDisplayMode display) =>
        display == TeleprompterDisplayMode.Verbose;
}
