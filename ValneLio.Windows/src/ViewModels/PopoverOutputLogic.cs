using System.Runtime.CompilerServices;
using ValneLio.Core.Models;
using ValneLio.Live.Session;
using ValneLio.Windows.Startup;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// One option in the popover's Output selector, ready for the row to bind to.
/// </summary>
/// <param name="Target">Which computer the option renders to.</param>
/// <param name="Glyph">The Fluent glyph drawn in the segment.</param>
/// <param name="Name">The label beside the glyph.</param>
/// <param name="AutomationId">The handle UI tests find the option by.</param>
/// <param name="IsSelected">Whether this option is the active one.</param>
public sealed record OutputSegment(
    OutputTarget Target,
    string Glyph,
    string Name,
    string AutomationId,
    bool IsSelected );

/// <summary>
/// What the popover's screen actually shows, kept pure so the label, the segments,
/// and the choosable rule are unit-tested.
/// </summary>
public static class PopoverOutputLogic
{
    /// <summary>
    /// The row's leading label.
    /// </summary>
    public const string RowLabel = "Output";

    /// <summary>
    /// Each segment's fixed width, so a row never reflows as the choice moves.
    /// </summary>
    public const double OptionWidth = 64;

    public const string PcGlyph = "\uE977";

    public const string PhoneGlyph = "\uE8EA";

    public const string PcName = "This PC";

    public const string PhoneName = "Phone";

    public const string PcAutomationId = "menuBarOutputTarget_mac";

    public const string PhoneAutomationId = "menuBarOutputTarget_iphone";

    /// <summary>
    /// The options to offer: This PC alone until something is paired.
    /// </summary>
    public static IReadOnlyList<OutputTarget> Options( bool paired )
    {
        // This PC always comes first, and the row keeps this order.
        return paired
            ? new[] { OutputTarget.Mac, OutputTarget.IPhone }
            : new[] { OutputTarget.Mac };
    }

    /// <summary>
    /// Whether <paramref name="target"/> can be chosen right now: This PC always,
    /// the Phone only while paired.
    /// </summary>
    public static bool CanChoose( OutputTarget target, bool paired )
    {
        // This agrees with Options: only what is offered can be chosen.
        return target == OutputTarget.Mac || paired;
    }

    /// <summary>
    /// The target that actually renders right now.
    /// </summary>
    public static OutputTarget Effective( OutputTarget chosen, bool paired )
    {
        // Unpaired always renders to This PC. The stored choice is not changed, so a Phone choice
        // applies again whenever paired is true.
        return paired ? chosen : OutputTarget.Mac;
    }

    /// <summary>
    /// The segments in row order with the live one marked selected. The selected
    /// offered option falls back to This PC when the choice cannot be made, so the
    /// selection always agrees with what renders.
    /// </summary>
    public static IReadOnlyList<OutputSegment> Segments(
        OutputTarget chosen,
        bool paired )
    {
        // Selection follows the effective target, not the stored one. When unpaired, the only
        // offered option is This PC and it is the one marked.
        OutputTarget effective = Effective( chosen, paired );

        List<OutputSegment> segments = new();
        // Any target other than This PC gets the Phone glyph, name, and automation id.
        segments.AddRange( Options( paired ).Select( target =>
            target == OutputTarget.Mac
                ? new OutputSegment(
                    target,
                    PcGlyph,
                    PcName,
                    PcAutomationId,
                    effective == target )
                : new OutputSegment(
                    target,
                    PhoneGlyph,
                    PhoneName,
                    PhoneAutomationId,
                    effective == target ) ) );

        return segments;
    }
}
