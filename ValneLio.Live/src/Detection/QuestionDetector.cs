using ValneLio.Live.Answer;
using ValneLio.Live.Audio;
using ValneLio.Live.Transcript;
using Grapheme = ValneLio.Live.Teleprompter.Graphemes;
using TeleText = ValneLio.Live.Teleprompter.TeleprompterText;

namespace ValneLio.Live.Detection;

/// <summary>
/// Turns the live transcript stream into candidate questions — pure logic over
/// utterances and explicit timestamps, so a recorded session replays deterministically.
///
/// 1. One question, one trigger. The recogniser re-cuts a stretch of speech as one
///    utterance grows; utterances of the same source that follow each other within
///    the merge window are merged into one track, and an open fire is extended or
///    kept rather than fired again.
///
/// 2. Speculation. A partial whose text has stayed unchanged long enough fires a
///    <see cref="TriggerKind.Speculative"/> trigger, which the final promotes when
///    its text agrees and cancels when it differs.
///
/// 3. Fragments. A short connective or follow-up fragment shortly after a question
///    extends that question instead of firing on its own.
///
/// 4. Half-finished questions. With <see cref="DetectorConfig.HoldHalfFinished"/>, a
///    final that ends half-finished is held for a while before it is confirmed.
///
/// 5. Coding requests. Lines that ask for code, and an interviewer's yes to the
///    user's offer to write code, fire coding-only triggers.
/// </summary>
public sealed partial class QuestionDetector
{
    private readonly DetectorConfig _config;
    private readonly QuestionRules _rules;
    private readonly bool _unspaced;
    private readonly int _scale;

    private int _nextId = 1;
    private readonly Dictionary<UtteranceKey, Track> _tracks = [];

    // Per source, the utterance marked latest — for cross-utterance merging.
    private readonly Dictionary<SourceId, UtteranceKey> _latestKey = [];

    private HashSet<int> _pinned = new();
    private Dictionary<int, (ulong AtNs, string Text)> _firedAt = new();
    private List<Recent> _recent = [];
    private readonly List<string> _failedNorms = [];
    private List<FinalLine> _lastFinals = [];
    private HashSet<string>? _questionWords;

    public QuestionDetector(DetectorConfig? config = null, QuestionRules? rules = null)
    {
        _config = config ?? new DetectorConfig();
        _rules = rules ?? new QuestionRules();
        // Whether words join by space at all, and how one unit of _scale is counted
        // (a character rather than a word, for Chinese and Japanese).
        _unspaced = !_rules.Spaced;
        _scale = _rules.UnitScale;
        // Resolved per language; an unknown language gets none.
        _coding = _config.CodingRequests ? CodingRequestRule.ForLanguage(_rules.Lexicon?.Code) : null;
        // A negative threshold is nonsense, so it is refused here rather than discovered mid-session.
        if (new[] {
            _config.StableMs, _config.MergeMs, _config.PromoteStableMs, _config.TailMs,
            _config.TailMaxWords, _config.DedupeSeconds, _config.ReaskAfterMs,
            _config.FragmentExtendMs, _config.FragmentFollowUpMs, _config.SpecMinGapMs,
            _config.SpecLimitMinWords, _config.HoldMs, _config.EarlyConfirmMs,
            _config.SpecCoreUnits, _config.SpecCoreCharsPerUnit, _config.ReaskWithinMs,
        }.Any(v => v < 0))
            throw new ArgumentOutOfRangeException(nameof(config));
    }

    /// <summary>Tracks currently held.</summary>
    public int TrackCount => _tracks.Count;

    /// <summary>
    /// How long a held trigger's hypothesis stayed unchanged before it was promoted —
    /// for the design-point experiments.
    /// </summary>
    public int? HoldMs(int triggerId) => _heldMs.TryGetValue(triggerId, out var b) ? b.Ms : null;

    private readonly Dictionary<int, (int Ms, ulong AtNs)> _heldMs = [];

    /// <summary>Drops every track and all dedupe state.</summary>
    public void Clear()
    {
        // Ids restart at 1, so the pin and fire-time maps must be cleared too, or new fires would
        // inherit stale entries.
        _tracks.Clear();
        _latestKey.Clear();
        _recent.Clear();
        _failedNorms.Clear();
        _questionLog.Clear();
        _heldMs.Clear();
        _lastYouSpeechEndNs = 0;
        _lastQuestion = null;
        _pendingExtends = null;
        _nextId = 1;
        _codingCardAtNs = null;
        _offer = null;
        _lastFinals.Clear();
        _pinned.Clear();
        _firedAt.Clear();
    }

    private ulong? _codingCardAtNs;

    /// <summary>A coding card is live: its text arrived at <paramref name="atNs"/>.</summary>
    public void NoteCodingCard(ulong atNs)
        => _codingCardAtNs = Math.Max(_codingCardAtNs ?? 0UL, atNs);

    /// <summary>Whether a coding card arrived recently enough to still belong to the current question.</summary>
    public bool HasRecentCodingCard(ulong nowNs)
        => _codingCardAtNs is { } a ? nowNs < a || nowNs - a <= CardLingerNs : false;

    /// <summary>The user offered to write code and no answer followed it yet — the confirmation is still on the table.</summary>
    public bool HasPendingOffer(ulong nowNs)
        => _offer is { } o && nowNs >= o.AtNs && nowNs - o.AtNs <= OfferWindowNs;

    // How long a coding card keeps counting as the question asked around it.
    private const ulong CardLingerNs = 900_000_000_000UL; // 15 min

    // How long an offer to write code waits for its confirmation.
    private const ulong OfferWindowNs = 30_000_000_000UL; // 30 s

    /// <summary>The coding intent of a line, or none. Only when coding answers are on.</summary>
    private CodingIntent? CodingIntentOf(string text, ulong now)
        => _coding?.Classify(text, HasRecentCodingCard(now));

    /// <summary>Whether a line is trusted to ask for code at all: the interviewer's always,
    /// the user's only in solo mode.</summary>
    private bool AsksForCode(SourceId source)
        => source == SourceId.Others || _config.SoloSpeaker;

    /// <summary>The user's last offer to write code, waiting for the interviewer's yes.</summary>
    private (ulong AtNs, string Text)? _offer;
    private readonly List<Fired> _questionLog = [];
    private Asked? _lastQuestion;
    private int? _pendingExtends;

    // The most words of a merged utterance carried into the next one's prefix.
    private const int MaxPrefixWords = 60;

    // A track (or hold measurement) untouched this long is dropped.
    private const ulong IdleDropNs = 300_000_000_000UL; // 5 min

    /// <summary>
    /// Converts milliseconds to nanoseconds, clamping negatives to zero. For example, Ms(1500) is
    /// 1_500_000_000.
    /// </summary>
    private static ulong Ms(long value) => (ulong)(Math.Max(value, 0) * 1_000_000);

    private static string Norm(string text) => QuestionRules.Normalize(text);

    private static string[] Words(string text) => text.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    private static int WordCount(string text) => Words(text).Length;

    /// <summary>Words on spaced text, the rules' own units otherwise.</summary>
    private int Units(string text) => _unspaced ? _rules.Units(text) : WordCount(text);

    private string DropUnits(string text, int n) => _rules.DropUnits(text, n);

    /// <summary>
    /// A then later than now is never within the window, which also keeps the subtraction from
    /// underflowing.
    /// </summary>
    private static bool Within(ulong now, ulong then, ulong window)
        => now >= then && now - then <= window;

    /// <summary>Two norms ask the same question when they are equal or one ends on the other.</summary>
    private static bool SameQuestion(string a, string b)
        => a == b || a.EndsWith(" " + b, StringComparison.Ordinal) || b.EndsWith(" " + a, StringComparison.Ordinal);

    /// <summary>
    /// Checked, so running out of ids throws instead of reusing an id already fired.
    /// </summary>
    private int NewId() => checked(_nextId++);

    /// <summary>Drops the user's own offers to write code, and tags the coding intent of every
    /// other fire that may ask for code.</summary>
    private List<DetectorAction> Tagged(List<DetectorAction> actions, ulong now)
    {
        if (_coding is not { } rule) return actions;
        var tagged = new List<DetectorAction>(actions.Count);
        foreach (var action in actions)
        {
            // The user's own offer is not a question to answer. It is dropped and forgotten so it
            // cannot dedupe or serve as a baseline. Hotkey fires are exempt.
            if (action is DetectorAction.Fire { Trigger: var offer }
                && offer.Source == SourceId.You && offer.Kind != TriggerKind.Hotkey && rule.IsOffer(offer.Text))
            {
                ForgetDropped(offer.Id);
                continue;
            }
            // A fire that already carries an intent, and a probe, keep theirs. A hotkey fire is
            // tagged whoever spoke.
            if (action is DetectorAction.Fire { Trigger: var t }
                && t.Coding is null && !t.Probe && (AsksForCode(t.Source) || t.Kind == TriggerKind.Hotkey))
            {
                // A follow-up carries the question it follows in brackets; only its own words count.
                var cut = t.Text.IndexOf(" (follow-up on: ", StringComparison.Ordinal);
                var asked = cut < 0 ? t.Text : t.Text[..cut];
                tagged.Add(new DetectorAction.Fire(t with { Coding = CodingIntentOf(asked, now) }));
                continue;
            }
            tagged.Add(action);
        }
        return tagged;
    }

    private readonly CodingRequestRule? _coding;

    // Only the microphone's speech ends are recorded: a question re-asked after the user
    // answered it is a new ask, not a duplicate.
    private ulong _lastYouSpeechEndNs;

    private void SetLastQuestion(Asked question)
    {
        // Re-setting the same id only refreshes the text and time; it never logs twice.
        if (_lastQuestion?.Id != question.Id)
        {
            // A fire that extended another replaces it in the log.
            if (_pendingExtends is { } target) _questionLog.RemoveAll(q => q.Id == target);
            _pendingExtends = null;
            _questionLog.Add(new Fired(question.Id, question.AtNs, question.Key));
            // The log keeps the six newest fires.
            if (_questionLog.Count > 6) _questionLog.RemoveRange(0, _questionLog.Count - 6);
        }
        _lastQuestion = question;
    }

    /// <summary>Whether more than one other utterance still holds a live question a follow-up
    /// fragment could refer to.</summary>
    private bool FollowUpTargetAmbiguous(UtteranceKey key, ulong now)
    {
        UtteranceKey? target = null;
        // Newest first. The second distinct utterance with a live question makes the follow-up
        // ambiguous.
        foreach (var q in _questionLog.AsEnumerable().Reverse())
        {
            if (q.Key == key || !Within(now, q.AtNs, Ms(_config.FragmentFollowUpMs))
                || !_tracks.TryGetValue(q.Key, out var t) || t.Retired) continue;
            // A question stays live while its track still points at it, or while an unconfirmed
            // track has already settled words from it.
            var live = t.ConfirmedId == q.Id || t.HotkeyId == q.Id || t.KeptId == q.Id || t.ExtendId == q.Id
                || (t.ConfirmedId is null && t.DropWords > 0);
            if (!live) continue;
            if (target is { } other && other != q.Key) return true;
            target = q.Key;
        }
        return false;
    }

    /// <summary>Whether the line under the track's cursor is a question in its own right.</summary>
    private bool IsFinishedQuestion(string text)
        // Worded questions only: a question mark alone is not enough.
        => _rules.EndsAsked(text) && _rules.IsWordedQuestion(text);

