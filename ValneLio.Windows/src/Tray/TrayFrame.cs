namespace ValneLio.Windows.Tray;

/// <summary>
/// Everything the renderer needs to draw one tray frame: the state, the blink instant,
/// the badge and live overlays and the visible span of the ring. The taskbar's light/dark
/// background is an explicit argument to <see cref="TrayIconRenderer.Render"/>, not a
/// frame property.
/// </summary>
public readonly record struct TrayFrame(
    TrayDisplayState State,
    int BlinkIndex,
    bool Badge,
    bool Live = false,
    double RingFrom = 0,
    double RingTo = 1)
{
    /// <summary>
    /// Whether the ring is drawn whole: the span <c>RingFrom..RingTo</c>, as fractions of the
    /// ring's length, covers <c>(0, 1)</c>.
    /// </summary>
    public bool FullRing => RingFrom <= 0 && RingTo >= 1;

    /// <summary>The pupil's radii at this blink instant (see <see cref="TrayIconRenderer.BlinkPupilRadii"/>).</summary>
    public (double Rx, double Ry) PupilRadii => State == TrayDisplayState.Capturing
        ? TrayIconRenderer.BlinkPupilRadii(BlinkIndex / (double)TrayIconRenderer.BlinkFrameCount)
        : (TrayIconRenderer.OpenPupilRadius, TrayIconRenderer.OpenPupilRadius);

    /// <summary>
    /// This frame's rendering identity: a capturing frame at blink index 0 draws the same
    /// bitmap as the resting mark, so it collapses to it and shares one
    /// <see cref="TrayIconImages"/> key; every other frame is its own identity.
    /// </summary>
    public TrayFrame Image => State == TrayDisplayState.Capturing && BlinkIndex == 0
        ? this with { State = TrayDisplayState.Resting }
        : this;
}
