using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The view-more Output screen's logic (per window-settings-experience.md "Output settings  -  the
/// Windows translation"). A sectioned scrolling view: On screen -> Paired-phone summary -> Availability
/// -> Appearance.
/// </summary>
public sealed class OutputViewModel : SettingsSectionViewModel
{
    public const string OnScreenTitle = "On-screen";

    public const string AppearanceFootnote =
        "Answers follow ValneLio’s light or dark appearance.";

    public const string ReduceTransparencyFootnote =
        "Stays opaque when transparency effects are off.";

    public const string AppearanceTitle = "Appearance";
    public const string OpacityLabel = "Background opacity";
    public const string TextScaleLabel = "Text size";

    /// <summary>
    /// The contrast note's text quotes this value. OverlayCardPlate.NeedsContrastNote decides
    /// whether the note shows.
    /// </summary>
    public const double LegibleOpacity = 90.0;
    public const double MinimumOpacity = 20.0;
    public const double OpacityStep = 5.0;
    public const int MinimumSeconds = 1;
    public const int MaximumSeconds = 20;
    private readonly Func<bool> _reduceTransparency;
    private readonly Func<OutputTarget> _effectiveTarget;
    private readonly Func<bool> _phonePaired;

    /// <summary>
    /// The phone summary's texts, shown only while the EFFECTIVE target is Phone.
    /// </summary>
    public const string PairedTitle = "Answers go to your paired phone";
    public const string PairedDetail =
        "Answers, and Live transcripts and suggestions, go to your phone through ValneLio’s service, or directly over your local network. They are never stored. They don’t appear on this computer unless the phone can’t be reached and the switch below is on.";
    public const string UnpairedTitle = "No phone is paired";
    public const string UnpairedDetail =
        "Pair one in Account. Until then, answers follow the switch below.";
    public const string FallbackLabel = "Show on this computer if the phone can’t be reached";
    public const string FallbackCaption =
        "Shown in this computer’s overlay only. Not copied automatically.";
    private readonly SliderCommit _seconds;
    private readonly SliderCommit _opacity;
    private readonly SliderCommit _textScale;
    private readonly IOverlayCardPositionStore? _cardPositions;
    public OutputViewModel(ISettingsSink sink, Func<bool>? reduceTransparency = null,
        ILogSink? log = null, Func<TimeSpan, CancellationToken, Task>? wait = null,
        Func<OutputTarget>? effectiveTarget = null, Func<bool>? phonePaired = null,
        IOverlayCardPositionStore? cardPositions = null)
        : base(sink, log)
    {
        _cardPositions = cardPositions;
        if (cardPositions is not null)
        {
            // The store's Changed event keeps this view model referenced until Dispose detaches
            // it. Each change re-raises everything, so position help, reset and preview refresh.
            cardPositions.Changed += OnCardPositionChanged;
        }
        // Without these callbacks the pane acts as a computer-only, unpaired setup with reduce
        // transparency off: the on-screen section shows and the phone texts read as unpaired.
        _reduceTransparency = reduceTransparency ?? (() => false);
        _effectiveTarget = effectiveTarget ?? (() => OutputTarget.Mac);
        _phonePaired = phonePaired ?? (() => false);
        // Each slider commits through its own setter, which clamps or snaps again. Re-applying
        // that rule to a value already snapped for the preview leaves it unchanged.
        _seconds = new SliderCommit(SetResultSecondsAsync, wait);
        _opacity = new SliderCommit(SetOpacityAsync, wait);
        _textScale = new SliderCommit(SetTextScaleAsync, wait);
    }

    /// <summary>Show an in-flight seconds position without persisting it. Release commits.</summary>
    public void PreviewResultSeconds(double seconds)
    {
        // Math.Round rounds halves to even, then the clamp keeps 1...20: 2.5 shows 2, 3.5 shows 4,
        // 0.4 shows 1 and 25 shows 20. This must match SetResultSecondsAsync so a release stores
        // what the drag showed.
        _seconds.Preview(Math.Clamp((int)Math.Round(seconds), MinimumSeconds, MaximumSeconds));
        RaiseAll();
    }

