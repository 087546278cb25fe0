using System.Text.Json;

namespace ValneLio.Core.Analysis;

/// <summary>
/// Today's free-tier usage, as the server reports it.
///
/// Ported from <c>ValneLioFeatures/DailyUsage.swift</c> (the manual usage check).
///
/// Two rules carry over verbatim:
///
/// 1. The bar reads the server's number and never computes one (Rule 9). The mapping copy appears
///    only where a literal count is displayed elsewhere.
///
/// 2. Two values in the payload are dropped on purpose, and their absence here is the decision:
///    <c>used</c> and <c>budget</c>. Both are intentionally near-zero on a free account — the free
///    tier's real protection is the reserved shared Codex budget, which is not derivable from those
///    counters — so rendering them as the headline number would overstate the product.
/// </summary>
/// <param name="PercentUsed">0–100, the server's own figure.</param>
/// <param name="Limited">True once the reserved budget is exhausted.</param>
/// <param name="ResetsAt">When the window rolls, as provided.</param>
/// <param name="Window">
/// The caller-resolved reset window — the server's echo of the <c>window</c> a paid caller sent up,
/// or the server default for a free caller. <see cref="UsageWindow.Month"/> resets on the
/// 1st-of-month anchor, not a midnight clock.
/// </param>
public sealed record DailyUsage(
    int PercentUsed,
    bool Limited,
    DateTimeOffset ResetsAt,
    UsageWindow Window = UsageWindow.Month)
{
    /// <summary>
    /// False while nothing has been observed this session (idle, or before the first fetch) — the
    /// bar hides rather than show a stale reset label. Reset window/day/month labels depend on this;
    /// the count label no longer does.
    ///
    /// Ported from <c>DailyUsage.swift</c> <c>DailyUsage.resetKnown</c>.
    /// </summary>
    public bool ResetKnown { get; init; } = true;

    /// <summary>
    /// Parse <c>GET /v1/usage/today</c>.
    /// </summary>
    public static DailyUsage Parse(string json)
    {
        // Disposing returns pooled buffers, so every value is copied out into primitives before
        // returning. Malformed JSON throws JsonException.
        using var doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;

        // GetProperty throws KeyNotFoundException when a field is missing; only "window" is
        // optional.
        JsonElement pct = root.GetProperty("percent_used");
        // Fractional values round half to even: 42.5 gives 42, 43.5 gives 44.
        int percent = pct.TryGetInt32(out int asInt)
            ? asInt
            : (int)Math.Round(pct.GetDouble(), MidpointRounding.ToEven);

        bool limited = root.GetProperty("limited").GetBoolean();
        // A JSON null yields null here and ends in the FormatException. A non-string value throws
        // InvalidOperationException instead.
        var resetsText = root.GetProperty("resets_at").GetString()
            ?? throw new FormatException("resets_at missing");
        // Invariant culture keeps parsing independent of the user's locale. A timestamp without an
        // offset is read as UTC, and one with an offset keeps it.
        if (!DateTimeOffset.TryParse(
            resetsText,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal,
            out DateTimeOffset resetsAt))
        {
            throw new FormatException("resets_at is not an ISO 8601 timestamp");
        }

        // The window the caller actually used, echoed back. Absent on an older server, so default
        // to the calendar month.
        var window = root.TryGetProperty("window", out JsonElement w)
                     && w.ValueKind == JsonValueKind.String
                     && w.GetString() == "day"
            ? UsageWindow.Day
            : UsageWindow.Month;

        // Clamping only bounds the server's figure, so 130 shows as 100 and -5 as 0.
        return new DailyUsage(Math.Clamp(percent, 0, 100), limited, resetsAt, window);
    }
}
