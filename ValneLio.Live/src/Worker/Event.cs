using ValneLio.Live.Audio;

namespace ValneLio.Live.Worker;

public sealed record WordTiming(string Text, int StartMs, int EndMs)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print Text. Only the timings appear
    /// when a WordTiming is logged or formatted.
    /// </summary>
    public override string ToString() => $"WordTiming {{ StartMs = {StartMs}, EndMs = {EndMs} }}";
}

/// <summary>
/// `{"type":"ready",...}` — sent once, after the model is loaded and
/// warmed. Nothing else may be sent before this.
/// </summary>
public sealed record ReadyEvent(
    int Version,
    string BackendRequested,
    string BackendObserved,
    /// <summary>
    /// <c>MLX.GPU.ActiveMemory</c> in bytes — reads <b>0</b> on the CPU
    /// backend, not <c>null</c>. <c>null</c> when absent from the event.
    /// </summary>
    long? MetalAllocatedBytes,
    string ModelPath,
    double LoadMs,
    double WarmupMs,
    string RuntimeVersion,
    int ChunkMs,
    System.Text.Json.JsonElement StreamingConfig,
    System.Text.Json.JsonElement? SpeechEndDetector,
    string? DeviceName = null,
    IReadOnlyList<string>? Languages = null) : WorkerEvent
{
    /// <summary>
    /// Whether this worker declares that it can transcribe
    /// <paramref name="language"/>. The worker process is
    /// language-agnostic — `Worker/main.swift` never looks at
    /// `options.language`; `ParakeetEngine`'s CTC head always emits
    /// English pieces — so this is a property of the *checkpoint*, not a
    /// knob the resolver can turn. A worker that predates the field
    /// yields <c>null</c>, which falls back to the English-models-emit-
    /// English-pieces invariant rather than guessing.
    ///
    /// An empty <paramref name="language"/> means "no distinct model
    /// wanted" — the same case `ModelResolver` treats as free to reuse
    /// *whatever* is already loaded — so it reads as supported.
    /// </summary>
    public bool Supports(string? language)
    {
        if (string.IsNullOrEmpty(language)) return true;
        // A declared list decides on its own, even when it leaves out English, and an empty list
        // rejects every non-empty language. Matching is ordinal, so "EN" does not match "en".
        if (Languages is { } declared) return declared.Contains(language, StringComparer.Ordinal);
        return WorkerLanguage.IsEnglish(language);
    }
}

/// <summary>
/// `{"type":"ack",...}` — the worker has processed a batch. <c>ProcessedNs</c>
/// is its own monotonic clock, for measuring worker-side work; it is not
/// comparable to anything else and never needs to be.
/// </summary>
public sealed record AckEvent(
    string SessionId,
    SourceId Source,
    ulong Sequence,
    long FirstSample,
    int Count,
    ulong ReceivedNs,
    ulong ProcessedNs) : WorkerEvent
{
    public override string Session => SessionId;

    /// <summary>
    /// checked makes a sum past long.MaxValue throw OverflowException instead of wrapping negative.
    /// FirstSample 16000 with Count 320 gives 16320, one past the batch's last sample.
    /// </summary>
    public long EndSample => checked(FirstSample + Count);
}

/// <summary>
/// `{"type":"transcript",...}`. <c>Revision</c> increments every time the
/// same utterance's text changes, so a reconciler can always take the
/// latest one; <c>IsFinal</c> rides on the last revision of an utterance.
/// <c>Words</c> is empty for any worker that cannot produce alignments.
///
/// <c>Language</c> is optional: a worker that emits it (a Whisper worker
/// does, off the recognised-language token) lets the host reject the *text*
/// of this transcript when it is not a worker the resolver asked for, where
/// <see cref="WorkerRouter"/> is otherwise limited to rejecting the *worker*
/// before it ever says a word (spec §7.1). An absent field, or an empty
/// one, changes nothing.
/// </summary>
public sealed record TranscriptEvent(
    string SessionId,
    SourceId Source,
    int Utterance,
    int Revision,
    bool IsFinal,
    string Text,
    IReadOnlyList<WordTiming> Words,
    ulong EmittedNs,
    string? Language = null) : WorkerEvent
{
    public override string Session => SessionId;
}
