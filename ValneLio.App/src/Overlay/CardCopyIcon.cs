/*
 * Draws a 24-pixel tile: a rounded border in the inset brush, with a centred 14-pixel grid that
 * stacks the copy and check strokes in the accent brush. SetHighlighted rebuilds the border brush
 * at 55% or full accent opacity, and TrackHighlight drives it from a button's pointer events.
 * SetCopied cross-fades the two strokes with storyboards, using the shorter duration when reduce
 * motion is on.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.Core.Overlay;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace ValneLio.App.Overlay;

/// <summary>
/// The card's copy glyph: a bordered tile whose border brightens while highlighted, over a copy
/// icon that cross-fades to a check once copied.
/// </summary>
internal sealed class CardCopyIcon : Grid
{
    private const double CopyTileSize = 24;
    private const double CopySurfaceRadius = 5;
    private const double CopyTileBorder = 1;
    private const double CopySurfaceOpacity = 0.55;
    private const double CopySurfaceActiveOpacity = 1;

    private readonly Border _face;
    private readonly Path _copy;
    private readonly Path _check;
    private readonly bool _reduceMotion;
    private bool _copied;

    public CardCopyIcon(Brush inset, Brush accent, bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
        Width = Height = CopyTileSize;
        // The Raw view leaves this decorative tile out of the control and content views that
        // assistive technology reads.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        _face = new Border
        {
            CornerRadius = new CornerRadius(CopySurfaceRadius),
            BorderThickness = new Thickness(CopyTileBorder),
            Background = inset,
            BorderBrush = Faded(accent, CopySurfaceOpacity),
        };
        _copy = CardGlyphs.Stroke(CardGlyphs.Copy(CardGlyphs.CopySize), accent, CardGlyphs.BoldLineWidth);
        _check = CardGlyphs.Stroke(CardGlyphs.Check(CardGlyphs.CopySize), accent, CardGlyphs.BoldLineWidth);
        // The check starts transparent, so only the copy icon shows until SetCopied(true).
        _check.Opacity = 0;
        Children.Add(_face);
        // Both strokes share one grid cell, so they overlap exactly and the fade swaps one for the
        // other in place.
        Children.Add(new Grid { Width = CardGlyphs.CopySize, Height = CardGlyphs.CopySize, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Children = { _copy, _check } });
        Accent = accent;
    }

    private Brush Accent { get; }

    public bool Copied => _copied;

    /// <summary>
    /// Each call builds a new brush. A solid accent at opacity 1 gives a border at 0.55 when idle
    /// and 1 when highlighted. A non-solid accent is used unchanged, so highlighting does not
    /// change it.
    /// </summary>
    public void SetHighlighted(bool on) => _face.BorderBrush = Faded(Accent, on ? CopySurfaceActiveOpacity : CopySurfaceOpacity);

    public void SetCopied(bool copied)
    {
        // A repeated state returns early, so no extra storyboards start.
        if (_copied == copied)
        {
            return;
        }

        _copied = copied;
        var seconds = (_reduceMotion ? OverlayCardMotion.CopySwapReduced : OverlayCardMotion.CopySwap).TotalSeconds;
        Fade(_copy, copied ? 0 : 1, seconds);
        Fade(_check, copied ? 1 : 0, seconds);
    }

    private static void Fade(UIElement element, double to, double seconds)
    {
        // With no From value, the fade starts at the current opacity, so reversing it mid-swap
        // carries on from where it is.
        var animation = new DoubleAnimation { To = to, Duration = TimeSpan.FromSeconds(seconds) };
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, nameof(UIElement.Opacity));
        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        // When the storyboard finishes, the end value is also written as the element's own
        // Opacity.
        storyboard.Completed += (_, _) => element.Opacity = to;
        storyboard.Begin();
    }

    /// <summary>A solid brush's colour at its own opacity scaled by <paramref name="opacity"/>; other brushes pass through.</summary>
    private static Brush Faded(Brush brush, double opacity) => brush is SolidColorBrush solid ? new SolidColorBrush(solid.Color) { Opacity = solid.Opacity * opacity } : brush;

    /// <summary>
    /// Highlights the tile while the pointer is over <paramref name="button"/>.
    /// </summary>
    public void TrackHighlight(Control button)
    {
        button.PointerEntered += (_, _) => SetHighlighted(true);
        button.PointerExited += (_, _) => SetHighlighted(false);
        // Losing capture clears the highlight as well as exiting does.
        button.PointerCaptureLost += (_, _) => SetHighlighted(false);
    }
}
