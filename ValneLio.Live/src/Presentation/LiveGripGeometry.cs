namespace ValneLio.Live.Presentation;

/// <summary>
/// Where the resize grip sits and when it shows: a small tab beside the panel's edge,
/// vertically centered on the panel. Pure geometry over frames, so the device contract
/// (shown on panel hover, inside a display's work area) is testable without a display.
/// </summary>
public static class LiveGripGeometry
{
    /// Grip tab size in points.
    public const double Width = 16;
    public const double Height = 44;

    /// Gap between the panel's edge and the tab.
    public const double Gap = 4;

    /// Grip rectangle beside the panel's left edge, vertically centered. When that spot is not
    /// fully inside any display's work area (panel flush against the screen edge), the tab moves
    /// beside the panel's right edge instead. The scale multiplies every measure, so a scaled
    /// panel keeps the same attachment.
    public static PanelRect Beside(PanelRect panel, IReadOnlyList<PanelScreen> screens,
        double scale = 1.0)
    {
        var w = Width * scale;
        var h = Height * scale;
        var gap = Gap * scale;
        // Measures are rounded to whole points. A panel at Y 100 with height 200 has center 200,
        // so the grip's Y is 200 − 22 = 178.
        var y = Math.Round(panel.CenterY - h / 2);
        // At scale 1 the tab's left edge is panel.X − 4 − 16 = panel.X − 20.
        var left = new PanelRect(Math.Round(panel.X - gap - w), y, Math.Round(w), Math.Round(h));
        // With no displays known, the left spot is kept. Otherwise it must lie wholly inside a
        // single work area.
        if (screens.Count == 0 || screens.Any(s => s.WorkArea.Contains(left))) return left;
        // The right-side spot is used without checking it against any work area.
        return left with { X = Math.Round(panel.Right + gap) };
    }

    /// The hover region the grip watches: the panel's frame grown over its grip, so a
    /// pointer moving from the panel edge onto the tab (across the small gap between them)
    /// still keeps it visible.
    public static PanelRect HoverRegion(PanelRect panel, PanelRect grip) => panel.Union(grip);
}

/// <summary>
/// Hover state for one panel's grip: shows while the pointer is inside the grown hover region
/// or a drag runs, hides once the pointer has been outside for <see cref="HideDelaySeconds"/>
/// (so a tiny pointer move back across the edge does not flash it off and on).
/// Pure state, main-thread only.
/// </summary>
public sealed class LiveGripHover
{
    /// The grip fades quickly: the pointer has usually moved on.
    public const double HideDelaySeconds = 1.0;

    private double? _leftAt;

    public bool Visible { get; private set; }

    public void Update(bool pointerInside, bool dragging, double now)
    {
        if (pointerInside || dragging)
        {
            Visible = true;
            _leftAt = null;
            return;
        }

        // An already hidden grip starts no timer, so _leftAt stays null.
        if (!Visible) return;
        // The first update with the pointer outside sets the timer's start; later updates measure
        // from that moment.
        var at = _leftAt ??= now;
        if (now - at >= HideDelaySeconds)
        {
            Visible = false;
            _leftAt = null;
        }
    }

    public void Reset()
    {
        Visible = false;
        _leftAt = null;
    }
}
