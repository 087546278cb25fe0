using System.Globalization;
using System.Text;
using ValneLio.Live.Answer;

namespace ValneLio.Live.Answer;

/// <summary>
/// The SortedJson serializer the Relay bodies travel by.
///
/// <para>The bytes are the contract, so the format is fixed HERE: no whitespace outside
/// strings, keys in ordinal order at every nesting level, and exactly this escaping:
/// " → \" and \ → \\, / → \/, \n \r \t \b \f, other C0 controls \uXXXX (lowercase hex).
/// Strings, booleans, integers, string-keyed dictionaries and sequences are supported; any
/// other value is an error, never a guess.</para>
/// </summary>
internal static class SortedJson
{
    /// <summary>
    /// Non-ASCII characters are not escaped here; they reach the output only through this UTF-8
    /// encoding.
    /// </summary>
    public static byte[] Serialize(object value)
    {
        var sb = new StringBuilder();
        Write(sb, value);
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static void Write(StringBuilder sb, object value)
    {
        switch (value)
        {
            case string s:
                WriteString(sb, s);
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            // Only int is accepted. long, double and other numbers throw, as does null.
            case int i:
                sb.Append(i.ToString(CultureInfo.InvariantCulture));
                break;
            // Only dictionaries typed as string to object match; Dictionary<string, string> falls
            // through and throws.
            case IReadOnlyDictionary<string, object> dict:
                sb.Append('{');
                var first = true;
                // Ordinal ordering keeps the bytes independent of culture and of insertion order.
                foreach (var key in dict.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, key);
                    sb.Append(':');
                    Write(sb, dict[key]);
                }
                sb.Append('}');
                break;
            // Arrays of value types (int[]) are not IEnumerable<object> and throw; sequences must
            // hold objects.
            case IEnumerable<object> enumerable:
                sb.Append('[');
                var firstElement = true;
                foreach (var element in enumerable)
                {
                    if (!firstElement) sb.Append(',');
                    firstElement = false;
                    Write(sb, element);
                }
                sb.Append(']');
                break;
            default:
                throw new ArgumentException("Unsupported JSON value.", nameof(value));
        }
    }

    private static void WriteString(StringBuilder sb, string s)
    {
        sb.Append('"');
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                // '/' is escaped as part of the fixed byte format.
                case '/': sb.Append("\\/"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
    }
}

/// <summary>
/// The remote functions a request can serve, their families and their wire names.
/// </summary>
public static class RelayPurposes
{
    /// <summary>
    /// Listed in the same order the practice family is tested in IsPractice.
    /// </summary>
    public static IReadOnlyList<RelayPurpose> Practice { get; } =
        [RelayPurpose.PracticeGround, RelayPurpose.PracticeEvaluate, RelayPurpose.PracticeReport];

    /// <summary>The one definition, here at the purpose's own definition site.</summary>
    public static bool IsAnswer(this RelayPurpose purpose) =>
        purpose == RelayPurpose.Answer || purpose == RelayPurpose.AnswerTranslated;

    /// <summary>The PR-5 practice family (context-design.md §11).</summary>
    public static bool IsPractice(this RelayPurpose purpose) =>
        purpose is RelayPurpose.PracticeGround or RelayPurpose.PracticeEvaluate or RelayPurpose.PracticeReport;

    /// <summary>The wire name of a purpose — the `purpose` string of the request body.</summary>
    public static string WireName(this RelayPurpose purpose) => purpose switch
    {
        RelayPurpose.Answer => "answer",
        RelayPurpose.Prime => "prime",
        RelayPurpose.Notes => "notes",
        RelayPurpose.Explain => "explain",
        RelayPurpose.Summary => "summary",
        RelayPurpose.AnswerTranslated => "answer_translated",
        RelayPurpose.ExplainTranslated => "explain_translated",
        RelayPurpose.Prepare => "prepare",
        RelayPurpose.PracticeGround => "practice_ground",
        RelayPurpose.PracticeEvaluate => "practice_evaluate",
        RelayPurpose.PracticeReport => "practice_report",
        _ => throw new ArgumentOutOfRangeException(nameof(purpose)),
    };

    /// <summary>
    /// Derive a request's purpose. An explicit summary, translated explain, prepare or practice
    /// <see cref="AnswerRequest.Purpose"/> is taken as given; otherwise <c>max_tokens == 1</c> is
    /// the priming ping, a system prompt equal to the notes prompt is the notes call, and any
    /// other explicit purpose wins, Answer when none was set.
    /// </summary>
    /// <remarks>
    /// The notes supervisor extracts the prompt string from its (possibly encrypted) bundle at
    /// the call site and passes it in, so the Live layer does not take a Core dependency just
    /// to recognise a call it did not originate.
    /// </remarks>
    public static RelayPurpose Infer(AnswerRequest request, string? notesSystemPrompt = null)
    {
        // Explicit purposes are checked before the max_tokens probe, so a summary, translated
        // explain, prepare or practice request with MaxTokens 1 keeps its purpose.
        if (request.Purpose == RelayPurpose.Summary)
        {
            return RelayPurpose.Summary;
        }

        if (request.Purpose == RelayPurpose.ExplainTranslated)
        {
            return RelayPurpose.ExplainTranslated;
        }

        if (request.Purpose == RelayPurpose.Prepare)
        {
            return RelayPurpose.Prepare;
        }

        if (request.Purpose is { } practice && practice.IsPractice())
        {
            return practice;
        }

        // Runs before the remaining explicit purposes, so an Answer or Explain request with
        // MaxTokens 1 is sent as Prime.
        if (request.MaxTokens == 1)
        {
            return RelayPurpose.Prime;
        }

        // Exact ordinal match; with no notes prompt supplied, Notes is never inferred.
        if (notesSystemPrompt is not null && string.Equals(request.System, notesSystemPrompt, StringComparison.Ordinal))
        {
            return RelayPurpose.Notes;
        }

        return request.Purpose ?? RelayPurpose.Answer;
    }

