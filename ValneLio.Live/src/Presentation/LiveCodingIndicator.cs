using CommunityToolkit.Mvvm.ComponentModel;

namespace ValneLio.Live.Presentation;

/// <summary>
/// The pane's writing-code state: a small spinning reticle that stands in for "writing code" while Live is
/// generating code for the question on screen.
///
/// Visible is an explicit flag, not anything the view derives: hiding the teleprompter takes this indicator with it
/// (<see cref="Shown" /> folds that in), so nothing spins on a surface nobody can see.
/// </summary>
public sealed class LiveCodingIndicator : ObservableObject
{
    // --- The names and the visual spec, named so the view binds rather than restates ---

    /// <summary>The indicator's automation id.</summary>
    public const string AutomationId = "teleprompterCodingIndicator";

    /// <summary>The indicator's accessible name.</summary>
    public const string Label = "Writing code";

    /// <summary>The indicator's help text.</summary>
    public const string Help = "Writing code for this question. It will open in a coding card.";

    /// <summary>The reticle's spin period. The view shows no spin at all once Reduce Motion is on.</summary>
    public static readonly TimeSpan SpinPeriod = TimeSpan.FromSeconds(1.4);

    /// <summary>
    /// This is the backing field for Visible. It changes only through Set, via the private setter.
    /// </summary>
    private bool _visible;

    /// <summary>
    /// Whether the indicator is showing.
    /// </summary>
    public bool Visible
    {
        get => _visible;
        // SetProperty raises PropertyChanged only when the value actually changes, so repeated Set
        // calls with the same flag don't re-notify the view.
        private set => SetProperty(ref _visible, value);
    }

    /// <summary>
    /// Called from the pane's host with the write-code flag.
    /// </summary>
    public void Set(bool on) => Visible = on;

    /// <summary>
    /// The reticle's spin period while motion is allowed, none once motion is reduced.
    /// </summary>
    public static TimeSpan? Spin(bool reduceMotion) => reduceMotion ? null : SpinPeriod;

    // --- Visual spec (DIP) ---

    /// <summary>The reticle's size.</summary>
    public const double Size = 16;

    /// <summary>The stroke width of the reticle's lines.</summary>
    public const double LineWidth = 1.5;

    /// <summary>The ring's opacity.</summary>
    public const double RingOpacity = 0.25;

    /// <summary>The sweeping arc's start angle.</summary>
    public const double ArcStartDegrees = 0;

    /// <summary>The sweeping arc's extent: a quarter of the ring.</summary>
    public const double ArcSweepDegrees = 90;

    /// <summary>The code glyph's strokes — two angle brackets and a slash — as point lists.</summary>
    public static IReadOnlyList<IReadOnlyList<(double X, double Y)>> Glyph { get; } =
    [
        [(9.5, 9.5), (7, 12), (9.5, 14.5)],
        [(14.5, 9.5), (17, 12), (14.5, 14.5)],
        [(12.8, 8.5), (11.2, 15.5)]
    ];

    /// <summary>
    /// Whether the indicator is showing this tick: the writing-code flag, Live running, and the teleprompter window
    /// up — hiding the teleprompter takes the reticle with it.
    /// </summary>
    public static bool Shown(bool writingCode, bool listening, bool teleprompterShown) =>
        writingCode && listening && teleprompterShown;

    /// <summary>
    /// The doubled braces in the interpolated string produce literal "{" and "}" in the output.
    /// </summary>
    public override string ToString() => $"LiveCodingIndicator {{ Visible = {Visible} }}";
}
