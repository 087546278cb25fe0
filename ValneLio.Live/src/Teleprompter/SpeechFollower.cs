/*
 * Follows a presenter through a pinned document by fitting recognised speech, as folded spoken
 * words, against each phrase's folded tokens. Hear stores or replaces an utterance by id, clamps
 * the spoken-word cursors to the new total and runs Step, which may step back one phrase, jump to
 * the next, advance on a completed phrase, or start a short hold. Tick runs one owed re-evaluation
 * after a move, applies the pace lead and ends holds after 0.4 s. The cursor fields are offsets
 * into the concatenation of all utterances. NoteAmber records forward progress as timed marks, and
 * the rate taken from them schedules the lead word shown ahead.
 */
using System.Text;
using ValneLio.Live.Detection;

namespace ValneLio.Live.Teleprompter;

/// <summary>
/// Decides which line of the pinned document the presenter is on, from the stream of
/// utterances the whisper pass has heard, and how fast — so the teleprompter advances and
/// scrolls as they read.
/// </summary>
public sealed partial class SpeechFollower
{
    /// <summary>
    /// Lead turns on the pace lead scheduled in NoteAmber; LeadAcrossPhrases lets ApplyLead advance
    /// into the next phrase once the lead reaches the current phrase's last token.
    /// </summary>
    public sealed record FollowTuning(bool Lead = true, bool LeadAcrossPhrases = true);

    /// <summary>
    /// Subtracted from the per-token interval when a lead is scheduled, floored at zero: at 2
    /// tokens/s the lead is due 0.5 − 0.35 = 0.15 s later, and at 4 tokens/s it is due at once.
    /// </summary>
    public const double LeadLagS = 0.35;

    internal const int MaxJumpPhrases = 1;

    /// <summary>
    /// Latched true once speech has matched or moved the position, so HasStarted stays true after
    /// the current phrase's counts reset on a move.
    /// </summary>
    private bool _heardMatch;
    /// <summary>
    /// Content-word matches in the current phrase; only computed while MinContentToStart is above
    /// 1.
    /// </summary>
    private int _contentMatched;
    /// <summary>
    /// Spoken-word offset where the current phrase's words begin; Step fits only words from here
    /// on.
    /// </summary>
    private int _phraseStart;
    /// <summary>
    /// Spoken-word offset set by each Move; the back-step search in Step scans the words heard from
    /// here.
    /// </summary>
    private int _advanceAt;
    /// <summary>
    /// Spoken offset at which an advance past the last phrase is owed; SetPhrases performs it once
    /// a following phrase exists.
    /// </summary>
    private int? _pendingAt;
    private int _matchedInCurrent;
    private int? _currentToken;
    /// <summary>
    /// Time at which coverage of at least 80% without reaching the last token was first seen; Tick
    /// advances once 0.4 s have passed.
    /// </summary>
    private double? _holdFrom;
    /// <summary>
    /// Spoken offset the next phrase starts at when a hold expires, fixed when the hold begins.
    /// </summary>
    private int _holdEnd;

    /// <summary>The token the pace clock has landed on, shown ahead of the recognised one.</summary>
    private int? _leadToken;

    /// <summary>When the pinned line is due the clock, and the ordinal it is due on. Set by
    /// <see cref="NoteAmber"/>; <c>null</c> while there is nothing ready to lead to.</summary>
    private (double T, int Ordinal)? _leadDue;

    /// <summary>When the presenter was last recognised to have moved.</summary>
    private double? _lastMatchS;

    /// <summary>Where the last match in the current phrase ends, counted in spoken words.</summary>
    private int _matchEnd;

    /// <summary>A catch-up evaluation is owed since the position last moved. Settled by the
    /// next <see cref="Tick"/>.</summary>
    private bool _catchUp;

    /// <summary>
    /// Language, lexicon and normalizer change together in the Language setter; with no normalizer,
    /// tokens are matched unfolded.
    /// </summary>
    private string? _language;
    private QuestionLexicon? _lexicon;
    private FollowNormalizer? _normalizer;

    /// <summary>The document being followed, each phrase normalised once.</summary>
    private List<string[]> _phraseTokens = [];

    /// <summary>Every utterance heard so far, as normalised spoken words, in order. Kept whole
    /// so a late or revised result can be reconciled; the follower's cursors always index into
    /// its concatenation.</summary>
    private List<(int Id, string[] Words)> _utterances = [];

