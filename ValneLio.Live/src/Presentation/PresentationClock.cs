using System.Diagnostics;

namespace ValneLio.Live.Presentation;

/// <summary>
/// The app's own uptime clock — the time base for the whole presentation layer.
/// </summary>
/// <remarks>
/// Built on <see cref="Stopwatch.GetTimestamp"/>, which is monotonic — it never goes backwards.
/// </remarks>
public static class PresentationClock
{
    /// <summary>Monotonic seconds since the app's clock started.</summary>
    public static double UptimeS() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
}
