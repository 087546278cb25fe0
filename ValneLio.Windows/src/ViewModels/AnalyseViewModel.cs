using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// Settings → Analyse — What ValneLio can see and when (settings.md §7). The Mac
/// titles the tab by recording: "Analyse" with a trigger and manual capture,
/// "Detect" for the old always-on behaviour.
/// </summary>
public sealed class AnalyseViewModel : ObservableObject, IDisposable
{
    /// <summary>The single fact behind the indicator's OcrReady state (§7.2).</summary>
    public const string OcrReadyText = "Text reading ready";

    private readonly AppModel _model;

    public AnalyseViewModel(AppModel model, ISettingsSink sink, IClock clock,
        IOverlayScheduler scheduler, ILogSink? log = null)
    {
        ArgumentNullException.ThrowIfNull(model);
        _model = model;
        // The trigger writes its shortcut through the model's own setter, passed as a delegate, so
        // this pane holds no second copy of it.
        Trigger = new TriggerViewModel(sink, model.SetRecordingShortcut, log);
        Advanced = new AdvancedViewModel(sink, log);
        WarmUpRow = new WarmUpRowViewModel(model, clock, scheduler);
        // Subscribe first and then seed. Without the RefreshOcr call the status would stay empty
        // until the model raised its first change.
        _model.PropertyChanged += OnModelChanged;
        RefreshOcr();
    }

    public TriggerViewModel Trigger { get; }
    public AdvancedViewModel Advanced { get; }
    public WarmUpRowViewModel WarmUpRow { get; }

    /// <summary>Whether the Advanced box shows, decided by the effective output
    /// target (§7.1).</summary>
    public bool ShowsAdvanced => ShowsAdvancedFor(_model.EffectiveOutputTarget);

    /// <summary>The pure rule behind that (§7.1) — one line, pinned in the fixture.</summary>
    public static bool ShowsAdvancedFor(OutputTarget effective) => effective == OutputTarget.Mac;

    private string _ocrStatusText = "";

    /// <summary>"Text reading ready", or nothing — honesty only (§7.2). Action stays the
    /// footer's warm-up row and the tray's Warming OCR; this pane never duplicates it.</summary>
    public string OcrStatusText
    {
        get => _ocrStatusText;
        private set => SetProperty(ref _ocrStatusText, value);
    }

    /// <summary>
    /// Visible exactly when there is text, so the two pending cases that set "" also hide the line.
    /// </summary>
    public bool OcrStatusVisible => _ocrStatusText.Length > 0;

    /// <summary>True only for the one state that shows when nothing warms:
    /// Unavailable with no warm-up shown (§7.2) — "Text reading unavailable".</summary>
    public bool OcrUnavailable => !_model.OcrReady && !_model.OcrWarmUpPending
        && !WarmUpRow.IsVisible;

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed. Both checks accept it so a
        // bulk refresh updates the OCR line and the Advanced box.
        if (e.PropertyName is nameof(AppModel.OcrReady) or nameof(AppModel.OcrWarmUpPending)
            or nameof(AppModel.WarmUp) or null or "")
        {
            RefreshOcr();
        }
        if (e.PropertyName is nameof(AppModel.EffectiveOutputTarget) or null or "")
        {
            OnPropertyChanged(nameof(ShowsAdvanced));
        }
    }

    private bool _disposed;

    private void RefreshOcr()
    {
        if (_disposed) return;          // guard late events
        // The warm-up row is checked first, so it wins even over OcrReady. For example, a visible
        // row with OcrReady true still yields "".
        OcrStatusText = WarmUpRow.IsVisible
            ? ""                        // the row owns pending copy (§7.2)
            : _model.OcrReady
                ? OcrReadyText
                : _model.OcrWarmUpPending
                    ? ""                // same gate — the row owns it
                    : "Text reading unavailable — Restart ValneLio"; // honesty, not repair
        // These two are computed, so SetProperty raises only OcrStatusText and they must be raised
        // by hand. This happens even when the text did not change, because OcrUnavailable can
        // change while the text stays "".
        OnPropertyChanged(nameof(OcrStatusVisible));
        OnPropertyChanged(nameof(OcrUnavailable));
    }

    /// <summary>Releases the child models' subscriptions; idempotent.</summary>
    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set before unsubscribing, so an event already in flight returns at
        // RefreshOcr's guard.
        _disposed = true;
        _model.PropertyChanged -= OnModelChanged;
        Trigger.Dispose();
        Advanced.Dispose();
        WarmUpRow.Dispose();
    }
}