    /// <summary>For each phrase, the display word each of its tokens belongs to.</summary>
    private List<int[]> _tokenWords = [];

    /// <summary>The phrases the two lists above came from, so a phrase that is unchanged keeps
    /// its tokens.</summary>
    private List<Phrase> _tokenPhrases = [];

    /// <summary>Token ordinals the presenter has been recognised to reach, and when — the
    /// record the pace lead reads its timing from. Only the forward edge is recorded,
    /// and a position that drops back clears it.</summary>
    private List<(double T, int End)> _marks = [];

    /// <summary>
    /// Folded through the normalizer when one exists, so membership tests compare like with like
    /// against folded tokens.
    /// </summary>
    private IReadOnlySet<string> _stop = TeleprompterText.StopWords;

    /// <summary>What the followed document's words fold to at match time. Re-derived in
    /// <see cref="SetPhrases"/> whenever the phrases change.</summary>
    private FollowNormalizer.Vocabulary _vocabulary = FollowNormalizer.Vocabulary.Empty;

    /// <summary>
    /// Above 1, starting needs that many content-word matches in the current phrase; at 1 or below,
    /// any fitted word counts.
    /// </summary>
    public int MinContentToStart { get; set; } = 1;

    public FollowTuning Tuning { get; set; } = new(true, true);

    public SpeechFollower()
    {
    }

    /// <summary>
    /// Copies every field so NoteHeard can run Hear on a trial. The lists are new, so adding or
    /// replacing utterances in the copy leaves this instance's lists untouched.
    /// </summary>
    private SpeechFollower(SpeechFollower o)
    {
        Index = o.Index;
        LastSpeechS = o.LastSpeechS;
        MinContentToStart = o.MinContentToStart;
        Tuning = o.Tuning;
        _heardMatch = o._heardMatch;
        _contentMatched = o._contentMatched;
        _phraseTokens = [.. o._phraseTokens];
        _utterances = [.. o._utterances];
        _phraseStart = o._phraseStart;
        _advanceAt = o._advanceAt;
        _pendingAt = o._pendingAt;
        _matchedInCurrent = o._matchedInCurrent;
        _currentToken = o._currentToken;
        _holdFrom = o._holdFrom;
        _holdEnd = o._holdEnd;
        _tokenWords = [.. o._tokenWords];
        _tokenPhrases = [.. o._tokenPhrases];
        _marks = [.. o._marks];
        _leadToken = o._leadToken;
        _leadDue = o._leadDue;
        _lastMatchS = o._lastMatchS;
        _matchEnd = o._matchEnd;
        _catchUp = o._catchUp;
        _language = o._language;
        _lexicon = o._lexicon;
        _stop = o._stop;
        _normalizer = o._normalizer;
        _vocabulary = o._vocabulary;
    }

    public string? Language
    {
        get => _language;
        set
        {
            // An unchanged language keeps the existing tokens, so SetPhrases can reuse them.
            if (value == _language)
            {
                return;
            }
            _language = value;
            _lexicon = QuestionLexicon.ForLocale(value);
            _normalizer = FollowNormalizer.For(_lexicon);
            _stop = _lexicon?.StopTokens ?? TeleprompterText.StopWords;
            if (_normalizer is { } normalizer)
            {
                _stop = new HashSet<string>(normalizer.Fold([.. _stop]), StringComparer.Ordinal);
            }
            // Clearing the cached phrases makes the next SetPhrases re-fold every phrase with the
            // new normalizer; until then, the old tokens stay in use.
            _tokenPhrases = [];
        }
    }

    public int Index { get; private set; }

    public double? LastSpeechS { get; private set; }

    public bool HasStarted => _heardMatch || StartedNow;

    private bool StartedNow =>
        MinContentToStart > 1 ? _contentMatched >= MinContentToStart : _matchedInCurrent > 0;

    /// <summary>
    /// Both recompute from all utterances on each call, so their cost grows with everything heard.
    /// </summary>
    private int SpokenCount => _utterances.Sum(u => u.Words.Length);

    private string[] Spoken() => _utterances.SelectMany(u => u.Words).ToArray();

    /// <summary>
    /// Prefers the lead token over the recognised one and maps it to its display word; null when
    /// neither exists or the token is out of range.
    /// </summary>
    public int? CurrentWord =>
        (_leadToken ?? _currentToken) is { } token
        && Index < _tokenWords.Count
        && token < _tokenWords[Index].Length
            ? _tokenWords[Index][token]
            : null;