    /// <summary>
    /// A track's effective text reads as a finished question: a candidate that ends
    /// asked, is worded as a question and does not end half-finished. Outside English
    /// a merged prefix is left out of the judgement.
    /// </summary>
    private bool ReadsFinished(Track t)
    {
        // Outside English the merged prefix is left out, so a question from the prefix cannot make
        // the body read finished.
        var whole = !_rules.IsEnglish && t.Prefix.Length > 0 ? t.Body : t.Effective;
        return IsCandidate(t) && IsFinishedQuestion(whole) && !_rules.EndsHalfFinishedInLanguage(whole);
    }

    /// <summary>Whether the words after a kept question carry content of their own, not courtesy or backchannel.</summary>
    private bool AddsContent(string rest)
        => _rules.IsEnglish
            ? QuestionRelations.TopicTokens(TeleText.MatchTokens(rest))
                .Any(t => !Courtesy.Contains(t) && !QuestionRelations.Backchannel.Contains(t))
            : TopicUnits(rest) >= 2 * _scale;

    private static readonly HashSet<string> Courtesy = new()
    {
        "thanks", "thank", "cheers", "guys", "everyone", "folks", "great", "cool", "awesome",
        "perfect", "nice", "sure", "anyway", "anyways", "hmm", "um", "uh", "hi", "hey",
    };

    // ── Repeated-question dedupe ─────────────────────────────────────────────

    /// <summary>
    /// Whether a question was fired recently: a refused question may come back once,
    /// and a repeat from another utterance is a re-ask once it is old enough or the
    /// user has answered since.
    /// </summary>
    private Dedupe CheckDedupe(string norm, UtteranceKey key, ulong startNs, ulong now)
    {
        // A refused wording is consumed on its first match, so it can return only once.
        var failed = _failedNorms.FindIndex(n => SameQuestion(n, norm));
        if (failed >= 0)
        {
            _failedNorms.RemoveAt(failed);
            return Dedupe.Reask;
        }
        var window = (ulong)_config.DedupeSeconds * Time.Second;
        // The newest matching fire inside the dedupe window. The now >= AtNs guard keeps a future
        // stamp from underflowing.
        var last = _recent.LastOrDefault(r => now >= r.AtNs && now - r.AtNs < window && SameQuestion(r.Norm, norm));
        if (last is null) return Dedupe.None;
        var sameSource = last.Key.Source == key.Source;
        // A repeat from another utterance counts as a re-ask only after ReaskAfterMs, and, across
        // sources, only when its utterance started more than 1 s after the earlier fire.
        var late = now - last.AtNs > Ms(_config.ReaskAfterMs)
            && (sameSource || (startNs > last.AtNs && startNs - last.AtNs > Ms(1000)));
        // The user's speech must have ended after the earlier fire and no later than this
        // utterance's start.
        var answeredSince = sameSource && _lastYouSpeechEndNs > last.AtNs && _lastYouSpeechEndNs <= startNs;
        // A repeat within the same utterance is always a duplicate here; only a remembered
        // refusal, handled above, lets it through.
        return last.Key != key && (late || answeredSince) ? Dedupe.Reask : Dedupe.Duplicate;
    }

    /// <summary>A fire the pipeline dropped as an echo no longer counts as asked.</summary>
    public void ForgetEcho(int triggerId) => ForgetDropped(triggerId);

    public void ForgetDropped(int triggerId)
    {
        _recent.RemoveAll(r => r.Id == triggerId);
        if (_lastQuestion?.Id == triggerId) _lastQuestion = null;
        _questionLog.RemoveAll(q => q.Id == triggerId);
    }

    /// <summary>The model refused the question: its wording may be asked once more instead of
    /// being deduped as already answered.</summary>
    public void ForgetQuestion(int triggerId)
    {
        // Distinct by ordinal comparison, so one trigger adds each wording once.
        _failedNorms.AddRange(_recent.Where(r => r.Id == triggerId).Select(r => r.Norm).Distinct(System.StringComparer.Ordinal));
        _recent.RemoveAll(r => r.Id == triggerId);
        // Self-limit: only the most recent refusals are remembered.
        if (_failedNorms.Count > 20) _failedNorms.RemoveRange(0, _failedNorms.Count - 20);
    }

    private void Remember(Trigger trigger, string norm)
    {
        _recent.Add(new Recent(norm, trigger.FiredAtNs, trigger.Key, trigger.Id));
        _pendingExtends = trigger.ExtendsTriggerId;
        SetLastQuestion(new Asked(trigger.Id, trigger.Text, trigger.FiredAtNs, trigger.Key));
    }

    // ── Settling ─────────────────────────────────────────────────────────────

    private void Housekeeping(ulong now)
    {
        var window = (ulong)_config.DedupeSeconds * Time.Second;
        // Uses the same window as CheckDedupe, which matches on < window, so expiry and matching
        // never overlap.
        _recent.RemoveAll(r => now >= r.AtNs && now - r.AtNs >= window);

        foreach (var key in _tracks
                     .Where(p => now >= p.Value.LastChangeNs && now - p.Value.LastChangeNs > IdleDropNs)
                     .Select(p => p.Key).ToArray())
        {
            _tracks.Remove(key);
            // The latest-key entry goes only if it still points at the dropped track.
            if (_latestKey.GetValueOrDefault(key.Source) == key) _latestKey.Remove(key.Source);
        }
        foreach (var id in _heldMs
                     .Where(p => now >= p.Value.AtNs && now - p.Value.AtNs > IdleDropNs)
                     .Select(p => p.Key).ToArray())
            _heldMs.Remove(id);
    }

    /// <summary>Feeds one utterance (partial or final) through the detector.</summary>
    public IReadOnlyList<DetectorAction> OnUtterance(Utterance utterance, ulong nowNs)
    {
        // Tagged runs before OfferStep, which relies on the Coding tags it sets. NoteFired runs
        // last so it sees final texts and pins.
        var actions = Tagged(UtteranceActions(utterance, nowNs), nowNs);
        return NoteFired(_coding is not null && utterance.IsFinal ? OfferStep(utterance, actions, nowNs) : actions);
    }

