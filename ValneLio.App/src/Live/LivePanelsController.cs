using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ValneLio.App.Overlay;
using ValneLio.App.Theme;
using ValneLio.Core.Platform;
using ValneLio.Live.Config;
using ValneLio.Live.Presentation;
using ValneLio.Live.Session;
using WinRT.Interop;

namespace ValneLio.App.Live;

/// <summary>
/// The live panels on screen: the teleprompter and the answers panel, each in its own
/// capture-excluded window with a grip, shown per <see cref="LivePanelVisibility"/> and framed per
/// <see cref="LivePanelGeometry"/>. It also feeds the panels' view models from the session.
/// </summary>
public sealed class LivePanelsController : IDisposable
{
    /// <summary>
    /// The timer drives the hint, transcript and line keys feeds. It runs only while the session is
    /// listening.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(250);

    private readonly LiveSessionController _live;
    private readonly Func<LiveSettings> _settings;
    private readonly IMonitorLocator _monitors;
    private readonly Func<bool> _dark;
    private readonly ILogSink _log;
    private readonly DispatcherQueueTimer _timer;
    private readonly LiveAnswersFeed _answers = new();
    private readonly LiveTranscriptFeed _transcript = new();
    private readonly LiveContextHint _hint = new();
    private readonly LiveTranslationSlot _translation = new();
    private readonly LiveCodingIndicator _coding = new();
    private readonly LiveLineKeysHint _lineKeys = new();
    private Panel? _teleprompter;
    private Panel? _answersPanel;
    private bool _suppressed;
    private bool _writingCode;
    private int? _latestAnswer;
    private bool _disposed;

    public LivePanelsController(LiveSessionController live, Func<LiveSettings> settings, IMonitorLocator monitors,
        Func<bool> dark, DispatcherQueue queue, ILogSink log)
    {
        _live = live;
        _settings = settings;
        _monitors = monitors;
        _dark = dark;
        _log = log;
        _timer = queue.CreateTimer();
        _timer.Interval = TickInterval;
        // The timer comes from the given queue, so the feeds tick on that queue's thread.
        _timer.Tick += (_, _) => { _hint.Tick(); _transcript.Tick(); _lineKeys.Tick(); };
        _live.PropertyChanged += OnLiveChanged;
        _live.Teleprompter.PropertyChanged += OnTeleprompterChanged;
        _live.Caption += OnCaption;
        _live.ContextCaptured += OnContextCaptured;
        // This runs after every handler is attached, so the panels match the session as it stands
        // at construction.
        Refresh();
    }

    /// <summary>While the phone companion delivers answers, the panels stay hidden.</summary>
    public bool Suppressed
    {
        // Setting the same value again does nothing, so the panels are not re-framed.
        set { if (_suppressed == value) return; _suppressed = value; Refresh(); }
    }

    public void SetWritingCode(bool writing)
    {
        _writingCode = writing;
        UpdateCoding();
    }

    /// <summary>Re-reads the settings and the session state and shows, hides or re-frames the panels.</summary>
    public void Refresh()
    {
        // After Dispose, a late session event or a grip reset opens no new window.
        if (_disposed) return;
        var live = _settings();
        var state = _live.State.Kind;
        var listening = state == LiveStateKind.Listening;
        _transcript.SetEnabled(listening && live.ShowLiveTranscript);
        // With no effective translation language, the slot keeps its previous locale.
        if (live.EffectiveTranslationLanguage is { } locale) _translation.Set(locale);
        _lineKeys.SetKeys(live.Hotkeys);
        // Leaving the listening state clears the line keys and the hint, so none of them carries
        // over to the next session.
        if (listening) _timer.Start(); else { _timer.Stop(); _lineKeys.Reset(); _hint.Clear(); }

        // Suppression overrides the visibility rules for both panels.
        var showTeleprompter = !_suppressed && LivePanelVisibility.Teleprompter(state, live, _live.Teleprompter.Hidden);
        var showAnswers = !_suppressed && LivePanelVisibility.Answers(state, live);
        // Screens are read once and shared by both frames. Each frame is a delegate, so geometry
        // is worked out only for a panel that is shown.
        var screens = Screens();
        var transcript = live.ShowLiveTranscript;
        var translation = _translation.Reserved;
        _teleprompter = Update(_teleprompter, showTeleprompter,
            () => LivePanelGeometry.TeleprompterFrame(live.ContextLines, transcript, screens, translation),
            teleprompter: true);
        _answersPanel = Update(_answersPanel, showAnswers, () => LivePanelGeometry.AnswersFrame(screens), teleprompter: false);
        // This runs after both panels are updated, because the coding mark depends on whether the
        // teleprompter exists now.
        UpdateCoding();
    }

    private Panel? Update(Panel? panel, bool show, Func<PanelRect> frame, bool teleprompter)
    {
        // Hiding closes the window. The next show builds a new Panel, so a dragged position does
        // not outlive a hide.
        if (!show)
        {
            panel?.Close();
            return null;
        }
        if (panel is null)
        {
            panel = teleprompter
                ? new Panel(this, "teleprompter", new LiveTeleprompterView(_live.Teleprompter, _transcript, _hint, _translation, _coding, _lineKeys), true)
                : new Panel(this, "answers", new LiveAnswersView(_answers, _transcript), false);
            _log.Log(LogCategory.Ui, LogLevel.Debug, $"Live panel shown; panel={(teleprompter ? "teleprompter" : "answers")}");
        }
        // An existing panel is re-framed and re-themed on every Refresh, not only when it is first
        // created.
        panel.Show(frame(), _dark());
        return panel;
    }