    public Task CommitResultSecondsAsync() => _seconds.CommitAsync();

    /// <summary>Show an unsnapped opacity position without persisting it: <see cref="PreviewPlate"/> renders this value while the committed setting changes exactly once on release.</summary>
    public void PreviewOpacity(double percent)
    {
        // Snapped to the same five-point steps and floor as SetOpacityAsync, so the plate never
        // shows a value that a release would change.
        _opacity.Preview(RoundOpacity(percent));
        RaiseAll();
    }

    public Task CommitOpacityAsync() => _opacity.CommitAsync();

    public void PreviewTextScale(double percent)
    {
        // Same clamp as SetTextScaleAsync, so a release stores what the preview showed.
        _textScale.Preview(OverlayTextScaling.Clamped(percent));
        RaiseAll();
    }

    public Task CommitTextScaleAsync() => _textScale.CommitAsync();

    /// <summary>
    /// What every read path renders: the committed settings with an in-flight slider drag
    /// laid over the scalar values it edits.
    /// </summary>
    private AppSettings Shown
    {
        get
        {
            // This is a copy, so the overlay below changes only what this getter returns. Settings
            // keeps the committed state.
            // Pending is null while no drag is in flight, which leaves the committed value.
            AppSettings shown = Settings with
            {
                ResultSeconds = _seconds.Pending ?? Settings.ResultSeconds,
                BackgroundOpacity = _opacity.Pending ?? Settings.BackgroundOpacity,
                OverlayTextScale = _textScale.Pending ?? Settings.OverlayTextScale,
            };
            return shown;
        }
    }

    /// <summary>
    /// The MODEL notifies CompanionOffered, CompanionPaired and EffectiveOutputTarget: the
    /// phone row reads all three; re-digest while the pane is open.
    /// </summary>
    public void CompanionStateChanged() => RaiseAll();

    public OutputTarget EffectiveTarget => _effectiveTarget();

    /// <summary>This pane's sidebar second line: the shared reading of the state it edits (<see cref="GeneralPaneLogic.OutputStatus"/>).</summary>
    public string SidebarStatus => GeneralPaneLogic.OutputStatus(
        EffectiveTarget, Settings.KeepUntilDismissed, Shown.ResultSeconds);

    /// <summary>
    /// Whether answers are going to a phone right now. The card's preview and summary are both
    /// about computer output, so this view withdraws them.
    /// </summary>
    public bool IsPhoneOutput => _effectiveTarget() == OutputTarget.IPhone;

    /// <summary>Phone output shows a summary of where answers go.</summary>
    public bool ShowsPhoneSummary => IsPhoneOutput;

    public string PhoneSummaryTitle => _phonePaired() ? PairedTitle : UnpairedTitle;

    public string PhoneSummaryDetail => _phonePaired() ? PairedDetail : UnpairedDetail;

    public bool FallbackToScreen => Settings.CompanionFallbackToScreen;

    /// <summary>One settings write, like <see cref="SetCloseAutomaticallyAsync"/>.</summary>
    public Task<bool> SetFallbackToScreenAsync(bool on) =>
        ApplyAsync(s => s with { CompanionFallbackToScreen = on });

    // ---------------------------------------------------------------------
    // Availability
    // ---------------------------------------------------------------------

    public bool CopiesToClipboard => Settings.CopiesToClipboard;

    /// <summary>
    /// Whether answers show as a framed card at a place on the screen. The card is the
    /// computer's surface alone, so a phone-only answer withdraws the on-screen section with its
    /// preview, position grid, and every other control it owns: none of those settings applies
    /// to the phone.
    /// </summary>
    public bool ShowsOnScreenCard => ShowsOnScreenCardFor(_effectiveTarget());

