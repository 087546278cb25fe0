using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Detection;

namespace ValneLio.Live.Presentation;

/// <summary>
/// A user action that changes the Answers list: listed on the card stream, numbered on the same counter
/// a card uses, interleaved at its real position — never a fake question card.
/// </summary>
public sealed record LiveContextNotice(long Id, string Title)
{
    /// <summary>The fixed half of the notice line; <see cref="Title"/> is the half the user picked.</summary>
    public const string Subtext = "Follow-up answers will include it.";

    /// <summary>Body text, one place for the view and the accessibility announcement.</summary>
    public string Text => Format(Title);

    /// <summary>The whole notice line around any title, so no caller keeps its own string.</summary>
    public static string Format(string title) => $"Context captured: {title}";

    /// <summary>
    /// Only the id goes into the text form; the title is left out.
    /// </summary>
    public override string ToString() => $"LiveContextNotice {{ Id = {Id} }}";
}

/// <summary>
/// One row of the Answers list: a card version or a context notice.
/// </summary>
public abstract record LiveAnswersEntry
{
    /// <summary>Stable list key: never renumbered, so filtering and scrollback stay meaningful.</summary>
    public string Id => this switch
    {
        Answer { Card: var card } => $"card-{card.Id}",
        ContextCaptured { Notice: var notice } => $"context-{notice.Id}",
        _ => throw new InvalidOperationException("Unknown Live entry kind."),
    };

    public sealed record Answer(AnswerCard Card) : LiveAnswersEntry;

    public sealed record ContextCaptured(LiveContextNotice Notice) : LiveAnswersEntry;

    /// <summary>
    /// Sealed, so derived entry records don't synthesize their own ToString; every entry prints as
    /// its list key.
    /// </summary>
    public sealed override string ToString() => Id;
}

/// <summary>
/// The Answers list's source data: card versions plus context notices, interleaved by when each first
/// appeared. A card counts from its first version, so later versions never move it.
/// </summary>
public sealed class LiveAnswersFeed : ObservableObject
{
    private IReadOnlyList<AnswerCard> _cards = [];
    private IReadOnlyList<LiveAnswersEntry> _entries = [];
    private readonly List<LiveContextNotice> _notices = [];
    private readonly Dictionary<int, long> _firstSeen = [];
    private long _sequence;
    private IReadOnlySet<int> _cardsWithCode = new HashSet<int>();
    private string _answerNowShortcut = "";

    public IReadOnlyList<AnswerCard> Cards => _cards;

    /// <summary>The card ids that carry persisted code — behind the marker on text cards.</summary>
    public IReadOnlySet<int> CardsWithCode => _cardsWithCode;

    public IReadOnlyList<LiveAnswersEntry> Entries => _entries;

    public string AnswerNowShortcut
    {
        get => _answerNowShortcut;
        set => SetProperty(ref _answerNowShortcut, value);
    }

    /// <summary>The newest answer's id. Null before the first answer card.</summary>
    public int? LatestAnswerId => _entries.OfType<LiveAnswersEntry.Answer>().FirstOrDefault()?.Card.Id;

    public void SetCards(IReadOnlyList<AnswerCard> cards)
    {
        // An unchanged list raises no notification and triggers no rebuild. The duplicate check
        // runs after this but before any stamping, so a rejected list changes nothing.
        if (_cards.SequenceEqual(cards)) return;   // chatter guard
        if (cards.Select(c => c.Id).Distinct().Count() != cards.Count)
            throw new ArgumentException("Duplicate Live card IDs.", nameof(cards));

        // Stamps are first-come and never removed, so a card that leaves and comes back keeps its
        // place. With the counter at 4 and new cards [7, 6], card 6 gets 5 and card 7 gets 6.
        foreach (var card in cards.Reverse())       // newest-first slice: walk oldest→newest for stable stamping
            if (!_firstSeen.ContainsKey(card.Id)) _firstSeen[card.Id] = ++_sequence;

        // Copied so later changes to the caller's list cannot reach Cards.
        _cards = Array.AsReadOnly(cards.ToArray());
        OnPropertyChanged(nameof(Cards));
        Rebuild();
    }

    /// <summary>Which card versions carry persisted code; a change raises one notification.</summary>
    public void SetCardsWithCode(IReadOnlySet<int> ids)
    {
        if (_cardsWithCode.SetEquals(ids)) return;
        _cardsWithCode = new HashSet<int>(ids);
        OnPropertyChanged(nameof(CardsWithCode));
    }

    public void ContextCaptured(string title)
    {
        // Notices draw from the same counter as card stamps, so the two never tie. The newest
        // notice has the highest id, so inserting at the front keeps the notices newest first, as
        // Rebuild needs.
        _notices.Insert(0, new LiveContextNotice(++_sequence, title));
        Rebuild();
    }

