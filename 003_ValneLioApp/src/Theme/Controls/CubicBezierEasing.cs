namespace ValneLio.App.Theme.Controls;

/// <summary>The app's named CSS-style easing curves (x1, y1, x2, y2).</summary>
internal static class CubicBezierEasing
{
    /// <summary>The house ease, as <see cref="WebsiteMark"/> draws it.</summary>
    public static readonly Curve House = new(0.32, 0.72, 0, 1);

    /// <summary>The glide the file areas and sliding content use.</summary>
    public static readonly Curve Glide = new(0.2, 0.7, 0.2, 1);

    public readonly record struct Curve(double X1, double Y1, double X2, double Y2);
}
