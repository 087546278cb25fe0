/*
 * Turns one line of worker output, a UTF-8 JSON object, into a typed WorkerEvent record, and
 * defines the records for speech end, metrics, error and finished events. Decode checks the line
 * size, the object shape, a string "type" field and repeated top-level names, then picks a builder
 * by type. Small field readers enforce each field's JSON kind and range. JSON syntax errors and
 * field errors leave Decode as a WorkerProtocolException carrying a WorkerProtocolError, so
 * callers can catch that one type. WorkerLanguage matches language codes by their primary subtag.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using ValneLio.Live.Audio;

namespace ValneLio.Live.Worker;

public sealed record SpeechEndEvent(string SessionId, SourceId Source, long Sample, ulong EmittedNs) : WorkerEvent
{
    public override string Session => SessionId;
}
public sealed record WorkerMetricsEvent(long? MetalAllocatedBytes, ulong EmittedNs) : WorkerEvent;
public sealed record WorkerErrorEvent(string Stage, string Message, bool Recoverable, bool SessionValid, string? SessionId,
    string? Code = null) : WorkerEvent
{
    /// <summary>
    /// Nullable because an error event may have no "session" field, or a null one.
    /// </summary>
    public override string? Session => SessionId;
}
public sealed record FinishedEvent(string SessionId, bool Cancelled, IReadOnlyDictionary<string, long> LastSample) : WorkerEvent
{
    public override string Session => SessionId;
}

/// <summary>
/// The message is the error value's ToString, and Error keeps the value for callers to switch on.
/// </summary>
public sealed class WorkerProtocolException(WorkerProtocolError error) : Exception(error.ToString())
{ public WorkerProtocolError Error { get; } = error; }

public static class WorkerEventDecoder
{
    /// <summary>
    /// The limit is 1 MiB, checked before parsing, so an oversized line is rejected without
    /// building a document.
    /// </summary>
    private const int MaxLineBytes = 1024 * 1024;

    public static WorkerEvent Decode(ReadOnlyMemory<byte> line)
    {
        if (line.Length > MaxLineBytes)
            throw new WorkerProtocolException(WorkerProtocolError.LineTooLong);

        try
        {
            using var document = JsonDocument.Parse(line);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw new WorkerProtocolException(WorkerProtocolError.NotAnObject);
            if (!root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
                throw new WorkerProtocolException(WorkerProtocolError.MissingType);

            // JsonDocument accepts repeated property names, so any repeated top-level name fails
            // as InvalidField. Nested objects are not checked this way, except last_sample.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in root.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new WorkerProtocolException(WorkerProtocolError.InvalidField);
            }

            // A missing key makes GetProperty throw KeyNotFoundException and a wrong JSON kind
            // throws InvalidOperationException. An out-of-range number throws FormatException. The
            // catch below maps each of these to InvalidField.
            return type.GetString() switch
            {
                "ready" => Ready(root),
                "ack" => Ack(root),
                "transcript" => new TranscriptEvent(Text(root, "session"), Source(root), Int(root, "utterance"),
                    Int(root, "revision"), Bool(root, "final"), Text(root, "text"), Words(root), Ulong(root, "emitted_ns"),
                    OptionalText(root, "language")),
                "speech_end" => new SpeechEndEvent(Text(root, "session"), Source(root), Long(root, "sample"),
                    Ulong(root, "emitted_ns")),
                "metrics" => new WorkerMetricsEvent(OptionalLong(root, "metal_allocated_bytes"), Ulong(root, "emitted_ns")),
                "error" => new WorkerErrorEvent(Text(root, "stage"), Text(root, "message"), Bool(root, "recoverable"),
                    Bool(root, "session_valid"), OptionalText(root, "session"), OptionalText(root, "code")),
                "finished" => new FinishedEvent(Text(root, "session"), Bool(root, "cancelled"), LastSample(root)),
                _ => throw new WorkerProtocolException(WorkerProtocolError.UnknownType),
            };
        }
        catch (JsonException)
        {
            // WorkerProtocolExceptions thrown inside the try match neither catch, so they pass
            // through with their own error.
            throw new WorkerProtocolException(WorkerProtocolError.InvalidJson);
        }
        catch (Exception ex) when (ex is InvalidOperationException or KeyNotFoundException or FormatException or OverflowException)
        {
            throw new WorkerProtocolException(WorkerProtocolError.InvalidField);
        }
    }

    private static ReadyEvent Ready(JsonElement root)
    {
        // The config must be an object. It is cloned because the JsonDocument is disposed when
        // Decode returns, and elements read from it after that would be invalid.
        var streamingConfig = root.GetProperty("streaming_config");
        if (streamingConfig.ValueKind != JsonValueKind.Object)
            throw Invalid();

        JsonElement? speechEndDetector = null;
        if (root.TryGetProperty("speech_end_detector", out var detector) && detector.ValueKind != JsonValueKind.Null)
        {
            if (detector.ValueKind != JsonValueKind.Object)
                throw Invalid();
            // Cloned for the same reason as streaming_config. A detector that is absent or
            // explicitly null stays null.
            speechEndDetector = detector.Clone();
        }

        return new ReadyEvent(Int(root, "v"), Text(root, "backend_requested"), Text(root, "backend_observed"),
            OptionalLong(root, "metal_allocated_bytes"), Text(root, "model_path"), Number(root, "load_ms"),
            Number(root, "warmup_ms"), Text(root, "runtime_version"), Int(root, "chunk_ms"), streamingConfig.Clone(),
            speechEndDetector, OptionalText(root, "device_name"), Languages(root));
    }

    private static IReadOnlyList<string>? Languages(JsonElement root)
    {
        // An absent or null list gives null, while an empty array gives an empty list, so callers
        // can tell the two apart.
        if (!root.TryGetProperty("languages", out var languages) || languages.ValueKind == JsonValueKind.Null)
            return null;
        if (languages.ValueKind != JsonValueKind.Array)
            throw Invalid();

        var result = new List<string>();
        foreach (var item in languages.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
                throw Invalid();
            result.Add(item.GetString()!);
        }
        return result.AsReadOnly();
    }

    private static AckEvent Ack(JsonElement root)
    {
        var ack = new AckEvent(Text(root, "session"), Source(root), Ulong(root, "seq"), Long(root, "first_sample"),
            Int(root, "n"), Ulong(root, "received_ns"), Ulong(root, "processed_ns"));
        // Reading EndSample makes any exception its computation throws happen during decoding. If
        // it is one of the listed types, Decode maps it to InvalidField.
        _ = ack.EndSample;
        return ack;
    }

    private static IReadOnlyList<WordTiming> Words(JsonElement root)
    {
        var words = new List<WordTiming>();
        foreach (var item in root.GetProperty("words").EnumerateArray())
        {
            var word = new WordTiming(Text(item, "w"), Int(item, "s"), Int(item, "e"));
            // Equal bounds are allowed: s=500, e=500 passes, but s=500, e=400 is rejected.
            if (word.EndMs < word.StartMs)
                throw Invalid();
            words.Add(word);
        }
        return words.AsReadOnly();
    }

    private static IReadOnlyDictionary<string, long> LastSample(JsonElement root)
    {
        var samples = new Dictionary<string, long>(StringComparer.Ordinal);
        // An absent or null last_sample gives an empty dictionary, not null.
        if (root.TryGetProperty("last_sample", out var lastSample) && lastSample.ValueKind != JsonValueKind.Null)
        {
            foreach (var property in lastSample.EnumerateObject())
            {
                var value = property.Value.GetInt64();
                // TryAdd returns false for a repeated key, so a repeated name and a negative value
                // both fail as InvalidField.
                if (value < 0 || !samples.TryAdd(property.Name, value))
                    throw Invalid();
            }
        }
        return new ReadOnlyDictionary<string, long>(samples);
    }

    private static WorkerProtocolException Invalid() => new(WorkerProtocolError.InvalidField);

    /// <summary>
    /// GetString returns null only for a JSON null, and that case is turned into InvalidField here.
    /// Other non-string kinds throw InvalidOperationException instead.
    /// </summary>
    private static string Text(JsonElement root, string key) =>
        root.GetProperty(key).GetString() ?? throw Invalid();

    private static string? OptionalText(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        // A present value that is neither a string nor null still throws
        // InvalidOperationException, which becomes InvalidField.
        return value.GetString();
    }

    private static bool Bool(JsonElement root, string key) => root.GetProperty(key).GetBoolean();

    private static ulong Ulong(JsonElement root, string key) => root.GetProperty(key).GetUInt64();

    /// <summary>
    /// GetInt32 throws FormatException for fractions or values outside Int32, and negatives are
    /// rejected, so the accepted range is 0 through int.MaxValue.
    /// </summary>
    private static int Int(JsonElement root, string key)
    {
        var value = root.GetProperty(key).GetInt32();
        if (value < 0)
            throw Invalid();
        return value;
    }

    private static long Long(JsonElement root, string key)
    {
        var value = root.GetProperty(key).GetInt64();
        if (value < 0)
            throw Invalid();
        return value;
    }

    private static long? OptionalLong(JsonElement root, string key)
    {
        if (!root.TryGetProperty(key, out var value) || value.ValueKind == JsonValueKind.Null)
            return null;
        // A present value goes through Long, so it must also be a non-negative Int64.
        return Long(root, key);
    }

    private static double Number(JsonElement root, string key)
    {
        var value = root.GetProperty(key).GetDouble();
        // The !(value >= 0) form also fails for NaN. -0.0 compares equal to 0, so it passes.
        if (!double.IsFinite(value) || !(value >= 0))
            throw Invalid();
        return value;
    }

    /// <summary>
    /// Matching is ordinal and case-sensitive, so "You" fails as InvalidField.
    /// </summary>
    private static SourceId Source(JsonElement root) => Text(root, "source") switch
    {
        "you" => SourceId.You,
        "others" => SourceId.Others,
        _ => throw Invalid(),
    };
}

public static class WorkerLanguage
{
    public static bool IsEnglish(string code) => HasPrimary(code, "en");

    /// <summary>
    /// Only code is lowercased, so primary must already be lowercase to match. Example: "EN_us"
    /// becomes "en_us", the character after "en" is '_', and the result is true. "eng" fails
    /// because 'g' follows the prefix.
    /// </summary>
    public static bool HasPrimary(string code, string primary)
    {
        ArgumentNullException.ThrowIfNull(code);
        ArgumentNullException.ThrowIfNull(primary);
        var lower = code.ToLowerInvariant();
        if (!lower.StartsWith(primary, StringComparison.Ordinal))
            return false;
        return lower.Length == primary.Length || lower[primary.Length] is '-' or '_';
    }
}