    /// <summary>
    /// Reuses tokens for any phrase equal to the one cached at the same position and folds the
    /// rest. If the shown phrase's tokens changed, it drops any hold or owed advance and re-fits
    /// without a back-step. If an advance was owed at the last phrase and a next phrase now exists,
    /// it makes that move.
    /// </summary>
    public void SetPhrases(IReadOnlyList<Phrase> phrases)
    {
        var shown = Index < _phraseTokens.Count ? _phraseTokens[Index] : null;
        var tokens = new List<string[]>(phrases.Count);
        var words = new List<int[]>(phrases.Count);
        for (var i = 0; i < phrases.Count; i++)
        {
            if (i < _tokenPhrases.Count && _tokenPhrases[i].Equals(phrases[i]))
            {
                tokens.Add(_phraseTokens[i]);
                words.Add(_tokenWords[i]);
            }
            else
            {
                tokens.Add(_normalizer != null ? _normalizer.Fold(phrases[i].Tokens) : [.. phrases[i].Tokens]);
                words.Add([.. phrases[i].TokenWords]);
            }
        }
        // The match-time vocabulary is rebuilt only when the folded tokens actually differ, since
        // Hear resegments every utterance against it.
        if (_normalizer != null && !SameTokens(tokens, _phraseTokens))
        {
            _vocabulary = new FollowNormalizer.Vocabulary(tokens);
        }
        _tokenPhrases = [.. phrases];
        _phraseTokens = tokens;
        _tokenWords = words;
        // Keeps Index in range when the document shrinks; with no phrases at all, it moves to 0.
        if (Index >= _phraseTokens.Count)
        {
            Move(Math.Max(0, _phraseTokens.Count - 1));
        }
        if (Index < _phraseTokens.Count && shown != null && !shown.SequenceEqual(_phraseTokens[Index]))
        {
            _holdFrom = null;
            _pendingAt = null;
            Evaluate(LastSpeechS ?? 0, allowBack: false);
        }
        if (_pendingAt is { } pending && Index + 1 < _phraseTokens.Count)
        {
            Move(Index + 1, pending);
            Evaluate(LastSpeechS ?? 0, allowBack: false);
        }
    }

    /// <summary>
    /// Does nothing without phrases. A manual move starts the phrase at the end of what has been
    /// heard, so earlier speech does not count toward it.
    /// </summary>
    public void MoveTo(int index)
    {
        if (_phraseTokens.Count == 0)
        {
            return;
        }
        Move(Math.Clamp(index, 0, _phraseTokens.Count - 1));
    }

    /// <summary>
    /// Resets every per-phrase cursor and count, and any lead, to start phrase index at
    /// spokenStart, clamped to the spoken total; the default is the current total. Marks and the
    /// last-match time are kept.
    /// </summary>
    private void Move(int index, int? spokenStart = null)
    {
        var spoken = SpokenCount;
        var start = Math.Min(spokenStart ?? spoken, spoken);
        Index = index;
        _phraseStart = start;
        _advanceAt = start;
        _matchedInCurrent = 0;
        _contentMatched = 0;
        _currentToken = null;
        _holdFrom = null;
        _pendingAt = null;
        _leadToken = null;
        _leadDue = null;
    }

    /// <summary>
    /// At the last phrase there is nowhere to go, so the advance is recorded as owed.
    /// </summary>
    private void Advance(int end)
    {
        if (Index + 1 < _phraseTokens.Count)
        {
            Move(Index + 1, end);
            return;
        }
        _pendingAt = end;
    }

    /// <summary>
    /// Before the start, runs Hear on a copy so a match only latches _heardMatch. The utterance is
    /// not stored and this follower does not move.
    /// </summary>
    public void NoteHeard(int utteranceId, string text, double nowS)
    {
        if (HasStarted || _phraseTokens.Count == 0)
        {
            return;
        }
        var trial = new SpeechFollower(this);
        trial.Hear(utteranceId, text, nowS);
        if (trial.HasStarted)
        {
            _heardMatch = true;
        }
    }

