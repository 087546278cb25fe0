using ValneLio.Live.Answer;
using ValneLio.Live.Detection;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Pipeline;

/// <summary>
/// Everything a live session takes from its caller, with one default per value — so a fully defaulted
/// value behaves exactly as the bridge does with nothing set.
///
/// Only frame-relevant concerns belong here. The bridge’s <c>stdout</c> path has no counterpart: the
/// host is the pipeline’s single writer (seventh-surface DR-004).
/// </summary>
public sealed record SessionSettings
{
    /// Model path. Empty is a session with no Transcript.
    public string ModelPath { get; init; } = "";
    public string Backend { get; init; } = "cpu";
    public int ChunkMs { get; init; } = 160;
    /// <summary>
    /// At the default 160 ms chunk, 2.0 seconds is 12.5 chunks. The two are set separately, so
    /// changing ChunkMs alone shifts that ratio.
    /// </summary>
    public double MaxOutstandingSeconds { get; init; } = 2.0;
    /// <summary>
    /// 400 ms is two and a half default chunks, while MinSpeechMs at 60 is shorter than one chunk.
    /// </summary>
    public int HangoverMs { get; init; } = 400;
    public double EnergyThresholdDb { get; init; } = -45.0;
    public int MinSpeechMs { get; init; } = 60;
    public int MaxUtteranceMs { get; init; } = 15000;
    public bool AnswersEnabled { get; init; } = true;
    public DetectorConfig Detector { get; init; } = new();
    public AnswerConfig Answer { get; init; } = new();
    public ConversationContextMode ContextMode { get; init; } = ConversationContextMode.Disabled;
    public ConversationSummarizer.Config Summarizer { get; init; } = new();
    /// See <see cref="AnswerOutcome.RunId"/>. <see langword="null"/> mints a fresh one — the
    /// default, and what the overlay uses.
    public string? RunId { get; init; }

    /// The answer endpoint’s value for <c>llm_kind</c>. Defaults to Relay — the overlay’s seat.
    public string LlmKind { get; init; } = "relay";
    /// What the host knows about its own output device. Defaults to Software (fail-open).
    public ValneLio.Live.Detection.EchoMode EchoMode { get; init; } = ValneLio.Live.Detection.EchoMode.Software;

    /// The language this session listens for, by <see cref="ValneLio.Live.Config.LiveLanguage.ConfigName"/>.
    /// Defaults to <c>english</c> — the prior default, and a session that must not start on a model
    /// the user has not agreed to download.
    public string Language { get; init; } = "english";
    /// Detector-bias phrases, in place of the <c>VALNELIO_SPEECH_CONTEXTS</c> environment variable.
    public IReadOnlyList<string> SpeechContexts { get; init; } = [];
    /// Whether a programming request earns the Coder block. Off ⇒ pl-core’s generic behaviour.
    public bool CodingRequests { get; init; } = false;

    /// How the Transcript is shaped for display. Defaults to the prose shape.
    public ConversationTimeline.Config Timeline { get; init; } = new();

    public TimeSpan LoadTimeout { get; init; } = TimeSpan.FromSeconds(120);
    public TimeSpan FinishTimeout { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan AnswersDrainTimeout { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Replaces the record's generated ToString, which would print every property, nested configs
    /// included; only these three values appear.
    /// </summary>
    public override string ToString() =>
        $"SessionSettings {{ Backend = {Backend}, ChunkMs = {ChunkMs}, Answers = {AnswersEnabled} }}";
}
