using System.Collections.Concurrent;


using ValneLio.Live.Answer;
using ValneLio.Live.Audio;

using ValneLio.Live.Config;

using ValneLio.Live.Detection;

using ValneLio.Live.Teleprompter;

using ValneLio.Live.Transcript;

using System.Buffers;

using CommunityToolkit.Mvvm.ComponentModel;



namespace ValneLio.Live.Presentation;



/// <summary>

/// What the teleprompter panel shows: a window of <see cref="Phrase"/>s over the card being

/// read, with a bounded history of cards already shown and a queue of cards waiting their turn.

///

/// The shown card's own answer streams into its phrases as it grows. A newer card that

/// cannot take the surface is queued in id order, so "previous" returns to what was

/// actually showing and "next" shows queued cards in order.

/// </summary>

public sealed partial class TeleprompterModel : ObservableObject

{

    /// <summary>Cards kept as history.</summary>

    public const int HistoryLimit = 20;

    /// <summary>The most words of spoken text a reading state carries.</summary>
    public const int SaidSoFarMaxWords = 200;



    /// <summary>What the panel shows while a card is still retrying — it is not a failure yet.</summary>

    public const string RetryingStatus = "Retrying…";



    // ----- State -------------------------------------------------------------

    private int _index;

    private int? _cardId;

    private bool _isActive;

    private bool _hidden;

    private bool _paused;

    private int? _currentWord;

    private string? _nextChip;

    private bool _holdsAnswers;

    private string? _statusLine;

    private double? _graceUntil;

    private ITimer? _graceTimer;

    private int _graceToken;

    private readonly TimeProvider _time;

    private readonly Func<double> _clock;

    private (int, int, string)? _chipKey;

    private AnswerCard? _card;

    private double _phraseShownAt;

    private double _lastActivity;

    private AnswerCard? _bridgeCard;

    private ReadingState? _reported;

    private bool _movedManually;

    private int _spokenThrough;

    private string? _language;

    private QuestionLexicon? _lexicon;

    private IReadOnlyList<Phrase> _phrases = Array.Empty<Phrase>();

    private TeleprompterWindow _window = TeleprompterWindow.Empty;

    private IReadOnlyList<int> _queue = Array.Empty<int>();

    private TeleprompterSettings _settings = new();

    private readonly List<int> _history = new();

    private Dictionary<int, AnswerCard> _known = new();

    private readonly HashSet<int> _retired = new();

    private Dictionary<int, List<AnswerCard>> _bridgesOf = new();

    private List<AnswerCard> _bridgeLog = new();

    private SpeechFollower _follower = new();

    private int _minContentToStart = 1;

    private HashSet<UtteranceKey> _fluencyCounted = new();

    private List<Phrase> _spliceBase = new();

    private HashSet<int> _chainIds = new();



    /// <summary>Length in seconds of the grace window started once a card is finished.</summary>

    public double GraceS { get; set; } = 20;



    /// <summary>Whether speech is being heard at all.</summary>

    public bool HasMic { get; set; } = true;



    /// <summary>The next-answer key's label, shown in the failure status line (default:

    /// Alt+→).</summary>

    public string NextAnswerKeyLabel { get; set; } = "Alt+→";



    /// <summary>Tuning handed to every speech follower the model creates.</summary>

    public SpeechFollower.FollowTuning FollowTuning { get; set; } = new(true, true);



    /// <summary>Memory of speaking pace, read as time budgets.</summary>

    public FluencyMeter Fluency { get; private set; } = new();



    /// <summary>What the panel\'s secondary translation line shows.</summary>

    public TeleprompterTranslationFeed Translation { get; } = new();



    /// <param name="clock">Monotonic seconds since boot; wall-clock time is never read.</param>

    public TeleprompterModel(TimeProvider? timeProvider = null, Func<double>? clock = null)

    {

        _time = timeProvider ?? TimeProvider.System;

        _clock = clock ?? PresentationClock.UptimeS;

    }



    // ----- What the window reads -------------------------------------------



    /// <summary>The current card's phrases, in reading order, before any display trim: the

    /// phrases already spoken stay present here. Assigning publishes the window.</summary>

    public IReadOnlyList<Phrase> Phrases

    {

        get => _phrases;

        private set

        {

            _phrases = value;

            PublishWindow();

        }

    }



    /// <summary>The reading position — the index of the phrase under the reading marker.</summary>

    public int Index

    {

        get => _index;

        private set

        {

            if (SetProperty(ref _index, value)) PublishWindow();

        }

    }



    /// <summary>The visible window of phrases around the reading position.</summary>

    public TeleprompterWindow Window

    {

        get => _window;

        private set => SetProperty(ref _window, value);

    }



    /// <summary>The card being read, for the debug sidebar.</summary>

    public int? CardId

    {

        get => _cardId;

        private set => SetProperty(ref _cardId, value);

    }



    public bool IsActive

    {

        get => _isActive;

        private set => SetProperty(ref _isActive, value);

    }



    /// <summary>The panel is hidden: while set, no speech is followed and the card does

    /// not finish.</summary>

    public bool Hidden

    {

        get => _hidden;

        set => SetProperty(ref _hidden, value);

    }



    public bool Paused

    {

        get => _paused;

        private set => SetProperty(ref _paused, value);

    }



    public int? CurrentWord

    {

        get => _currentWord;

        private set => SetProperty(ref _currentWord, value);

    }



    public IReadOnlyList<int> Queue

    {

        get => _queue;

        private set => SetProperty(ref _queue, value);

    }



    public string? NextChip

    {

        get => _nextChip;

        private set => SetProperty(ref _nextChip, value);

    }



    public bool HoldsAnswers

    {

        get => _holdsAnswers;

        private set => SetProperty(ref _holdsAnswers, value);

    }



    public string? StatusLine

    {

        get => _statusLine;

        private set => SetProperty(ref _statusLine, value);

    }



    public IReadOnlyList<int> History => _history.ToArray();

    /// <summary>Bumps on every reset.</summary>
    public int Generation { get; private set; }



    /// <summary>Announces card events: switched, bridged and finished.</summary>

    public Action<int, string>? OnEvent { get; set; }



    /// <summary>What is being read and how far, for Ask to carry — raised only when that

    /// reading actually changes, and cleared with the reset.</summary>

    public Action<ReadingState?>? OnReading { get; set; }



    /// <summary>Each phrase once spoken, reported a single time in reading order — several

    /// phrases may be reported at once once speech has caught up.</summary>

