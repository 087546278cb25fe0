using ValneLio.Live.Config;
using ValneLio.Live.Session;

namespace ValneLio.Live.Presentation;

/// <summary>
/// Which presentation panels the coordinator keeps open. Panels exist only while a session
/// listens: the coordinator builds, updates, and closes them as one group so the teleprompter and
/// the answers panel never disagree about whether a question is on screen.
/// </summary>
public static class LivePanelVisibility
{
    /// The teleprompter stage: only while listening, and only when the user wants the
    /// panel at this moment. Transcript caption plus question are part of the teleprompter,
    /// not a third panel.
    public static bool Teleprompter(LiveStateKind state, LiveSettings live, bool hidden) =>
        state == LiveStateKind.Listening && live.ShowTeleprompter && !hidden;

    /// The answers stage: only while listening, and only when the display mode calls for the
    /// answers panel or the user asked for it.
    public static bool Answers(LiveStateKind state, LiveSettings live) =>
        state == LiveStateKind.Listening &&
        (PanelVisibility.AnswersPanel(live.Teleprompter.Display) ||
         live.ShowAnswersPanel);
}