    /// <summary>
    /// Returns true only when the phrase index changed. A repeated id with identical words returns
    /// false without touching LastSpeechS.
    /// </summary>
    public bool Hear(int utteranceId, string text, double nowS)
    {
        var words = TeleprompterText.MatchTokens(text, _lexicon);
        if (_normalizer is { } normalizer)
        {
            // Resegmenting against the document's vocabulary lets spoken words split or joined
            // differently from the document still line up token for token.
            words = normalizer.Resegment(normalizer.Fold(words), _vocabulary);
        }
        var at = _utterances.FindIndex(u => u.Id == utteranceId);
        if (at >= 0)
        {
            if (_utterances[at].Words.SequenceEqual(words))
            {
                return false;
            }
            _utterances[at] = (utteranceId, words);
        }
        else
        {
            _utterances.Add((utteranceId, words));
        }
        LastSpeechS = nowS;
        var spoken = SpokenCount;
        // A revised utterance can be shorter than before, so every spoken offset is clamped to the
        // new total; otherwise slicing from a cursor past the end in Step would throw.
        _phraseStart = Math.Min(_phraseStart, spoken);
        _advanceAt = Math.Min(_advanceAt, spoken);
        if (_pendingAt is { } pending)
        {
            _pendingAt = Math.Min(pending, spoken);
        }
        _holdEnd = Math.Min(_holdEnd, spoken);
        if (_phraseTokens.Count == 0)
        {
            return false;
        }
        var before = Index;
        var token = _currentToken;
        Evaluate(nowS, allowBack: true);
        if (Index != before || StartedNow)
        {
            _heardMatch = true;
        }
        // Timing marks and the lead are updated only when the position actually changed.
        if (Index != before || _currentToken != token)
        {
            NoteAmber(nowS, Index != before);
        }
        return Index != before;
    }

    /// <summary>
    /// A catch-up evaluation runs first; if it moves the position, the tick returns at once and
    /// leaves the lead and hold for the next tick.
    /// </summary>
    public bool Tick(double nowS)
    {
        var before = Index;
        if (_catchUp && _phraseTokens.Count > 0)
        {
            _catchUp = false;
            Evaluate(nowS, allowBack: false);
            if (Index != before)
            {
                return true;
            }
        }
        ApplyLead(nowS);
        // A hold that has lasted 0.4 s is treated as the phrase being finished even though its
        // last token never matched.
        if (_holdFrom is { } from && nowS - from >= 0.4)
        {
            _holdFrom = null;
            Advance(_holdEnd);
            Evaluate(nowS, allowBack: false);
        }
        return Index != before;
    }

    /// <summary>
    /// Language-derived state, MinContentToStart and Tuning survive a clear; the phrases must be
    /// set again.
    /// </summary>
    public void Clear()
    {
        Index = 0;
        LastSpeechS = null;
        _heardMatch = false;
        _contentMatched = 0;
        _phraseTokens = [];
        _utterances = [];
        _phraseStart = 0;
        _advanceAt = 0;
        _pendingAt = null;
        _matchedInCurrent = 0;
        _currentToken = null;
        _holdFrom = null;
        _holdEnd = 0;
        _tokenWords = [];
        _tokenPhrases = [];
        _marks = [];
        _leadToken = null;
        _leadDue = null;
        _lastMatchS = null;
        _matchEnd = 0;
        _catchUp = false;
        _vocabulary = FollowNormalizer.Vocabulary.Empty;
    }

    public override string ToString() =>
        $"SpeechFollower {{ Index = {Index}, Phrases = {_phraseTokens.Count}, Started = {HasStarted} }}";

    /// <summary>
    /// A move owes one more evaluation on the next Tick, because words already heard after the new
    /// start may complete the new phrase too.
    /// </summary>
    private void Evaluate(double nowS, bool allowBack)
    {
        var before = Index;
        Step(nowS, allowBack);
        if (Index != before)
        {
            _catchUp = true;
        }
    }