    public Action<string>? OnSpokenPhrase { get; set; }



    /// <summary>Passed on to the speech follower, and kept for the followers made later.</summary>

    public int MinContentToStart

    {

        get => _minContentToStart;

        set

        {

            _minContentToStart = value;



            // The follower already running takes the new value too, not only later ones.
            _follower.MinContentToStart = value;

        }

    }



    /// <summary>What the Settings window has chosen for this panel — includes ContextLines,

    /// which the visible window honours.</summary>

    public TeleprompterSettings Settings

    {

        get => _settings;

        set

        {

            // A repeated value changes nothing, so it does not republish.

            if (SetProperty(ref _settings, value)) PublishWindow();

        }

    }



    /// <summary>The card both clocks follow: the bridge\'s while it covers a handoff,

    /// else the shown card.</summary>

    private AnswerCard? LiveCard => _bridgeCard ?? _card;



    /// <summary>The last ContextLines phrases already read, the current one, and the

    /// ContextLines still ahead of it.</summary>

    public (IReadOnlyList<Phrase> Before, Phrase? Current, IReadOnlyList<Phrase> After) Lines

    {

        get

        {

            if (_phrases.Count == 0)

                return ([], null, []);



            var context = _settings.ContextLines;

            // The index is clamped because it can sit past the end after phrases shrink.
            var index = Math.Min(_index, _phrases.Count - 1);

            var first = Math.Max(0, index - context);

            var before = _phrases.Skip(first).Take(index - first).ToArray();

            var current = _phrases[index];

            var after = _phrases.Skip(index + 1).Take(context).ToArray();

            return (before, current, after);

        }

    }



    /// <summary>The status line for a card, when one is needed (spec copy).</summary>

    public string? StatusFor(AnswerCard c)

    {

        if (IsFailedEmpty(c)) return $"Couldn’t answer — {NextAnswerKeyLabel} for next";

        // A card still retrying is not a failure yet \u2014 say so while it has to.

        if (!HasText(c)) return c.Retrying ? RetryingStatus : null;

        return null;

    }



    /// <summary>
    /// A continuation card is judged by its advanced answer, any other card by its express answer.
    /// </summary>
    public static bool HasText(AnswerCard c) =>

        c.ContinuesCardId is null ? c.Express.Length > 0 : c.Advanced.Length > 0;



    /// <summary>Retired with nothing produced: the card the status line is about, and

    /// the empty card a follow-on is expected to supersede.</summary>

    public static bool IsFailedEmpty(AnswerCard c) =>

        !HasText(c) && (c.ExpressStatus.Status == PhaseStatus.Failed ||
            c.ContinuesCardId is { } && c.AdvancedStatus.Status == PhaseStatus.Failed);



    public static bool Terminal(PhaseState s) => s.Status != PhaseStatus.Pending && s.Status != PhaseStatus.Streaming;



    /// <summary>The card has nothing more coming.</summary>

    public static bool Completed(AnswerCard c)

    {

        if (!Terminal(c.ExpressStatus) || !Terminal(c.AdvancedStatus)) return false;

        // A cancelled express phase never completes a card.
        if (c.ExpressStatus.Status == PhaseStatus.Cancelled) return false;

        // A cancelled advanced phase counts as complete only when the advanced answer is
        // unavailable.
        return c.AdvancedStatus.Status != PhaseStatus.Cancelled || c.AdvancedUnavailable;

    }



    /// <summary>Comparison-space length: does this card carry the longer question.</summary>

    public static bool Longer(AnswerCard c, AnswerCard than) =>

        TeleprompterText.MatchTokens(c.Question).Length > TeleprompterText.MatchTokens(than.Question).Length;



    // Per-card comparison lexicon — null treats the question as English, the

    // live default until the first card reports its language.
    private bool LongerInLanguage(AnswerCard c, AnswerCard than)

    {

        var lex = _lexicon;

        return lex is null
            ? Longer(c, than)
            : TeleprompterText.MatchTokens(c.Question, lex).Length >
              TeleprompterText.MatchTokens(than.Question, lex).Length;
    }



    /// <summary>The language of the cards being shown; English is null.</summary>

    public string? Language

    {

        get => _language;

        private set

        {

            if (value == _language) return;

            _language = value;

            // The lexicon and the follower move together: carrying an old-language rule

            // set into a new one would miscount.
            _lexicon = QuestionLexicon.ForLocale(value);
            _follower.Language = value;
        }

    }



    /// <summary>Each card offered sets the language, English as null.</summary>

    private void AdoptLanguage(AnswerCard c)

    {

        var lang = LiveLanguages.IsEnglish(c.Language) ? null : c.Language;

        if (lang != _language) Language = lang;

    }



    // ----- Reading time -----------------------------------------------------



    /// <summary>How long a phrase is meant to be read for at this pace: each word in

    /// 60/<paramref name="wpm"/> of a minute, plus the pause its written break suggests,

    /// scaled by the pace.</summary>

    // The pauses (0.45/0.25/0.15/0.1) are the reading model; they scale with 160/wpm,

    // clamped to 0.6–1.6.

    public static double TimedDwell(Phrase p, double wpm)

    {

        var pause = PhraseChunker.Pause(p) switch

        {

            PhrasePause.Sentence => 0.45,

            PhrasePause.Clause => 0.25,

            PhrasePause.Dash => 0.15,

            _ => p.EndsSentence ? 0.45 : 0.10,

        };

        // Example: 8 words at 160 wpm give 3.0 + 0.45 × 1.0 = 3.45 s. At 320 wpm they give 1.5 +
        // 0.45 × 0.6 = 1.77 s, because the 0.5 scale is clamped to 0.6.
        return p.Words.Count * 60.0 / wpm + pause * Math.Min(1.6, Math.Max(0.6, 160.0 / wpm));

    }



    // ----- Reset -------------------------------------------------------------



    /// <summary>Card off: empty window, follow off.</summary>

    public void Reset()

    {

        _card = null;

        CardId = null;

        Phrases = Array.Empty<Phrase>();

        Index = 0;

        IsActive = false;

        Paused = false;

        CurrentWord = null;

        _spokenThrough = 0;

        _follower = NewFollower();

        _fluencyCounted = new HashSet<UtteranceKey>();

        // Generation is bumped before the callbacks below, so listeners already see the new value.
        Generation++;

        _bridgeCard = null;

        _spliceBase = [];

        _chainIds = [];

        _movedManually = false;

        StatusLine = null;

        Queue = Array.Empty<int>();

        _history.Clear();

        _known = new Dictionary<int, AnswerCard>();

        _retired.Clear();

        _bridgesOf = new Dictionary<int, List<AnswerCard>>();

        _bridgeLog = [];

        _chipKey = null;

        CancelGrace();

        Fluency = new FluencyMeter();

        RefreshQueueState();

        ReportReading();

    }



