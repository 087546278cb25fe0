/*
 * Turns commands for a speech worker into newline-terminated JSON lines, one object per command,
 * each tagged with a "type" field. WorkerCommand is a closed set of nested records, and EncodeLine
 * validates whichever case it holds before writing that case's fields. Start passes its speech
 * contexts through CleanedSpeechContexts, and Audio packs its samples as base64 little-endian
 * float32. WorkerEvent is the base for messages going the other way and carries an optional
 * session.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using ValneLio.Live.Audio;

using Stream = System.IO.Stream;

namespace ValneLio.Live.Worker;

public abstract record WorkerCommand
{
    public const int MaxSpeechContexts = 100;
    public const int MaxSpeechContextLength = 64;
    public sealed record Load(LoadParameters Parameters) : WorkerCommand;
    public sealed record Start(
        string Session,
        IReadOnlyList<SourceId> Sources,
        string? Language = null,
        IReadOnlyList<string>? SpeechContexts = null) : WorkerCommand;
    public sealed record Audio(AudioPacket Packet, string Session) : WorkerCommand;
    public sealed record Finish(string Session) : WorkerCommand;
    public sealed record Cancel(string Session) : WorkerCommand;
    public sealed record Shutdown : WorkerCommand;

    /// <summary>
    /// A private constructor means only the nested sealed records can derive, so the switch in
    /// EncodeLine sees one of these six cases.
    /// </summary>
    private WorkerCommand()
    {
    }

    /// <summary>
    /// Sealing ToString stops derived records from generating their own, so logs show only the type
    /// name and never sample data or session ids.
    /// </summary>
    public sealed override string ToString() => GetType().Name;

    public byte[] EncodeLine()
    {
        using var stream = new MemoryStream();
        using (var json = new Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            switch (this)
            {
                case Load(var p):
                    ArgumentException.ThrowIfNullOrWhiteSpace(p.AsrModel);
                    ArgumentException.ThrowIfNullOrWhiteSpace(p.Backend);
                    // ChunkMs and MaxUtteranceMs must be positive, while HangoverMs and
                    // MinSpeechMs may be zero; a NaN or infinite threshold is rejected because
                    // JSON numbers cannot represent it.
                    if (p.ChunkMs <= 0 || p.HangoverMs < 0 || !double.IsFinite(p.EnergyThresholdDb) ||
                        p.MinSpeechMs < 0 || p.MaxUtteranceMs <= 0) throw new ArgumentException("Invalid speech worker load parameters.");
                    json.WriteString("type", "load");
                    json.WriteNumber("v", 1);
                    json.WriteString("asr_model", p.AsrModel);
                    json.WriteString("backend", p.Backend);
                    json.WriteNumber("chunk_ms", p.ChunkMs);
                    json.WriteNumber("hangover_ms", p.HangoverMs);
                    json.WriteNumber("energy_threshold_db", p.EnergyThresholdDb);
                    json.WriteNumber("min_speech_ms", p.MinSpeechMs);
                    json.WriteNumber("max_utterance_ms", p.MaxUtteranceMs);
                    json.WriteBoolean("runtime_endpointing", p.RuntimeEndpointing);
                    break;
                case Start(var session, var sources, var language, var speechContexts):
                    Header(json, "start", session);
                    // Duplicates are detected through SourceId equality; an empty or repeated list
                    // throws before any source is written.
                    if (sources.Count == 0 || sources.Distinct().Count() != sources.Count)
                        throw new ArgumentException("Start requires distinct audio sources.");
                    json.WriteStartArray("sources");
                    foreach (var source in sources) json.WriteStringValue(source.WireName());
                    json.WriteEndArray();
                    if (!string.IsNullOrEmpty(language)) json.WriteString("language", language);
                    // A null list counts as empty, and the field is left out when no phrase
                    // survives cleaning.
                    IReadOnlyList<string> contexts = CleanedSpeechContexts(speechContexts ?? []);
                    if (contexts.Count > 0)
                    {
                        json.WriteStartArray("speech_contexts");
                        foreach (string context in contexts) json.WriteStringValue(context);
                        json.WriteEndArray();
                    }

                    break;
                case Audio(var packet, var session):
                    Header(json, "audio", session);
                    json.WriteString("source", packet.Source.WireName());
                    json.WriteNumber("seq", packet.Sequence);
                    json.WriteNumber("first_sample", packet.FirstSampleIndex);
                    json.WriteNumber("n", packet.Samples.Length);
                    json.WriteNumber("capture_ns", packet.CaptureHostTimeNs);
                    // The checked multiply throws rather than wrapping on huge packets; for
                    // example, 480 samples give 1920 bytes, each sample written at offset index*4
                    // in little-endian order whatever the host's byte order.
                    byte[] pcm = new byte[checked(packet.Samples.Length * sizeof(float))];
                    for (int index = 0; index < packet.Samples.Length; index++)
                        BinaryPrimitives.WriteSingleLittleEndian(pcm.AsSpan(index * sizeof(float)), packet.Samples.Span[index]);
                    json.WriteBase64String("pcm_f32_b64", pcm);
                    // Zeroes the intermediate buffer once its base64 text has been written.
                    Array.Clear(pcm);
                    break;
                case Finish(var session):
                    Header(json, "finish", session);
                    break;
                case Cancel(var session):
                    Header(json, "cancel", session);
                    break;
                case Shutdown:
                    json.WriteString("type", "shutdown");
                    break;
            }
            json.WriteEndObject();
        }
        // The writer is disposed, and so flushed, before the newline is appended; otherwise the
        // newline could land ahead of buffered JSON.
        stream.WriteByte((byte)'\n');
        return stream.ToArray();
    }

    /// <summary>
    /// Trims each phrase, then skips it if it is empty, over 64 UTF-16 units, holds an unpaired
    /// surrogate, or matches an earlier phrase case-insensitively, keeping the first spelling; ["
    /// Foo ", "foo", ""] yields ["Foo"], and null entries act as empty.
    /// </summary>
    public static IReadOnlyList<string> CleanedSpeechContexts(IEnumerable<string> phrases)
    {
        ArgumentNullException.ThrowIfNull(phrases);
        var cleaned = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (string phrase in phrases)
        {
            // The cap counts kept phrases, not inputs read.
            if (cleaned.Count >= MaxSpeechContexts) break;
            string value = (phrase ?? "").Trim();
            if (value.Length is 0 or > MaxSpeechContextLength || !IsWellFormedUtf16(value) ||
                !seen.Add(value.ToLowerInvariant())) continue;
            cleaned.Add(value);
        }
        return cleaned.AsReadOnly();
    }

    private static bool IsWellFormedUtf16(string s)
    {
        for (int index = 0; index < s.Length; index++)
        {
            // A valid high-low pair is skipped as a unit; any other surrogate, such as a trailing
            // lone high one, makes the string malformed.
            if (char.IsHighSurrogate(s[index]) && index + 1 < s.Length && char.IsLowSurrogate(s[index + 1])) { index++; continue; }
            if (char.IsSurrogate(s[index])) return false;
        }
        return true;
    }

    private static void Header(Utf8JsonWriter json, string type, string session)
    {
        // Rejects null or whitespace session ids before anything is written for the command.
        ArgumentException.ThrowIfNullOrWhiteSpace(session);
        json.WriteString("type", type);
        json.WriteString("session", session);
    }
}

public abstract record WorkerEvent
{
    /// <summary>
    /// Null by default; derived events override it to name their session.
    /// </summary>
    public virtual string? Session => null;

    public sealed override string ToString() => GetType().Name;
}