    /// <summary>Forgets every card and notice.</summary>
    public void Clear()
    {
        _cards = [];
        _entries = [];
        _notices.Clear();
        _firstSeen.Clear();
        // Restarting at zero holds only because stamps and notices are cleared with it.
        // CardsWithCode and AnswerNowShortcut are left as they are.
        _sequence = 0;
        OnPropertyChanged(nameof(Cards));
        OnPropertyChanged(nameof(Entries));
        OnPropertyChanged(nameof(LatestAnswerId));
    }

    private void Rebuild()
    {
        var merged = new List<LiveAnswersEntry>(_cards.Count + _notices.Count);
        int c = 0, n = 0;
        while (c < _cards.Count || n < _notices.Count)
        {
            // Newest first: a card stamped after the notice sits above it.
            var takeCard = c < _cards.Count && (n == _notices.Count || _firstSeen[_cards[c].Id] > _notices[n].Id);
            merged.Add(takeCard ? new LiveAnswersEntry.Answer(_cards[c++]) : new LiveAnswersEntry.ContextCaptured(_notices[n++]));
        }
        // Entries are records compared by value, so rebuilding the same interleave raises nothing.
        if (_entries.SequenceEqual(merged)) return;
        _entries = merged.AsReadOnly();
        OnPropertyChanged(nameof(Entries));
        OnPropertyChanged(nameof(LatestAnswerId));
    }
}

/// <summary>
/// The per-speaker "who asked" line: "You asked" or "Colleague asked", then the question itself.
/// Same label for express and advanced cards.
/// </summary>
public sealed class LiveAnswerQuestionText
{
    /// <summary>Stands in for the question itself when none was transcribed.</summary>
    public const string EmptyQuestion = "Question not transcribed";

    private AnswerCard _card;

    public LiveAnswerQuestionText(AnswerCard card) => _card = card;

    /// <summary>"You asked" for the microphone, "Colleague asked" for any other source.</summary>
    public string Label => _card.Source switch
    {
        SourceId.You => "You asked",
        _ => "Colleague asked",
    };

    /// <summary>
    /// Null, empty and whitespace-only questions all count as not transcribed.
    /// </summary>
    public bool IsPlaceholder => string.IsNullOrWhiteSpace(_card.Question);

    public string Question => IsPlaceholder ? EmptyQuestion : _card.Question.Trim();

    /// <summary>Whether the card was forced by the hotkey — hence the badge suffix and the distinct accessibility phrase.</summary>
    public bool IsHotkey => _card.Kind == TriggerKind.Hotkey;

    /// <summary>Badge caption — a suffix rather than a parallel wording ("You asked · hotkey").</summary>
    public string VisualLabel => Label + (IsHotkey ? " · hotkey" : "");

    /// <summary>UIA Name: "Colleague asked, by hotkey: …".</summary>
    public string AccessibilityLabel => Label + (IsHotkey ? ", by hotkey" : "") + ": " + Question;

    public override string ToString() => "LiveAnswerQuestionText";
}

/// <summary>
/// Display text for one in-window answer card — the wording the board's templates show, kept
/// model-free: Express and Advanced are independent slots with their own states and captions.
/// </summary>
public sealed class LiveAnswerCardText
{
    /// <summary>Express's connection hiccup: one transparent retry the card says out loud.</summary>
    public const string RetryingCaption = "Slow to respond, retrying…";

    /// <summary>The Advanced answer ran out mid-text.</summary>
    public const string CutOffCaption = "cut off (answer too long)";

    /// <summary>A translation that hit its cap.</summary>
    public const string TranslationCutOffNote = "Translation cut off";

    /// <summary>A coding card whose code never came back: a dead line, never a blank.</summary>
    public const string CodingFailedCaption = "Couldn’t write code for this";

    /// <summary>The note shown while a code unit exists for a card.</summary>
    public const string CodingNotice = "Code is in the coding card";

    private AnswerCard _card;

    public LiveAnswerCardText(AnswerCard card) => _card = card;

    /// <summary>Whether a coding card shows <see cref="CodingNotice"/> — only while it has code.</summary>
    public static bool ShowsCodingNotice(AnswerCard card, bool hasCode) => card.CardKind == AnswerCardKind.Coding && hasCode;

    /// <summary>Whether the card shows Summary at all: not on a continuation, not on a failed coding card.</summary>
    public bool ShowsSummaryText => _card is { ContinuesCardId: null, CodingUnavailable: false };

    /// <summary>The English name of the language a translation came out in; "Translation" when nothing fits.</summary>
    public static string TranslationLabel(string locale) => ValneLio.Live.Config.LiveLanguages.Resolve(locale)?.EnglishName ?? "Translation";

    /// <summary>Whether a truncated translation under a shown Advanced body says so.</summary>
    public bool ShowsCutOffUnderDetails => _card.TranslationTruncated && ShowsAdvancedBody && _card.AdvancedTranslation.Length > 0;