    public override string ToString() => $"TeleprompterModel {{ CardId = {CardId}, Index = {Index}, Phrases = {_phrases.Count}, Queue = {_queue.Count} }}";



    // ----- Cards -------------------------------------------------------------



    /// <summary>Offer a card from the orchestrator\'s <c>CardUpdated</c>.</summary>

    public void Apply(AnswerCard c, double nowS)

    {

        // Only the question display takes cards.

        if (Settings.Display != TeleprompterDisplayMode.Teleprompter) return;

        // A card with no text and no status is ignored entirely, so it does not even set the
        // language.
        if (!HasText(c) && StatusFor(c) is null) return;



        // The language is adopted before the apply, so any rebuild below chunks and compares with
        // the new lexicon.
        AdoptLanguage(c);

        try

        {

            ApplyCore(c, nowS);

        }

        finally

        {

            // The reading for Ask is always the surface\'s state after the apply — whatever

            // path the apply took, including the early returns. It fires only when the

            // reading changed.

            RefreshQueueState();

            ReportReading();

        }

    }



    private void ApplyCore(AnswerCard c, double nowS)

    {

        // Retired for good collects nothing: it cannot supersede anything, and it cannot

        // be offered a turn that was already served.

        if (_retired.Contains(c.Id) && c.Id != _cardId)

        {

            // A retired card still listed in history or the queue gets its record refreshed, so
            // PreviousAnswer or NextAnswer shows its latest text.
            if (_history.Contains(c.Id) || _queue.Contains(c.Id)) _known[c.Id] = c;

            // A late bridge update must patch the retired holder\'s chain log

            // too, or a later PreviousAnswer restores stale bridge text.

            if (c.ContinuesCardId is { } prevB)

                if (_bridgesOf.TryGetValue(prevB, out var bl))

                {

                    var bi = bl.FindIndex(b => b.Id == c.Id);

                    if (bi >= 0) bl[bi] = c;

                }

            return;

        }



        // Only a visible, not failed-empty card newer than the shown one leaves the queue this
        // way.
        if (c.Id != _cardId && _queue.Contains(c.Id) && c.IsVisible && !IsFailedEmpty(c) && _cardId is { } podium && c.Id > podium)

        {

            // A queued card that now has something visible to read (its rows materialized

            // after it was queued) is a newer turn than what the shown card is doing, so

            // it takes the surface instead of waiting in the queue.

            Queue = _queue.Where(id => id != c.Id).ToArray();

            TakeOver(c, nowS);

            return;

        }



        if (c.Id != _cardId && (_queue.Contains(c.Id) || _history.Contains(c.Id)))

        {

            // Already queued or served: refresh the record for PreviousAnswer and move

            // on, so a late update never re-shows a served card.

            _known[c.Id] = c;

            return;

        }



        // The live bridge card: the card behind the splice advances in place. Splice
        // length is fixed at the bridge's own first update; only the following
        // phrases grow.

        if (_bridgeCard is { } bridge && c.Id == bridge.Id)

        {

            // The surface stays active while the update revealed phrases or is still

            // streaming.

            var before = _index;

            _bridgeCard = c;

            var k = _bridgeLog.FindLastIndex(b => b.Id == c.Id);

            if (k >= 0)

                _bridgeLog[k] = c;

            RebuildBridge(Terminal(bridge.AdvancedStatus), nowS);

            // The surface stays active if phrases now reach past the old reading position or the
            // bridge is still streaming.
            if (_phrases.Count - 1 > before || !Terminal(c.AdvancedStatus))

            {

                IsActive = true;

                _lastActivity = nowS;

            }

            return;

        }



        // With a card on the surface, the newcomer is weighed against it.

        if (_card is { } shown && LiveCard is { } live)

        {

            if (c.Id == shown.Id)

            {

                if (_bridgeCard is not null)

                {

                    // The bridge still covers this card\'s splice: carry the

                    // pure-metadata update onto the record without rebuilding.

                    _card = shown with

                    {

                        ExpressTranslation = c.ExpressTranslation,

                        AdvancedTranslation = c.AdvancedTranslation,

                        TranslationTruncated = c.TranslationTruncated,

                        TranslationLanguage = c.TranslationLanguage,

                    };

                    RefreshTranslation();

                    return;

                }



                // The shown card\'s own later update rebuilds its phrases, keeping those

                // already frozen.
                var viewBefore = _index;

                // The previous record is passed to Rebuild so it can tell finished and rewritten
                // phases from growing ones.
                _card = c;

                Rebuild(shown, nowS);

                // The surface stays active while the update revealed phrases or is

                // still streaming.

                if (_phrases.Count - 1 > viewBefore || !Terminal(c.ExpressStatus) || !Terminal(c.AdvancedStatus))

                {

                    IsActive = true;

                    _lastActivity = nowS;

                }

                return;

            }



            // A card already on the surface\'s chain: a late update must not retire

            // the card still on screen.

            if (_chainIds.Contains(c.Id))

                return;



            // A continuation bridges onto the card being read when its target is on

            // the surface; otherwise it waits its turn.

            if (c.ContinuesCardId is { } targetId)

            {

                // A continuation waits in the queue unless the surface is active and its target is
                // on the current chain.
                if (_isActive && _chainIds.Contains(targetId))
                    StartBridge(c, nowS);
                else
                    Offer(c, nowS);

                return;

            }



            // A hotkey card takes the surface at once.

            if (c.Kind == TriggerKind.Hotkey)

            {

                PushHistory();

                SwitchTo(c, nowS);

                return;

            }

            // A replacement takes its target's place in the queue, or retires it from

            // history and waits its turn.

            if (c.ReplacesCardId is { } replaceId)

            {

                // The replacement takes its target's slot, keeping its place in the order. The
                // target is retired so it never shows.
                var queueIdx = _queue.ToList().IndexOf(replaceId);

                if (queueIdx >= 0)

                {

                    var q = _queue.ToArray();

                    q[queueIdx] = c.Id;

                    Queue = q;

                    _known[c.Id] = c;

                    _retired.Add(replaceId);

                    return;

                }

                var histIdx = _history.IndexOf(replaceId);

                if (histIdx >= 0)

                {

                    _history.RemoveAt(histIdx);

                    _retired.Add(replaceId);

                    Offer(c, nowS);

                    return;

                }

            }

            else if (c.ExtendsCardId is { } targetIdForExtension)

            {

                // An extension of a queued card: a refire of it is dropped, a longer one

                // takes its place, and any other waits its turn.

                var extIdx = _queue.ToList().IndexOf(targetIdForExtension);

                if (extIdx >= 0)

                {

                    // A refire of a queued card is retired and never queued.
                    if (c.IsRefire)

                    {

                        _retired.Add(c.Id);

                        return;

                    }



                    // Only a longer successor obsoletes its queued target (a shorter,
                    // drifted one is an independent turn).
                    if (_known.TryGetValue(targetIdForExtension, out var queuedTarget)
                        && Longer(c, queuedTarget)
                        && QuestionOverlap.Extends(c.Question, queuedTarget.Question))
                    {

                        var q = _queue.ToArray();

                        q[extIdx] = c.Id;

                        Queue = q;

                        _known[c.Id] = c;

                        _retired.Add(targetIdForExtension);

                        return;

                    }



                    Offer(c, nowS);

                    return;

                }

            }



            var relation = Relation(c, live);

            // A new question takes over, unless it replaces a card on this surface's chain.

            if (relation == QuestionRelation.New && (c.ReplacesCardId is not { } chainedNew || !_chainIds.Contains(chainedNew)))

            {

                // A New card that replaces a chain card does not take over. It falls through to
                // the refire and replacement checks below.
                TakeOver(c, nowS);

                return;

            }



            // An older card that replaces nothing is stale.

            if (c.Id < shown.Id && c.ReplacesCardId is null)

            {

                // This is retired without being queued, so it is never shown.
                _retired.Add(c.Id);

                return;

            }



            if (relation == QuestionRelation.Refire || c.ReplacesCardId is not null && !Longer(c, live))

            {

                // A refire, or a replacement no longer than the live card, is dropped

                // when it only repeats what is being read.

                if (SuppressesRefire(c, live))

                {

                    _retired.Add(c.Id);

                    return;

                }

            }



            if (!_isActive)

            {

                Offer(c, nowS);

                return;

            }



            if (relation == QuestionRelation.Extension)

            {

                // An unspecific extension of a card already being read keeps that card

                // in history.

                if (c.ReplacesCardId is null && shown.ExpressStatus.Status != PhaseStatus.Cancelled && (_follower.HasStarted || _movedManually))

                    PushHistory();

            }



            // The shown card is retired even when it was pushed to history just above. Late
            // updates then only refresh its record, and it stays reachable through PreviousAnswer.
            _retired.Add(shown.Id);

            SwitchTo(c, nowS);

            return;

        }



        // No card shown yet: the card takes the surface.

        SwitchTo(c, nowS);

    }