    /// <summary>
    /// Only Mac output gets the card. Iphone hides the whole on-screen section.
    /// </summary>
    public static bool ShowsOnScreenCardFor(OutputTarget effective) => effective == OutputTarget.Mac;

    /// <summary>"Stay visible" and "Opacity", as the row shows them, including
    /// an in-flight slider position, which is what the row is showing right now.</summary>
    public string OnScreenSummary => StayVisibleText + " · " + OpacitySummary(Shown.BackgroundOpacity);

    public OverlayPosition Position => Settings.OverlayPosition;

    /// <summary>Whether a card position has been saved by dragging a card.</summary>
    public bool HasSavedPosition => _cardPositions?.Anchor is not null;

    /// <summary>The help note beside the position grid, matching its control's mode.</summary>
    public string PositionHelp => HasSavedPosition
        ? "Cards open where you last left one. Drag the tab beside a card to move it again."
        : "Point at an answer card and drag the tab beside it. The next card opens where you leave it.";

    public bool ShowsResetPosition => HasSavedPosition;

    /// <summary>
    /// Bring the next card back to its grid place. The store's Changed event already
    /// publishes the state change; no second notification is raised here.
    /// </summary>
    public void ResetCardPosition()
    {
        // Guard the verb as well as its button: Reset is the one path that deletes a saved
        // position.
        if (_cardPositions is null || !HasSavedPosition)
        {
            return;
        }
        _cardPositions.Reset();
    }

    private void OnCardPositionChanged() => RaiseAll();

    /// <summary>
    /// Where the preview card sits. Distinct from <see cref="Position"/> because a saved card
    /// position takes precedence over the grid place.
    /// </summary>
    public OverlayPosition PreviewPosition =>
        _cardPositions?.Anchor?.Position is { } remembered ? remembered : Settings.OverlayPosition;

    /// <summary>The shown seconds value, including an in-flight slider position.</summary>
    public double ResultSeconds => Shown.ResultSeconds;

    /// <summary>The stay-visible text: "until dismissed", or the whole seconds the card stays.</summary>
    public string StayVisibleText => Settings.KeepUntilDismissed ? "until dismissed" : $"{(int)Shown.ResultSeconds}s";

    public bool StayVisibleEnabled => !Settings.KeepUntilDismissed;

    public bool CloseAutomatically => !Settings.KeepUntilDismissed;

    // ---------------------------------------------------------------------
    // Position (Mac order, RawValue 0..8)
    // ---------------------------------------------------------------------

    public Task<bool> SetPositionAsync(OverlayPosition position) =>
        ApplyAsync(s => s with { OverlayPosition = position });

    /// <summary>Whole seconds, clamped to 1...20.</summary>
    public Task<bool> SetResultSecondsAsync(double seconds)
    {
        // Same rounding and bounds as PreviewResultSeconds: 7.5 stores 8, 0 stores 1 and 30 stores
        // 20.
        int whole = Math.Clamp((int)Math.Round(seconds), MinimumSeconds, MaximumSeconds);
        return ApplyAsync(s => s with { ResultSeconds = whole });
    }

    /// <summary>
    /// The stored setting is the inverse: turning Close automatically on writes KeepUntilDismissed
    /// = false.
    /// </summary>
    public Task<bool> SetCloseAutomaticallyAsync(bool on) =>
        ApplyAsync(s => s with { KeepUntilDismissed = !on });

    // ---------------------------------------------------------------------
    // Appearance
    // ---------------------------------------------------------------------

    public double Opacity => Shown.BackgroundOpacity;

    /// <summary>
    /// The cast truncates, so a hand-edited 37.9 reads "37%".
    /// </summary>
    public string OpacityText => $"{(int)Shown.BackgroundOpacity}%";

