using System.Threading.Tasks;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Settings → Advanced. Capture and behaviour — the two boxes invented for this
/// build (the Mac carries no Advanced pane), specified and fixture-pinned in
/// `windows/settings.md` §7. The clipboard and Escape switches exist as settings
/// but had no control on Mac either; Windows gives them one.
/// <para>
/// Privacy reading (§7.1): the toggles ask for nothing (§12) — clipboard only
/// fills when an answer arrives, Escape named at the point of use, and &quot;Clicks
/// pass through&quot; holds no clipboard, camera, microphone or synthetic input. The
/// overlay's click policy is applied by its host window and is not repeated here.
/// </para>
/// </summary>
public sealed class AdvancedViewModel : SettingsSectionViewModel
{
    public const string CaptureTitle = "Capture";

    /// <summary>Named near-verbatim from the Mac trigger's teaching caption (§7.1): it
    /// states the same facts without showing pixels.</summary>
    public const string CaptureScopeLabel = "Capture scope";

    /// <summary>What the read row says beside the scope.</summary>
    public const string CaptureScopeHelper = "Only the display under the pointer is ever read";
    /// <summary>
    /// A fixed value rather than a setting. CaptureScope always returns it, and no setter exists
    /// for it.
    /// </summary>
    public const string CaptureScopeText = "one display";

    public const string BehaviourTitle = "Behaviour";
    public const string CopyToClipboardLabel = "Copy to clipboard";
    public const string CopyToClipboardHelp = "Answers are always shown on screen. On also copies each one.";
    public const string ClickThroughHelp = "Clicks pass through the overlay to the app below";

    public AdvancedViewModel(ISettingsSink sink, ILogSink? log = null)
        : base(sink, log) { }

    /// <summary>Always &quot;one display&quot; (§7.1): not a setting, read-only.</summary>
    public string CaptureScope => CaptureScopeText;

    /// <summary>
    /// These read straight through to the current Settings, so after a successful apply they report
    /// the new value without any copy held here.
    /// </summary>
    public bool CopiesToClipboard => Settings.CopiesToClipboard;
    public bool DismissWithEscape => Settings.DismissWithEscape;
    public bool ClickThrough => Settings.OverlayClickThrough;

    /// <summary>On copies every completed answer (§7.1).</summary>
    public Task<bool> SetCopiesToClipboardAsync(bool on) =>
        ApplyAsync(s => s.WithCopiesToClipboard(on));

    /// <summary>
    /// Escape and click-through set the record field directly, while the clipboard switch goes
    /// through WithCopiesToClipboard. Each awaits ApplyAsync and hands back its bool.
    /// </summary>
    public Task<bool> SetDismissWithEscapeAsync(bool on) =>
        ApplyAsync(s => s with { DismissWithEscape = on });

    public Task<bool> SetClickThroughAsync(bool on) =>
        ApplyAsync(s => s with { OverlayClickThrough = on });
}
