using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core.Notices;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;

namespace ValneLio.Windows.ViewModels;

/// <summary>
/// The notification panel: its open state, the rows it shows, and the three things a click on one does.
/// Nothing here draws. The view opens and closes its own animations on <see cref="IsOpen"/>, because a
/// timeline belongs to the framework, not to state the PC build shares with nothing.
/// </summary>
public sealed class NotificationsViewModel : ObservableObject, IDisposable
{
    private readonly AppModel _model;
    private readonly IClock _clock;
    private readonly IOverlayScheduler _scheduler;

    private IReadOnlyList<Notice> _notices;
    private bool _isOpen;
    private IDisposable? _ageTick;
    private bool _disposed;
    private readonly IUpdateService _updates;

    public NotificationsViewModel(AppModel model, IUpdateService updates, IClock clock,
        IOverlayScheduler scheduler, Action<Action>? post = null)
    {
        _model = model ?? throw new ArgumentNullException(nameof(model));
        _updates = updates ?? throw new ArgumentNullException(nameof(updates));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        // The checker reports on its own thread; the scheduler is the app's way back onto this one, so the
        // changed-state contract holds without a dispatcher of its own.
        _post = post ?? scheduler.Post;

        // Sync before the first read so the initial snapshot is current. Rows present at
        // construction become the baseline and never raise Arrived.
        _model.SyncNotices();
        _notices = model.Notices;

        // Both handlers are removed in Dispose. They also check _disposed, for a callback already
        // under way.
        _model.PropertyChanged += OnModelChanged;
        _updates.StateChanged += OnUpdatesChanged;
    }

    private readonly Action<Action> _post;

    private void OnUpdatesChanged()
    {
        // The disposed check runs after the hop, so a change reported after Dispose touches
        // nothing.
        _post(() => { if (!_disposed) _model.NoticeInputsChanged(); });
    }

    /// <summary>
    /// A row appeared, whether it opened a closed panel or joined one already open. The bell draws once per
    /// rise, so it counts rows and fires only on an increase; removals and the age tick are silent.
    /// </summary>
    public event Action? Arrived;

    public IReadOnlyList<Notice> Notices => _notices;

    /// <summary>Now, fed to every row’s age so a stopped clock never ages a notice off-screen.</summary>
    public global::System.DateTimeOffset Now => _clock.UtcNow;

    public NoticeTone? Tone => NoticeLogic.Tone(_notices.ToList());

    public bool HasNotices => _notices.Count > 0;

    public string CountText => NoticeLogic.CountText(_notices.Count);

    public string BellValue => NoticeLogic.BellValue(_notices.ToList());

    public string BellHelp => NoticeLogic.BellHelp(_notices.ToList());

    /// <summary>The rows Clear may dismiss. Non-zero is what enables it.</summary>
    public int InformationCount => _notices.Count(n => !n.NeedsYou);

    /// <summary>Greyed rather than removed: the chip keeps its place so the panel’s height never moves.</summary>
    public bool CanClear => InformationCount > 0;

    /// <summary>The chip’s tooltip: the one sentence telling it apart from Remove.</summary>
    public string ClearHelp => NoticeLogic.ClearHelp(InformationCount);

    /// <summary>The dismissal, named before it happens. Attached only when <see cref="CanClear"/> is true.</summary>
    public string ClearHint =>
        CanClear ? $"Clears {InformationCount} notices for your information. Notices that need you stay." : "";

    /// <summary>
    /// Open or closed. Opening re-syncs first, so a notice that appeared while the panel was shut is on the
    /// page it opens at.
    /// </summary>
    public bool IsOpen
    {
        get => _isOpen;
        private set
        {
            // SetProperty returns false on no change, so a repeat Open neither re-syncs nor starts
            // a second tick.
            if (!SetProperty(ref _isOpen, value))
            {
                return;
            }
            if (value)
            {
                // The panel samples the microphone authorization fresh rather than trusting an earlier read.
                _model.RefreshMicrophoneAuthorization();
                // Reload comes after the refresh so the rows reflect the fresh read. It can raise
                // Arrived for rows that came while the panel was shut.
                Reload();
                if (_ageTick is null)
                {
                    // One minute, only ever lit while the panel is open: an "m ago" never reads a minute stale.
                    _ageTick = _scheduler.Every(TimeSpan.FromMinutes(1), () => OnPropertyChanged(nameof(Now)));
                }
            }
            else
            {
                // Closing stops the tick, so a closed panel gets no minute updates.
                _ageTick?.Dispose();
                _ageTick = null;
            }
        }
    }

    public void Toggle() => IsOpen = !IsOpen;

    /// <summary>Away from the bell, or Escape: one route to closed for every way it happens.</summary>
    public void Close() => IsOpen = false;

    /// <summary>Explicit open, for the onboarding finish and the activation surface’s sign-in pointer.</summary>
    public void Open() => IsOpen = true;

    /// <summary>
    /// Drops the Information rows and leaves the panel open. Changes nothing about entitlement, consent,
    /// update readiness or rights; a reported problem returns on the next tick and stand on its own.
    /// </summary>
    public void Clear() => _model.ClearInformationNotices();

    /// <summary>
    /// Closes the panel and runs the destination. Rows that do not need you are not acted on.
    /// </summary>
    public void Select(Notice notice)
    {
        ArgumentNullException.ThrowIfNull(notice);
        // This returns before Close, so clicking a row that doesn't need you leaves the panel
        // open.
        if (!notice.NeedsYou)
        {
            return;
        }

        // The panel shuts before either destination runs.
        Close();

        // Kinds with a settings card go to the host. The model's action runs only for kinds
        // without one.
        if (SettingsAttention.For(notice.Kind) is { } target)
        {
            AttentionRequested?.Invoke(target);
            return;
        }

        _model.PerformNoticeAction(notice.Kind);
    }

    /// <summary>The page the host opens and scrolls to, then pulses.</summary>
    public event Action<SettingsAttentionTarget>? AttentionRequested;

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed)
        {
            return;
        }
        // A null or empty name means every property changed, so it reloads too.
        if (e.PropertyName is nameof(AppModel.Notices) or nameof(AppModel.NoticeLedger) or null or "")
        {
            Reload();
        }
    }

    private void Reload()
    {
        // The count comes from the previous snapshot. Arrived fires only on net growth, so one
        // removal and one addition in the same reload stay silent.
        var arrived = _notices.Count;
        _notices = _model.Notices;
        // An empty name refreshes every binding, since every derived property reads _notices.
        OnPropertyChanged(string.Empty);
        if (_notices.Count > arrived)
        {
            Arrived?.Invoke();
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first, so posted callbacks and late model events that arrive during teardown do
        // nothing.
        _disposed = true;
        _model.PropertyChanged -= OnModelChanged;
        _updates.StateChanged -= OnUpdatesChanged;
        _ageTick?.Dispose();
        _ageTick = null;
    }
}