    /// <summary>The explain purpose, translated when the request asks for the translated one.</summary>
    public static RelayPurpose ExplainPurpose(AnswerRequest request) =>
        request.Purpose == RelayPurpose.ExplainTranslated ? RelayPurpose.ExplainTranslated : RelayPurpose.Explain;
}

/// <summary>
/// The v=1 body encoder. A body is minted once into a <see cref="RelayBodyCache"/> and
/// travels as its own frozen byte array.
/// </summary>
public static class RelayRequestBody
{
    public const int SchemaVersion = 1;

    private static readonly IReadOnlyDictionary<string, object> CacheControl =
        new Dictionary<string, object>
        {
            ["type"] = "ephemeral",
            ["ttl"] = "1h",
        };

    /// <summary>
    /// The system value: text blocks when there is more than one part or the request caches
    /// its system prompt; otherwise the plain string.
    /// </summary>
    /// <remarks>
    /// Up to three text blocks, in this order: the system prompt, the optional capture block,
    /// then the conversation block. Each carries an ephemeral one-hour cache breakpoint when
    /// the request caches its system prompt.
    /// </remarks>
    public static object SystemValue(AnswerRequest request)
    {
        IReadOnlyDictionary<string, object> Block(string text)
        {
            if (!request.CacheSystem)
            {
                return new Dictionary<string, object> { ["type"] = "text", ["text"] = text };
            }

            return new Dictionary<string, object>
            {
                ["type"] = "text",
                ["text"] = text,
                ["cache_control"] = CacheControl,
            };
        }

        if (request.ConversationSystem is { } notes)
        {
            if (request.CaptureSystem is { } capture)
            {
                return new object[] { Block(request.System), Block(capture), Block(notes) };
            }

            return new object[] { Block(request.System), Block(notes) };
        }

        if (request.CaptureSystem is { } cap)
        {
            return new object[] { Block(request.System), Block(cap) };
        }

        // A single uncached part stays a plain string. Caching forces a one-block array because
        // cache_control sits on a block.
        return request.CacheSystem ? new object[] { Block(request.System) } : request.System;
    }

    /// <summary>
    /// Encode the v=1 body — a compact JSON object, keys sorted, no whitespace:
    /// v / purpose / system / user_text / max_tokens / cache_system / client_request_id, plus
    /// effort only when a question set it, and live_session_id on answer purposes.
    /// </summary>
    public static byte[] Encode(AnswerRequest request, RelayPurpose purpose, Guid clientRequestId, string? liveSessionId = null)
    {
        // Key order here does not matter; SortedJson sorts. "D" gives the hyphenated 36-character
        // guid form. Every value must be a string, bool or int, so a null UserText throws.
        var body = new Dictionary<string, object>
        {
            ["v"] = SchemaVersion,
            ["purpose"] = purpose.WireName(),
            ["system"] = SystemValue(request),
            ["user_text"] = request.UserText,
            ["max_tokens"] = request.MaxTokens,
            ["cache_system"] = request.CacheSystem,
            ["client_request_id"] = clientRequestId.ToString("D"),
        };

        // Absent rather than null, since the serializer rejects null.
        if (request.Effort is { } effort)
        {
            body["effort"] = effort;
        }

        // The session id is sent only on ANSWER purposes.
        if (purpose.IsAnswer() && liveSessionId is not null)
        {
            body["live_session_id"] = liveSessionId;
        }

        return SortedJson.Serialize(body);
    }
}

/// <summary>
/// The body cache: a body is minted ONCE per request and purpose, and the very same bytes,
/// client request id included, are returned for every attempt at it.
///
/// <para>Keyed on the <see cref="AnswerRequest"/>'s structural equality and the purpose, so
/// two different questions key apart and the same logical call keys together. Holds the
/// newest <see cref="Capacity"/> entries, dropping the oldest first.</para>
/// </summary>
public sealed class RelayBodyCache
{
    /// <summary>The cap: four entries, FIFO.</summary>
    public const int Capacity = 4;

    private readonly object _gate = new();
    /// <summary>
    /// Ordered oldest first; lookups scan from the end and trimming removes from the front.
    /// </summary>
    private readonly List<(AnswerRequest Request, RelayPurpose Purpose, byte[] Body)> _entries = new();

    /// <summary>The body for this request, minting it on first sight — the same OBJECT is returned on every call for the same logical call.</summary>
    public byte[] Body(AnswerRequest request, RelayPurpose purpose, string? liveSessionId = null)
    {
        lock (_gate)
        {
            // Newest first, so the most recent mint wins if duplicates exist.
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                if (_entries[i].Purpose == purpose && _entries[i].Request == request)
                {
                    return _entries[i].Body;
                }
            }
        }

        // A fresh guid per mint, so a client request id repeats only when the cached bytes are
        // returned.
        var body = RelayRequestBody.Encode(request, purpose, Guid.NewGuid(), liveSessionId);
        lock (_gate)
        {
            _entries.Add((request, purpose, body));
            if (_entries.Count > Capacity)
            {
                // With Capacity 4, the fifth entry pushes out the oldest one.
                _entries.RemoveRange(0, _entries.Count - Capacity);
            }
        }

        return body;
    }

    /// <summary>Drops every body, so none carrying an old live session id is replayed.</summary>
    public void Wipe()
    {
        lock (_gate)
        {
            _entries.Clear();
        }
    }

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count;
            }
        }
    }

    public override string ToString() => $"RelayBodyCache {{ Count = {Count} }}";
}
