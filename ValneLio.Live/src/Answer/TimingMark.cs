namespace ValneLio.Live.Answer;

/// <summary>
/// A named point on the sidecar's monotonic clock, captured on the way back through the wire
/// protocol. Each trigger (`TriggerId` is the sidecar's correlation id, assigned per `ask`) walks
/// the same fixed sequence, so the gap between two names is a per-stage latency in
/// nanosecond-exact precision. The sidecar sends them in order; this type carries them verbatim.
/// </summary>
/// <param name="TriggerId">The sidecar's per-`ask` id. 0 is legacy line mode, which cannot stream.</param>
/// <param name="Name">
/// One of: Received, FlushDone, PromptBuilt, ApiFirstByte, FirstToken, LastToken, TtsStarted,
/// FirstAudio, PlaybackDone — in that order. Not every trigger walks all nine (line mode is
/// flush-to-first-token only; an unanswered question stops at FlushDone).
/// </param>
/// <param name="TNs">Nanoseconds on <c>System.Diagnostics.Stopwatch</c>'s clock. Subtractable only within one sidecar process and one trigger.</param>
/// <param name="Detail">Stage-specific: PromptBuilt → "question" | "exchange" | "capture"; the Api* marks → the stop reason; the token marks → null.</param>
public sealed record TimingMark(int TriggerId, string Name, ulong TNs, string? Detail = null);
