/*
 * Bundles the outside inputs of a live session as delegates and values, so settings, sign-in
 * state, model paths and microphone access are read each time they are called. Members marked
 * required must be set in the object initializer. The others either fall back to the defaults
 * shown or stay null.
 */
using ValneLio.Core.Analysis;
using ValneLio.Live.Answer;
using ValneLio.Live.Config;
using ValneLio.Live.Metrics;
using ValneLio.Live.Model;
using ValneLio.Live.Pipeline;
using ValneLio.Live.Profile;
using ValneLio.Live.Relay;
using ValneLio.Live.Speech;

namespace ValneLio.Live.Session;

public sealed record LiveSessionDependencies
{
    public required Func<LiveSettings> Settings { get; init; }
    public required Func<bool> IsSignedIn { get; init; }
    /// <summary>
    /// Defaults to a delegate that returns null.
    /// </summary>
    public Func<LiveUsageLimit?> UsageLimit { get; init; } = static () => null;

    public Func<bool> UnderMaintenance { get; init; } = static () => false;

    public required Func<string?> InstalledModelPath { get; init; }

    /// <summary>
    /// Not required and has no default, so it stays null unless set. Unlike InstalledModelPath, it
    /// takes a slot.
    /// </summary>
    public Func<LiveModelSlot, string?> InstalledModel { get; init; }

    public required Func<MicrophoneAccess> Microphone { get; init; }

    public required Func<ILiveRelay?> MakeRelay { get; init; }

    /// <summary>
    /// Factory for the coordinator, given the session settings, an answer stream and the metrics
    /// sink.
    /// </summary>
    public required Func<SessionSettings, IAnswerStreaming, ILiveMetricsSink, SessionCoordinator> MakeSession { get; init; }

    /// <summary>
    /// The second argument has the same type as the result of RunningMeetingApps.
    /// </summary>
    public required Func<LiveSettings, IReadOnlyList<string>, IReadOnlyList<ILiveAudioSource>> MakeSources { get; init; }

    public required Func<LiveSettings, IReadOnlyList<string>> RunningMeetingApps { get; init; }

    public required Func<bool> AppAudioSupported { get; init; }

    public Func<ILiveMetricsSink> MakeMetricsSink { get; init; } = static () => new NullMetricsSink();
    /// <summary>
    /// Profile, PreparedAnswers, SpeechBackends and UpdateSpeechEngine have no default, so they
    /// stay null unless set.
    /// </summary>
    public Func<Task<ResumeProfileResult>> Profile { get; init; }
    public Func<Task<PreparedAnswerBank>> PreparedAnswers { get; init; }
    public Func<bool> TermsAccepted { get; init; } = static () => true;
    public Func<LiveSettings, SpeechBackendPlan> SpeechBackends { get; init; }

    /// <summary>
    /// Receives a function that maps one engine choice to another.
    /// </summary>
    public Action<Func<SpeechEngineChoice, SpeechEngineChoice>> UpdateSpeechEngine { get; init; }
    /// <summary>
    /// Clock source, which defaults to the system clock.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;
}
