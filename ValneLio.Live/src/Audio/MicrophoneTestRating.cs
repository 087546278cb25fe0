namespace ValneLio.Live.Audio;

/// <summary>
/// Overall verdict of the microphone check, rendered as a single word. Declaration order is the severity
/// order <see cref="MicrophoneTestRatings.Worst(MicrophoneTestRating, MicrophoneTestRating)"/> relies on, so it cannot be
/// reordered.
/// </summary>
public enum MicrophoneTestRating { Good, Okay, Poor }

/// <summary>One band of the level meter: which rating a run of the normalised level falls under.</summary>
public sealed record MicrophoneMeterZone(MicrophoneTestRating Rating, double From, double To);

/// <summary>The word shown for each verdict — the one rendering, so no caller re-derives it from an enum name.</summary>
public static class MicrophoneTestRatings
{
    /// <summary>
    /// The default arm renders Poor, and also renders any value outside the declared three.
    /// </summary>
    public static string Word(this MicrophoneTestRating rating) => rating switch
    {
        MicrophoneTestRating.Good => "Good",
        MicrophoneTestRating.Okay => "Okay",
        _ => "Poor",
    };

    /// <summary>The worse of two ratings — how several diagnostics combine into one.</summary>
    public static MicrophoneTestRating Worst(MicrophoneTestRating a, MicrophoneTestRating b) => a > b ? a : b;
}