    /// <summary>A newer visible card takes the surface; queued cards older than it move

    /// into history. Any other card waits its turn.</summary>

    private void TakeOver(AnswerCard c, double nowS)

    {

        // The test is repeated here because Relation can reach TakeOver for hidden, failed-empty
        // or older cards, which must be queued instead.
        var shown = c.IsVisible && !IsFailedEmpty(c) && _cardId is { } podium && c.Id > podium;

        // A hidden request, reduced empty, or earlier than the visible podium
        // remains retained context instead of retiring the visible card.
        if (!shown)
        {
            Offer(c, nowS);
            return;
        }



        _known[c.Id] = c;

        PushHistory();



        // Queued cards older than ours move into history; only the newer ones wait.

        var nowShown = _queue.Where(id => id < c.Id).ToArray();

        if (nowShown.Length > 0)

        {

            // Only queued ids at or above the new card stay queued.
            Queue = _queue.Where(id => id >= c.Id).ToArray();



            foreach (var id in nowShown)

            {

                _history.Remove(id);

                // Each older queued id is placed before the first larger id in history, so they
                // land in id order relative to later ids.
                var i = _history.FindIndex(x => x > id);

                _history.Insert(i < 0 ? _history.Count : i, id);

            }



            TrimHistory();

        }



        SwitchTo(c, nowS);

    }



    /// <summary>What a newcomer is to the question the panel is showing: more of the same,

    /// a shift of topic, or a re-ask — a re-fire of the same question re-worded, which

    /// restarts the answer instead of extending it.</summary>

    public QuestionRelation Relation(AnswerCard c, AnswerCard live)

    {

        if (c.IsReask) return QuestionRelation.New;



        // A declared target outranks the wording heuristic, in either direction. A target

        // the surface does not recognise grounds as New.

        if (c.ExtendsCardId is { } targeted)

        {

            // A declared target decides even when the wording does not overlap. Only a refire flag
            // makes it a Refire.
            if (!_chainIds.Contains(targeted) && targeted != live.Id) return QuestionRelation.New;

            return c.IsRefire ? QuestionRelation.Refire : QuestionRelation.Extension;

        }



        // The overlap tier decides; with no overlap a newcomer is new.

        if (!QuestionOverlap.Extends(c.Question, live.Question, _lexicon)) return QuestionRelation.New;

        // Overlapping wording with more match tokens is an Extension. Overlap with the same or
        // fewer tokens is a Refire.
        return LongerInLanguage(c, live) ? QuestionRelation.Extension : QuestionRelation.Refire;

    }



    /// <summary>A card that cannot take the surface waits its turn, and is shown at once

    /// when nothing is active.</summary>

    private void Offer(AnswerCard c, double nowS)

    {

        _known[c.Id] = c;

        InsertQueued(c.Id);



        // With nothing active, the oldest queued card is shown, which need not be this one.
        if (!_isActive) ShowNextQueued(nowS);

    }



    private void InsertQueued(int id)

    {

        if (_queue.Contains(id)) return;



        var list = _queue.ToList();

        var at = list.FindIndex(x => x > id);

        // Sorted insert example: queue [3, 7, 9] plus 8 gives [3, 7, 8, 9]. An id already queued
        // is ignored above.
        list.Insert(at < 0 ? list.Count : at, id);

        Queue = list.ToArray();

    }



    /// <summary>Shows the oldest queued card, the current one moving into history.</summary>

    private void ShowNextQueued(double nowS)

    {

        if (_queue.Count == 0) return;



        var id = _queue[0];

        Queue = _queue.Skip(1).ToArray();



        // An id with no record is still removed from the queue, and the surface stays as it was.
        if (!_known.TryGetValue(id, out var c)) return;



        PushHistory();

        SwitchTo(c, nowS);

    }



