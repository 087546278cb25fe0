using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Output settings' Output device group. The answer targets as a segmented control, and under
/// it a line about what pairing means for the other mode.
///
/// This group shows the EFFECTIVE target (<see cref="AppModel.EffectiveOutputTarget"/>),
/// because egress honors it.
///
/// The group refreshes when the model raises CompanionOffered, CompanionPaired or
/// EffectiveOutputTarget, or the empty/null name (which means every property; standard
/// ObservableObject convention). Phone can only be chosen while a phone is paired.
/// </summary>
public sealed class OutputDeviceViewModel : SettingsSectionViewModel
{
    public const string Eyebrow = "Output";
    public const string RowLabel = "Output device";
    public const string UnpairedHelper = "Connect your phone to add it as an output device";
    public const string PairedHelper = "Phone connected · answers go to the selected device";
    public const string PairFirst = "Pair a phone to use this";
    public const string ComputerLabel = "Computer";
    public const string PhoneLabel = "Phone";

    public const string ComputerAutomationId = "outputTarget_mac";
    public const string PhoneAutomationId = "outputTarget_iphone";

    private readonly AppModel _model;
    private bool _disposed;

    /// <summary>
    /// The popover embeds this same group and must decide visibility ITSELF, without
    /// constructing a second group. Null means "derive from the model"; a value means the
    /// popover's OWN visibility decision.
    /// </summary>
    private bool? _offeredOverride;

    public OutputDeviceViewModel(AppModel model, ISettingsSink sink, ILogSink? log = null)
        : base(sink, log)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;
        // The model holds this group through this handler until Dispose removes it. Each relevant
        // model change re-raises every property.
        model.PropertyChanged += OnModelChanged;
    }

    /// <summary>
    /// The option-list rule, a pure function of companion pairing, shared with the popover's
    /// Output segment.
    /// </summary>
    public static IReadOnlyList<OutputTarget> OptionsFor(bool paired) => PopoverOutputLogic.Options(paired);

    public static string LabelFor(OutputTarget target) =>
        target == OutputTarget.IPhone ? PhoneLabel : ComputerLabel;

    /// <summary>The UI tests' probe handle: <c>outputTarget_mac</c> / <c>outputTarget_iphone</c>.</summary>
    public static string AutomationIdFor(OutputTarget target) =>
        target == OutputTarget.IPhone ? PhoneAutomationId : ComputerAutomationId;

    /// <summary>
    /// Rebuilt from the current pairing on every read, so OptionLabels, OptionAutomationIds and
    /// SelectedIndex index the same list as long as pairing does not change between reads.
    /// </summary>
    public IReadOnlyList<OutputTarget> Options => OptionsFor(IsPaired);

    /// <summary>Label per option, parallel to <see cref="Options"/>.</summary>
    public IReadOnlyList<string> OptionLabels =>
        new List<string>(Options.Select(LabelFor)).AsReadOnly();

    /// <summary>Automation id per option, parallel to <see cref="Options"/>.</summary>
    public IReadOnlyList<string> OptionAutomationIds =>
        new List<string>(Options.Select(AutomationIdFor)).AsReadOnly();

    /// <summary>
    /// Choosing Phone needs a pairing; Computer is always enabled. A gate ahead of
    /// <see cref="SelectAsync"/> for any surface.
    /// </summary>
    public static bool IsEnabled(OutputTarget target, bool paired) =>
        target == OutputTarget.Mac || paired;

    public static string HelperFor(bool paired) => paired ? PairedHelper : UnpairedHelper;

    /// <summary>
    /// Bound as Visibility. Derived from a companion pairing that is being offered. The popover
    /// override replaces the model rule when embedded.
    /// </summary>
    public bool IsVisible => _offeredOverride ?? _model.CompanionPairing != null && _model.CompanionOffered;

    public bool? OfferedOverride
    {
        get => _offeredOverride;
        set
        {
            _offeredOverride = value;
            // Everything is raised, not only IsVisible, so a bound shell re-reads visibility as
            // soon as the popover takes or releases the decision.
            RaiseAll();
        }
    }

    public bool IsPaired => _model.CompanionPaired;

    public string Helper => HelperFor(IsPaired);

    /// <summary>The EFFECTIVE target (see class remarks).</summary>
    public OutputTarget Selected => _model.EffectiveOutputTarget;

    /// <summary>
    /// IndexOf gives -1 when the effective target is not among the options. Clamping it to 0
    /// highlights the first option instead of none.
    /// </summary>
    public int SelectedIndex => Math.Max(0, Options.ToList().IndexOf(Selected));

    /// <summary>
    /// Select a target with one settings write. False when refused (disabled, or disposed).
    /// </summary>
    public Task<bool> SelectAsync(OutputTarget target)
    {
        if (_disposed)
        {
            return Task.FromResult(false);
        }
        if (!IsEnabled(target, IsPaired))
        {
            // Raising on a refusal lets a control that already moved to the refused segment snap
            // back to the model's selection.
            RaiseAll(); // keep the shell synced; nothing changed
            return Task.FromResult(false);
        }
        // Writes the requested target. Selected still reports the effective target the model
        // derives from it.
        return ApplyAsync(s => s with { OutputTarget = target });
    }

    /// <summary>
    /// Select by the shell's menu index, against the list the menu rendered (<paramref name="shown"/>),
    /// so the mapping cannot drift from an independently-queried list.
    /// </summary>
    public Task<bool> SelectIndexAsync(int index, IReadOnlyList<OutputTarget>? shown = null)
    {
        IReadOnlyList<OutputTarget> options = shown ?? Options;
        // Any index outside the list is refused with no write and no notification, and that covers
        // every index of an empty list.
        return index < 0 || index >= options.Count
            ? Task.FromResult(false)
            : SelectAsync(options[index]);
    }

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // CompanionOffered: the offer moved, so the group must appear/disappear.
        // CompanionPaired: the helper line. EffectiveOutputTarget: the selection. "" / null =
        // "every property" (ObservableObject convention).
        bool relevant = e.PropertyName is "CompanionOffered" or "CompanionPaired"
            or "EffectiveOutputTarget" or null or "";
        if (relevant)
        {
            RaiseAll();
        }
    }

    public override void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // The flag is set first, so a SelectAsync during teardown is refused. A second Dispose
        // returns early without unsubscribing twice.
        _disposed = true;
        _model.PropertyChanged -= OnModelChanged;
        base.Dispose();
    }
}