    /// <summary>Express body wording: the failed-code line, the continuation note, or the slot's state (null while text shows).</summary>
    public string? ExpressCaption
    {
        get
        {
            // Checked in this order: a failed coding card outranks the continuation note, which
            // outranks the phase state. In the switch, the guarded Streaming and Cancelled arms
            // must stay above the unguarded ones or they never match.
            if (_card.CodingUnavailable) return CodingFailedCaption;
            if (_card.ContinuesCardId is { }) return "(continues the previous answer)";
            return _card.ExpressStatus.Status switch
            {
                PhaseStatus.Pending => "thinking…",
                PhaseStatus.Streaming when _card.Express.Length == 0 => _card.Retrying ? RetryingCaption : "thinking…",
                PhaseStatus.Streaming or PhaseStatus.Done => null,
                PhaseStatus.Skipped => "skipped (not a question)",
                PhaseStatus.Cancelled when _card.Express.Length == 0 => "cancelled",
                PhaseStatus.Cancelled => "cancelled (partial answer)",
                PhaseStatus.Failed => "failed: " + FailureText(_card.ExpressStatus.Failure),
                _ => null,
            };
        }
    }

    /// <summary>
    /// Only Failed counts as an error; a cancelled or skipped slot does not.
    /// </summary>
    public bool ExpressIsError => _card.ExpressStatus.Status == PhaseStatus.Failed;

    public bool AdvancedIsError => _card.AdvancedStatus.Status == PhaseStatus.Failed;

    /// <summary>
    /// The Advanced slot shows a body whenever it has text, or — unless unavailable — while streaming,
    /// done or failed, and while Pending behind an Express that is pending, streaming or done.
    /// </summary>
    public bool ShowsAdvancedBody =>
        _card.Advanced.Length > 0 || (!_card.AdvancedUnavailable && _card.AdvancedStatus.Status switch
        {
            PhaseStatus.Streaming or PhaseStatus.Done or PhaseStatus.Failed => true,
            PhaseStatus.Pending => _card.ExpressStatus.Status is PhaseStatus.Pending or PhaseStatus.Streaming or PhaseStatus.Done,
            _ => false,
        });

    /// <summary>
    /// The Advanced caption: a continuation still waiting on a retry says so; otherwise the slot's state.
    /// </summary>
    public string? AdvancedCaption
    {
        get
        {
            // A retrying continuation with no Advanced text yet reports the retry before the phase
            // caption.
            if (_card.ContinuesCardId is { } && _card.Retrying && _card.Advanced.Length == 0 && _card.AdvancedStatus.Status is PhaseStatus.Pending or PhaseStatus.Streaming)
                return RetryingCaption;
            // Done with no text reads as an empty answer, Done truncated as cut off, and Done with
            // full text shows no caption.
            return _card.AdvancedStatus.Status switch
            {
                PhaseStatus.Pending => "…",
                PhaseStatus.Streaming when _card.Advanced.Length == 0 => "…",
                PhaseStatus.Done => _card.Advanced.Length == 0 ? "(empty answer)" : _card.AdvancedTruncated ? CutOffCaption : null,
                PhaseStatus.Cancelled => _card.AdvancedUnavailable ? "not available" : "cancelled (capacity or session stopped)",
                PhaseStatus.Skipped => "skipped",
                PhaseStatus.Failed => "failed: " + FailureText(_card.AdvancedStatus.Failure),
                _ => null,
            };
        }
    }

    /// <summary>Details-pane body for the "not available" state, saying how far the card got.</summary>
    public string AdvancedUnavailableReason
    {
        get
        {
            // The card's own unavailable flag wins; otherwise the Express state explains why, and
            // only then a cancelled Advanced phase.
            if (_card.AdvancedUnavailable) return "not available";
            return _card.ExpressStatus.Status switch
            {
                PhaseStatus.Failed => "not available (Summary failed)",
                PhaseStatus.Cancelled => "not available (cancelled)",
                PhaseStatus.Skipped => "not available (skipped)",
                _ => _card.AdvancedStatus.Status == PhaseStatus.Cancelled ? "not available (cancelled)" : "not available",
            };
        }
    }

    /// <summary>Plain-language wording per failure cause.</summary>
    public static string FailureText(AnswerFailure? failure) => failure switch
    {
        AnswerFailure.Timeout => "The answer took too long. Try again.",
        AnswerFailure.Connection => "Couldn’t reach ValneLio. Check your connection.",
        AnswerFailure.InvalidResponse => "ValneLio couldn’t read the answer. Try again.",
        AnswerFailure.RateLimited => "Too many requests. Try again shortly.",
        AnswerFailure.LimitReached => "Your Live usage limit has been reached.",
        AnswerFailure.AuthenticationRequired => "Sign in to use Live.",
        _ => "Live is temporarily unavailable. Try again.",
    };
}
