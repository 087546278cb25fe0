namespace ValneLio.Windows.ViewModels;

/// <summary>The main window's readiness pill, decided once so the screen and the announcement agree.</summary>
public static class ReadinessPillText
{
    /// <summary>
    /// The pill's mood: ready, paused, or needing attention.
    /// </summary>
    /// <param name="state">How close the service is to finding the way.</param>
    /// <param name="isPaused">Whether finding is paused, which reads as a mood, not a fault.</param>
    public static ReadinessPillMood Mood(ReadinessState state, bool isPaused) =>
        state == ReadinessState.Ready
            ? isPaused ? ReadinessPillMood.Paused : ReadinessPillMood.Ready
            : ReadinessPillMood.Attention;

    /// <summary>The bare readiness word.</summary>
    public static string Label(ReadinessState state) =>
        state != ReadinessState.Ready ? "needs attention" : "ready";

    /// <summary>
    /// The pill's text. Ready reads live or ready: the pill is drawn for running,
    /// idle and paused alike, so it needs a word for running. After that, paused names a
    /// choice rather than a fault, and everything else reads as Label says.
    /// </summary>
    /// <param name="state">How close the service is to finding the way.</param>
    /// <param name="isPaused">Whether finding is paused, which reads as a mood, not a fault.</param>
    /// <param name="liveRunning">Whether the live assistant is running, so ready
    /// names the running assistant instead of merely being able to start one.</param>
    /// <param name="companionPaired">Whether a phone is paired.</param>
    public static string Text(
        ReadinessState state,
        bool isPaused,
        bool liveRunning = false,
        bool companionPaired = false) =>
        Word(state, isPaused, liveRunning) + Suffix(state, isPaused, companionPaired, spoken: false);

    /// <summary>The pill's announcement, as it reads when spoken, with the phone named in words.</summary>
    /// <param name="state">How close the service is to finding the way.</param>
    /// <param name="isPaused">Whether finding is paused, which reads as a mood, not a fault.</param>
    /// <param name="liveRunning">Whether the live assistant is running.</param>
    /// <param name="companionPaired">Whether a phone is paired.</param>
    public static string SpokenText(
        ReadinessState state,
        bool isPaused,
        bool liveRunning = false,
        bool companionPaired = false) =>
        Word(state, isPaused, liveRunning) + Suffix(state, isPaused, companionPaired, spoken: true);

    private static string Word(ReadinessState state, bool isPaused, bool liveRunning)
    {
        // Mood decides first, so paused applies only when the state is ready.
        var mood = Mood(state, isPaused);
        if (mood == ReadinessPillMood.Paused)
        {
            return "paused";
        }

        if (mood == ReadinessPillMood.Attention)
        {
            // Every state other than ready reads "needs attention", paused or not.
            return Label(state);
        }

        // Ready reads "live" only while the assistant runs. For example, ready, running and paired
        // shows "live · Phone" and is spoken as "live, phone paired", while paused and paired
        // shows just "paused".
        return liveRunning ? "live" : "ready";
    }

    /// <summary>The phone suffix, present only when ready and a phone is paired.</summary>
    /// <param name="state">How close the service is to finding the way.</param>
    /// <param name="isPaused">Whether finding is paused.</param>
    /// <param name="companionPaired">Whether a phone is paired.</param>
    /// <param name="spoken">Whether the suffix is for the announcement.</param>
    private static string Suffix(
        ReadinessState state,
        bool isPaused,
        bool companionPaired,
        bool spoken) =>
        companionPaired && Mood(state, isPaused) == ReadinessPillMood.Ready
            ? spoken ? SpokenCompanionSuffix : CompanionSuffix
            : "";

    /// <summary>The phone suffix as the pill shows it.</summary>
    public const string CompanionSuffix = " · Phone";

    /// <summary>The phone suffix as it is announced.</summary>
    public const string SpokenCompanionSuffix = ", phone paired";
}
