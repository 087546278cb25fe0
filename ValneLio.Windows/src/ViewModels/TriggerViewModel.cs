/*
 * Backs the trigger settings section, which covers activation mode, hot corner, dwell time and
 * shortcut; each setter saves a modified copy of the current settings through the base ApplyAsync.
 * Dwell slider moves go through a SliderCommit, which shows the rounded value at once and saves it
 * after a pause or on commit. Shortcut recording state is kept here and reported to the host
 * callback.
 */
using System.Globalization;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.ViewModels;

public sealed class TriggerViewModel : SettingsSectionViewModel
{
    public const string ModeLabel = "How ValneLio fires";
    public const string ModeHelper = "Hot corners are quicker; shortcuts avoid accidents";
    public const string DwellLabel = "Activation time";
    public const string ShortcutLabel = "Capture shortcut";
    public const double DwellMinimum = 0;
    public const double DwellMaximum = 2;
    public const double DwellStep = 0.1;

    private readonly Action<bool> _setRecording;
    private readonly SliderCommit _dwell;
    private bool _recording;

    public IReadOnlyList<string> ModeOptions { get; } =
    [
        "Hot corner",
        "Shortcut",
    ];

    public TriggerViewModel(
        ISettingsSink sink,
        Action<bool> setRecording,
        ILogSink? log = null,
        Func<TimeSpan, CancellationToken, Task>? wait = null) : base(sink, log)
    {
        _setRecording = setRecording ?? throw new ArgumentNullException(nameof(setRecording));
        _dwell = new SliderCommit(SetDwellAsync, wait);
    }

    public ActivationMode Mode => Settings.ActivationMode;

    /// <summary>
    /// Any mode other than HotCorner maps to 1, matching SetModeIndexAsync, where every index but 0
    /// means Hotkey.
    /// </summary>
    public int ModeIndex => Mode == ActivationMode.HotCorner ? 0 : 1;

    public bool IsCorner => Mode == ActivationMode.HotCorner;

    public bool IsShortcut => Mode == ActivationMode.Hotkey;

    public ScreenCorner Corner => Settings.Corner;

    public string CornerCaption => CaptionFor(Corner);

    /// <summary>
    /// An unsaved slider value takes precedence over the stored one, so the text follows the slider
    /// before the save happens.
    /// </summary>
    public double DwellSeconds => _dwell.Pending ?? Settings.DwellSeconds;

    public string DwellText => $"{DwellSeconds.ToString("0.0", CultureInfo.InvariantCulture)}s";

    public HotKey HotKey => Settings.HotKey;

    public bool IsRecording => _recording;

    public Task<bool> SetModeIndexAsync(int index) =>
        SetModeAsync(index == 0 ? ActivationMode.HotCorner : ActivationMode.Hotkey);

    public Task<bool> SetModeAsync(ActivationMode mode) =>
        ApplyAsync(settings => settings with { ActivationMode = mode });

    public Task<bool> SetCornerAsync(ScreenCorner corner) =>
        ApplyAsync(settings => settings with { Corner = corner });

    public Task<bool> SetDwellAsync(double seconds)
    {
        var value = RoundDwell(seconds);
        return ApplyAsync(settings => settings with { DwellSeconds = value });
    }

    public void PreviewDwell(double seconds)
    {
        _dwell.Preview(RoundDwell(seconds));
        OnPropertyChanged(nameof(DwellSeconds));
        OnPropertyChanged(nameof(DwellText));
    }

    public Task CommitDwellAsync() => _dwell.CommitAsync();

    /// <summary>
    /// Snaps to 0.1 steps, clamps to 0–2, then rounds again to drop floating-point noise: 1.234
    /// becomes 1.2, 2.37 snaps to 2.4 and clamps to 2, and negatives become 0.
    /// </summary>
    private static double RoundDwell(double seconds) =>
        Math.Round(Math.Clamp(
            Math.Round(seconds / DwellStep) * DwellStep,
            DwellMinimum,
            DwellMaximum), 1);

    public Task<bool> SetHotKeyAsync(HotKey hotKey)
    {
        ArgumentNullException.ThrowIfNull(hotKey);
        // Capturing a shortcut ends recording before the save is applied.
        SetRecording(false);
        return ApplyAsync(settings => settings with { HotKey = hotKey });
    }

    public void SetRecording(bool recording)
    {
        // Repeated calls with the same state neither invoke the callback nor raise change events
        // again.
        if (recording == _recording)
        {
            return;
        }

        _recording = recording;
        if (recording)
        {
            ErrorText = null;
        }

        _setRecording(recording);
        OnPropertyChanged(nameof(IsRecording));
    }

    public static string CaptionFor(ScreenCorner corner) => corner switch
    {
        ScreenCorner.TopLeft => "Top left",
        ScreenCorner.TopRight => "Top right",
        ScreenCorner.BottomLeft => "Bottom left",
        _ => "Bottom right",
    };

    public override void Dispose()
    {
        SetRecording(false);
        // Any pending dwell value is saved without waiting, and that save starts before the base
        // disposal runs.
        _ = CommitDwellAsync();
        base.Dispose();
    }
}