    private List<DetectorAction> UtteranceActions(Utterance utterance, ulong nowNs)
    {
        Housekeeping(nowNs);
        var actions = new List<DetectorAction>();
        var key = utterance.Key;
        var prefix = "";
        ulong? tailAtNs = null;
        int? replace = null;
        (int Id, string? Norm)? extend = null;
        ulong? startNs = null;

        // A retired track has merged into a newer one. Its own later updates never fire again and
        // only refresh the text it lent.
        if (_tracks.TryGetValue(key, out var retired) && retired.Retired)
        {
            // A late final of an utterance merged into a newer track refreshes the prefix it lent.
            if (utterance.IsFinal && retired.MergedInto is { } into
                && _tracks.TryGetValue(into, out var host) && !host.Retired
                && retired.Text.Length > 0 && utterance.Text != retired.Text
                && utterance.Text.StartsWith(retired.Text, StringComparison.Ordinal))
            {
                // The host prefix either is the lent text or ends with it after a space; only that
                // tail is rewritten. For example, a prefix "so tell me" with lent text "tell me"
                // and a final "tell me more" becomes "so tell me more". Any other prefix has been
                // cut since, and is left alone.
                if (host.Prefix == retired.Text) host.Prefix = utterance.Text;
                else if (host.Prefix.EndsWith(" " + retired.Text, StringComparison.Ordinal))
                    host.Prefix = host.Prefix[..^retired.Text.Length] + utterance.Text;
                else return actions;
                retired.Text = utterance.Text;
            }
            return actions;
        }

        // A new utterance right after the previous one of the same source continues its turn.
        if (_latestKey.TryGetValue(key.Source, out var latest) && latest != key && key.Id > latest.Id
            && !_tracks.ContainsKey(key) && _tracks.TryGetValue(latest, out var prev) && !prev.Retired)
        {
            var lastNs = Math.Max(prev.LastChangeNs, prev.ConfirmedAtNs.GetValueOrDefault());
            var asked = _rules.EndsAsked(prev.Effective);
            // A follow-up-owned track never merges. An asked line only continues when the new
            // utterance opens on a connective.
            var continues = !prev.FollowUpOwned && (!asked || _rules.StartsWithConnective(utterance.Text));
            // With word timings on both sides, the audio gap between the previous last word and
            // this start must be within MergeMs, and the wall clock gets one extra second of
            // slack. Without timings only the wall clock counts. For example, with MergeMs 800, a
            // last word ending at 12000 ms and a start at 12500 ms are close.
            var close = prev.LastWordEndMs is { } endMs && utterance.StartMs is { } startMs && startMs >= endMs
                ? (long)startMs - endMs <= _config.MergeMs && Within(nowNs, lastNs, Ms(_config.MergeMs + 1000L))
                : Within(nowNs, lastNs, Ms(_config.MergeMs));
            if (continues && close)
            {
                // A short new utterance shortly after a confirmed question is treated as a decoder
                // tail: counted from the confirm time, within TailMs and at most TailMaxWords ×
                // _scale units.
                if (prev.ConfirmedId is { } confirmed && prev.ConfirmedAtNs is { } confirmedAt
                    && Within(nowNs, confirmedAt, Ms(_config.TailMs))
                    && Units(utterance.Text) <= _config.TailMaxWords * _scale)
                {
                    // A short decoder tail right after a confirmed question refires it whole.
                    replace = confirmed;
                    actions.Add(new DetectorAction.Cancel(confirmed, DetectorCancelReason.DecoderTail));
                    // The original confirm time is kept so the tail window still counts from the
                    // first fire.
                    tailAtNs = confirmedAt;
                }
                else if ((prev.ConfirmedId ?? prev.ExtendId ?? prev.SpeculativeId) is { } open)
                {
                    // An extension already in progress carries on with its own norm.
                    if (open == prev.ExtendId)
                        extend = (open, prev.ExtendNorm);
                    else if (open == prev.ConfirmedId && prev.KeptId is null && Extendable(open, prev))
                        extend = (open, prev.AskedNorm ?? prev.ConfirmedNorm);
                    else
                    {
                        replace = open;
                        actions.Add(new DetectorAction.Cancel(open, DetectorCancelReason.TurnResumed));
                    }
                }
                // The new track inherits the turn's start, so dedupe timing measures from the
                // beginning of the whole turn.
                startNs = prev.StartNs;
                prev.SpeculativeId = null;
                prev.SpeculativeNorm = null;
                prev.ConfirmedId = null;
                prev.ExtendId = null;
                prev.ExtendNorm = null;
                prev.AskedNorm = null;
                // Every open id now belongs to the new track, whether as replace or extend.
                // Clearing them here keeps the retired track from acting on them.
                prev.Retired = true;
                prev.MergedInto = key;
                // Carrying at most MaxPrefixWords (60) words, or 60 × _scale units on unspaced
                // text, stops a long turn from growing the prefix without bound.
                if (_unspaced)
                {
                    var cap = MaxPrefixWords * _scale;
                    prefix = Units(prev.Effective) > cap ? _rules.SuffixUnits(prev.Effective, cap) : prev.Effective;
                }
                else
                {
                    prefix = WordCount(prev.Effective) > MaxPrefixWords
                        ? string.Join(' ', Words(prev.Effective).TakeLast(MaxPrefixWords))
                        : prev.Effective;
                    // A finished line joins as a sentence of its own.
                    if (!_rules.IsEnglish && prev.IsFinal && prefix.Length > 0
                        && !QuestionLexicon.Terminators.Contains(Grapheme.Of(prefix)[^1]))
                        prefix += ".";
                }
            }
        }

        // The latest key only moves forward, so an older utterance arriving late never takes over
        // merging.
        if (!_latestKey.TryGetValue(key.Source, out var newest) || newest.Id <= key.Id)
            _latestKey[key.Source] = key;
        var known = _tracks.TryGetValue(key, out var existing);
        // The carried prefix only seeds a new track; an existing track keeps its own.
        var track = existing ?? new Track
        {
            Prefix = prefix, LastChangeNs = nowNs, StartNs = startNs ?? nowNs, Unspaced = _unspaced,
        };
        _tracks[key] = track;
        if (replace is not null) track.PendingReplace = replace;
        if (extend is { } x)
        {
            track.ExtendId = x.Id;
            track.ExtendNorm = x.Norm;
        }
        var wasFinal = track.IsFinal;
        var before = known ? Norm(track.Effective) : "";
        var previousText = track.Text;
        if (tailAtNs is { } tailAt)
        {
            track.TailHold = true;
            track.ConfirmedAtNs = tailAt;
        }
        var previousEffective = track.Effective;
        track.Text = utterance.Text;

        // A second final that only adds a short tail to the just-confirmed question keeps its trigger.
        if (tailAtNs is null && wasFinal && utterance.IsFinal && track.HotkeyId is null
            && track.ConfirmedId is not null && track.FragmentBase is null
            && track.ConfirmedNorm is { } confirmedNorm && track.ConfirmedAtNs is { } confirmedAtNs
            && Within(nowNs, confirmedAtNs, Ms(_config.MergeMs)))
        {
            var grown = Norm(track.Effective);
            // On spaced text the match needs a word boundary. On unspaced text it needs strict
            // growth.
            if ((_unspaced
                    ? grown.StartsWith(confirmedNorm, StringComparison.Ordinal) && grown != confirmedNorm
                    : grown.StartsWith(confirmedNorm + " ", StringComparison.Ordinal))
                && Units(grown) - Units(confirmedNorm) <= _config.TailMaxWords * _scale)
            {
                track.ConfirmedNorm = grown;
                return actions;
            }
        }

        if (tailAtNs is not null)
            actions.AddRange(RefireTail(track, key, nowNs));
        else if (Norm(track.Effective) != before)
        {
            if (track.HotkeyId is null && track.ConfirmedId is { } fired && track.KeptId is null)
            {
                var rest = _unspaced
                    ? DropUnits(utterance.Text, Units(previousText))
                    : string.Join(' ', TeleText.Words(utterance.Text).Skip(WordCount(previousText)));
                // After a tail refire the track is still held, so another short partial inside the
                // tail window is one more decoder tail and refires again.
                if (!utterance.IsFinal && track.TailHold && track.ConfirmedAtNs is { } heldAt
                    && Within(nowNs, heldAt, Ms(_config.TailMs))
                    && Units(track.Text) <= _config.TailMaxWords * _scale)
                {
                    track.PendingReplace = fired;
                    actions.Add(new DetectorAction.Cancel(fired, DetectorCancelReason.DecoderTail));
                    actions.AddRange(RefireTail(track, key, nowNs));
                }
                else if (Within(nowNs, track.LastChangeNs, Ms(_config.MergeMs)) && rest.Length > 0
                    && IsFinishedQuestion(previousEffective) && !_rules.StartsWithConnective(rest))
                {
                    // A finished question followed by new words: keep it until the rest settles.
                    track.KeptId = fired;
                    // Counted over the previous Effective, prefix included, which is why
                    // SettleKept later subtracts the prefix units.
                    track.KeptWords = Units(previousEffective);
                }
                else if (!utterance.IsFinal && Within(nowNs, track.LastChangeNs, Ms(_config.MergeMs)))
                {
                    if (Extendable(fired, track))
                    {
                        track.ExtendId = fired;
                        track.ExtendNorm = track.AskedNorm ?? track.ConfirmedNorm;
                    }
                    else
                    {
                        track.PendingReplace = fired;
                        actions.Add(new DetectorAction.Cancel(fired, DetectorCancelReason.TurnResumed));
                    }
                    // The track must be confirmed again. The old fire either rides along as
                    // ExtendId or is replaced through PendingReplace.
                    ResetConfirmed(track);
                    track.AskedNorm = null;
                    track.TailHold = false;
                }
                else if (!utterance.IsFinal)
                {
                    // The speaker moved on after a pause: the fired question stands, new words start fresh.
                    actions.AddRange(SettleOwed(track, fired, previousEffective, nowNs));
                    // Assigned rather than added, because previousText still holds the words
                    // dropped earlier.
                    track.DropWords = Units(previousText);
                    track.Prefix = "";
                    ResetConfirmed(track);
                    track.TailHold = false;
                }
            }
            if (track.KeptId is not null)
                actions.AddRange(SettleKept(track, utterance.IsFinal, nowNs));
            track.HoldUntilNs = null;
            track.HoldNorm = null;
            track.LastChangeNs = nowNs;
            // An unconfirmed speculation survives a change only if it may be extended, still reads
            // as a question, and its text only grew.
            if (track.SpeculativeId is { } spec && track.ConfirmedNorm is null
                && !(Extendable(spec, track) && IsCandidate(track)
                     && Growth(track.SpeculativeNorm ?? "", Norm(track.Effective)) != QuestionGrowth.Changed))
            {
                actions.Add(new DetectorAction.Cancel(spec, DetectorCancelReason.TextChanged));
                track.SpeculativeId = null;
                track.SpeculativeNorm = null;
            }
            // A hotkey, kept or confirmed fire owns the track, so no seal is attempted.
            if (track.ConfirmedId is null && track.KeptId is null && track.HotkeyId is null && _config.AutoEnabled)
                actions.AddRange(SealUnconfirmed(track, key, nowNs));
        }
        // Set after the checks above, which compare against the previous finality, and before
        // Confirm, which reads it.
        track.IsFinal = utterance.IsFinal;
        if (utterance.EndMs is { } end) track.LastWordEndMs = end;
        if (utterance.IsFinal) actions.AddRange(Confirm(key, nowNs));
        return actions;
    }

    private static void ResetConfirmed(Track track)
    {
        track.ConfirmedId = null;
        track.ConfirmedNorm = null;
        track.ConfirmedAtNs = null;
    }

    /// <summary>Refires the track's whole text after a decoder tail cancelled its fire.</summary>
    private List<DetectorAction> RefireTail(Track track, UtteranceKey key, ulong now)
    {
        var text = track.Effective;
        // The whole merged text fires again and replaces the cancelled fire.
        var trigger = new Trigger(NewId(), key, text, key.Source, TriggerKind.Confirmed, now, true)
        { Spoken = track.Body, Replaces = track.PendingReplace };
        track.PendingReplace = null;
        track.ConfirmedId = trigger.Id;
        track.ConfirmedNorm = Norm(text);
        track.SpeculativeId = null;
        track.SpeculativeNorm = null;
        track.LastChangeNs = now;
        Remember(trigger, Norm(text));
        return [new DetectorAction.Fire(trigger)];
    }

    /// <summary>Settles a kept question once the words after it show where the speaker went:
    /// a connective continues it, a short remark with content extends it, anything else
    /// leaves it standing and starts the track afresh.</summary>
    private List<DetectorAction> SettleKept(Track track, bool final, ulong now)
    {
        if (track.KeptId is not { } kept) return [];

        List<DetectorAction> ExtendKept()
        {
            track.ExtendId = kept;
            track.ExtendNorm = track.AskedNorm ?? track.ConfirmedNorm;
            track.AskedNorm = null;
            track.KeptId = null;
            track.KeptWords = 0;
            ResetConfirmed(track);
            return [];
        }

        var rest = _unspaced
            ? DropUnits(track.Effective, track.KeptWords)
            : string.Join(' ', Words(track.Effective).Skip(track.KeptWords));
        if (_rules.StartsWithConnective(rest))
        {
            if (Extendable(kept, track)) return ExtendKept();
            track.KeptId = null;
            track.KeptWords = 0;
            track.PendingReplace = kept;
            ResetConfirmed(track);
            return [new DetectorAction.Cancel(kept, DetectorCancelReason.TurnResumed)];
        }
        var units = Units(rest);
        // A partial with a short, non-question rest waits for more words.
        if (!final && units < 6 * _scale && !_rules.IsCandidate(rest)) return [];
        // A short final rest that adds content grows the kept question; courtesy such as "thanks"
        // does not.
        if (final && units < 6 * _scale && !_rules.IsCandidate(rest) && Extendable(kept, track) && AddsContent(rest))
            return ExtendKept();
        // The kept question stands. Its deferred extension, if it grew, is applied to its own
        // words only.
        var actions = SettleOwed(track, kept, PrefixUnits(track.Effective, track.KeptWords), now);
        // KeptWords was counted over Effective, prefix included, while DropWords indexes Text. The
        // prefix's units are therefore taken off first. For example, a 3-unit prefix with 8 kept
        // units adds 5 to DropWords.
        track.DropWords += Math.Max(0, track.KeptWords - Units(track.Prefix));
        track.Prefix = "";
        track.KeptId = null;
        track.KeptWords = 0;
        ResetConfirmed(track);
        return actions;
    }