    private void Step(double nowS, bool allowBack)
    {
        var spoken = Spoken();
        var before = Index;
        // Step back only when the words since the last move open with the previous phrase's first
        // three tokens. That is judged only if the current phrase does not start the same way,
        // which would make the two indistinguishable.
        if (allowBack && Index >= 1)
        {
            var since = spoken[_advanceAt..];
            var previous = _phraseTokens[Index - 1];
            var current = _phraseTokens[Index];
            if (previous.Length >= 3 && since.Length >= 3)
            {
                var head = previous[..3];
                if (!current.Take(3).SequenceEqual(head))
                {
                    var head4 = previous.Take(4).ToArray();
                    for (var r = 0; r <= since.Length - 3; r++)
                    {
                        // In the first two positions a three-token match is enough. Later, four
                        // tokens must match, they must appear neither in the current phrase nor in
                        // the next three phrases, and at least two must be content words.
                        if (r < 2)
                        {
                            if (!since.AsSpan(r, 3).SequenceEqual(head))
                            {
                                continue;
                            }
                        }
                        else if (previous.Length < 4
                                 || r + 4 > since.Length
                                 || !since.AsSpan(r, 4).SequenceEqual(head4)
                                 || Contains(current, head4)
                                 || TeleprompterText.ContentWordCount(head4, _stop) < 2
                                 || _phraseTokens.Skip(Index + 1)
                                     .Take(Math.Min(_phraseTokens.Count, Index + 4) - (Index + 1))
                                     .Any(x => Contains(x, head4)))
                        {
                            continue;
                        }
                        Move(Index - 1, _advanceAt + r);
                        return;
                    }
                }
            }
        }

        // A jump to the next phrase re-bases the start at the spoken word where the run began and
        // fits the new phrase from there.
        var phrase = _phraseTokens[Index];
        var heard = spoken[_phraseStart..];
        if (JumpTarget(heard) is { } jump)
        {
            Move(jump.Phrase, _phraseStart + jump.At);
            phrase = _phraseTokens[Index];
            heard = spoken[_phraseStart..];
        }
        var (matched, end, last) = Coverage(phrase, heard, _stop);
        // Spoken offset just past the last fitted word, or the phrase start when nothing fitted;
        // ApplyLead advances to it when crossing phrases.
        _matchEnd = _phraseStart + last + 1;
        _matchedInCurrent = matched;
        _contentMatched = MinContentToStart > 1 ? ContentCoverage(phrase, heard, _stop) : 0;
        // A phrase can repeat a token, so Nearest chooses which occurrence is current.
        _currentToken = end < 0 ? null : Nearest(phrase, phrase[end], end, _currentToken);
        if (phrase.Length == 0)
        {
            return;
        }
        var fraction = (double)matched / phrase.Length;
        // Finding the phrase's last two tokens said together also finishes the phrase. For phrases
        // of four or more tokens this is ignored unless something earlier in the phrase matched
        // before them.
        var tail = phrase.Length < 2 ? null : IndexOf(phrase[^2..], heard);
        if (tail is { } k && phrase.Length >= 4 && Coverage(phrase[..^2], heard[..k], _stop).Adv == 0)
        {
            tail = null;
        }
        // Complete means the last token fitted and at least half the tokens did: 4 of 6 ending on
        // the last token qualifies.
        var complete = end == phrase.Length - 1 && fraction >= 0.5;
        // After a jump, this pass only fits the new phrase; an advance waits for the next
        // evaluation.
        if (Index != before)
        {
            _holdFrom = null;
            _pendingAt = null;
            return;
        }
        if (complete || tail.HasValue)
        {
            // The next phrase starts just after the spoken word that fitted the last token, or
            // just after the spoken tail pair.
            Advance(_phraseStart + (complete ? last + 1 : tail!.Value + 2));
            return;
        }
        // Example: 4 of 5 tokens fitted, ending on the fourth, gives 0.8 and starts a hold. The
        // start time and end offset are kept from the first such pass.
        if (fraction >= 0.8)
        {
            _pendingAt = null;
            if (_holdFrom == null)
            {
                _holdFrom = nowS;
                _holdEnd = _phraseStart + last + 1;
            }
        }
        else
        {
            _holdFrom = null;
            _pendingAt = null;
        }
    }

