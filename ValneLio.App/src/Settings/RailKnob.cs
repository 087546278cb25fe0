/*
 * Draws a round knob from four stacked children: a shadow host, the filled face, an inner ring and
 * a chevron that turns about its centre, all sized from FileAreasPanel constants. Apply repaints
 * them and stores the last colours and angle, returning early when the same values come again.
 * ApplyShadow may then add a composition drop shadow under the face. The knob takes no pointer
 * input, and its automation peer's Invoke raises Invoked.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;

namespace ValneLio.App.Settings;

/// <summary>The rail's "move" button: a flat circle with a composition drop shadow and a chevron that
/// can be turned. It is not hit-testable itself; it reports itself to automation as a button whose
/// invoke raises <see cref="Invoked"/>. <see cref="Apply"/> is identity-guarded, so repeating the same
/// values does nothing.</summary>
internal sealed partial class RailKnob : Grid
{
    private readonly Grid _shadowHost;
    private readonly Ellipse _face, _ring;
    private readonly FontIcon _chevron;
    private readonly RotateTransform _turn;
    private SpriteVisual? _shadowVisual;
    /// <summary>
    /// Null until the first Apply, so the first call always paints.
    /// </summary>
    private (Color Face, Color Border, Color Ring, Color Chevron, double Angle)? _applied;

    public RailKnob()
    {
        _shadowHost = new Grid();
        _face = new Ellipse { StrokeThickness = 1 };
        _ring = new Ellipse { Width = FileAreasPanel.KnobInner, Height = FileAreasPanel.KnobInner, StrokeThickness = 1 };
        _chevron = new FontIcon
        {
            Glyph = "\uE76C", // ChevronRight
            FontSize = 8.5,
            FontWeight = Microsoft.UI.Text.FontWeights.Bold,
        };
        _turn = new RotateTransform();

        Width = Height = FileAreasPanel.KnobSize;
        // Pointer input passes through the knob to whatever lies beneath it.
        IsHitTestVisible = false;
        AutomationProperties.SetAutomationId(this, "liveModeFileMove");

        _chevron.HorizontalAlignment = HorizontalAlignment.Center;
        _chevron.VerticalAlignment = VerticalAlignment.Center;
        // Centring the origin makes the rotation turn the chevron in place instead of swinging it
        // around a corner.
        _chevron.RenderTransformOrigin = new global::Windows.Foundation.Point(0.5, 0.5);
        _chevron.RenderTransform = _turn;

        // If the resource is missing or is not a FontFamily, the chevron keeps its default font.
        if (Application.Current?.Resources.TryGetValue("SymbolThemeFontFamily", out var font) == true
            && font is FontFamily symbolFont)
            _chevron.FontFamily = symbolFont;

        // Children are added in this order, so the shadow host draws beneath the face, ring and
        // chevron.
        foreach (var c in new UIElement[] { _shadowHost, _face, _ring, _chevron })
        {
            // Raw hides the parts from automation's control and content views, so only the knob
            // itself is announced.
            AutomationProperties.SetAccessibilityView(c, AccessibilityView.Raw);
            Children.Add(c);
        }
    }

    public Action? Invoked { get; set; }

    /// <summary>Repaint the face, border, ring and chevron and turn the chevron.
    /// Identity-guarded: unchanged values skip the repaint.</summary>
    public void Apply(Color face, Color border, Color ring, Color chevron, double angle)
    {
        // The angle is compared exactly, so even a tiny change in angle repaints all four brushes.
        if (_applied is { } a && a.Face == face && a.Border == border && a.Ring == ring
            && a.Chevron == chevron && a.Angle == angle)
            return;
        _applied = (face, border, ring, chevron, angle);
        _face.Fill = new SolidColorBrush(face);
        _face.Stroke = new SolidColorBrush(border);
        _ring.Stroke = new SolidColorBrush(ring);
        _chevron.Foreground = new SolidColorBrush(chevron);
        _turn.Angle = angle;
    }

    /// <summary>Attaches a composition drop shadow, masked by the face, once.
    /// If composition fails, the flat circle remains.</summary>
    public void ApplyShadow()
    {
        // Only a successful call sets _shadowVisual, so a call after a failure tries again.
        if (_shadowVisual is not null)
            return;
        try
        {
            var compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
            var shadow = compositor.CreateDropShadow();
            // The mask takes the face's alpha, so the shadow follows the circle rather than the
            // square sprite.
            shadow.Mask = _face.GetAlphaMask();
            shadow.BlurRadius = 6;
            shadow.Offset = new System.Numerics.Vector3(0, 2, 0);
            shadow.Color = Color.FromArgb(46, 0, 0, 0);

            var visual = compositor.CreateSpriteVisual();
            visual.Size = new System.Numerics.Vector2(32, 32);
            visual.Shadow = shadow;
            _shadowVisual = visual;
            ElementCompositionPreview.SetElementChildVisual(_shadowHost, visual);
        }
        catch (Exception)
        {
            // Any composition error leaves the knob as a flat circle with no shadow.
            _shadowVisual = null;
        }
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new KnobPeer(this);

    private sealed partial class KnobPeer : FrameworkElementAutomationPeer, IInvokeProvider
    {
        private readonly RailKnob _owner;

        public KnobPeer(RailKnob owner) : base(owner) => _owner = owner;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Button;
        protected override string GetClassNameCore() => nameof(RailKnob);
        protected override bool IsControlElementCore() => true;
        /// <summary>
        /// With no children, automation sees the knob as a single leaf button.
        /// </summary>
        protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore() => [];
        /// <summary>
        /// Returning this peer for Invoke lets automation clients call Invoke below.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Invoke ? this : base.GetPatternCore(patternInterface);
        /// <summary>
        /// With no handler set, the invoke does nothing.
        /// </summary>
        public void Invoke() => _owner.Invoked?.Invoke();
    }
}
