namespace ValneLio.Live.Presentation;

/// <summary>
/// Maps a microphone-level reading in dBFS (-60 dBFS = silence) onto a 0-1 bar height, clamped at
/// both ends. This is the single definition the app's floating-pill equaliser and the tray's mic
/// strip share.
/// </summary>
public static class LiveMicLevel
{
    /// <returns>0 at or below -60 dBFS (silence), 1 at or above -10 dBFS, linear in
    /// between; null (no microphone reading yet) or a non-finite value (a broken meter must not light
    /// up the bars) maps to 0.</returns>
    public static double Normalized(float? dbfs) =>
        dbfs is { } value && float.IsFinite(value)
            ? Math.Min(1d, Math.Max(0d, (value + 60d) / 50d))
            : 0;
}