    /// <summary>
    /// Looks for the presenter having moved on from the current phrase to the next; the loop
    /// condition limits the phrase examined to Index + 1. The longest shared run of at least two
    /// words counts only if it is not also in the current phrase. It also needs at least two words
    /// that the current phrase's unfitted remainder cannot account for by the Lcs score, and one
    /// content word. The result gives the phrase and the spoken index the run starts at.
    /// </summary>
    private (int Phrase, int At)? JumpTarget(string[] since)
    {
        if (since.Length < 2 || Index + 1 >= _phraseTokens.Count)
        {
            return null;
        }
        var pending = _phraseTokens[Index];
        var skipped = new List<string>();
        (int Phrase, int At, int End)? best = null;
        var sentences = 0;
        var i = Index + 1;
        while (i < _phraseTokens.Count && i - Index <= 1)
        {
            var phrase = _phraseTokens[i];
            if (LongestRun(phrase, since) is { } run && run.Length >= 2)
            {
                var spoken = since[run.At..(run.At + run.Length)];
                if (Contains(pending, spoken))
                {
                    skipped.AddRange(phrase);
                    i++;
                    continue;
                }
                // Example: heard "we will now turn to revenue growth" while on "we will now look
                // at the numbers". Covered ends at "now", and the run "turn to revenue growth"
                // shares nothing with "look at the numbers", so fresh is 4. That is a jump if at
                // least one of the run's words is a content word.
                var covered = Coverage(pending, since[..run.At], _stop).End;
                var fresh = run.Length
                            - TeleprompterText.Lcs(spoken, pending[(covered + 1)..].Concat(skipped).ToArray());
                var content = TeleprompterText.ContentWordCount(spoken, _stop);
                var ok = i == Index + 1
                    ? fresh >= 2 && content >= 1
                    : run.Length >= 3
                        ? fresh >= 2 && (content >= 2 || fresh >= 3)
                        : phrase.Length <= 3 && fresh == 2 && content == 2;
                if (ok && (best is null || run.At + run.Length > best.Value.End))
                {
                    best = (i, run.At, run.At + run.Length);
                }
                else if (!ok
                         && i > Index + 1
                         && run.Length == 2
                         && i + 1 < _phraseTokens.Count
                         && fresh == 2
                         && content == 2
                         && spoken.SequenceEqual(phrase[^2..]))
                {
                    if (best is null || run.At + run.Length > best.Value.End)
                    {
                        best = (i + 1, run.At + run.Length, run.At + run.Length);
                    }
                }
            }
            if (i < _tokenPhrases.Count && _tokenPhrases[i].EndsSentence)
            {
                ++sentences;
            }
            if (sentences >= 2 && i - Index >= 3)
            {
                break;
            }
            skipped.AddRange(phrase);
            i++;
        }
        return best is { } found ? (found.Phrase, found.At) : null;
    }

    /// <summary>
    /// Turns the current token into a document-wide ordinal: the token counts of the earlier
    /// phrases plus the token. A larger ordinal adds a mark, a smaller one clears them all, and an
    /// equal one keeps them. Marks older than 4 s are dropped, and at most eight are kept. With no
    /// current token and no move, it returns without refreshing the last-match time.
    /// </summary>
    private void NoteAmber(double nowS, bool moved)
    {
        _leadToken = null;
        _leadDue = null;
        var before = _phraseTokens.Take(Index).Sum(t => t.Length);
        if (_currentToken is { } token)
        {
            var ordinal = before + token;
            if (_marks.Count == 0 || ordinal > _marks[^1].End)
            {
                _marks.Add((nowS, ordinal));
            }
            else if (ordinal < _marks[^1].End)
            {
                _marks.Clear();
            }
            _marks.RemoveAll(m => nowS - m.T > 4);
            if (_marks.Count > 8)
            {
                _marks.RemoveRange(0, _marks.Count - 8);
            }
        }
        else if (!moved)
        {
            return;
        }
        _lastMatchS = nowS;
        if (!Tuning.Lead || Index >= _tokenWords.Count || SpeakingRate() is not { } rate)
        {
            return;
        }
        // The lead targets the next token belonging to a different display word, so a word split
        // into several tokens is skipped whole; with no recognised token it targets the first
        // token.
        var words = _tokenWords[Index];
        int next;
        if (_currentToken is { } at)
        {
            next = -1;
            for (var k = at + 1; k < words.Length; k++)
            {
                if (words[k] != words[at])
                {
                    next = k;
                    break;
                }
            }
            if (next < 0)
            {
                return;
            }
        }
        else
        {
            if (words.Length == 0)
            {
                return;
            }
            next = 0;
        }
        _leadDue = (nowS + Math.Max(0, 1 / rate - LeadLagS), next);
        // Right after a move made with a normalizer, the lead may not yet cross into the next
        // phrase.
        ApplyLead(nowS, !moved || _normalizer == null);
    }

