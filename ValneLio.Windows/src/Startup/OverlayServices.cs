namespace ValneLio.Windows.Startup;

/// <summary>
/// The platform services a shell's overlay depends on — the windowing, accessibility and layout
/// boundaries a <see cref="Core.Platform.IOverlayPresenter"/> talks to through the Core contract, and
/// nothing past it. Composition assembles this and hands it to
/// <see cref="CompositionInputs.CreateOverlays"/>, so a shell adds only the presentation on top:
/// the boundary is declared here once rather than passed as loose parameters.
/// </summary>
public sealed record OverlayServices(
    Core.Platform.IMonitorLocator Monitors,
    Core.Platform.IAccessibilitySettings Accessibility,
    Core.Platform.IHotKeyRegistrar HotKeys,
    Core.Platform.IClipboard Clipboard,
    Core.Platform.IMainThread MainThread,
    Core.Platform.ILogSink Log,
    Core.Settings.IOverlayStepHintStore StepHints,
    Core.Settings.IOverlayCardPositionStore CardPositions);