    private void UpdateCoding()
        => _coding.Set(LiveCodingIndicator.Shown(_writingCode, _live.State.Kind == LiveStateKind.Listening, _teleprompter is not null));

    /// <summary>
    /// Bounds and work areas become logical units by each monitor's own scale. For example, X 2880
    /// at scale 1.5 becomes 1920.
    /// </summary>
    private IReadOnlyList<PanelScreen> Screens()
        => _monitors.All().Select(m => new PanelScreen(Logical(m.Bounds, m.Scale), Logical(m.WorkArea, m.Scale), m.IsPrimary)).ToList();

    private static PanelRect Logical(RectI r, double scale) => new(r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale);

    /// <summary>
    /// Panel frames go back to pixels, and drag positions come back from pixels, by the primary
    /// monitor's scale.
    /// </summary>
    private double Scale() => _monitors.Primary().Scale;

    private void OnLiveChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A State change re-runs the full Refresh. A Cards change only feeds the answers panel.
        if (e.PropertyName == nameof(LiveSessionController.State)) Refresh();
        else if (e.PropertyName == nameof(LiveSessionController.Cards))
        {
            _answers.SetCards(_live.Cards);
            // AnswerShown fires once for each new latest answer id. A Cards update with the same
            // latest id does not fire it again.
            if (_answers.LatestAnswerId is { } id && id != _latestAnswer)
            {
                _latestAnswer = id;
                _lineKeys.AnswerShown();
            }
        }
    }

    private void OnTeleprompterChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TeleprompterModel.Hidden)) Refresh();
    }

    private void OnCaption(LiveCaption caption) => _transcript.Receive(caption);

    private void OnContextCaptured(string title)
    {
        _answers.ContextCaptured(title);
        _hint.Show(title);
    }

    public void Dispose()
    {
        if (_disposed) return;
        // The flag is set first, so a Refresh raised while the panels close returns at once.
        _disposed = true;
        _timer.Stop();
        _live.PropertyChanged -= OnLiveChanged;
        _live.Teleprompter.PropertyChanged -= OnTeleprompterChanged;
        _live.Caption -= OnCaption;
        _live.ContextCaptured -= OnContextCaptured;
        _teleprompter?.Close();
        _answersPanel?.Close();
    }

    /// <summary>One panel window: the view with its grip. A drag moves the window; the moved
    /// position holds until the grip is double-clicked or the panel closes.</summary>
    private sealed class Panel
    {
        private readonly LivePanelsController _owner;
        private readonly Window _window;
        private readonly FrameworkElement _view;
        private readonly nint _hwnd;
        private PanelRect? _moved;
        private PanelRect _frame;

        public Panel(LivePanelsController owner, string name, FrameworkElement view, bool teleprompter)
        {
            _owner = owner;
            _view = view;
            var grip = new LiveGripView(teleprompter)
            {
                Width = 28, Height = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
            };
            // The grip is added after the view, so it is drawn above it at the top centre.
            var root = new Grid { Children = { view, grip } };
            _window = CaptureExcludedWindow.CreateLivePanel(name);
            _window.Content = root;
            _hwnd = WindowNative.GetWindowHandle(_window);
            grip.Dragged += Move;
            grip.DragEnded += Remember;
            // Reset drops the dragged position, and the owner's Refresh puts the panel back on its
            // computed frame.
            grip.ResetRequested += () => { _moved = null; owner.Refresh(); };
            // The teleprompter can be dragged from its whole surface, not only from the grip.
            if (view is LiveTeleprompterView tp)
            {
                tp.Dragged += Move;
                tp.DragEnded += Remember;
            }
        }

        public void Show(PanelRect frame, bool dark)
        {
            var screens = _owner.Screens();
            // A dragged panel keeps its own X, Y and width but takes the height of the newly
            // computed frame. Settle gets the screens and that frame as well.
            _frame = _moved is { } moved ? LivePanelGeometry.Settle(moved with { Height = frame.Height }, screens, frame) : frame;
            ValneLioTheme.Apply(_window, dark);
            var scale = _owner.Scale();
            // Position rounds to the nearest pixel and size rounds up. For example, width 300.2 at
            // scale 1.25 gives 375.25, which becomes 376.
            _window.AppWindow.MoveAndResize(new global::Windows.Graphics.RectInt32(
                (int)Math.Round(_frame.X * scale), (int)Math.Round(_frame.Y * scale),
                (int)Math.Ceiling(_frame.Width * scale), (int)Math.Ceiling(_frame.Height * scale)));
            // The window is shown without activation, so it never takes focus from the window in
            // use.
            if (!_window.AppWindow.IsVisible) _window.AppWindow.Show(activateWindow: false);
            ValneLio.Windows.Overlay.OverlayWindowStyles.EnsureTopmost(_hwnd);
        }

        private void Move(int dx, int dy)
        {
            var p = _window.AppWindow.Position;
            // Drag deltas are screen pixels, so they are added to the pixel position with no
            // scaling.
            _window.AppWindow.Move(new global::Windows.Graphics.PointInt32(p.X + dx, p.Y + dy));
        }

        private void Remember()
        {
            var p = _window.AppWindow.Position;
            var scale = _owner.Scale();
            // The pixel position goes back to logical units, and the size of the current frame is
            // kept. For example, X 960 at scale 1.5 is stored as 640.
            _moved = _frame with { X = p.X / scale, Y = p.Y / scale };
        }

        public void Close()
        {
            // The views stop observing the shared feeds before their window goes away.
            switch (_view)
            {
                case LiveTeleprompterView tp: tp.Detach(); break;
                case LiveAnswersView answers: answers.Detach(); break;
            }
            _window.Close();
        }
    }
}
