namespace ValneLio.Core.Orchestration;

/// <summary>
/// The wording is shared so every platform tells the same story.
/// </summary>
public static class TextRecognitionWarmUpCopy
{
    /// <summary>
    /// Also opens the spoken announcement, so changing it changes what screen readers say. With 23
    /// seconds left it reads "Getting ValneLio ready. About 25 s left." then the overlay
    /// explanation. With 7 it says "About 7 s left", and at zero or below "Almost done".
    /// </summary>
    public const string Title = "Getting ValneLio ready";

    /// <summary>
    /// What this is, in words a non-developer recognises as an installer: what is
    /// happening, that it happens once, and that answers are slower until it ends.
    ///
    /// "Setting up text reading" rather than naming the engine being set up.
    /// </summary>
    public const string Explanation =
        "Setting up text reading on this computer. " +
        "This happens once after installing or updating, and answers are slower until it finishes.";

    /// <summary>The same explanation without the note about slower answers.</summary>
    public const string OverlayExplanation =
        "Setting up text reading on this computer. " +
        "This happens once after installing or updating.";

    /// <summary>
    /// What to say where nobody is watching for the indicator to move. Speaking it once,
    /// rather than on every poll: a screen reader reading a progress figure aloud twice
    /// a second is worse than the silence it replaces.
    /// </summary>
    public static string OverlayAnnouncement(int secondsLeft) =>
        $"{Title}. {TimeLeft(secondsLeft)}. {OverlayExplanation}";

    /// <summary>
    /// The time left as shown to a person; see <see cref="Shown"/> for the rounding.
    /// </summary>
    public static string TimeLeft(int seconds) =>
        seconds <= 0 ? "Almost done" : $"About {Shown(seconds)} s left";

    /// <summary>The same, abbreviated, for a heading that has no room to spare.</summary>
    public static string ShortTimeLeft(int seconds) =>
        seconds <= 0 ? "Almost done" : $"~{Shown(seconds)} s";

    /// <summary>Exact while there is little left (the last seconds are what a person
    /// waits on), then rounded up to a multiple of five so the figure does not change
    /// every second.</summary>
    private static int Shown(int seconds) =>
        seconds <= 10 ? seconds : (int)Math.Ceiling(seconds / 5.0) * 5;
}