    /// <summary>A finished question inside a still-growing utterance, followed by enough
    /// other words, is sealed: it fires (or its open fire is promoted) and the track
    /// continues after it.</summary>
    private List<DetectorAction> SealUnconfirmed(Track track, UtteranceKey key, ulong now)
    {
        var sentences = _rules.SentencesOf(track.Effective);
        // The last sentence is never sealed, because it may still be growing. The scan runs from
        // the end, and the first finished question it meets decides the result: an unsuitable rest
        // returns with nothing and does not look further back.
        for (var i = sentences.Count - 2; i >= 0; i--)
        {
            var question = sentences[i].Trim();
            if (!IsFinishedQuestion(question)) continue;
            var rest = string.Concat(sentences.Skip(i + 1));
            // The words after the question must be at least 6 × _scale units, must not be a
            // question themselves, and must not open on a connective. Otherwise the question may
            // still be continuing.
            if (Units(rest) < 6 * _scale || _rules.IsCandidate(rest) || _rules.StartsWithConnective(rest)) return [];

            var actions = new List<DetectorAction>();
            var norm = Norm(question);
            (int Id, QuestionGrowth Growth)? speculated = null;
            if (track.SpeculativeId is { } spec)
            {
                var growth = track.SpeculativeNorm is { } specNorm ? Growth(specNorm, norm) : QuestionGrowth.Changed;
                if (Extendable(spec, track) && growth != QuestionGrowth.Changed) speculated = (spec, growth);
                else actions.Add(new DetectorAction.Cancel(spec, DetectorCancelReason.Sealed));
                track.SpeculativeId = null;
                track.SpeculativeNorm = null;
            }
            (int Id, QuestionGrowth Growth)? extended = null;
            if (track.ExtendId is { } ext)
            {
                var growth = track.ExtendNorm is { } extNorm ? Growth(extNorm, norm) : QuestionGrowth.Changed;
                if (growth != QuestionGrowth.Changed) extended = (ext, growth);
                else
                {
                    actions.Add(new DetectorAction.Cancel(ext, DetectorCancelReason.TurnResumed));
                    track.PendingReplace = ext;
                }
                track.ExtendId = null;
                track.ExtendNorm = null;
            }

            // Both the sealed sentences and the prefix are measured in the same units, so the
            // difference is what Text loses.
            var sealedUnits = Units(string.Concat(sentences.Take(i + 1)));
            var prefixUnits = Units(track.Prefix);
            // The sealed sentences use up the prefix first. For example, with a 4-unit prefix and
            // 10 sealed units the prefix is cleared and DropWords grows by 6. A seal shorter than
            // the prefix only trims the prefix.
            if (sealedUnits >= prefixUnits)
            {
                track.DropWords += sealedUnits - prefixUnits;
                track.Prefix = "";
            }
            else if (_unspaced)
                track.Prefix = DropUnits(track.Prefix, sealedUnits);
            else
                track.Prefix = string.Join(' ', Words(track.Prefix).Skip(sealedUnits));

            // An extension only grows when the text grew. A Fixed or Same result just refreshes
            // dedupe and the last question.
            if (extended is { } e)
            {
                if (e.Growth == QuestionGrowth.Grew) actions.Add(new DetectorAction.Extend(e.Id, question, now));
                _recent.Add(new Recent(norm, now, key, e.Id));
                SetLastQuestion(new Asked(e.Id, question, now, key));
                return actions;
            }
            var echo = EchoReplacement(key, norm, now);
            if (echo is { } echoed) actions.Add(new DetectorAction.Cancel(echoed, DetectorCancelReason.EchoReplaced));
            var dedupe = CheckDedupe(norm, key, track.StartNs, now);
            if (speculated is { } s)
            {
                // A speculation is promoted only when no echo was replaced and the text is not a
                // duplicate. Otherwise it is cancelled and a fresh fire follows.
                if (echo is null && dedupe != Dedupe.Duplicate)
                {
                    actions.Add(new DetectorAction.Promote(s.Id, now));
                    if (s.Growth == QuestionGrowth.Grew) actions.Add(new DetectorAction.Extend(s.Id, question, now));
                    _recent.Add(new Recent(norm, now, key, s.Id));
                    SetLastQuestion(new Asked(s.Id, question, now, key));
                    return actions;
                }
                actions.Add(new DetectorAction.Cancel(s.Id, DetectorCancelReason.Sealed));
            }
            if (dedupe == Dedupe.Duplicate) return actions;
            var trigger = new Trigger(NewId(), key, question, key.Source, TriggerKind.Confirmed, now, true)
            { Spoken = question, Reask = dedupe == Dedupe.Reask, Replaces = echo };
            Remember(trigger, norm);
            actions.Add(new DetectorAction.Fire(trigger));
            return actions;
        }
        return [];
    }

    /// <summary>An interviewer question that the microphone fired within the last 2 s was an
    /// echo: the interviewer's copy replaces it. Returns the echo's trigger id.</summary>
    private int? EchoReplacement(UtteranceKey key, string norm, ulong now)
    {
        // Only an interviewer line can replace an echo, and only when the config enables it.
        if (!_config.EchoReplace || key.Source != SourceId.Others) return null;
        var echo = _recent.LastOrDefault(r =>
            r.Key.Source == SourceId.You && Within(now, r.AtNs, 2_000_000_000UL) && SameQuestion(r.Norm, norm));
        if (echo is null) return null;
        // The echo leaves _recent so the interviewer's copy is not deduped against it.
        _recent.RemoveAll(r => r.Id == echo.Id);
        return echo.Id;
    }

    // ── Confirmation ─────────────────────────────────────────────────────────

    private List<DetectorAction> Confirm(UtteranceKey key, ulong now, bool settle = false)
    {
        if (!_config.AutoEnabled || !_tracks.TryGetValue(key, out var track) || track.Retired) return [];
        // Settling a kept question can move the prefix and clear the confirmation, so it must run
        // before ConfirmTrack reads the track.
        List<DetectorAction> actions = track.KeptId is not null ? SettleKept(track, true, now) : [];
        actions.AddRange(ConfirmTrack(key, track, now, settle));
        return actions;
    }

    private List<DetectorAction> ConfirmTrack(UtteranceKey key, Track track, ulong now, bool settle)
    {
        var text = track.Effective;
        var norm = Norm(text);
        // Extensions apply at once only on a final or a settle tick. Otherwise they are deferred
        // through AskedNorm.
        var extendNow = settle || track.IsFinal;
        // A text already confirmed is skipped, unless a deferred extension is owed and this call
        // is allowed to extend now.
        if (norm == track.ConfirmedNorm && (!extendNow || track.AskedNorm is null)) return [];
        // While a hold on this exact text is still running, nothing confirms.
        if (track.HoldUntilNs is { } holdUntil && now < holdUntil && track.HoldNorm == norm) return [];

        var actions = new List<DetectorAction>();
        if (!IsCandidate(track))
        {
            if (track.ExtendId is { } extended)
            {
                // Not a question on its own: the words belong to the fire they extend.
                track.ExtendId = null;
                track.ExtendNorm = null;
                track.AskedNorm = null;
                track.ConfirmedId = extended;
                track.ConfirmedNorm = norm;
                track.ConfirmedAtNs = now;
                return actions;
            }
            // A coding speculation stays until the final decides it, even though the line is no
            // question.
            var codingSpec = track.SpeculativeId is not null && track.SpeculativeId == track.CodingSpecId;
            if (codingSpec && !track.IsFinal) return actions;
            if (track.SpeculativeId is { } spec && !codingSpec)
            {
                actions.Add(new DetectorAction.Cancel(spec, DetectorCancelReason.NotQuestion));
                track.SpeculativeId = null;
                track.SpeculativeNorm = null;
            }
            var fragment = FragmentTrigger(key, text, now, track);
            // A fire that neither becomes a fragment nor stays a question is withdrawn.
            if (fragment.Count == 0 && track.ConfirmedId is { } confirmed)
            {
                actions.Add(new DetectorAction.Cancel(confirmed, DetectorCancelReason.NotQuestion));
                track.ConfirmedId = null;
                track.AskedNorm = null;
            }
            // Only a final is judged, and only on its body, so a merged prefix cannot make it a
            // maybe-question.
            List<DetectorAction> maybe = fragment.Count == 0 && track.IsFinal && _rules.IsMaybeQuestion(track.Body)
                ? FireMaybe(track, key, text, norm, now)
                : [];
            actions.AddRange(maybe);
            if (fragment.Count == 0 && maybe.Count == 0 && track.IsFinal && AsksForCode(key.Source)
                && _coding is not null && CodingIntentOf(text, now) is { } intent)
            {
                actions.AddRange(FireCoding(track, key, text, norm, intent, now));
            }
            else
            {
                if (codingSpec && track.SpeculativeId is { } codingId)
                {
                    actions.Add(new DetectorAction.Cancel(codingId, DetectorCancelReason.NotQuestion));
                    track.SpeculativeId = null;
                    track.SpeculativeNorm = null;
                    track.CodingSpecId = null;
                }
                // ProbeNorm stops the same text from probing twice.
                if (fragment.Count == 0 && maybe.Count == 0 && track.IsFinal && AsksForCode(key.Source)
                    && track.HotkeyId is null && track.ProbeNorm != norm && _coding is { } rule)
                    actions.AddRange(Probe(track, key, text, norm, rule, now));
            }
            actions.AddRange(fragment);
            return actions;
        }

        // A question that opens on a connective may still extend the previous one.
        if (track.ExtendId is null && _rules.StartsWithConnective(text) && !_rules.IsWordedQuestion(text))
        {
            var fragment = FragmentTrigger(key, text, now, track);
            if (fragment.Count > 0)
            {
                if (track.SpeculativeId is { } spec)
                {
                    actions.Add(new DetectorAction.Cancel(spec, DetectorCancelReason.FinalDiffers));
                    track.SpeculativeId = null;
                    track.SpeculativeNorm = null;
                }
                actions.AddRange(fragment);
                return actions;
            }
        }

        // A half-finished question is held: it fires speculatively and waits for its rest.
        if (_config.HoldHalfFinished && track.ExtendId is null && track.HoldNorm != norm
            && _rules.EndsHalfFinishedInLanguage(text))
        {
            if (track.SpeculativeNorm != norm)
            {
                if (track.SpeculativeId is { } spec)
                    actions.Add(new DetectorAction.Cancel(spec, DetectorCancelReason.FinalDiffers));
                track.SpeculativeId = null;
                track.SpeculativeNorm = null;
                // Ordered before the dedupe check, because the echo's entry is removed from
                // _recent and can no longer dedupe this line.
                if (EchoReplacement(key, norm, now) is { } echo)
                {
                    actions.Add(new DetectorAction.Cancel(echo, DetectorCancelReason.EchoReplaced));
                    track.PendingReplace = echo;
                }
                var dedupe = CheckDedupe(norm, key, track.StartNs, now);
                if (dedupe == Dedupe.Duplicate) return actions;
                var held = new Trigger(NewId(), key, text, key.Source, TriggerKind.Speculative, now, true)
                { Held = true, Reask = dedupe == Dedupe.Reask, Replaces = track.PendingReplace, Spoken = track.Body };
                track.SpeculativeId = held.Id;
                track.SpeculativeNorm = norm;
                _recent.Add(new Recent(norm, now, key, held.Id));
                actions.Add(new DetectorAction.Fire(held));
            }
            track.HoldNorm = norm;
            // Saturates instead of wrapping: when now + HoldMs would overflow ulong, the hold
            // never runs out.
            track.HoldUntilNs = ulong.MaxValue - now < Ms(_config.HoldMs) ? ulong.MaxValue : now + Ms(_config.HoldMs);
            track.HoldStartNs = now;
            return actions;
        }

        if (track.ExtendId is { } extendId)
        {
            var asked = track.ExtendNorm ?? "";
            var growth = track.ExtendNorm is { } extendNorm ? Growth(extendNorm, norm) : QuestionGrowth.Changed;
            track.ExtendId = null;
            track.ExtendNorm = null;
            // A fire still inside ReaskWithinMs is replaced rather than extended, so a quick
            // restatement gets its own answer.
            if (growth != QuestionGrowth.Changed && !IsFresh(extendId, now))
                return KeepAnswer(track, key, extendId, asked, text, norm, now, actions, extendNow);
            actions.Add(new DetectorAction.Cancel(extendId, DetectorCancelReason.TurnResumed));
            track.PendingReplace = extendId;
        }

        if (track.ConfirmedId is { } confirmedId)
        {
            var asked = track.AskedNorm ?? track.ConfirmedNorm;
            var growth = asked is not null ? Growth(asked, norm) : QuestionGrowth.Changed;
            if (Extendable(confirmedId, track) && growth != QuestionGrowth.Changed && !IsFresh(confirmedId, now))
                return KeepAnswer(track, key, confirmedId, asked ?? norm, text, norm, now, actions, extendNow);
            track.AskedNorm = null;
            actions.Add(new DetectorAction.Cancel(confirmedId, DetectorCancelReason.FinalDiffers));
            track.PendingReplace = confirmedId;
            track.ConfirmedId = null;
        }

        var specGrowth = track.SpeculativeNorm is { } specNorm ? Growth(specNorm, norm) : QuestionGrowth.Changed;
        if (track.SpeculativeId is { } same && track.SpeculativeNorm == norm)
        {
            // How long the held text stayed unchanged, in ms, clamped to int.MaxValue.
            if (track.HoldNorm == norm && now >= track.HoldStartNs)
                _heldMs[same] = ((int)Math.Min((now - track.HoldStartNs) / Time.Millisecond, int.MaxValue), now);
            actions.Add(new DetectorAction.Promote(same, now));
            track.ConfirmedId = same;
            track.PendingReplace = null;
            SetLastQuestion(new Asked(same, text, now, key));
        }
        else
        {
            // A speculation whose text only grew is promoted and then extended, instead of being
            // cancelled and refired.
            if (track.SpeculativeId is { } grownId && Extendable(grownId, track)
                && specGrowth != QuestionGrowth.Changed && track.SpeculativeNorm is { } grownNorm)
            {
                actions.Add(new DetectorAction.Promote(grownId, now));
                track.PendingReplace = null;
                return KeepAnswer(track, key, grownId, grownNorm, text, norm, now, actions, extendNow);
            }
            if (track.SpeculativeId is { } stale)
            {
                actions.Add(new DetectorAction.Cancel(stale, DetectorCancelReason.FinalDiffers));
                track.PendingReplace ??= stale;
            }
            track.SpeculativeId = null;
            track.SpeculativeNorm = null;
            if (EchoReplacement(key, norm, now) is { } echo)
            {
                actions.Add(new DetectorAction.Cancel(echo, DetectorCancelReason.EchoReplaced));
                track.PendingReplace = echo;
            }
            var dedupe = CheckDedupe(norm, key, track.StartNs, now);
            // Recording the norm keeps the duplicate from being reconsidered on every later call.
            if (dedupe == Dedupe.Duplicate)
            {
                track.ConfirmedNorm = norm;
                track.ConfirmedAtNs = now;
                return actions;
            }
            var trigger = new Trigger(NewId(), key, text, key.Source, TriggerKind.Confirmed, now, true)
            { Spoken = track.Body, Reask = dedupe == Dedupe.Reask, Replaces = track.PendingReplace };
            track.PendingReplace = null;
            actions.Add(new DetectorAction.Fire(trigger));
            track.ConfirmedId = trigger.Id;
            SetLastQuestion(new Asked(trigger.Id, text, now, key));
        }
        track.ConfirmedNorm = norm;
        track.ConfirmedAtNs = now;
        track.SpeculativeId = null;
        track.SpeculativeNorm = null;
        // Both branches above leave ConfirmedId set, so the default is never used here.
        _recent.Add(new Recent(norm, now, key, track.ConfirmedId.GetValueOrDefault()));
        return actions;
    }