    /// <summary>
    /// The floor the user may set, 20 by default (window-settings-experience.md "Appearance").
    /// It EXPANDS to follow a stored value already below it: the settings file is hand-editable,
    /// and a control that cannot hold the value it sits on could nudge it the wrong way before
    /// anyone has touched it. A stored 8 shows at 8, not at a relabelled 20.
    /// </summary>
    public double OpacityMinimum => Math.Min(MinimumOpacity, Settings.BackgroundOpacity);

    /// <summary>The shown overlay text scale, clamped.</summary>
    public double TextScale => OverlayTextScaling.Clamped(Shown.OverlayTextScale);

    public string TextScaleText => OverlayTextScaling.Label(Shown.OverlayTextScale);

    public string AppearanceSummary =>
        AppearanceSummaryFor(Shown.BackgroundOpacity, Shown.OverlayTextScale);

    /// <summary>
    /// Below <see cref="LegibleOpacity"/> the answer text can sit over a busy desktop and get hard to read. The predicate is one shared truth the note and the automation hook read.
    /// </summary>
    public bool ShowsContrastNote => OverlayCardPlate.NeedsContrastNote(Shown.BackgroundOpacity);

    /// <summary>One settings write, clamped by <see cref="OverlayTextScaling"/>.</summary>
    public Task<bool> SetTextScaleAsync(double percent)
    {
        double value = OverlayTextScaling.Clamped(percent);
        return ApplyAsync(s => s with { OverlayTextScale = value });
    }

    /// <summary>One settings journal write: five-point steps, <see cref="OpacityMinimum">floor</see> through 100 (never below a stored value the user did not choose).</summary>
    public Task<bool> SetOpacityAsync(double percent)
    {
        double value = RoundOpacity(percent);
        return ApplyAsync(s => s with { BackgroundOpacity = value });
    }

    /// <summary>
    /// Snaps to the nearest multiple of 5 with halves to even, then clamps: 47 gives 45, 47.5 gives
    /// 50, 52.5 gives 50 and 104 gives 100. The floor is min(20, committed opacity), the same rule
    /// as OpacityMinimum. With a stored 8, a drag to 3 snaps to 5 and clamps to 8. Once a value of
    /// 20 or more is committed, the floor returns to 20 and 8 can no longer be chosen.
    /// </summary>
    private double RoundOpacity(double percent) =>
        Math.Clamp(Math.Round(percent / OpacityStep) * OpacityStep,
            Math.Min(MinimumOpacity, Settings.BackgroundOpacity), 100.0);

    // ---------------------------------------------------------------------
    // The preview: a mock of a real card (the OverlayCardPlate, the on-screen string
    // roles, the live appearance flag), rendered by the view. Not a numeric picture:
    // the plate behind a dim desktop scene at the column/row the saved position names.
    // ---------------------------------------------------------------------

    /// <summary>The app's own appearance flag, read live (AppSettings.UseDarkAppearance).</summary>
    public bool PreviewDark => Settings.UseDarkAppearance;

    /// <summary>The plate the preview CARD uses: the same resolution the real card uses, at the slider's unsnapped position while a drag is in flight.</summary>
    public OverlayCardPlate PreviewPlate =>
        OverlayCardPlate.Resolve(Shown.BackgroundOpacity, _reduceTransparency());

    public const string PreviewAnswer = "B";

    public const string PreviewCopied = "Copied to clipboard";

    public string PreviewTitle =>
        ValneLio.Windows.Overlay.OverlayCopy.HeaderTitle(ResultKind.McAnswer, isError: false);

    public string PreviewLabel =>
        ValneLio.Windows.Overlay.OverlayCopy.HeaderLabel(ResultKind.McAnswer, isError: false);

    /// <summary>The dismiss caption of a computer answer card: <see cref="OverlayPlan.DismissHint"/>.</summary>
    public string PreviewHint => OverlayPlan.DismissHint(OverlayKind.Text, Settings);

