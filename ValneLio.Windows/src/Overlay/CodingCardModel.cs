using System;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Core;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Core.Text;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// What one stop in the card's swiper holds: a step of the answer, a placeholder
/// for a step not written yet, or the answer whole when it had no structure to find.
/// </summary>
public abstract record CodingCardPage
{
    /// <summary>
    /// Only the nested records can derive, so a page is always one of these three.
    /// </summary>
    private CodingCardPage() { }

    public sealed record Step(CodingStep Value) : CodingCardPage
    {
        public override string ToString() => $"Step {{ {Value} }}";
    }

    /// <summary>A position whose step has not arrived yet.</summary>
    public sealed record Pending : CodingCardPage
    {
        public static Pending Instance { get; } = new();

        public override string ToString() => "Pending";
    }

    /// <summary>The answer as one document — a stream that never reached a step.</summary>
    public sealed record Fallback(string Text) : CodingCardPage
    {
        public override string ToString() => "Fallback";
    }
}

/// <summary>
/// Everything that decides which step the card shows, which of its chrome is
/// present, and what a screen reader hears — with no window behind it.
///
/// <para>
/// The requested step is kept in <c>_stepIndex</c>; <see cref="CurrentIndex"/> is
/// that clamped to the number of positions there are.
/// </para>
/// </summary>
public sealed class CodingCardModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The parse is cached on text and phase together, because the same text parses differently
    /// once the phase reaches Done.
    /// </summary>
    private (string Text, LeetCodeStreamPhase Phase, CodingSolution Solution)? _cached;
    private int _stepIndex;
    private bool _arrowKeysHeld;
    private bool _stepHintLearned;
    private bool _stepHintExpired;
    private IDisposable? _stepHintTimer;
    private string? _questionTitle;

    /// <summary>
    /// How long the keys line stays after it first appears, for a reader who has
    /// not yet moved between steps.
    /// </summary>
    public static readonly TimeSpan StepHintDuration = TimeSpan.FromSeconds(8);

    public CodingCardModel(
        LeetCodeAnswerStream stream,
        IOverlayStepHintStore hints,
        IOverlayScheduler scheduler,
        TimeSpan? stepHintDuration = null,
        ILogSink? log = null)
    {
        Stream = stream ?? throw new ArgumentNullException(nameof(stream));
        _hints = hints ?? throw new ArgumentNullException(nameof(hints));
        _scheduler = scheduler ?? throw new ArgumentNullException(nameof(scheduler));
        _stepHintDuration = stepHintDuration ?? StepHintDuration;
        _log = log;
        // Read once. After this, learning on this card is tracked in _stepHintLearned and not
        // reread from the store.
        _stepHintLearned = hints.HasLearnedStepping;
    }

    private readonly IOverlayStepHintStore _hints;
    private readonly IOverlayScheduler _scheduler;
    private readonly TimeSpan _stepHintDuration;
    private readonly ILogSink? _log;

    public LeetCodeAnswerStream Stream { get; }

    public LeetCodeStreamPhase Phase => Stream.Phase;

    /// <summary>
    /// The question's name for the header. Null until there is one; a blank name
    /// falls back the same way as a missing one.
    /// </summary>
    public string? QuestionTitle
    {
        get => _questionTitle;
        set
        {
            // Compared exactly, so a whitespace-only change still notifies even though Title reads
            // the same.
            if (_questionTitle == value) return;
            _questionTitle = value;
            Changed();
        }
    }

    /// <summary>Raised after the property notifications whenever the shown index changes.</summary>
    public event Action<int>? CurrentIndexChanged;
    public event Action? Interacted;
    /// <summary>A request to scroll the code viewer by the given distance.</summary>
    public event Action<double>? ScrollRequested;

    /// <summary>
    /// Stops the pending hint timer.
    /// </summary>
    public void Dispose()
    {
        _stepHintTimer?.Dispose();
        _stepHintTimer = null;
    }

    public CodingSolution Solution
    {
        get
        {
            var text = Stream.Text;
            var phase = Stream.Phase;
            if (_cached is { } c && c.Phase == phase && string.Equals(c.Text, text, StringComparison.Ordinal))
                return c.Solution;

            // The parse is told the answer is complete only in Done, so a Cancelled or
            // still-streaming answer is parsed as partial.
            var solution = CodingSteps.Parse(text, isComplete: phase == LeetCodeStreamPhase.Done);
            _cached = (text, phase, solution);
            return solution;
        }
    }

    /// <summary>
    /// How many positions the swiper has. Before the stream starts it is the number
    /// of steps the answer is expected to have; after that, the steps that exist.
    /// Never less than one.
    /// </summary>
    public int StepCount => Stream.Phase != LeetCodeStreamPhase.Idle
        ? Math.Max(1, Solution.Steps.Count)
        : Math.Max(1, Solution.ExpectedStepCount);

    /// <summary>How many pages exist and have something in them. Navigation handlers read this, not the number the pips draw.</summary>
    public int AvailableCount
    {
        get
        {
            var steps = Solution.Steps.Count;
            // With no parsed steps, one page (the fallback) exists once the stream has left Idle,
            // and none while Idle.
            return steps == 0 && Stream.Phase != LeetCodeStreamPhase.Idle ? 1 : steps;
        }
    }

    /// <summary>
    /// _stepIndex may exceed the count. It is clamped here, not overwritten, so a step asked for
    /// while fewer positions exist is shown once they do. For example, _stepIndex 4 with 3
    /// positions shows 2.
    /// </summary>
    public int CurrentIndex => Math.Min(_stepIndex, StepCount - 1);

    public bool CanGoPrevious => CurrentIndex > 0;
    public bool CanGoNext => CurrentIndex < StepCount - 1;

    /// <summary>
    /// What a position holds. The view's pages and the announcements both read this,
    /// so they agree on when a step has not arrived and on when the whole answer
    /// stands in for the steps.
    /// </summary>
    public CodingCardPage PageAt(int index)
    {
        var steps = Solution.Steps;
        // A parsed step wins. The whole text stands in only when nothing parsed and the stream has
        // left Idle. Anything else, including an index past the parsed steps, is Pending.
        return index >= 0 && index < steps.Count ? new CodingCardPage.Step(steps[index])
            : steps.Count == 0 && Stream.Phase != LeetCodeStreamPhase.Idle ? new CodingCardPage.Fallback(Stream.Text)
            : CodingCardPage.Pending.Instance;
    }

    /// <summary>The current step's label, for the header — Writing until it has one.</summary>
    public string CurrentLabel => PageAt(CurrentIndex) is CodingCardPage.Step s ? s.Value.Label
        : PageAt(CurrentIndex) is CodingCardPage.Fallback ? CodingCardCopy.AnswerLabel
        : CodingCardCopy.WritingLabel;

    /// <summary>Blank and absent both read as the solution's own title, then the default.</summary>
    public string Title => string.IsNullOrWhiteSpace(_questionTitle) ? (Solution.Title ?? CodingCardCopy.DefaultTitle) : _questionTitle!.Trim();

    /// <summary>
    /// Whether the card currently holds the arrow keys.
    /// </summary>
    public bool ArrowKeysHeld
    {
        get => _arrowKeysHeld;
        set
        {
            if (_arrowKeysHeld == value) return;
            _arrowKeysHeld = value;
            Changed();
        }
    }

    /// <summary>
    /// Whether the keys line is showing: the reader has not learned stepping, the
    /// line has not expired, the card holds the arrow keys, the answer was not cut
    /// off, and there is more than one page to go to.
    /// </summary>
    public bool ShowsStepHint => !_stepHintLearned && !_stepHintExpired && _arrowKeysHeld
                                 && Stream.Phase != LeetCodeStreamPhase.CutOff
                                 && AvailableCount >= 2;

    /// <summary>
    /// Exactly one foot line, or none. The cut-off notice outranks the keys line.
    /// </summary>
    public CodingFootStrip? FootStrip => Stream.Phase == LeetCodeStreamPhase.CutOff ? CodingFootStrip.CutOff
        : ShowsStepHint ? CodingFootStrip.StepHint : null;

    /// <summary>
    /// The keys line has appeared; its expiry clock starts now.
    /// </summary>
    public void StepHintAppeared()
    {
        // One timer per card. It starts only while the line shows and is never restarted, so the
        // expiry runs from the first appearance.
        if (_stepHintTimer is not null || !ShowsStepHint) return;
        _stepHintTimer = _scheduler.After(_stepHintDuration, ExpireStepHint);
    }

    private void ExpireStepHint()
    {
        // A late or repeated callback must not notify a second time.
        if (_stepHintExpired) return;
        _stepHintExpired = true;
        Changed();
    }

    /// <summary>
    /// What a reader is told about position <paramref name="index"/>, which need not
    /// be the shown one.
    /// </summary>
    public string StepAnnouncement(int index)
    {
        var count = StepCount;
        return PageAt(index) is CodingCardPage.Step s ? CodingCardCopy.StepAnnouncement(index, count, s.Value)
            : PageAt(index) is CodingCardPage.Fallback ? CodingCardCopy.StepAnnouncement(index, count, CodingCardCopy.AnswerLabel)
            : CodingCardCopy.StepAnnouncement(index, count, CodingCardCopy.NotWrittenYet);
    }

    /// <summary>
    /// How many of the solution's code steps come before position <paramref name="index"/>
    /// — the code viewer that position's copy button copies.
    /// </summary>
    public int CodeIndexOfStepAt(int index)
        => Solution.Steps.Take(Math.Max(0, index)).Count(s => s.Kind == CodingStepKind.Code);

    public void Next()
    {
        // Raised before the move, even at the last step where nothing moves.
        Interacted?.Invoke();
        // Clamped to StepCount, not AvailableCount, so Next can land on a Pending position.
        MoveTo(Math.Min(CurrentIndex + 1, StepCount - 1));
    }

    public void Previous()
    {
        Interacted?.Invoke();
        MoveTo(Math.Max(CurrentIndex - 1, 0));
    }

    /// <summary>A step's pip is a button: jump to it. A position out of range is ignored.</summary>
    public void Select(int index)
    {
        Interacted?.Invoke();
        // Interacted has already been raised for an out-of-range index that is then ignored.
        if (index < 0 || index >= StepCount) return;
        MoveTo(index);
    }

    /// <summary>
    /// The step buttons' one entry: back and forward move between steps, the two
    /// scroll actions request a scroll of the code.
    /// </summary>
    public void Perform(OverlayStepAction action)
    {
        switch (action)
        {
            case OverlayStepAction.Previous: Previous(); break;
            case OverlayStepAction.Next: Next(); break;
            // Up is a negative distance.
            case OverlayStepAction.ScrollUp: ScrollRequested?.Invoke(-ScrollStep); break;
            case OverlayStepAction.ScrollDown: ScrollRequested?.Invoke(ScrollStep); break;
        }
    }

    /// <summary>
    /// One scroll gesture's distance in code.
    /// </summary>
    public const double ScrollStep = 48;

    /// <summary>
    /// The stream's text or the title changed from the outside; notify listeners.
    /// </summary>
    public void Refresh() => Changed();

    private void MoveTo(int index)
    {
        var before = CurrentIndex;
        // A move to the shown index only pulls _stepIndex back to it, with no notification and no
        // learning. For example, _stepIndex 5 with 3 positions: Next targets 2, which is the shown
        // index, so _stepIndex becomes 2.
        if (index == before)
        {
            _stepIndex = before;
            return;
        }

        MovedForward = index > before;
        _stepIndex = index;
        // The first real move teaches stepping, and the hint is gone for good.
        if (!_stepHintLearned)
        {
            // Persisted, so cards made later read it at construction and start with the line
            // hidden. The timer is dropped because nothing can show the line again.
            _stepHintLearned = true;
            _stepHintTimer?.Dispose();
            _stepHintTimer = null;
            _hints.RecordLearnedStepping();
        }
        _log?.Log(LogCategory.Overlay, LogLevel.Information, $"Coding card step changed; index={index}");
        Changed();
    }

    /// <summary>
    /// Raises the general property notification, then <see cref="CurrentIndexChanged"/>
    /// if the shown index moved.
    /// </summary>
    private void Changed()
    {
        // An empty property name means every property changed, so bindings reread all the derived
        // values at once.
        OnPropertyChanged(AllProperties);
        var index = CurrentIndex;
        // _lastIndex starts at 0, so showing index 0 first raises no CurrentIndexChanged.
        if (index == _lastIndex) return;
        _lastIndex = index;
        CurrentIndexChanged?.Invoke(index);
    }

    private int _lastIndex;
    private static readonly global::System.ComponentModel.PropertyChangedEventArgs AllProperties = new(string.Empty);

    /// <summary>
    /// Which way the last move went; kept until the next move.
    /// </summary>
    public bool MovedForward { get; private set; } = true;

    /// <summary>For diagnostics.</summary>
    public override string ToString() => $"CodingCardModel {{ Phase = {Phase}, Steps = {StepCount}, Index = {CurrentIndex} }}";
}