    /// <summary>A final that may be a question without saying so fires flagged as such.</summary>
    private List<DetectorAction> FireMaybe(Track track, UtteranceKey key, string text, string norm, ulong now)
    {
        if (CheckDedupe(norm, key, track.StartNs, now) == Dedupe.Duplicate) return [];
        var trigger = new Trigger(NewId(), key, text, key.Source, TriggerKind.Confirmed, now, true)
        { Spoken = track.Body, MaybeQuestion = true };
        track.ConfirmedId = trigger.Id;
        track.ConfirmedNorm = norm;
        track.ConfirmedAtNs = now;
        Remember(trigger, norm);
        return [new DetectorAction.Fire(trigger)];
    }

    /// <summary>A final line that asks for code fires a coding-only trigger, or promotes the
    /// coding speculation that already showed the same text.</summary>
    private List<DetectorAction> FireCoding(Track track, UtteranceKey key, string text, string norm, CodingIntent intent, ulong now)
    {
        var actions = new List<DetectorAction>();
        if (track.SpeculativeId is { } spec && spec == track.CodingSpecId && track.SpeculativeNorm == norm)
        {
            actions.Add(new DetectorAction.Promote(spec, now));
            track.ConfirmedId = spec;
            track.PendingReplace = null;
            track.SpeculativeId = null;
            track.SpeculativeNorm = null;
            track.CodingSpecId = null;
            track.ConfirmedNorm = norm;
            track.ConfirmedAtNs = now;
            SetLastQuestion(new Asked(spec, text, now, key));
            _recent.Add(new Recent(norm, now, key, spec));
            return actions;
        }
        if (track.SpeculativeId is { } stale)
        {
            actions.Add(new DetectorAction.Cancel(stale, DetectorCancelReason.FinalDiffers));
            track.PendingReplace ??= stale;
            track.SpeculativeId = null;
            track.SpeculativeNorm = null;
            track.CodingSpecId = null;
        }
        var dedupe = CheckDedupe(norm, key, track.StartNs, now);
        if (dedupe == Dedupe.Duplicate)
        {
            track.ConfirmedNorm = norm;
            track.ConfirmedAtNs = now;
            return actions;
        }
        var trigger = new Trigger(NewId(), key, text, key.Source, TriggerKind.Confirmed, now, false)
        {
            Spoken = track.Body, Reask = dedupe == Dedupe.Reask, Replaces = track.PendingReplace,
            Coding = intent, CodingOnly = true,
        };
        track.PendingReplace = null;
        track.ConfirmedId = trigger.Id;
        track.ConfirmedNorm = norm;
        track.ConfirmedAtNs = now;
        Remember(trigger, norm);
        actions.Add(new DetectorAction.Fire(trigger));
        return actions;
    }

    /// <summary>A line that is no question but may concern code — a recent coding card, a loose
    /// cue or a long line — fires a probe that only answers if code is wanted.</summary>
    private List<DetectorAction> Probe(Track track, UtteranceKey key, string text, string norm, CodingRequestRule rule, ulong now)
    {
        var cued = HasRecentCodingCard(now) || rule.HasLooseCue(text);
        if (!cued && !rule.IsLongLine(text)) return [];
        track.ProbeNorm = norm;
        var trigger = new Trigger(NewId(), key, text, key.Source, TriggerKind.Confirmed, now, true)
        { Spoken = track.Body, CodingOnly = true, Probe = true, ProbeCodeOnly = !cued };
        return [new DetectorAction.Fire(trigger)];
    }

    /// <summary>
    /// A fragment that is no question by itself extends the question asked just before
    /// it: a short connective fragment of the same speaker (or one that ends asked),
    /// or a short interviewer follow-up. A follow-up whose target is ambiguous fires
    /// on its own words.
    /// </summary>
    private List<DetectorAction> FragmentTrigger(UtteranceKey key, string text, ulong now, Track track)
    {
        // Hotkey-owned tracks fired exactly what the user asked for.
        if (track.HotkeyId is not null) return [];
        // The question this track already extends wins over the last question asked elsewhere.
        Asked? baseline = track.FragmentBase ?? (_lastQuestion is { } l && l.Key != key ? _lastQuestion : null);
        // A baseline stamped after now is ignored rather than aged by an underflowing subtraction.
        if (baseline is null || now < baseline.AtNs) return [];
        var units = Units(text);
        var age = now - baseline.AtNs;
        var asked = _rules.EndsAsked(text);
        string? grown = null;
        var unbound = false;
        // A connective fragment may be up to 10 × _scale units within FragmentExtendMs, from the
        // same speaker or ending asked. An interviewer follow-up may be up to 6 × _scale units
        // within FragmentFollowUpMs.
        if (units <= 10 * _scale && age <= Ms(_config.FragmentExtendMs) && _rules.IsConnectiveFragment(text)
            && (baseline.Key.Source == key.Source || asked))
            grown = $"{baseline.Text} {text}";
        else if (units <= 6 * _scale && age <= Ms(_config.FragmentFollowUpMs)
            && key.Source == SourceId.Others && _rules.IsFollowUpFragment(text))
        {
            // Decided once per track and reused afterwards, so confirming again does not flip
            // between bound and unbound.
            unbound = track.FragmentBase is not null ? track.FragmentUnbound : FollowUpTargetAmbiguous(key, now);
            grown = unbound ? text : $"{baseline.Text} {text}";
        }
        if (grown is null) return [];

        var norm = Norm(grown);
        var dedupe = CheckDedupe(norm, key, track.StartNs, now);
        if (dedupe == Dedupe.Duplicate) return [];

        var actions = new List<DetectorAction>();
        if (track.ConfirmedId is { } confirmed)
        {
            actions.Add(new DetectorAction.Cancel(confirmed, DetectorCancelReason.FinalDiffers));
            track.PendingReplace = confirmed;
        }
        var trigger = new Trigger(NewId(), key, grown, key.Source, TriggerKind.Confirmed, now, false)
        {
            ExtendsTriggerId = unbound ? null : baseline.Id,
            Spoken = text,
            Reask = dedupe == Dedupe.Reask,
            Replaces = track.PendingReplace,
        };
        track.PendingReplace = null;
        track.ConfirmedId = trigger.Id;
        // The track's own norm, not the grown text, so ConfirmTrack's equality check recognises
        // the same line later.
        track.ConfirmedNorm = Norm(track.Effective);
        track.ConfirmedAtNs = now;
        // Pinning the baseline makes later confirmations of this track extend the same question.
        track.FragmentBase = baseline;
        track.FragmentUnbound = unbound;
        Remember(trigger, norm);
        actions.Add(new DetectorAction.Fire(trigger));
        return actions;
    }

