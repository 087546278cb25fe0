using System;
using System.Threading;
using System.Threading.Tasks;
using ValneLio.Core.Analysis;
using ValneLio.Core.Auth;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Notices;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

namespace ValneLio.Core.Orchestration
{
    /// <summary>
    /// Everything <see cref="AppModel"/> depends on, gathered into one value the
    /// composition root builds once and hands over.
    /// </summary>
    public sealed record AppModelDependencies(
        ISettingsStore Settings,
        LegalAcceptance Legal,
        AuthenticationService Auth,
        IAnalysisService Analysis,
        IScreenCapturer Capturer,
        IImageEncoder Encoder,
        ITextRecognizer Ocr,
        IMonitorLocator Monitors,
        IOverlayPresenter Overlays,
        ITriggerSource Triggers,
        IClipboard Clipboard,
        ILaunchAtLogin LaunchAtLogin,
        INotifier Notifier,
        ISoundPlayer Sound,
        IAppRelauncher Relauncher,
        IUpdateService Updates,
        IAccessibilitySettings Accessibility,
        IMainThread MainThread,
        IClock Clock,
        ILogSink Log,
        string ClientVersion,
        bool DebugBuild)
    {
        /// <summary>
        /// The capture-to-verdict budget.
        /// </summary>
        public TimeSpan SoftDeadline { get; init; } = global::ValneLio.Core.Analysis.SoftDeadline.DefaultBudget;

        /// <summary>
        /// The companion delivery channel. Defaults to the inert implementation
        /// so the model stays complete when nothing is paired.
        /// </summary>
        public ICompanionDelivery Companion { get; init; } = new InertCompanionDelivery();

        /// <summary>
        /// Binds a paired companion to this user.
        /// </summary>
        public CompanionPairingManager CompanionPairing { get; init; }

        /// <summary>
        /// Merges one device's dispatched <c>companion-event</c> contribution into
        /// the session.
        /// </summary>
        public CompanionEventLink CompanionEvents { get; init; }

        /// <summary>
        /// Whether the companion should be bound at all.
        /// </summary>
        public bool CompanionManaged { get; init; }

        /// <summary>
        /// Where the overlay card positions are remembered. Memory keeps a
        /// hand-built model valid.
        /// </summary>
        public IOverlayCardPositionStore CardPositions { get; init; } =
            new InMemoryOverlayCardPositionStore();

        /// <summary>
        /// How often the maintenance notice is re-checked. Null leaves the run
        /// to the host (nothing scheduled).
        /// </summary>
        public TimeSpan? MaintenanceRecheckInterval { get; init; }

        /// <summary>
        /// How often the service status is polled while the API is unreachable.
        /// Null leaves the run to the host.
        /// </summary>
        public TimeSpan? ServiceStatusPollInterval { get; init; }

        /// <summary>
        /// Where the notice ledger persists. Memory keeps a hand-built model valid.
        /// </summary>
        public INoticeLedgerStore NoticeLedgerStore { get; init; } =
            new InMemoryNoticeLedgerStore();

        /// <summary>Where an acknowledged maintenance notice is remembered.</summary>
        public IMaintenanceAnnouncementStore MaintenanceAnnouncementStore { get; init; } =
            new InMemoryMaintenanceAnnouncementStore();

        /// <summary>
        /// Wall-clock wait used by the model's background tasks. Production keeps
        /// <see cref="Task.Delay(TimeSpan, CancellationToken)"/>; a test may inject
        /// one that completes immediately.
        /// </summary>
        public Func<TimeSpan, CancellationToken, Task> Delay { get; init; } =
            Task.Delay;
    }
}