    private void PushHistory()

    {

        if (_cardId is not int id || _card is not { } c) return;



        _known[id] = c;

        // Removing before adding keeps each id once in history, with the most recent last.
        _history.Remove(id);

        _history.Add(id);

        TrimHistory();

    }



    private void TrimHistory()

    {

        if (_history.Count <= HistoryLimit) return;



        // The oldest ids are cut and retired. Example: 22 entries cut the first 2.
        var cut = _history.Count - HistoryLimit;

        foreach (var id in _history.Take(cut)) _retired.Add(id);

        _history.RemoveRange(0, cut);

    }



    public void NextAnswer(double nowS)

    {

        if (_queue.Count == 0) return;

        ShowNextQueued(nowS);

        RefreshQueueState();

        ReportReading();

    }



    public void PreviousAnswer(double nowS)

    {

        // When the last history id has no record, nothing changes and the history stays as it was.
        if (_history.Count == 0 || !_known.TryGetValue(_history[^1], out var c)) return;



        var previousId = _history[^1];

        _history.RemoveAt(_history.Count - 1);



        if (_cardId is int shownId && _card is { } shown)

        {

            _known[shownId] = shown;

            // The card being left goes back into the queue in id order, so NextAnswer returns to
            // it.
            InsertQueued(shownId);

        }



        SwitchTo(c, nowS);

        // Bridges are restored after SwitchTo, because the switch clears the bridge state and
        // rebuilds the phrases the splice points into.
        RestoreBridges(previousId, nowS);

        RefreshQueueState();

        ReportReading();

    }



    private static string ChipText(int count, string question, QuestionLexicon? lexicon)

    {

        // The chip names the card by its original question.

        var q = FollowUpResolver.OriginalQuestion(question);

        if (lexicon is { Spaced: false })

        {

            // Same rule as PhraseChunker.Chunk: a chip names its preview by graphemes,

            // never text.ToCharArray() — one emoji is two UTF-16 units and would tear.

            var bare = Graphemes.Of(q.Trim('\u0020', '\t'));

            // Unspaced scripts preview 12 graphemes. Spaced ones preview 5 words below. Either
            // adds an ellipsis when more remains.
            return $"Next · {count}  {string.Concat(bare.Take(12))}{(bare.Length > 12 ? "\u2026" : "")}";

        }

        var words = TeleprompterText.Words(q);

        return $"Next · {count}  {string.Join(' ', words.Take(5))}{(words.Length > 5 ? "…" : "")}";

    }



    // ----- The grace window: after the last phrase ------------------------------



    private void StartGrace(double nowS)

    {

        CancelGrace();

        _graceUntil = nowS + GraceS;

        var token = _graceToken;

        // Expiry runs on the captured synchronization context when there is one.
        var context = System.Threading.SynchronizationContext.Current;

        // The timer fires 50 ms after GraceS. ExpireGrace rejects any call made before
        // _graceUntil, so the margin lets the clock read at expiry have passed it.
        _graceTimer = _time.CreateTimer(
            _ =>
            {
                // The token was captured when the timer was armed. CancelGrace bumps _graceToken,
                // so a callback from a cancelled or replaced grace window sees a mismatch and does
                // nothing.
                if (context is null) { if (token == _graceToken) ExpireGrace(_clock()); }
                else context.Post(_ =>
                {
                    // Posted expiry runs later on the captured context, so the token is checked
                    // there rather than when the timer fires.
                    if (token == _graceToken) ExpireGrace(_clock());
                }, null);
            },
            null, TimeSpan.FromSeconds(GraceS + 0.05), Timeout.InfiniteTimeSpan);

    }



    private void CancelGrace()

    {

        _graceUntil = null;

        _graceToken++;

        _graceTimer?.Dispose(); _graceTimer = null;

    }



    /// <summary>Ends the grace window once its time has come.</summary>

    public void ExpireGrace(double nowS)

    {

        if (_graceUntil is not double until || nowS < until) return;



        CancelGrace();

        RefreshQueueState();

    }



    /// <summary>A re-fire of the question being read, no longer than it, is noise once

    /// reading has started — unless the card has been read to its end.</summary>

    private bool SuppressesRefire(AnswerCard c, AnswerCard live)

    {

        // Suppression applies only to an active card whose reading has started, by speech or by
        // hand. A hotkey card is never suppressed.
        if (!_isActive || (!_follower.HasStarted && !_movedManually) || c.Kind == TriggerKind.Hotkey) return false;

        // Every phrase already read and nothing more coming: the refire is a new turn.
        if (_index >= _phrases.Count - 1 && Completed(live)) return false;

        // The same overlap tier as the extension arm, on both cards.
        if (!QuestionOverlap.Extends(c.Question, live.Question, _lexicon)) return false;

        return TeleprompterText.MatchTokens(c.Question, _lexicon).Length <= TeleprompterText.MatchTokens(live.Question,             _lexicon).Length;

    }



    // ----- Bridge: walking the reading through a chain of cards -----------------



    /// <summary>Files the bridges of the card leaving the surface and retires the other

    /// cards on its chain.</summary>

    private void LeaveChain()

    {

        if (_cardId is not int id) return;



        // The filed chain is always the log of what this holder actually bridged.

        if (_bridgeLog.Count > 0)

            _bridgesOf[id] = _bridgeLog;

        // Every other card on the chain is retired, so late updates to those cards cannot re-offer
        // them.
        foreach (var other in _chainIds)

            if (other != id) _retired.Add(other);

    }



    // A card restored from history gets back the bridges it had.

    private void RestoreBridges(int id, double nowS)

    {

        if (!_bridgesOf.TryGetValue(id, out var links)) return;



        // The loop walks a copy of the filed chain while StartBridge appends each link to the new
        // log.
        foreach (var link in links.ToArray())

            StartBridge(link, nowS, announce: false);



        // The restored chain is servable again, not retired.

        _retired.ExceptWith(_chainIds);

    }



    private void SwitchTo(AnswerCard c, double nowS)