    /// <summary>
    /// After each final, with coding answers on: the user's offer to write code is
    /// remembered; the interviewer's yes to it — or a go-ahead after a long user line —
    /// fires a coding request, or marks the line's own fire as one.
    /// </summary>
    private IReadOnlyList<DetectorAction> OfferStep(
        Utterance u, List<DetectorAction> actions, ulong now)
    {
        if (_coding is not { } rule) return actions;
        // The latest final of some other utterance, looked up before this line is recorded.
        FinalLine? prior = null;
        for (var i = _lastFinals.Count - 1; i >= 0; i--)
        {
            if (_lastFinals[i].Key != u.Key)
            {
                prior = _lastFinals[i];
                break;
            }
        }
        _lastFinals.RemoveAll(f => f.Key == u.Key);
        _lastFinals.Add(new FinalLine(u.Key, u.Text));
        // Only this line and one earlier distinct utterance are kept, which is all the pairing
        // needs.
        if (_lastFinals.Count > 2) _lastFinals.RemoveRange(0, _lastFinals.Count - 2);
        // Outside solo mode every user final stops here. In solo mode only an offer does, so the
        // user's other lines can act as the answer. A newer offer overwrites the older one.
        if (u.Key.Source == SourceId.You && (!_config.SoloSpeaker || rule.IsOffer(u.Text)))
        {
            if (rule.IsOffer(u.Text)) _offer = (now, u.Text);
            return actions;
        }
        // The offer is used up by the first line that reaches this point, whether or not that line
        // agrees.
        var pending = _offer;
        _offer = null;
        // The line's own fires, this step.
        var ownFires = actions.OfType<DetectorAction.Fire>()
            .Where(f => f.Trigger.Key == u.Key)
            .Select(f => f.Trigger.Id)
            .ToHashSet();
        // Nothing of this line was confirmed earlier than this step.
        var unclaimed = _tracks.TryGetValue(u.Key, out var existing) && existing.ConfirmedId is { } confirmed
            ? ownFires.Contains(confirmed)
            : true;
        var fromPrior = false;
        var unsure = false;
        string offered;
        // An offer outside the window falls through to the go-ahead check as if none were pending.
        if (pending is { } p && now >= p.AtNs && now - p.AtNs <= OfferWindowNs)
        {
            if (!rule.IsAffirmation(u.Text)) return actions;
            offered = p.Text;
        }
        else if (prior is { } line && line.Key.Source == SourceId.You
            && (HasRecentCodingCard(now) || rule.HasLooseCue(line.Text) || rule.IsLongLine(line.Text))
            && unclaimed && rule.IsGoAhead(u.Text))
        {
            offered = line.Text;
            fromPrior = true;
            // Saying "go ahead" to a line with no code in sight decides little.
            unsure = !HasRecentCodingCard(now) && !rule.HasLooseCue(line.Text);
        }
        else return actions;

        // The line already fired a real question. A pending-offer answer leaves it untouched,
        // while a go-ahead marks it as a confirmed coding request.
        if (actions.Any(a => a is DetectorAction.Fire { Trigger: var f } && f.Key == u.Key && !f.Probe))
        {
            if (!fromPrior) return actions;
            return actions.Select(a => a is DetectorAction.Fire { Trigger: var f } && f.Key == u.Key && !f.Probe && f.Coding is null
                    ? new DetectorAction.Fire(f with { Coding = CodingIntent.Request, OfferConfirmed = true, CodingUnsure = unsure })
                    : a)
                .ToList();
        }
        // The line's probe gives way to the coding request fired below.
        var kept = actions.Where(a => !(a is DetectorAction.Fire { Trigger: var f } && f.Key == u.Key && f.Probe)).ToList();
        if (!_tracks.TryGetValue(u.Key, out var track))
            track = new Track { Text = u.Text, LastChangeNs = now, IsFinal = true, Unspaced = _unspaced };
        // Applies to both a looked-up track and a new one.
        track.Unspaced = _unspaced;
        var heard = track.Effective;
        // The trigger text joins the offer to the reply, so the request carries what was offered.
        var trigger = new Trigger(NewId(), u.Key, offered + " " + heard, u.Key.Source, TriggerKind.Confirmed, now, false)
        {
            Spoken = u.Text, Coding = CodingIntent.Request, CodingOnly = true, OfferConfirmed = true,
            CodingUnsure = unsure,
        };
        track.ConfirmedId = trigger.Id;
        track.ConfirmedNorm = Norm(heard);
        track.ConfirmedAtNs = now;
        _tracks[u.Key] = track;
        kept.Add(new DetectorAction.Fire(trigger));
        return kept;
    }

    /// <summary>A speaker stopped talking: its latest utterance is confirmed.</summary>
    public IReadOnlyList<DetectorAction> OnSpeechEnd(SourceId source, ulong nowNs)
    {
        Housekeeping(nowNs);
        if (source == SourceId.You) _lastYouSpeechEndNs = nowNs;
        if (!_latestKey.TryGetValue(source, out var key)) return Array.Empty<DetectorAction>();
        return NoteFired(Tagged(Confirm(key, nowNs), nowNs));
    }

    /// <summary>Ticks the tracks whose text has been stable long enough: held questions whose
    /// hold ran out, settled speculation, early-finished partials, and new speculation.</summary>
    public IReadOnlyList<DetectorAction> Tick(ulong nowNs)
        => NoteFired(Tagged(TickActions(nowNs), nowNs));

    private List<DetectorAction> TickActions(ulong nowNs)
    {
        Housekeeping(nowNs);
        if (!_config.AutoEnabled) return [];
        // Picked before the loops below run. The order is by last change, then by source wire
        // name, then by utterance id, so replays fire in the same order.
        var stable = _tracks
            .Where(p => !p.Value.Retired && !p.Value.IsFinal && p.Value.ConfirmedNorm is null
                && p.Value.SpeculativeId is null && p.Value.ExtendId is null
                && nowNs >= p.Value.LastChangeNs && nowNs - p.Value.LastChangeNs >= Ms(_config.StableMs))
            .OrderBy(p => p.Value.LastChangeNs)
            .ThenBy(p => AudioFormat.WireName(p.Key.Source), StringComparer.Ordinal)
            .ThenBy(p => p.Key.Id)
            .Select(p => p.Key)
            .ToArray();

        var actions = new List<DetectorAction>();
        // Holds that ran out with the held speculation still standing.
        foreach (var key in OrderedKeys(t => !t.Retired && t.HoldUntilNs is { } until && nowNs >= until
                     && t.SpeculativeId is not null && t.SpeculativeNorm == t.HoldNorm))
        {
            // Clearing the deadline first lets ConfirmTrack skip the hold branch, because HoldNorm
            // already equals the text, and promote the held speculation.
            _tracks[key].HoldUntilNs = null;
            actions.AddRange(Confirm(key, nowNs));
        }
        // Open fires whose text has not moved for the promote window settle.
        foreach (var key in OrderedKeys(t => !t.Retired && t.HotkeyId is null && t.HoldUntilNs is null
                     && ((t.ConfirmedNorm is null && (t.SpeculativeId is not null || t.ExtendId is not null))
                         || (t.AskedNorm is not null && t.ConfirmedId is not null))
                     && nowNs >= t.LastChangeNs && nowNs - t.LastChangeNs >= Ms(_config.PromoteStableMs)))
            actions.AddRange(Confirm(key, nowNs, true));
        // Zero turns early confirmation off entirely.
        if (_config.EarlyConfirmMs > 0)
        {
            // A partial that already reads as a finished question confirms before its final.
            foreach (var key in OrderedKeys(t => !t.Retired && !t.IsFinal && t.ConfirmedNorm is null
                         && t.HotkeyId is null && t.HoldUntilNs is null && t.KeptId is null
                         && !(t.SpeculativeId is not null && t.SpeculativeId == t.CodingSpecId)
                         && nowNs >= t.LastChangeNs && nowNs - t.LastChangeNs >= Ms(_config.EarlyConfirmMs)
                         && ReadsFinished(t)))
                actions.AddRange(Confirm(key, nowNs));
        }

        foreach (var key in stable)
        {
            var track = _tracks[key];
            var text = track.Effective;
            var norm = Norm(text);
            CodingIntent? coding = null;
            if (!IsCandidate(track))
            {
                // A non-question line may still speculate, but only as a coding request from a
                // source trusted to ask for code.
                if (_coding is null || !AsksForCode(key.Source)) continue;
                if (CodingIntentOf(text, nowNs) is not { } intent) continue;
                coding = intent;
            }
            else if (!HasCore(!_rules.IsEnglish && track.Prefix.Length > 0 ? track.Body : text) || EndsDangling(text))
                continue;
            var trailing = Norm(_rules.SentencesOf(track.Body).LastOrDefault() ?? "");
            // A long sentence that only grew since the last speculation waits out the gap.
            if (Units(trailing) > _config.SpecLimitMinWords * _scale && track.LastSpecNs is { } lastSpec
                && nowNs >= lastSpec && nowNs - lastSpec < Ms(_config.SpecMinGapMs)
                && track.LastSpecTrailing.Length > 0
                && (trailing == track.LastSpecTrailing
                    || trailing.StartsWith(track.LastSpecTrailing + " ", StringComparison.Ordinal)))
                continue;
            var dedupe = CheckDedupe(norm, key, track.StartNs, nowNs);
            if (dedupe == Dedupe.Duplicate) continue;
            var trigger = new Trigger(NewId(), key, text, key.Source, TriggerKind.Speculative, nowNs, true)
            {
                Reask = dedupe == Dedupe.Reask, Replaces = track.PendingReplace, Spoken = track.Body,
                Coding = coding, CodingOnly = coding is not null,
            };
            // Remembered so confirmation can tell a coding speculation from a question one.
            track.CodingSpecId = coding is null ? null : trigger.Id;
            track.SpeculativeId = trigger.Id;
            track.SpeculativeNorm = norm;
            track.LastSpecNs = nowNs;
            track.LastSpecTrailing = trailing;
            actions.Add(new DetectorAction.Fire(trigger));
        }
        return actions;
    }

    /// <summary>Keys of the tracks that match, in a stable order: by source, then utterance id.</summary>
    private UtteranceKey[] OrderedKeys(Func<Track, bool> predicate)
        => _tracks
            .Where(p => predicate(p.Value))
            .OrderBy(p => AudioFormat.WireName(p.Key.Source), StringComparer.Ordinal)
            .ThenBy(p => p.Key.Id)
            .Select(p => p.Key)
            .ToArray();

    /// <summary>Fires a follow-up question the app composed for an utterance.</summary>
    public IReadOnlyList<DetectorAction> FollowUp(UtteranceKey key, string text, bool skipAllowed, ulong nowNs)
        => Tagged(ResolvedFollowUp(key, text, skipAllowed, nowNs), nowNs);

    private List<DetectorAction> ResolvedFollowUp(UtteranceKey key, string text, bool skipAllowed, ulong nowNs)
    {
        // An utterance that already has a trigger gets no second one.
        if (HasTrigger(key)) return [];
        var trigger = new Trigger(NewId(), key, text, key.Source, TriggerKind.Confirmed, nowNs, skipAllowed);
        if (!_tracks.TryGetValue(key, out var track))
            _tracks[key] = track = new Track
            {
                Text = text, LastChangeNs = nowNs, StartNs = nowNs, IsFinal = true, Unspaced = _unspaced,
            };
        track.HotkeyId = trigger.Id;
        track.ConfirmedNorm = Norm(track.Effective);
        track.ConfirmedAtNs = nowNs;
        // Owned by the follow-up, this track never merges into a following utterance.
        track.FollowUpOwned = true;
        Remember(trigger, Norm(text));
        return [new DetectorAction.Fire(trigger)];
    }

    /// <summary>Hotkey: answer what is in front of the speaker, now, without waiting for silence.</summary>
    public IReadOnlyList<DetectorAction> Hotkey(Utterance? latest, ulong nowNs)
        => Tagged(HotkeyActions(latest, nowNs), nowNs);

    private List<DetectorAction> HotkeyActions(Utterance? latest, ulong nowNs)
    {
        if (latest is null) return [];
        var actions = new List<DetectorAction>();
        if (!_tracks.TryGetValue(latest.Key, out var track))
            _tracks[latest.Key] = track = new Track
            {
                Text = latest.Text, LastChangeNs = nowNs, StartNs = nowNs, IsFinal = latest.IsFinal,
                Unspaced = _unspaced,
            };
        var text = track.Effective;
        var trigger = new Trigger(NewId(), latest.Key, text, latest.Key.Source, TriggerKind.Hotkey, nowNs, false);
        // Whatever was open on the track is cancelled; the hotkey's fire takes its place.
        if ((track.ConfirmedId ?? track.ExtendId ?? track.SpeculativeId) is { } open)
            actions.Add(new DetectorAction.Cancel(open, DetectorCancelReason.HotkeyOverride));
        track.SpeculativeId = null;
        track.SpeculativeNorm = null;
        track.ConfirmedId = null;
        track.ExtendId = null;
        track.ExtendNorm = null;
        track.AskedNorm = null;
        // A hotkey id blocks extension, fragments and seals on this track.
        track.HotkeyId = trigger.Id;
        track.ConfirmedNorm = Norm(text);
        track.ConfirmedAtNs = nowNs;
        actions.Add(new DetectorAction.Fire(trigger));
        Remember(trigger, Norm(text));
        return actions;
    }