    /// <summary>
    /// Waits until the lead is due, with a small tolerance on the time. A due lead on the last
    /// token that may not cross yet is left pending for a later Tick. A lead is discarded when
    /// nothing matched within the last second.
    /// </summary>
    private void ApplyLead(double nowS, bool mayCross = true)
    {
        if (_leadDue is not { } due || nowS < due.T - 1e-9)
        {
            return;
        }
        if (!mayCross
            && Tuning.LeadAcrossPhrases
            && due.Ordinal == _phraseTokens[Index].Length - 1
            && Index + 1 < _phraseTokens.Count)
        {
            return;
        }
        _leadDue = null;
        if (_lastMatchS is not { } seen || nowS - seen > 1.0)
        {
            return; // the presenter is not here to be chased
        }
        // Crossing needs at least min(2, length − 1) fitted words; when the advance moves on, a
        // lead to the next phrase's first token is scheduled one token interval later.
        if (Tuning.LeadAcrossPhrases
            && _matchedInCurrent >= Math.Min(2, _phraseTokens[Index].Length - 1)
            && due.Ordinal == _phraseTokens[Index].Length - 1
            && Index + 1 < _phraseTokens.Count)
        {
            // The recogniser has carried them to the end of this phrase: step straight to
            // the next one rather than stalling on the word the advance rule still needs.
            var at = Index;
            Advance(Math.Min(_matchEnd, SpokenCount));
            if (Index != at && SpeakingRate() is { } gliding
                && (Index >= _tokenWords.Count || _tokenWords[Index].Length != 0))
            {
                _leadDue = (nowS + 1 / gliding, 0);
            }
            return;
        }
        _leadToken = due.Ordinal;
    }

    /// <summary>
    /// Needs at least three marks spanning 0.8 s or more. The rate is tokens per second from the
    /// first mark to the last; below 1 gives null, and it is capped at 6. Example: marks (0 s, 10)
    /// and (1.0 s, 13) give 3 tokens/s.
    /// </summary>
    private double? SpeakingRate()
    {
        if (_marks.Count < 3)
        {
            return null;
        }
        var (t0, first) = _marks[0];
        var (t1, last) = _marks[^1];
        if (t1 - t0 < 0.8)
        {
            return null;
        }
        var rate = (last - first) / (t1 - t0);
        if (!(rate >= 1))
        {
            return null;
        }
        return Math.Min(rate, 6);
    }

    /// <summary>
    /// Compares UTF-8 bytes. The shorter string must be at least 4 bytes. A pure prefix is similar
    /// when the lengths differ by at most 3, so "runnin" and "running" qualify. Otherwise the edit
    /// distance may be at most 1 when the longer is under 7 bytes, else 2: "walked" against
    /// "walker" has distance 1 and passes.
    /// </summary>
    internal static bool Similar(string a, string b)
    {
        if (a == b)
        {
            return true;
        }
        var x = Encoding.UTF8.GetBytes(a);
        var y = Encoding.UTF8.GetBytes(b);
        var m = Math.Min(x.Length, y.Length);
        var n = Math.Max(x.Length, y.Length);
        if (m < 4)
        {
            return false;
        }

        var pre = 0;
        while (pre < m && x[pre] == y[pre])
        {
            ++pre;
        }
        if (pre == m)
        {
            return n - m <= 3;
        }

        var cap = n < 7 ? 1 : 2;
        if (n - m > cap)
        {
            return false;
        }

        var prev = Enumerable.Range(0, y.Length + 1).ToArray();
        var curr = new int[y.Length + 1];
        for (var i = 1; i <= x.Length; ++i)
        {
            curr[0] = i;
            var least = curr[0];
            for (var j = 1; j <= y.Length; ++j)
            {
                var diag = prev[j - 1] + (x[i - 1] == y[j - 1] ? 0 : 1);
                curr[j] = Math.Min(Math.Min(prev[j] + 1, curr[j - 1] + 1), diag);
                least = Math.Min(least, curr[j]);
            }
            // A row's minimum never falls in later rows of the edit-distance table, so once it
            // passes the cap the distance cannot come back under it.
            if (least > cap)
            {
                return false;
            }
            (prev, curr) = (curr, prev);
        }
        return prev[y.Length] <= cap;
    }