    {

        LeaveChain();

        // This assigns a new list instead of clearing the old one. The list just filed in
        // _bridgesOf therefore keeps its bridges.
        _bridgeLog = [];

        CancelGrace();

        _card = c;

        CardId = c.Id;

        Phrases = Array.Empty<Phrase>();

        Index = 0;

        CurrentWord = null;

        _spokenThrough = 0;

        _bridgeCard = null;

        _spliceBase = [];

        _chainIds = [c.Id];

        _movedManually = false;

        _follower = NewFollower();

        Paused = false;

        IsActive = true;

        _lastActivity = nowS;

        _phraseShownAt = nowS;

        Rebuild(null, nowS);

        OnEvent?.Invoke(c.Id, "tp_switched");

    }



    // A fresh follower with the model's own settings.

    private SpeechFollower NewFollower() => new()

    {

        MinContentToStart = _minContentToStart,

        Tuning = FollowTuning,

        Language = _language,

    };



    // Filled pauses, counted apart by the fluency meter.
    private static readonly HashSet<string> FillerWords = ["um", "uh", "erm", "hmm"];



    /// <summary>Splices a continuation card onto the shown one a few phrases past the

    /// reading position.</summary>

    private void StartBridge(AnswerCard c, double nowS, bool announce = true)

    {

        // The splice point: the card's own, else three phrases past the reading

        // position — never at or behind it, and clamped to the phrases there are.

        var spliceAt = c.SplicePhrase ?? _index + 3;

        // Example with index 5: no SplicePhrase gives 8, and a SplicePhrase of 4 becomes 6.
        if (_index > spliceAt - 1) spliceAt = _index + 1;

        // With no phrases at all, the clamp gives -1 and then 0, and the splice base below is
        // empty.
        spliceAt = Math.Max(0, Math.Min(spliceAt, _phrases.Count - 1));



        // The base keeps the phrases up to and including the splice phrase. The bridge's phrases
        // follow it.
        _spliceBase = _phrases.Take(spliceAt + 1).ToList();

        _bridgeCard = c;

        _chainIds.Add(c.Id);

        _bridgeLog.Add(c);

        Phrases = _spliceBase.ToArray();

        IsActive = true;

        _lastActivity = nowS;

        RebuildBridge(false, nowS);

        if (announce) OnEvent?.Invoke(c.Id, "tp_bridged");

    }



    /// <summary>Rebuild the bridge tail: the phrases past the splice stay frozen up to the

    /// context after the reading position, then the bridge card\'s advanced answer is

    /// re-chunked after them.</summary>

    private void RebuildBridge(bool prevDone, double nowS)

    {

        if (_bridgeCard is not { } bridge) return;



        var lower = _spliceBase.Count;

        // Phrases past the splice stay frozen up to ContextLines after the reading position, the
        // same rule as Rebuild.
        var upper = Math.Min(_phrases.Count, _index + 1 + _settings.ContextLines);

        var prefix = upper > lower ? _phrases.Skip(lower).Take(upper - lower).ToList() : new List<Phrase>();



        var (advWords, advEnds) = TeleprompterText.DisplayWords(TeleprompterText.SpokenLines(bridge.Advanced), _lexicon);

        // The last phrase counts as the tail of the bridge part only when phrases already exist
        // past the splice base.
        var secondPart = ExtendPart(PhrasePart.Continuation, advWords, advEnds, prefix, _phrases.Count <= lower ? null : _phrases[^1],

            Terminal(bridge.AdvancedStatus), prevDone, CurrentSize(nowS), _language);



        var output = _spliceBase.Concat(secondPart).ToArray();

        SetPhrases(output, nowS);

    }



    /// <summary>The one commit path for the card phrases every rebuild produces: the

    /// follower gets them too, and the reading position follows it.</summary>

    private void SetPhrases(IReadOnlyList<Phrase> output, double nowS)

    {

        Phrases = output;

        _follower.SetPhrases(output);

        // The follower may clamp or move its index for the new phrases. The reading position takes
        // the follower's index and restarts the dwell.
        if (_follower.Index != _index) { Index = _follower.Index; _phraseShownAt = nowS; }

        SyncWord();

    }



    // ----- Speech flagging -------------------------------------------------------



    /// <summary>What is being read and how far, for Ask\'s question to carry: the words

    /// up to a few phrases past the reading position, bounded to the last

    /// <see cref="SaidSoFarMaxWords"/>.</summary>

    public ReadingState? ReadingState

    {

        get

        {

            // Nothing is reported before reading has started.

            if (Settings.Display != TeleprompterDisplayMode.Teleprompter || !_isActive || (!_follower.HasStarted && !_movedManually) || LiveCard is not { } card || _phrases.Count == 0)

                return null;



            var last = _phrases.Count - 1;

            if (_index >= last && Completed(card)) return null;



            // The reported position runs three phrases ahead, capped at the last one. Example:
            // index 2 of 10 phrases gives 5.
            var position = Math.Min(_index + 3, last);

            var bounded = new List<string>();

            for (var i = position; i >= 0; i--)

            {

                // Whole phrases are collected backwards until at least SaidSoFarMaxWords words are
                // held. The return trims the oldest words to the limit.
                bounded.InsertRange(0, _phrases[i].Words);

                if (bounded.Count >= SaidSoFarMaxWords) break;

            }



            return new ReadingState(card.Id, card.Question, TeleprompterText.JoinWords(bounded.Skip(Math.Max(0, bounded.Count - SaidSoFarMaxWords))), position);
        }

    }



    private void ReportReading()

    {

        var reading = ReadingState;

        if (reading == _reported) return;

        _reported = reading;

        OnReading?.Invoke(reading);

    }



    private PhraseSize CurrentSize(double nowS) => Settings.Size switch

    {

        TeleprompterSize.Short => PhraseSize.Short,

        TeleprompterSize.Long => PhraseSize.Long,

        // Auto: the measured baseline, falling back to the normal threshold until

        // enough speech has been heard to say how long anyone has been reading for.

        TeleprompterSize.Auto => Fluency.Size(nowS),

        _ => PhraseSize.Normal,

    };



    /// <summary>Rebuild the card, keeping the phrases already spoken verbatim.</summary>

    private void Rebuild(AnswerCard? prev, double nowS)

