/*
 * Decides which metric keys and values may be recorded. Allows lowercases a key, rejects it if it
 * contains a denied substring, and otherwise accepts an exact key or a listed suffix. Event runs
 * each entry of a raw dictionary through Allows and then Value, which keeps numbers, booleans,
 * nulls, short enum-like strings and one level of nested maps. Filter rechecks only the keys of an
 * already built event. Standard holds the default lists, and NullMetricsSink discards what it is
 * given.
 */
namespace ValneLio.Live.Metrics;

/// <summary>
/// Exact-key and suffix allowlist plus denied substrings (spec §10.1):
/// denied keys are dropped, and string values survive only when they are
/// short and enum-like.
/// </summary>
public sealed record LiveMetricsAllowlist(
    IReadOnlySet<string> ExactKeys,
    IReadOnlyList<string> Suffixes,
    IReadOnlyList<string> DeniedSubstrings,
    int MaxStringLength = 48
)
{
    public bool Allows(string key)
    {
        // Matching uses the lowered key, so ExactKeys, Suffixes and DeniedSubstrings entries only
        // match when written in lower case.
        var lowered = key.ToLowerInvariant();
        // Denial wins over any allow rule: "error_code" ends with "_code" but contains "error", so
        // it is rejected, while "Latency_MS" lowers to "latency_ms" and passes by suffix.
        if (IsDenied(lowered))
        {
            return false;
        }
        return
            ExactKeys.Contains(lowered) ||
            Suffixes.Any(s => lowered.EndsWith(s, StringComparison.Ordinal));
    }

    private bool IsDenied(string lowered) =>
        DeniedSubstrings.Any(d => lowered.Contains(d, StringComparison.Ordinal));

    public LiveMetricEvent Event(IReadOnlyDictionary<string, object?> obj)
    {
        var fields = new Dictionary<string, LiveMetricValue>();
        foreach (var (key, raw) in obj)
        {
            // Keys that pass keep the caller's original casing in the output.
            if (!Allows(key))
            {
                continue;
            }

            var value = Value(raw, 0);
            // Null from Value means an unsupported type or a free-text string, and the whole key
            // is dropped; a raw null value is kept as LiveMetricValue.Null.
            if (value is not null)
            {
                fields[key] = value;
            }
        }

        return new LiveMetricEvent(fields);
    }

    /// <summary>
    /// Only keys are rechecked; the values already in the event are kept as they are.
    /// </summary>
    public LiveMetricEvent Filter(LiveMetricEvent e) => new(
        e.Fields.Where(p => Allows(p.Key)).ToDictionary(p => p.Key, p => p.Value)
    );

    public bool IsEnumLike(string s)
    {
        // Accepts 1 to MaxStringLength characters drawn from ASCII letters, digits, '_', ':', '-'
        // and '.': "gpu:metal-2.1" passes, "hello world" fails on the space.
        if (s.Length == 0 || s.Length > MaxStringLength)
        {
            return false;
        }

        foreach (var c in s)
        {
            var ok =
                (c >= 'A' && c <= 'Z') ||
                (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9') ||
                c is '_' or ':' or '-' or '.';
            if (!ok)
            {
                return false;
            }
        }

        return true;
    }

    private LiveMetricValue? Value(object? v, int depth)
    {
        switch (v)
        {
            case null:
                return new LiveMetricValue.Null();
            case string s:
                return IsEnumLike(s) ? new LiveMetricValue.String(s) : null;
            case bool b:
                return new LiveMetricValue.Bool(b);
            case int i:
                return new LiveMetricValue.Int(i);
            case long l:
                return new LiveMetricValue.Int(l);
            case ulong ul:
                // Values above long.MaxValue are clamped to long.MaxValue instead of wrapping
                // negative.
                return new LiveMetricValue.Int(ul > long.MaxValue ? long.MaxValue : (long)ul);
            case double d:
                return new LiveMetricValue.Double(d);
            case float f:
                return new LiveMetricValue.Double(f);
            // Nested maps are expanded only at the top level; a dictionary met at depth 1 falls to
            // the default case and is dropped.
            case IReadOnlyDictionary<string, object?> nested when depth == 0:
            {
                var result = new Dictionary<string, LiveMetricValue>();
                foreach (var (key, item) in nested)
                {
                    // Nested keys keep their casing in the output but must be enum-like and free
                    // of denied substrings; numbers, booleans and nulls under such keys are kept
                    // without needing Allows.
                    if (!IsEnumLike(key) || IsDenied(key.ToLowerInvariant()))
                    {
                        continue;
                    }

                    var converted = Value(item, 1);
                    if (converted is null or LiveMetricValue.Map)
                    {
                        continue;
                    }

                    // Free-text strings need an explicit Allows path one
                    // level down as well; enum-like shapes alone never
                    // excuse content-bearing keys.
                    if (converted is LiveMetricValue.String && !Allows(key))
                    {
                        continue;
                    }

                    result[key] = converted;
                }

                // Returns a map even when every nested entry was dropped.
                return new LiveMetricValue.Map(result);
            }
            // Any other type, such as short, decimal or an array, yields null, which drops its
            // key.
            default:
                return null;
        }
    }

    /// <summary>Standard value allowlist (spec §10.1.1).</summary>
    public static LiveMetricsAllowlist Standard { get; } = new(
        ExactKeys: new HashSet<string>
        {
            "kind",
            "action",
            "event",
            "name",
            "phase",
            "attempt",
            "outcome",
            "source",
            "stage",
            "state",
            "status",
            "reason",
            "relevance",
            "trigger_kind",
            "dropped",
            "soft",
            "held",
            "refire",
            "reask",
            "deferred",
            "extends",
            "replaces",
            "bridge_of",
            "recoverable",
            "session_valid",
            "cancelled",
            "final",
            "revision",
            "utterance",
            "sample",
            "hint",
            "type",
            "skip_allowed",
            "output_unknown",
            "cache_read",
            "cache_creation",
            "input_tokens_estimated",
            "output_tokens_estimated",
            "last_sample",
            "sent_samples",
            "llm",
            "llm_info",
            "model",
            "backend_requested",
            "backend_observed",
            "backend_mismatch",
            "echo_mode",
            "triggers",
            "cards",
            "utterances",
            "final_utterances",
            "stale_worker_events",
            "invalid",
            "interrupted",
            "usage",
            "calls",
            "answered",
            "skipped",
            "failed",
            "thermal",
            "seq",
            "session",
            "run_id",
            "chunk_ms",
            "wiped",
            "eye_fps",
            "eye_dropped",
            "maybe",
            "coding",
            "coding_follow_up",
            "speculative",
            "card_kind",
        },
        Suffixes: new[]
        {
            "_id", "_ns", "_ms", "_s", "_count", "_tokens", "_tokens_est",
            "_reason", "_status", "_state", "_code", "_pct", "_bytes",
            "_footprint", "_allocated", "_usd", "_calls",
        },
        DeniedSubstrings: new[]
        {
            "text", "said", "question", "answer", "transcript", "context",
            "profile", "word", "prompt", "note", "topic", "express",
            "advanced", "message", "detail", "content", "body", "query",
            "file", "path", "title", "resume", "summary", "error",
            "language", "locale",
        },
        MaxStringLength: 48
    );

    /// <summary>
    /// Frozen <c>coding_*</c> marks (spec §10.3).
    /// </summary>
    public static IReadOnlySet<string> CodingMarks { get; } = new HashSet<string>
    {
        "coding_request_detected",
        "coding_request_sent",
        "coding_first_code",
        "coding_fallback",
        "coding_cancelled",
        "coding_marker",
        "coding_probe",
        "coding_probe_skip",
        "coding_probe_shown",
    };
}

/// <summary>
/// A sink whose Record ignores every event; Instance is one shared object for callers that must
/// pass a sink but want nothing recorded.
/// </summary>
public sealed class NullMetricsSink : ILiveMetricsSink
{
    public void Record(LiveMetricEvent metric)
    {
    }

    public static NullMetricsSink Instance { get; } = new();
}