    /// <summary>
    /// Searches exact matches from token j over a window of 3 tokens for a stop word and 4
    /// otherwise, letting a content word skip up to three unspoken tokens. Only words of 4 or more
    /// characters then get a fuzzy match, within the next two tokens. Example: phrase [a, b, c, d,
    /// e], j = 0, content word "d" returns 3.
    /// </summary>
    internal static int? MatchAt(string[] phrase, string t, int j, IReadOnlySet<string>? stop = null)
    {
        stop ??= TeleprompterText.StopWords;
        var wideExact = Math.Min(phrase.Length, j + (stop.Contains(t) ? 3 : 4));
        for (var k = j; k < wideExact; ++k)
        {
            if (phrase[k] == t)
            {
                return k;
            }
        }

        if (t.Length < 4)
        {
            return null;
        }
        for (var k = j; k < Math.Min(phrase.Length, j + 2); ++k)
        {
            if (Similar(phrase[k], t))
            {
                return k;
            }
        }
        return null;
    }

    /// <summary>Where the spoken words are fitted into the phrase: how many matched, the
    /// last phrase token one of them fitted, and the last spoken word that fitted. Greedy and
    /// monotonic, but free to pass over phrase words that were not spoken — spoken language
    /// drops words constantly, and a fit that only steps over one token at a time can never
    /// clear a long skip.</summary>
    internal static (int Adv, int End, int SpokenEnd) Coverage(string[] phrase, string[] spoken, IReadOnlySet<string>? stop = null)
    {
        // Spoken words that fit nothing are skipped. With no fit at all, the result is (0, -1,
        // -1).
        int j = 0, total = 0, end = -1, spokenEnd = -1;
        for (var k = 0; k < spoken.Length && j < phrase.Length; ++k)
        {
            if (MatchAt(phrase, spoken[k], j, stop) is not { } e)
            {
                continue;
            }
            ++total;
            end = e;
            spokenEnd = k;
            j = e + 1;
        }
        return (total, end, spokenEnd);
    }

    /// <summary>
    /// Follows the same greedy walk as Coverage but counts only fits that land on a non-stop phrase
    /// token.
    /// </summary>
    private static int ContentCoverage(string[] phrase, string[] spoken, IReadOnlySet<string> stop)
    {
        int j = 0, total = 0;
        foreach (var t in spoken)
        {
            if (j >= phrase.Length)
            {
                break;
            }
            if (MatchAt(phrase, t, j, stop) is not { } e)
            {
                continue;
            }
            if (!stop.Contains(phrase[e]))
            {
                ++total;
            }
            j = e + 1;
        }
        return total;
    }

    /// <summary>
    /// Exhaustive search over every start pair. At is the index in spoken; on ties, the first run
    /// found is kept. Null when no word is shared.
    /// </summary>
    private static (int At, int Length)? LongestRun(string[] phrase, string[] spoken)
    {
        var best = (At: 0, Length: 0);
        for (var i = 0; i < phrase.Length; ++i)
        {
            for (var j = 0; j < spoken.Length; ++j)
            {
                var n = 0;
                while (i + n < phrase.Length && j + n < spoken.Length && phrase[i + n] == spoken[j + n])
                {
                    ++n;
                }
                if (n > best.Length)
                {
                    best = (j, n);
                }
            }
        }
        return best.Length == 0 ? null : best;
    }

    private static bool SameTokens(List<string[]> a, List<string[]> b) =>
        a.Count == b.Count && a.Zip(b).All(x => x.First.SequenceEqual(x.Second));

    private static int? IndexOf(string[] run, string[] hay)
    {
        for (var i = 0; i + run.Length <= hay.Length; ++i)
        {
            if (hay.AsSpan(i, run.Length).SequenceEqual(run))
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    /// Picks which occurrence of a repeated token is current. With no previous token it takes
    /// Coverage's choice. Otherwise it takes the occurrence closest to previous + 1, the lower on a
    /// tie. Example: [the, cat, and, the, dog] with previous 2 and greedy 0 for "the" gives 3.
    /// </summary>
    private static int Nearest(string[] phrase, string token, int greedy, int? previous)
    {
        if (previous is not { } p)
        {
            return greedy;
        }
        if (p == greedy)
        {
            return p;
        }

        var target = p + 1;
        var all = Enumerable.Range(0, phrase.Length).Where(i => phrase[i] == token).ToList();
        // Force forward motion when one exists. A backward monitor is still available
        // while evidence genuinely has nowhere else to go.
        var candidates = all.Any(c => c > p) ? all.Where(c => c > p).ToList() : all;
        return candidates.Count == 0
            ? greedy
            : candidates.OrderBy(c => Math.Abs(c - target)).ThenBy(c => c).First();
    }
}