    {

        if (_card is not { } c) return;



        var size = CurrentSize(nowS);

        // Phrases up to ContextLines past the reading position are frozen, so visible text never
        // reflows. Example: index 4 with ContextLines 2 freezes the first 7 phrases.
        var lower = Math.Min(_phrases.Count, _index + 1 + _settings.ContextLines);



        // An advanced answer rewritten rather than grown is re-chunked from its first

        // phrase onward, never behind the reading.

        if (prev?.Advanced is { Length: > 0 } prevAdvanced && !c.Advanced.StartsWith(prevAdvanced, StringComparison.Ordinal))

        {

            var cont = FirstIndex(_phrases, PhrasePart.Continuation);

            // The freeze boundary moves back to the first continuation phrase, but never to or
            // before the reading position. Example: continuation starts at 3 and index is 5, so
            // the boundary becomes 6.
            if (cont >= 0) lower = Math.Min(lower, Math.Max(cont, _index + 1));

        }



        var frozen = _phrases.Take(lower).ToList();

        var (expWords, expEnds) = TeleprompterText.DisplayWords(c.Express, _lexicon);

        var expDone = Terminal(c.ExpressStatus);

        var (advWords, advEnds) = TeleprompterText.DisplayWords(TeleprompterText.SpokenLines(c.Advanced), _lexicon);

        var advDone = Terminal(c.AdvancedStatus);



        var old = _phrases;

        List<Phrase> Build(PhrasePart part, IReadOnlyList<string> words, IReadOnlySet<int> ends, bool done, bool prevDone) =>

            ExtendPart(part, words, ends, frozen.Where(p => p.Part == part).ToList(), old.LastOrDefault(p => p.Part == part),

                done, prevDone, size, _language);



        var output = Build(PhrasePart.Summary, expWords, expEnds, expDone, prev is not null && Terminal(prev.ExpressStatus));

        // The continuation is chunked only after the express phase is terminal, so lead phrases
        // always come first.
        if (expDone && advWords.Count > 0)

            output.AddRange(Build(PhrasePart.Continuation, advWords, advEnds, advDone, prev is not null && Terminal(prev.AdvancedStatus)));



        // Same commit path as the bridge.

        SetPhrases(output, nowS);

    }



    private static int FirstIndex(IReadOnlyList<Phrase> phrases, PhrasePart part)

    {

        for (var i = 0; i < phrases.Count; i++)

            if (phrases[i].Part == part) return i;

        return -1;

    }



    /// <summary>A part is the frozen phrases it keeps, then its words re-chunked past

    /// wherever the last frozen one ended — that last one is re-chunked too while its

    /// part is still growing.</summary>

    private static List<Phrase> ExtendPart(PhrasePart part, IReadOnlyList<string> words, IReadOnlySet<int> lineEnds, List<Phrase> frozen,

        Phrase? lastOfPart, bool done, bool prevDone, PhraseSize size, string? language)

    {

        var lower = new List<Phrase>(frozen);

        var firstWord = 0;

        if (frozen.Count > 0)

        {

            var last = frozen[^1];

            // The last frozen phrase is still the tail of its part, and the part has not finished.
            // It is dropped and re-chunked from its own first word, so new words can join it.
            // Otherwise chunking starts right after it.
            if (!prevDone && last.Equals(lastOfPart))

            {

                lower.RemoveAt(lower.Count - 1);

                firstWord = last.FirstWord;

            }

            else

                firstWord = last.FirstWord + last.Words.Count;

        }

        lower.AddRange(language is null
            ? PhraseChunker.Chunk(words, firstWord, part, size, done, lineEnds)
            : PhraseChunker.Chunk(words, firstWord, part, size, done, lineEnds, language));

        return lower;

    }



    /// <summary>Publish the model window.</summary>

    private void PublishWindow()

    {

        // One phrase of context beyond ContextLines on each side of the reading position.

        var context = _settings.ContextLines + 1;

        // Example: ContextLines 2 with index 5 of 20 phrases shows phrases 2 through 8.
        var readingIndex = Math.Min(_index, Math.Max(_phrases.Count - 1, 0));

        var min = Math.Max(0, readingIndex - context);

        Window = _phrases.Count == 0 ? TeleprompterWindow.Empty : new TeleprompterWindow(

            min, _phrases.Skip(min).Take(Math.Min(_phrases.Count, readingIndex + context + 1) - min).ToArray(), readingIndex);

        // A window refresh follows every index move, grade, and rebuild — the secondary

        // line derives here so those paths cannot drift apart (the model holds no

        // presenter reference to notify with).
        RefreshTranslation();
    }



    /// <summary>The secondary translation line: the source card\'s translation, clipped at

    /// the share of its part read so far (bridge: its card, else the shown card).</summary>

    private void RefreshTranslation()

    {

        if (_card is not { } shown || _phrases.Count == 0)

        {

            Translation.Set(null);

            return;

        }



        // Grade at the absolute reading position: Window.Index is window-relative.

        var readingIndex = Math.Min(_index, _phrases.Count - 1);

        // The reading counts as inside the bridge only once the index is past the splice base.
        // Until then the shown card's translation applies.
        var inBridge = _bridgeCard is not null && readingIndex >= _spliceBase.Count;

        var source = inBridge ? (_bridgeCard ?? shown) : shown;

        if (source.ExpressTranslation.Length == 0 && source.AdvancedTranslation.Length == 0 && !source.TranslationTruncated)

        {

            Translation.Set(null);

            return;

        }



        // Outside a bridge, the shown card covers the phrases before the splice base (all of them
        // when there is no bridge). Inside a bridge, the bridge card covers the rest.
        var (from, to) = inBridge ? (_spliceBase.Count, _phrases.Count) : (0, _bridgeCard is null ? _phrases.Count : _spliceBase.Count);

        var progress = ReadingProgress(_phrases, from, to, readingIndex);

        Translation.Set(TeleprompterTranslation.Make(source, _phrases[readingIndex].Part, progress));

    }



    /// <summary>Fraction of the phrase`s part already read, from its own phrases` word numbering.</summary>

    internal static double ReadingProgress(IReadOnlyList<Phrase> phrases, int from, int to, int i)

    {

        if (i < from || i >= to) return 0;

        Phrase? partLast = null;

        for (var k = to - 1; k >= from; k--)

            if (phrases[k].Part == phrases[i].Part) { partLast = phrases[k]; break; }

        if (partLast is null) return 0;

        var total = partLast.FirstWord + partLast.Words.Count;

        if (total <= 0) return 0;

        // Example: the part's last phrase starts at word 40 and has 10 words, so the total is 50.
        // A phrase starting at word 20 gives 0.4.
        return Math.Min(1.0, Math.Max(0.0, (double)phrases[i].FirstWord / total));

    }



    // ----- Speech ----------------------------------------------------------------



    public void Spoken(Utterance u, double nowS)

