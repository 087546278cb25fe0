namespace ValneLio.App.Theme.Controls;

/// <summary>The hover-glow looks a button can take.</summary>
public enum HoverGlowKind
{
    Neutral,
    Continue,
    Dashboard,
    Destructive,
    ProgressiveButton,
    SignOut,
    Sky,
}

/// <summary>A glow's tint (an app brush key), its strength, and whether it draws a ring.</summary>
public readonly record struct HoverGlowSpec(string TintBrushKey, double Opacity, bool Ring);

/// <summary>The hover glow's tokens: colour per kind, when it shows, and its motion.</summary>
public static class HoverGlowLogic
{
    public static HoverGlowSpec? Spec(HoverGlowKind kind) => kind switch
    {
        HoverGlowKind.Neutral => new("TextPrimaryBrush", 0.08, false),
        HoverGlowKind.Continue => new("AccentFillBrush", 0.16, true),
        HoverGlowKind.Dashboard => new("AccentFillBrush", 0.12, false),
        HoverGlowKind.Destructive or HoverGlowKind.SignOut => new("DestructiveTextBrush", 0.14, true),
        HoverGlowKind.ProgressiveButton => new("AccentOnFillBrush", 0.22, false),
        HoverGlowKind.Sky => new("InformTextBrush", 0.14, false),
        _ => null,
    };

    public static bool Shows(bool hovering, bool enabled) => hovering && enabled;

    /// <summary>With reduced motion the glow does not follow the pointer.</summary>
    public static bool Tracks(bool reduceMotion) => !reduceMotion;

    public static TimeSpan Fade(bool reduceMotion) => TimeSpan.FromMilliseconds(reduceMotion ? 90 : 160);

    /// <summary>A flat tint (reduced motion) covers the whole face, so it is kept lighter.</summary>
    public static double TintOpacity(HoverGlowSpec spec, bool flat) => flat ? spec.Opacity * 0.6 : spec.Opacity;
}

/// <summary>The choice card's disclosure: how far its body is open at a point of the slide.</summary>
public static class ChoiceCardLogic
{
    public static readonly TimeSpan Duration = TimeSpan.FromMilliseconds(240);
    public static readonly TimeSpan ReducedDuration = TimeSpan.FromMilliseconds(120);

    /// <summary>The body's open fraction of its height, its opacity, and its vertical offset.</summary>
    public readonly record struct BodyFrame(double HeightFraction, double Opacity, double OffsetY);

    public static TimeSpan AnimationDuration(bool reduceMotion) => reduceMotion ? ReducedDuration : Duration;

    /// <summary>
    /// The frame at progress <paramref name="t"/> (0..1) of an opening or closing slide. Reduced
    /// motion keeps the height snapped and only fades.
    /// </summary>
    public static BodyFrame Frame(double t, bool opening, bool reduceMotion)
    {
        var p = Math.Clamp(t, 0, 1);
        var eased = 1 - Math.Pow(1 - p, 3);
        var open = opening ? eased : 1 - eased;
        if (reduceMotion) return new BodyFrame(opening ? 1 : (p >= 1 ? 0 : 1), open, 0);
        return new BodyFrame(open, open, -8 * (1 - open));
    }
}

/// <summary>The corner picker: a 2×2 grid of corners in reading order.</summary>
public static class CornerPickerLogic
{
    public static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(220);
    public static readonly TimeSpan ReducedCrossFade = TimeSpan.FromMilliseconds(120);

    /// <summary>The top-left of cell <paramref name="index"/> (row index / 2, column index % 2).</summary>
    public static (double X, double Y) CellOffset(int index, double cellWidth, double cellHeight, double gap)
        => (index % 2 * (cellWidth + gap), index / 2 * (cellHeight + gap));

    /// <summary>The cell an arrow key moves to; at the grid's edge, the same cell.</summary>
    public static int Move(int index, int dx, int dy)
    {
        var column = Math.Clamp(index % 2 + dx, 0, 1);
        var row = Math.Clamp(index / 2 + dy, 0, 1);
        return row * 2 + column;
    }
}

/// <summary>Key caps: padding for long key names and the spoken form of a shortcut.</summary>
public static class KeyCardLogic
{
    /// <summary>Single characters sit in a square cap; longer names get room on both sides.</summary>
    public static double SidePadding(string cap) => cap.Length <= 1 ? 0 : cap.Length <= 4 ? 10 : 14;

    /// <summary>The caps as a screen reader says them: "Left Ctrl plus Shift plus A".</summary>
    public static string Spoken(IReadOnlyList<string> caps) => string.Join(" plus ", caps);
}