    /// <summary>The card's two states: how long it stays, and how it goes; close button always works; Esc adds Esc; click adds click.</summary>
    public string PreviewSummary    {
        get
        {
            if (Settings.KeepUntilDismissed)
            {
                // With KeepUntilDismissed on, the summary lists neither seconds nor dismissal
                // routes.
                return "until dismissed";
            }
            // Seconds follow an in-flight drag and the routes follow the committed settings, e.g.
            // "6s · Esc or click".
            return $"{(int)Shown.ResultSeconds}s · {DismissalRoutes(Settings)}";
        }
    }

    /// <summary>The nine-place pick: 0-2 top row, 3-5 middle, 6-8 bottom, for both axes' highlight.</summary>
    public int PreviewColumn => (int)PreviewPosition % 3;
    /// <summary>
    /// Row-major over raw values 0..8: raw value 5 gives column 5 % 3 = 2 and row 5 / 3 = 1. This
    /// holds only while OverlayPosition keeps that order.
    /// </summary>
    public int PreviewRow => (int)PreviewPosition / 3;

    /// <summary>The grid's screen reader state must answer "which place is on?", which the visual highlight alone never says.</summary>
    public string PreviewSpokenState =>
        $"{PositionName(PreviewPosition)}, {OpacitySummary(Shown.BackgroundOpacity)}";

    public override void Dispose()
    {
        // Commits any slider value still in flight, so a drag ended by closing the pane keeps what
        // it showed. The store handler is detached afterwards so the store stops referencing this
        // view model.
        _seconds.CommitAsync();
        _opacity.CommitAsync();
        _textScale.CommitAsync();
        if (_cardPositions is not null)
        {
            _cardPositions.Changed -= OnCardPositionChanged;
        }
        base.Dispose();
    }

    /// <summary>"N% opacity": the opacity's summary text, shared by the section summary and the grid's state text so neither can drift from the control.</summary>
    public static string OpacitySummary(double percent) => $"{(int)percent}% opacity";

    public static string AppearanceSummaryFor(double opacityPercent, double textScalePercent)
    {
        string opacity = OpacitySummary(opacityPercent);
        double scale = OverlayTextScaling.Clamped(textScalePercent);
        // An exact comparison after clamping. At 100% text the summary adds nothing, e.g. (80,
        // 100) gives "80% opacity". Any other scale appends its label and " text".
        return scale == 100.0
            ? opacity
            : $"{opacity} · {OverlayTextScaling.Label(scale)} text";
    }

    /// <summary>
    /// The discard arm covers BottomRight and any value outside the nine named places.
    /// </summary>
    public static string PositionName(OverlayPosition position) => position switch
    {
        OverlayPosition.TopLeft => "Top left",
        OverlayPosition.TopCenter => "Top centre",
        OverlayPosition.TopRight => "Top right",
        OverlayPosition.MiddleLeft => "Middle left",
        OverlayPosition.MiddleCenter => "Middle centre",
        OverlayPosition.MiddleRight => "Middle right",
        OverlayPosition.BottomLeft => "Bottom left",
        OverlayPosition.BottomCenter => "Bottom centre",
        _ => "Bottom right",
    };

    /// <summary>
    /// How the preview card can go, in the card's own phrasing: <see cref="AppSettings.DismissWithEscape"/> and <see cref="AppSettings.OverlayClickThrough"/> are the user's real settings, so the preview states what the card will actually do rather than both possibilities.
    /// </summary>
    public static string DismissalRoutes(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // With Esc disabled, the close button is the only route, whatever OverlayClickThrough
        // says.
        if (!settings.DismissWithEscape)
        {
            return "close button";
        }
        // Click counts as a route only while OverlayClickThrough is off.
        return settings.OverlayClickThrough ? "Esc" : "Esc or click";
    }

    /// <summary>The reader warning shown below the legible opacity (window-settings-experience.md "Appearance").</summary>
    public static readonly string ContrastNote =
        $"Below {LegibleOpacity:0}%, some text on the card can be hard to read over a busy screen.";
}
