namespace ValneLio.Core.Orchestration;

using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

public sealed partial class AppModel
{
    internal bool LiveListening => LiveCapture?.IsListening ?? false;

    public event Action<bool>? LiveWritingCodeChanged;

    /// <summary>The confirmation a run is holding open.</summary>
    public LiveCodingConfirmation? HeldCodingConfirmation => _heldConfirmation;

    /// <summary>Attaches the Live lane to the running session.</summary>
    public void WireLiveCoding(ILiveCodingSession live)
    {
        ArgumentNullException.ThrowIfNull(live);
        _liveSession = live;
        // Replaces the lane's dependencies as a whole. Each entry reads current state when it is
        // called.
        LiveCoding.Deps = new LiveCodingLane.Dependencies
        {
            ListeningSession = () => live.CodingSession,
            SpokenLanguage = () => live.SessionSpokenLanguage,
            Conversation = live.CaptureSpokenContext,
            // Read the live value — never captured, or a Live start after wiring could no longer compose.
            CanCapture = () => CanCaptureForLiveCoding,
            PointerMonitor = PointerMonitor,
            Prepare = PrepareCaptureAsync,
            Run = Analyze,
            CancelRun = CancelLiveCodingRun,
            NoCode = live.CodingFailed,
            WritingCodeChanged = writing => LiveWritingCodeChanged?.Invoke(writing),
            Now = () => _d.Clock.UtcNow,
            Delay = _d.Delay,
            Post = OnMain,
        };
        live.CodingEvent += e => OnMain(() =>
        {
            // An ended Live session stops its run before the lane sees the event.
            if (e is LiveCodingEvent.Ended)
            {
                StopLiveOriginRun();
            }
            LiveCoding.Handle(e);
        });
    }

    public bool CanCaptureForLiveCoding => Settings.Configured && !Settings.Paused && !NeedsLegalAcceptance
                                            && _d.Auth.State.IsSignedIn;

    /// <summary>The display under the pointer right now, or the primary as a last resort.</summary>
    private MonitorId PointerMonitor()
    {
        if (_d.Monitors.MonitorUnderPointer() is { } monitor)
        {
            return monitor.Id;
        }
        try
        {
            return _d.Monitors.Primary().Id;
        }
        catch (InvalidOperationException)
        {
            // When there is no display at all, the default id is returned instead of throwing.
            return default;
        }
    }
}
