namespace ValneLio.Live.Relay;

using System.Globalization;

/// <summary>
/// One relay call's log line: TTFB / first event / server-side durations from the Server-Timing
/// trailer, the final status, the auth-retry flag and the error code. Mutable on purpose: a call fills it in
/// as it runs and then emits exactly one <see cref="LogLine"/>.
/// </summary>
public sealed record LiveRelayMetrics(string Purpose)
{
    /// <summary>The wire purpose word ('answer' / 'answer_translated' / 'summary' / …).</summary>
    public string Purpose { get; init; } = Purpose;

    /// <summary>The final HTTP status, or null when the call didn't reach one.</summary>
    public int? Status { get; set; }

    /// <summary>Time to the first HTTP response headers.</summary>
    public double? TtfbMs { get; set; }

    /// <summary>Time to the first parsed stream event (streaming calls only).</summary>
    public double? FirstEventMs { get; set; }

    /// <summary>The server's app duration from the Server-Timing trailer, or null when absent.</summary>
    public double? ServerAppMs { get; set; }

    /// <summary>The upstream (model) share of <see cref="ServerAppMs"/>, or null when absent.</summary>
    public double? ServerUpstreamMs { get; set; }

    /// <summary>True when the call was retried after an authentication failure.</summary>
    public bool AuthRetried { get; set; }

    /// <summary>The typed error code on a non-2xx, else null.</summary>
    public string? ErrorCode { get; set; }

    /// <summary>The single structured log line for this call.</summary>
    public string LogLine() =>
        FormattableString.Invariant($"Live relay: purpose={this.Purpose} status={this.Status ?? -1} ttfbMs={RoundMs(this.TtfbMs)} firstEventMs={RoundMs(this.FirstEventMs)} serverAppMs={RoundMs(this.ServerAppMs)} serverUpstreamMs={RoundMs(this.ServerUpstreamMs)} authRetried={(this.AuthRetried ? "true" : "false")} error={this.ErrorCode ?? "-"}");

    /// <summary>
    /// Null, NaN and infinite durations all log as -1, the same sentinel as a missing status;
    /// midpoints round away from zero, so 12.5 logs as 13.
    /// </summary>
    private static long RoundMs(double? value) =>
        value is { } ms && double.IsFinite(ms) ? (long)Math.Round(ms, MidpointRounding.AwayFromZero) : -1;
}

/// <summary>
/// Parses an HTTP <c>Server-Timing</c> trailer for the worker's <c>app</c>/<c>upstream</c> durations.
/// </summary>
public static class LiveServerTiming
{
    /// <summary>(app, upstream) dur= values in ms, whichever parse; null when the header is missing/empty/unparseable.</summary>
    public static (double? AppMs, double? UpstreamMs) Parse(string? header)
    {
        double? app = null;
        double? upstream = null;
        if (header == null)
        {
            return (app, upstream);
        }

        // Entries are comma-separated and parameters semicolon-separated, e.g. "app;dur=42.5,
        // upstream;dur=30" gives (42.5, 30).
        foreach (var entry in header.Split(','))
        {
            var parts = entry.Split(';').Select(p => p.Trim()).ToArray();
            // Blank entries, such as one left by a trailing comma, are skipped.
            if (parts.Length == 0 || parts[0].Length == 0)
            {
                continue;
            }

            var name = parts[0].ToLowerInvariant();
            // Only the first dur= parameter of an entry counts, matched case-insensitively.
            var dur = parts.Skip(1).FirstOrDefault(p => p.StartsWith("dur=", StringComparison.OrdinalIgnoreCase));
            // A negative, non-finite or unparseable duration skips the entry and keeps any earlier
            // value for that name.
            if (dur == null
                || !double.TryParse(dur[4..], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms)
                || !double.IsFinite(ms) || ms < 0)
            {
                continue;
            }

            // Names are compared lower-cased, and unknown names are ignored; a repeated name keeps
            // its last valid value.
            if (name == "app")
            {
                app = ms;
            }
            else if (name == "upstream")
            {
                upstream = ms;
            }
        }

        return (app, upstream);
    }
}