    /// <summary>Greetings, thanks and filler ask nothing; outside English a merged prefix may
    /// supply the question word a body lacks.</summary>
    private bool IsCandidate(Track t)
    {
        if (_rules.IsEnglish || t.Prefix.Length == 0)
            return _rules.IsCandidate(t.Effective);
        var body = t.Body;
        // A body that asks on its own needs nothing from the prefix.
        if (_rules.IsCandidate(body)) return true;
        var sentences = _rules.SentencesOf(t.Prefix);
        if (sentences is null || sentences.Count == 0) return false;
        var last = sentences[^1];
        if (_rules.IsCandidate(last)) return false;      // the prefix asked on its own
        return _rules.IsCandidate(last + " " + body);    // restores a prefix-only question word
    }

    /// <summary>Sentence list of text with its terminators (. ! ?) attached, in order.</summary>
    internal static List<string> Sentences(string text)
    {
        var sentences = new List<string>();
        var start = 0;
        for (var i = 0; i < text.Length; i++)
        {
            // Terminators stay with their sentence and leading spaces are kept. For example, "Hi.
            // How are you? ok" splits into "Hi.", " How are you?" and " ok".
            if (text[i] is '!' or '.' or '?')
            {
                sentences.Add(text[start..(i + 1)]);
                start = i + 1;
            }
        }
        // A trailing remainder without a terminator is a sentence too, unless it is blank.
        if (!string.IsNullOrWhiteSpace(text[start..]))
            sentences.Add(text[start..]);
        return sentences;
    }

    /// <summary>Pins a trigger so later words never extend it in place. The pin set stays
    /// bounded to the most recent ids.</summary>
    public void PinTrigger(int id)
    {
        _pinned.Add(id);
        // Pruning only starts above 256 entries and keeps ids newer than _nextId − 256. For
        // example, at _nextId 1000 the kept ids are those above 744.
        if (_pinned.Count > 256) _pinned = _pinned.Where(p => p > _nextId - 256).ToHashSet();
    }

    /// <summary>Records every fire's time and text, and pins coding, probe and held fires.
    /// Bounded to the most recent ids.</summary>
    private IReadOnlyList<DetectorAction> NoteFired(IReadOnlyList<DetectorAction> actions)
    {
        foreach (var a in actions) if (a is DetectorAction.Fire { Trigger: var t })
        {
            _firedAt[t.Id] = (t.FiredAtNs, t.Text);
            if (t.Coding is not null || t.Probe || t.Held) PinTrigger(t.Id);
        }
        // Same bound as the pin set.
        if (_firedAt.Count > 256)
            _firedAt = _firedAt.Where(p => p.Key > _nextId - 256).ToDictionary(p => p.Key, p => p.Value);
        return actions;
    }

    /// <summary>Whether a trigger fired so recently that a restatement replaces it rather than extending it.</summary>
    private bool IsFresh(int id, ulong now)
        => _firedAt.TryGetValue(id, out var fired) && now >= fired.AtNs && now - fired.AtNs < Ms(_config.ReaskWithinMs);

    /// <summary>Whether extending the trigger <paramref name="id"/> with new words is allowed: it is not pinned, the track is not owned by a hotkey, fragment or tail hold, it is not the track's coding speculation, and its fired text (when known) carries a question.</summary>
    private bool Extendable(int id, Track t)
        => !_pinned.Contains(id)
            && t.HotkeyId is null && t.FragmentBase is null && !t.TailHold
            && t.CodingSpecId != id
            && (!_firedAt.TryGetValue(id, out var fired) || HasCore(fired.Text) || IsFinishedQuestion(fired.Text));

    /// <summary>How two normalised texts relate, by whole-word diff: the new text extends the displayed one, keeps its words, or changed shape ("What are…" → "What are the…").</summary>
    internal QuestionGrowth Growth(string old, string @new)
    {
        // Equal norms are Same on both scripts before any diff is tried.
        if (old == @new) return QuestionGrowth.Same;
        if (_unspaced)
        {
            // Whitespace graphemes are ignored, so spacing differences alone never change the
            // result.
            var o = Grapheme.Of(old).Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();
            var n = Grapheme.Of(@new).Where(c => !string.IsNullOrWhiteSpace(c)).ToArray();
            if (StartsWith(n, o)) return n.Length > o.Length ? QuestionGrowth.Grew : QuestionGrowth.Same;
            // A rewritten ending: the stable opening still reads as the same question.
            var keep = Math.Max(0, o.Length - 2);
            // On unspaced text a rewritten ending still counts as the same question when all but
            // the last two graphemes match and the old text has at least four. For example, with
            // an old text of 6 graphemes whose first 4 recur, the result is Fixed when the new
            // text has at most 6 graphemes and Grew when it is longer.
            if (o.Length >= 4 && n.Length >= keep && n.Take(keep).SequenceEqual(o.Take(keep), StringComparer.Ordinal))
                return n.Length <= o.Length ? QuestionGrowth.Fixed : QuestionGrowth.Grew;
            return QuestionGrowth.Changed;
        }
        var h = Words(old);
        var b = Words(@new);
        // Fixed when the new text has no words beyond the aligned part, Grew when it runs on past
        // it.
        QuestionGrowth Result(int consumed) =>
            b.Length <= consumed ? QuestionGrowth.Fixed : QuestionGrowth.Grew;

        // Equal texts have already returned Same above, so a word prefix here always means the new
        // text is longer.
        if (StartsWith(b, h)) return QuestionGrowth.Grew;

        // Verbatim shape, with two words joined or split, one word replaced,
        // or one filler word added or dropped.
        var d = 0;
        while (d < h.Length && d < b.Length && h[d] == b[d]) d++;
        // Two words of the old text joined into one. For example, "what is the data base" becomes
        // "what is the database": d stops at 3, the new word equals "data" + "base", and the
        // result is Fixed because the new text has 4 words, which is the count consumed. The
        // length checks keep every slice in range.
        if (d + 1 < h.Length && d < b.Length && b.Length >= h.Length - 1
            && b[d] == h[d] + h[d + 1]
            && Same(Slice(b, d + 1, h.Length - 1), Slice(h, d + 2, h.Length))) return Result(h.Length - 1);
        // One old word split into two, the mirror of the joined case.
        if (d < h.Length && d + 1 < b.Length && b.Length >= h.Length + 1
            && h[d] == b[d] + b[d + 1]
            && Same(Slice(b, d + 2, h.Length + 1), Slice(h, d + 1, h.Length))) return Result(h.Length + 1);
        // One word replaced with the rest unchanged. A replacement that passes neither NearWords
        // nor the no-topic test falls through to the checks below.
        if (d < h.Length && d < b.Length && b.Length >= h.Length
            && Same(Slice(b, d + 1, h.Length), Slice(h, d + 1, h.Length)))
        {
            // A replaced word counts only as a near spelling or when neither carries a topic.
            if (NearWords(h[d], b[d]) || (NoTopic(h[d]) && NoTopic(b[d])))
                return Result(h.Length);
        }
        // A filler or function word dropped at the first difference.
        if (d < h.Length && b.Length >= h.Length - 1 && NoTopic(h[d])
            && Same(Slice(b, d, h.Length - 1), Slice(h, d + 1, h.Length))) return Result(h.Length - 1);
        // A filler or function word added at the first difference.
        if (d < h.Length && d < b.Length && b.Length >= h.Length + 1 && NoTopic(b[d])
            && Same(Slice(b, d + 1, h.Length + 1), Slice(h, d, h.Length))) return Result(h.Length + 1);
        return QuestionGrowth.Changed; // re-cut around a diverging skeleton
    }

    private static bool StartsWith(string[] whole, string[] start)
        => whole.Length >= start.Length && whole.AsSpan(0, start.Length).SequenceEqual(start);

    /// <summary>An <c>[from, to)</c> slice of a word array.</summary>
    private static ArraySegment<string> Slice(string[] s, int from, int to)
        => new(s, from, to - from);

    /// <summary>Slices that hold the same words.</summary>
    private static bool Same(ArraySegment<string> x, ArraySegment<string> y)
        => x.AsSpan().SequenceEqual(y.AsSpan());

    /// <summary>
    /// Whether two words could be the same word: one is the other plus a tail (at least
    /// three graphemes shared), or a long word differs by a typo or two.
    /// </summary>
    internal static bool NearWords(string x, string y)
    {
        var xs = Teleprompter.Graphemes.Of(x);
        var ys = Teleprompter.Graphemes.Of(y);
        var (shorter, other) = xs.Length <= ys.Length ? (xs, ys) : (ys, xs);
        // A shared start of at least three graphemes is enough, for example "deploy" and
        // "deployment".
        if (shorter.Length >= 3 && other.AsSpan(0, shorter.Length).SequenceEqual(shorter)) return true;
        // Below four graphemes only an exact shared start counts.
        if (shorter.Length < 4) return false;
        // One edit is allowed for a shorter word of 4–6 graphemes, and two from 7 graphemes up.
        return EditDistance(xs, ys) <= (shorter.Length >= 7 ? 2 : 1); // a typo or two on a long name
    }