    {

        // Only the mic's own speech is followed.
        if (u.Key.Source != SourceId.You) return;



        // Finals are only final: fluency counts every word spoken exactly once, and a

        // partial is still being rewritten underneath us — counting it would double the

        // words when its final arrives.

        if (!u.IsFinal && _fluencyCounted.Contains(u.Key)) return;

        // Add returns false for a repeated final, so a final is counted once. Any partial that
        // arrives after its final is dropped above, even for following.
        if (u.IsFinal && _fluencyCounted.Add(u.Key))

        {

            var said = u.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            var fillers = said.Count(w => FillerWords.Contains(PhraseChunker.Bare(w)));

            // The segment's own span times the words, at least 150 ms a word; without

            // one, 400 ms a word.

            var silenceMs = (u.EndMs ?? 0) - (u.StartMs ?? 0);

            // Example: 5 words over a 500 ms span are counted as max(500, 750) = 750 ms. The same
            // 5 words without a span count as 2000 ms.
            Fluency.Add(said.Length, silenceMs > 0 ? Math.Max(silenceMs, said.Length * 150) : said.Length * 400, fillers, nowS);

        }



        // Fluency was counted above even while paused, hidden or inactive. Only the following
        // stops here.
        if (!_isActive || !HasMic || _paused || _hidden) return;

        if (Settings.Advance != TeleprompterAdvance.Speech)

        {

            // Outside speech advance, what was heard is noted for the reading state but never
            // moves the position.
            _follower.NoteHeard(u.Key.Id, u.Text, nowS);

            ReportReading();

            return;

        }



        var wasWord = _currentWord;

        var moved = _follower.Hear(u.Key.Id, u.Text, nowS);

        if (moved)

        {

            Index = _follower.Index;

            _phraseShownAt = nowS;

            ReportSpoken(_index);

        }



        SyncWord();

        if (moved || _currentWord != wasWord)

            _lastActivity = nowS;

        ReportReading();

    }



    /// <summary>Timed pace and the end of a card — driven by the coordinator, not a timer

    /// of the model\'s own.</summary>

    public void Tick(double nowS)

    {

        if (_graceUntil is not null)

            ExpireGrace(nowS);

        if (!_isActive || _card is not { } card) return;



        if (_phrases.Count == 0)

        {

            // A card that vanished with nothing produced ends like a finished one, so the

            // surface reverts instead of holding an answer that will never arrive.

            if (IsFailedEmpty(card) && nowS - _lastActivity >= 8)

            {

                // A failed empty card ends after 8 s with no activity and starts no grace window,
                // unlike a card that was read.
                IsActive = false;

                OnEvent?.Invoke(card.Id, "tp_finished");

                ShowNextQueued(nowS);

                RefreshQueueState();

            }

            return;

        }



        if (!_paused && !_hidden)

        {

            if (Settings.Advance == TeleprompterAdvance.Speech && HasMic)

            {

                if (_follower.Tick(nowS))

                {

                    Index = _follower.Index;

                    _phraseShownAt = nowS;

                    _lastActivity = nowS;

                    ReportSpoken(_index);

                }

            }

            else if (Settings.Advance != TeleprompterAdvance.Manual)

            {

                // Until the fluency meter reports a pace, 160 wpm is used.
                var dwell = TimedDwell(_phrases[_index], Fluency.Wpm(nowS) ?? 160);

                // Timed advance stops at the last phrase. It never moves past the end.
                if (nowS - _phraseShownAt >= dwell && _index + 1 < _phrases.Count)

                {

                    _follower.MoveTo(_index + 1);

                    Index = _follower.Index;

                    _phraseShownAt = nowS;

                    _lastActivity = nowS;

                }

            }

            SyncWord();

        }



        // The card ends once its last phrase has been on screen a while and nothing more

        // is coming.

        if (!_paused && !_hidden && LiveCard is { } shown && _index == _phrases.Count - 1 && Terminal(shown.ExpressStatus) && Terminal(shown.AdvancedStatus)

            && nowS - Math.Max(_lastActivity, _phraseShownAt) >= 8)

        {

            // A finished card reports its remaining phrases as spoken.

            if (Settings.Advance == TeleprompterAdvance.Speech && HasMic && _currentWord is not null)

                ReportSpoken(_phrases.Count);

            // Reached only when the live card's last phrase has been under the marker for 8 s
            // since the later of the last activity and the last phrase change, with both phases
            // terminal.
            IsActive = false;

            OnEvent?.Invoke(shown.Id, "tp_finished");

            StartGrace(nowS);

            // Order matters. ShowNextQueued switches cards, and the switch cancels the grace
            // window just started. The grace window only outlives this step when the queue is
            // empty.
            ShowNextQueued(nowS);

            RefreshQueueState();

        }



        ReportReading();

    }



    // ----- Pacing controls --------------------------------------------------------



    public void Next(double nowS) => Move(_index + 1, nowS);



    public void Previous(double nowS) => Move(_index - 1, nowS);



    private void Move(int i, double nowS)

    {

        if (_phrases.Count == 0) return;



        _movedManually = true;

        _follower.MoveTo(i);

        Index = _follower.Index;

        _phraseShownAt = nowS;

        _lastActivity = nowS;

        // A manual move advances _spokenThrough without reporting. Phrases skipped by hand are
        // never reported as spoken.
        _spokenThrough = Math.Max(_spokenThrough, _index);

        SyncWord();

        ReportReading();

    }



    private void ReportSpoken(int end)

    {

        // The end index is exclusive. ReportSpoken(_index) reports the phrases before the one
        // under the marker, and Count reports all of them.
        var last = Math.Min(end, _phrases.Count);

        // Each phrase is reported at most once. A call whose end is not past _spokenThrough
        // reports nothing.
        if (last <= _spokenThrough) return;



        var cb = OnSpokenPhrase;

        if (cb is not null)

            for (var i = _spokenThrough; i < last; i++)

            {

                var text = TeleprompterText.JoinWords(_phrases[i].Words);

                if (text.Length > 0) cb(text);

            }

        _spokenThrough = last;

    }



    private void SyncWord() => CurrentWord = _follower.CurrentWord;



    public void TogglePause(double nowS)

    {

        Paused = !_paused;

        // Resuming restarts both clocks, so time spent paused counts toward neither the dwell nor
        // the 8 s end.
        if (!_paused) { _lastActivity = nowS; _phraseShownAt = nowS; }

    }



    public void ToggleHidden(double nowS)

    {

        Hidden = !_hidden;

        // Showing the panel again restarts both clocks for the same reason as resuming.
        if (!_hidden) { _lastActivity = nowS; _phraseShownAt = nowS; }

    }

}