    /// <summary>Levenshtein distance between two token sequences.</summary>
    internal static int EditDistance(string[] a, string[] b)
    {
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        // row holds row i − 1 and prev the row i being filled; they swap at the end of each pass.
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (var i = 1; i <= a.Length; i++)
        {
            var prev = new int[b.Length + 1];
            prev[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                prev[j] = Math.Min(Math.Min(row[j] + 1, prev[j - 1] + 1),
                    row[j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
            row = prev;
        }
        return row[b.Length];
    }

    /// <summary>A function word without topic: stop words, fillers and asking words.</summary>
    private bool NoTopic(string word)
    {
        // "don't" against «dont» — the ASR drops apostrophes — is one word.
        var w = word.Replace("'", "", StringComparison.Ordinal);
        return _rules.Lexicon is { } lx
            ? lx.StopTokens.Contains(w) || lx.FillerTokens.Contains(w) || lx.AskTokens.Contains(w)
            : TeleText.IsStopWord(w)
                || QuestionRelations.Generic.Contains(w)
                || _rules.Patterns.Fillers.Contains(w);
    }

    /// <summary>Content units of a text: topic tokens in English, and outside it the lexicon's
    /// match tokens that are no stop, ask, filler or question word (graphemes in scripts that
    /// join no words).</summary>
    private int TopicUnits(string s)
    {
        if (_rules.Lexicon is { } lx)
        {
            var words = QuestionWords;
            // On unspaced text each token counts by its grapheme count rather than as one.
            return TeleText.MatchTokens(s, lx)
                .Where(t => !lx.StopTokens.Contains(t) && !lx.AskTokens.Contains(t)
                         && !lx.FillerTokens.Contains(t) && !words.Contains(t))
                .Sum(t => _unspaced ? Grapheme.Count(t) : 1);
        }
        return QuestionRelations.TopicTokens(TeleText.MatchTokens(s)).Count;
    }

    /// <summary>The detected language's question words as match tokens. Built once; empty
    /// without a spaced lexicon.</summary>
    private HashSet<string> QuestionWords
        => _questionWords ??= BuildQuestionWords();

    private HashSet<string> BuildQuestionWords()
    {
        // The result is cached in _questionWords even when empty, so an unspaced or missing
        // lexicon is checked only once.
        if (_rules.Lexicon is not { Spaced: true } lx) return [];
        var words = new HashSet<string>(StringComparer.Ordinal);
        // Both the raw word and its match tokens are added, so either form is found.
        foreach (var w in lx.QuestionWordSequences.SelectMany(seq => seq))
        { words.UnionWith(TeleText.MatchTokens(w, lx)); words.Add(w); }
        return words;
    }

    /// <summary>Whether the last sentence carries an actual question (topic content).</summary>
    private bool HasCore(string s)
    {
        // With no non-blank sentence the whole text is judged.
        var head = _rules.SentencesOf(s).LastOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? s;
        // On unspaced text the threshold scales by SpecCoreCharsPerUnit. For example, 2 core units
        // at 3 characters per unit need 6 graphemes.
        return TopicUnits(head) >= _config.SpecCoreUnits * (_unspaced ? _config.SpecCoreCharsPerUnit : 1);
    }

    /// <summary>Ends on a connective or determiner the speaker never finished.</summary>
    private bool EndsDangling(string s)
    {
        // Unspaced text is never judged dangling.
        if (_unspaced) return false;
        var words = Words(Norm(s));
        if (words.Length == 0) return false;
        var w = words[^1];
        if (_rules.Lexicon is { } lx)
            return lx.StopTokens.Contains(w) || lx.FillerTokens.Contains(w) || QuestionWords.Contains(w)
                || DanglingByLanguage.TryGetValue(lx.Code, out var d) && d.Contains(w);
        // Built-in English lexicon.
        return DanglingWords.Contains(w) || _rules.Patterns.Fillers.Contains(w);
    }

    /// <summary>Words that read as unfinished when they are the clause's last word.</summary>
    internal static readonly HashSet<string> DanglingWords = new(StringComparer.Ordinal)
    {
        "the", "a", "an", "to", "of", "and", "or", "in", "on", "for", "with", "at", "as", "but",
        "my", "over", "between", "without", "about", "than", "from", "into", "versus", "vs",
        "via", "like", "such", "by", "under", "across", "through", "per", "whether", "if",
        "when", "while", "because", "your", "our", "their", "these", "those", "some", "any",
        "which", "what", "how", "why", "where", "who", "using", "do", "does", "did", "would",
        "could", "should", "can", "will", "is", "are",
    };

    /// <summary>Clause-final words that leave a clause open, per recognised language.</summary>
    internal static readonly IReadOnlyDictionary<string, HashSet<string>> DanglingByLanguage
        = new Dictionary<string, HashSet<string>>
        {
            ["de"] = new(StringComparer.Ordinal) { "ein", "eine", "einen", "einem", "einer", "eines",
                "der", "die", "das", "den", "dem", "des", "ohne", "mit", "von", "zu", "für", "über",
                "unter", "zwischen", "gegen", "durch", "bei", "nach", "aus", "um", "statt", "als",
                "oder", "und", "ihr", "ihre", "ihrem", "ihren", "ihrer", "unser", "unsere", "dein",
                "deine", "diese", "dieser", "diesem", "diesen", "welche", "welcher", "welchem",
                "welchen", "im", "am", "zum", "zur", "beim", "vom" },
            ["fr"] = new(StringComparer.Ordinal) { "le", "la", "les", "un", "une", "des", "du", "de",
                "au", "aux", "avec", "sans", "entre", "pour", "par", "sur", "sous", "dans", "chez",
                "vers", "contre", "et", "ou", "mais", "que", "qui", "votre", "vos", "notre", "nos",
                "mon", "ma", "mes", "ton", "ta", "tes", "son", "sa", "ses", "ce", "cet", "cette",
                "ces", "quel", "quelle", "quels", "quelles", "plus", "sein" },
            ["es"] = new(StringComparer.Ordinal) { "el", "la", "los", "las", "un", "una", "unos", "unas",
                "de", "del", "al", "con", "sin", "entre", "para", "por", "sobre", "en", "hacia", "contra",
                "y", "o", "que", "su", "sus", "mi", "mis", "tu", "tus", "nuestro", "nuestra", "este",
                "esta", "ese", "esa", "cuál", "qué", "más" },
            ["it"] = new(StringComparer.Ordinal) { "il", "lo", "la", "i", "gli", "le", "un", "uno",
                "una", "di", "del", "della", "dei", "delle", "al", "alla", "con", "senza", "tra", "fra",
                "per", "su", "in", "da", "e", "o", "che", "suo", "sua", "suoi", "mio", "mia", "questo",
                "questa", "quale", "più", "nel", "nella" },
            ["pt"] = new(StringComparer.Ordinal) { "o", "a", "os", "as", "um", "uma", "de", "do", "da",
                "dos", "das", "ao", "com", "sem", "entre", "para", "por", "sobre", "em", "no", "na",
                "e", "ou", "que", "seu", "sua", "meu", "minha", "este", "esta", "esse", "essa", "qual",
                "mais" },
            ["pl"] = new(StringComparer.Ordinal) { "z", "ze", "bez", "w", "we", "na", "do", "od", "dla",
                "przez", "między", "o", "po", "za", "pod", "nad", "i", "oraz", "lub", "czy", "że", "jak",
                "swój", "swoje", "twój", "pana", "pani", "ten", "ta", "to", "który", "która", "które" },
            ["nl"] = new(StringComparer.Ordinal) { "de", "het", "een", "van", "met", "zonder", "tussen",
                "voor", "door", "over", "op", "in", "aan", "bij", "naar", "om", "en", "of", "dat", "die",
                "uw", "je", "jouw", "mijn", "ons", "onze", "deze", "welke", "meer" },
            ["sv"] = new(StringComparer.Ordinal) { "en", "ett", "den", "det", "de", "med", "utan",
                "mellan", "för", "av", "på", "i", "till", "om", "från", "och", "eller", "att", "som",
                "er", "ert", "era", "din", "ditt", "dina", "min", "mitt", "vår", "vårt", "denna",
                "detta", "vilken", "vilket" },
            ["cs"] = new(StringComparer.Ordinal) { "a", "i", "s", "se", "z", "ze", "bez", "mezi", "pro",
                "na", "v", "ve", "do", "od", "o", "po", "za", "k", "ke", "nebo", "že", "váš", "vaše",
                "vašem", "můj", "tento", "tato", "který", "která" },
            ["ru"] = new(StringComparer.Ordinal) { "в", "во", "на", "с", "со", "без", "между", "для",
                "о", "об", "по", "за", "к", "от", "из", "у", "и", "или", "что", "ваш", "ваша",
                "ваше", "ваших", "вашей", "мой", "этот", "эта", "какой", "какая" },
            ["ar"] = new(StringComparer.Ordinal) { "في", "من", "على", "إلى", "عن", "مع", "بين", "بدون",
                "دون", "و", "أو", "هل", "ما", "ماذا", "الذي", "التي" },
        };

    /// <summary>A question whose extension was deferred grows its fire once it settles.</summary>
    private List<DetectorAction> SettleOwed(Track t, int id, string question, ulong now)
    {
        if (t.AskedNorm is not { } asked) return [];
        t.AskedNorm = null;
        // Only a real growth extends the fire. A Fixed or Same result just drops the debt.
        if (Growth(asked, Norm(question)) != QuestionGrowth.Grew) return [];
        return [new DetectorAction.Extend(id, question, now)];
    }

    /// <summary>The first <paramref name="n"/> units of a text.</summary>
    private string PrefixUnits(string s, int n)
    {
        if (!_unspaced) return string.Join(' ', Words(s).Take(n));
        var rest = _rules.DropUnits(s, n);
        // Cuts the rest's length off the end. An empty or longer rest leaves the whole text.
        return rest.Length != 0 && rest.Length <= s.Length ? s[..^rest.Length].Trim() : s;
    }

    /// <summary>The fire <paramref name="id"/> stays the question's answer: it grows with the new
    /// words now, or once the line settles.</summary>
    private List<DetectorAction> KeepAnswer(Track t, UtteranceKey key, int id, string asked, string text, string norm,
        ulong now, List<DetectorAction> actions, bool extendNow)
    {
        // Any other speculation on the track loses to the kept answer.
        if (t.SpeculativeId is { } spec && spec != id)
            actions.Add(new DetectorAction.Cancel(spec, DetectorCancelReason.FinalDiffers));
        t.AskedNorm = null;
        if (Growth(asked, norm) == QuestionGrowth.Grew)
        {
            // When extending has to wait, the asked norm is kept so SettleOwed or a later settle
            // can extend.
            if (extendNow) actions.Add(new DetectorAction.Extend(id, text, now));
            else t.AskedNorm = asked;
        }
        t.ConfirmedId = id;
        t.ConfirmedNorm = norm;
        t.ConfirmedAtNs = now;
        t.SpeculativeId = null;
        t.SpeculativeNorm = null;
        SetLastQuestion(new Asked(id, text, now, key));
        _recent.Add(new Recent(norm, now, key, id));
        return actions;
    }

    /// <summary>A final line of one utterance, kept to pair an offer with its answer.</summary>
    private readonly record struct FinalLine(UtteranceKey Key, string Text)
    {
        // Transcript text stays out of logs.
        public override string ToString() => $"FinalLine {{ Key = {Key} }}";
    }

    /// <summary>The detector's state for one utterance.</summary>
    private sealed class Track
    {
        public string Prefix = "";
        public string Text = "";
        public ulong LastChangeNs;
        public bool IsFinal;
        public int? SpeculativeId;
        public string? SpeculativeNorm;
        public string? ConfirmedNorm;
        public int? ConfirmedId;
        public ulong? ConfirmedAtNs;
        public int? HotkeyId;
        public bool FollowUpOwned;
        public bool Retired;
        public UtteranceKey? MergedInto;
        public bool TailHold;
        public int DropWords;
        public int? PendingReplace;
        public ulong StartNs;
        public Asked? FragmentBase;
        public bool FragmentUnbound;
        public int? LastWordEndMs;
        public ulong? LastSpecNs;
        public string LastSpecTrailing = "";
        public int? KeptId;
        public int KeptWords;
        public string? HoldNorm;
        public ulong? HoldUntilNs;
        public ulong HoldStartNs;
        public int? CodingSpecId;
        public string? ProbeNorm;
        public int? ExtendId;
        public string? ExtendNorm;
        public string? AskedNorm;
        public bool Unspaced;

        /// <summary>The utterance's text without the words already settled.</summary>
        public string Body => DropWords > 0
            ? Unspaced
                ? QuestionRules.DropUnits(Text, DropWords, false)
                : string.Join(' ', Words(Text).Skip(DropWords))
            : Text;

        /// <summary>The merged prefix and the body, as one text.</summary>
        public string Effective => Prefix.Length == 0
            ? Body
            : Body.Length == 0 ? Prefix : Prefix + " " + Body;
    }

    /// <summary>A question that fired.</summary>
    private sealed record Asked(int Id, string Text, ulong AtNs, UtteranceKey Key)
    {
        // Transcript text stays out of logs.
        public override string ToString() => $"Asked {{ Id = {Id} }}";
    }

    /// <summary>A recently fired question's norm, for dedupe.</summary>
    private sealed record Recent(string Norm, ulong AtNs, UtteranceKey Key, int Id)
    {
        // Transcript text stays out of logs.
        public override string ToString() => $"Recent {{ Id = {Id} }}";
    }

    /// <summary>An entry of the recent-question log.</summary>
    private readonly record struct Fired(int Id, ulong AtNs, UtteranceKey Key);

    private enum Dedupe
    {
        None,
        Duplicate,
        Reask,
    }
}
