/*
 * Runs one streaming answer per trigger id: Start records a Chain under _gate and launches
 * RunChainCoreAsync, which builds the prompt, races a primary model client against up to two
 * delayed backups in ConsumeAsync, and feeds each text delta through code-marker detection, a join
 * with already shown text, an optional translation splitter and a lead/continuation splitter into
 * the card's Express and Advanced parts. Every card change goes out through Publish to the card
 * callback, and milestones go to the mark callback, from inside _gate. Cancellation sources are
 * queued in _pendingCancels and cancelled by FlushCancels only after the lock is released. A
 * failed attempt is retried from scratch or resumed from the shown text. Each call's token usage
 * is logged, with estimates for calls cut off before the service reported them.
 */
using System.Globalization;
using System.Threading.Channels;
using ValneLio.Live.Audio;
using ValneLio.Live.Config;
using ValneLio.Live.Detection;

namespace ValneLio.Live.Answer;

public sealed class AnswerEngine
{
    /// <summary>
    /// ConsumeAsync returns this value in place of a model stop reason when the stop flag ended the
    /// stream. RunChainCoreAsync compares against it so EndForExtension records that call as
    /// cancelled rather than done.
    /// </summary>
    internal const string ExtensionStop = "liveqa_extension_stop";

    /// <summary>
    /// Anchors only starts candidate anchors at word starts inside this many trailing characters of
    /// the shown text, so repeated-tail detection looks at the last 80 characters and no further
    /// back.
    /// </summary>
    internal const int JoinTailChars = 80;

    /// <summary>
    /// Once the join buffer reaches this many characters, ContinuationJoinPending stops waiting and
    /// the join is flushed whatever the buffer holds.
    /// </summary>
    internal const int JoinMaxBuffer = 200;

    /// <summary>
    /// NewTopicHint strips this exact prefix from a conversation block before the topic-shift
    /// check, so the fixed instruction wording is not counted as earlier conversation.
    /// </summary>
    private const string ConversationPreamble =
        "The conversation in this call so far, oldest first. [mm:ss] is the time from the start of the call; \"Colleague\" is the other person; \"Me (reading the answer)\" is what I have already said aloud from one of your earlier answers, word for word. The newest lines come with the question. Use all of it to understand what is being asked now (who said what, what I already claimed, what the question refers back to); never repeat what I already said unless asked. Use the earlier conversation only where the question depends on it: when it refers back to something said (\"that\", \"the one you mentioned\"), continues the same thread, or when something said earlier changes the answer for the rest of the call (a constraint, a correction, a decision, something ruled out). When the question starts a new topic, answer it on its own and don't bring in earlier topics, examples or technologies just because they were discussed; the same goes for the notes and facts that come with the question.";

    /// <summary>
    /// WatchStall sleeps this long between polls of the StreamWatch, so a stall is noticed up to
    /// about 250 ms after the stall threshold passes.
    /// </summary>
    private static readonly TimeSpan WatchdogInterval = TimeSpan.FromMilliseconds(250);

    private readonly IAnswerStreaming _llm;
    /// <summary>
    /// Both hedge slots always hold a client: the constructor falls back to the primary, so
    /// ConsumeAsync can index slots 0 to 2 without null checks.
    /// </summary>
    private readonly IAnswerStreaming _hedgeLlm;
    private readonly IAnswerStreaming _hedgeLlm2;
    private readonly AnswerConfig _config;
    private readonly TimeProvider _time;
    private readonly Action<AnswerCard> _onCard;
    private readonly Action<TimingMark> _onMark;
    private readonly Action<CallUsageRecord, UsageTotals> _onUsage;
    private readonly Action<Trigger, TriggerKind> _onCodeMarker;
    /// <summary>
    /// Running sums of reported tokens and the matching character counts from calls that ended
    /// "done". FinalizeCall turns them into tokens-per-character ratios to estimate usage for calls
    /// cut off before the service reported it.
    /// </summary>
    private long _calibInTokens;
    private long _calibInChars;
    private long _calibOutTokens;
    private long _calibOutChars;

    /// <summary>
    /// Guards every mutable field below, including each Chain's fields and the calibration sums.
    /// Callbacks passed to ConsumeAsync enter it through Locked.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<CallUsageRecord> _usageLog = new();
    /// <summary>
    /// One chain per trigger id. Start with an id that is already present replaces the chain, and
    /// its old run loop notices that the stored chain's token no longer matches its own.
    /// </summary>
    private readonly Dictionary<int, Chain> _chains = new();
    /// <summary>
    /// Ids in start order. Cards reports in this order, capacity eviction picks the earliest match,
    /// and cancel sweeps walk it.
    /// </summary>
    private readonly List<int> _order = new();
    /// <summary>
    /// Sources collected under the lock and cancelled by FlushCancels after it is released, so
    /// callbacks registered on their tokens do not run while _gate is held.
    /// </summary>
    private readonly List<CancellationTokenSource> _pendingCancels = new();
    /// <summary>
    /// Visible cards that were superseded but keep streaming, mapped to the reason. An entry stays
    /// until a replacement is shown (SwapIn) or the card is cancelled.
    /// </summary>
    private readonly Dictionary<int, string> _superseded = new();
    /// <summary>
    /// Maps a new chain id to the superseded id it will take over from. The older card is cancelled
    /// only once the new one is shown.
    /// </summary>
    private readonly Dictionary<int, int> _replacing = new();
    /// <summary>
    /// Express and continuation texts of finished answers. The lead list is passed into fresh,
    /// non-bridge, non-extending requests.
    /// </summary>
    private readonly RecentOpenings _leadOpenings = new();
    private readonly RecentOpenings _continuationOpenings = new();

    public AnswerEngine(
        IAnswerStreaming llm,
        AnswerConfig config,
        Action<AnswerCard> onCard,
        Action<TimingMark> onMark,
        IAnswerStreaming? hedgeLlm = null,
        IAnswerStreaming? hedgeLlm2 = null,
        Action<CallUsageRecord, UsageTotals>? onUsage = null,
        TimeProvider? timeProvider = null,
        Action<Trigger, TriggerKind>? onCodeMarker = null)
    {
        _llm = llm;
        _config = config;
        _onCard = onCard;
        _onMark = onMark;
        // Optional callbacks become no-ops, so later code calls them without null checks.
        _onUsage = onUsage ?? ((_, _) => { });
        _onCodeMarker = onCodeMarker ?? ((_, _) => { });
        _time = timeProvider ?? TimeProvider.System;
        _hedgeLlm = hedgeLlm ?? llm;
        // Second hedge falls back to the first hedge, then to the primary.
        _hedgeLlm2 = hedgeLlm2 ?? hedgeLlm ?? llm;
    }

    public ulong NowNs => MonotonicNs(_time);

    /// <summary>
    /// Converts the provider's elapsed time since timestamp 0 into nanoseconds: one tick is 100 ns,
    /// so one second (10,000,000 ticks) becomes 1,000,000,000.
    /// </summary>
    public static ulong MonotonicNs(TimeProvider time) =>
        (ulong)(time.GetElapsedTime(0, time.GetTimestamp()).Ticks * 100);

    public IReadOnlyList<AnswerCard> Cards
    {
        get
        {
            // Snapshot taken under the lock in start order. Ids whose chain has been removed are
            // skipped.
            lock (_gate) return _order.Where(_chains.ContainsKey).Select(id => _chains[id].Card).ToArray();
        }
    }

    public IReadOnlyList<string> LeadOpenings
    {
        get
        {
            lock (_gate) return _leadOpenings.Items;
        }
    }

    public IReadOnlyList<string> ContinuationOpenings
    {
        get
        {
            lock (_gate) return _continuationOpenings.Items;
        }
    }

    public IReadOnlyList<CallUsageRecord> UsageRecords
    {
        get
        {
            lock (_gate) return _usageLog.ToArray();
        }
    }

    public UsageTotals SessionUsage
    {
        get
        {
            lock (_gate) return UsageTotals.Sum(_usageLog);
        }
    }

    public UsageTotals UsageForCard(int id)
    {
        // Sums only records tagged with this trigger id. Cache-priming records use id 0, so they
        // count toward the session total and not toward a card.
        lock (_gate) return UsageTotals.Sum(_usageLog.Where(r => r.TriggerId == id));
    }

    internal int WatchPolls(int id)
    {
        // Reports 0 both for an unknown id and for a chain whose attempt has no StreamWatch yet.
        lock (_gate) return _chains.TryGetValue(id, out var c) ? c.Watch?.Polls ?? 0 : 0;
    }

    public Task PrimeCacheAsync(CancellationToken cancellationToken = default) =>
        PrimeAsync(Prompts.PrimeRequest(_config), cancellationToken);

    public Task PrimeCaptureCacheAsync(CancellationToken cancellationToken = default)
    {
        // Nothing to prime when there is no capture context or its current block is null.
        var block = _config.CaptureContext?.Current?.Block;
        if (block == null) return Task.CompletedTask;
        return PrimeAsync(Prompts.CapturePrimeRequest(_config, block), cancellationToken);
    }

    /// <summary>
    /// Streams a priming request only so the service caches the prompt prefix. Text is ignored,
    /// usage events are merged until MessageStop, and the usage is logged under trigger id 0 with
    /// phase "prime".
    /// </summary>
    private async Task PrimeAsync(AnswerRequest request, CancellationToken cancellationToken)
    {
        var usage = new TokenUsage(null, null, null, null);
        try
        {
            await foreach (var e in _llm.StreamAsync(request, cancellationToken).WithCancellation(cancellationToken))
            {
                if (e is AnswerStreamEvent.Usage u) usage = usage.Merge(u.Tokens);
                if (e is AnswerStreamEvent.MessageStop) break;
            }
        }
        catch (Exception)
        {
            // Any failure, cancellation included, ends priming quietly with no usage record.
            return;
        }
        // A call that never reported input tokens leaves no record.
        if (!usage.HasInput) return;
        lock (_gate)
        {
            Record(new CallUsageRecord(0, "prime", 1, "prime", usage.InputTokens, usage.OutputTokens,
                usage.CacheReadTokens.GetValueOrDefault(), usage.CacheCreationTokens.GetValueOrDefault(), NowNs, null, null));
        }
    }

    public void Start(
        Trigger trigger,
        string context,
        IReadOnlyList<string> topics,
        IReadOnlyList<string>? recentQuestions = null,
        string? summary = null,
        bool codingRequest = false,
        bool probe = false,
        bool codingContext = false,
        string contextLabel = "last ~45 s",
        string? conversationBlock = null)
    {
        lock (_gate)
        {
            // Any probe that has not been shown yet is cancelled whenever a new trigger starts, so
            // a hidden probe never competes with a newer question.
            CancelUnshownProbes();
            // Counts unfinished chains toward the capacity limit. Hidden probes are left out,
            // since they were just cancelled above.
            var running = _order
                .Where(a => _chains.TryGetValue(a, out var c) && !c.Finished && !IsHiddenProbe(a))
                .ToArray();
            // Probes never evict. At the limit, ProtectUnshown evicts the earliest shown chain
            // whose lead is done, and otherwise the earliest chain not shown yet. If nothing
            // matches, nothing is cancelled and the new chain still starts. The cast to int? lets
            // FirstOrDefault return null instead of id 0.
            if (!probe && running.Length >= _config.MaxConcurrentChains)
            {
                var victim = _config.ProtectUnshown
                    ? running.Cast<int?>().FirstOrDefault(c => IsShown(c!.Value) && _chains[c.Value].LeadDone)
                    : running.Cast<int?>().FirstOrDefault(c => !IsShown(c!.Value));
                if (victim is int stale) CancelLocked(stale, "capacity");
            }

            var id = trigger.Id;
            var card = new AnswerCard(id, trigger.Text, trigger.Source, trigger.Kind)
            {
                ExtendsCardId = trigger.ExtendsTriggerId,
                IsRefire = trigger.IsRefire,
                ReplacesCardId = trigger.Replaces,
                IsReask = trigger.Reask,
                CardKind = codingRequest ? AnswerCardKind.Coding : default,
                Language = _config.ReplyLanguage == null ? null : _config.ResponseLanguage,
            };
            // A bridge continues another card: its express phase is Done from the start, LeadDone
            // is set below, and all of its text goes into Advanced.
            if (trigger.Bridge is { } bridge)
            {
                card = card with { ContinuesCardId = bridge.CardId, SplicePhrase = bridge.SplicePhrase, ExpressStatus = PhaseState.Done };
            }
            // Restarting an existing id: the old source is queued for cancellation after the lock,
            // and the old run loop exits without touching the new chain because its token no
            // longer matches.
            if (_chains.Remove(id, out var old))
            {
                _pendingCancels.Add(old.Cts);
                _order.Remove(id);
            }
            var chain = new Chain(card, trigger, new CancellationTokenSource())
            {
                RecentQuestions = recentQuestions?.ToArray() ?? Array.Empty<string>(),
                Summary = summary,
                LeadDone = trigger.Bridge != null,
                CodingRequest = codingRequest,
                Probe = probe,
                CodingContext = codingContext,
                Context = context,
                Topics = topics.ToArray(),
                ContextLabel = contextLabel,
                ConversationBlock = conversationBlock,
            };
            _chains[id] = chain;
            // A replacement link is kept only while the replaced card is still superseded.
            // Otherwise the new card simply stands alone.
            if (trigger.Replaces is int replaced && _superseded.ContainsKey(replaced)) _replacing[id] = replaced;
            _order.Add(id);
            Publish(id);
            Mark(id, "trigger_received");
            var token = chain.Cts.Token;
            // The run loop captures this chain's token. Extend may later restart the loop on the
            // same token.
            Task.Run(() => RunChainAsync(id, context, topics, token));
        }
        // Sources queued above, from eviction, probe cancellation or id reuse, are cancelled only
        // now that _gate is released.
        FlushCancels();
    }

    public void Promote(int id)
    {
        lock (_gate)
        {
            if (!_chains.TryGetValue(id, out var c)) return;
            // Only the trigger kind changes, and the card is republished. The running stream is
            // not touched.
            c.Card = c.Card with { Kind = TriggerKind.Confirmed };
            Mark(id, "promoted");
            Publish(id);
        }
        FlushCancels();
    }

    public void SetCardKind(int id, AnswerCardKind kind)
    {
        lock (_gate)
        {
            // Unknown ids and unchanged kinds are ignored without republishing.
            if (!_chains.TryGetValue(id, out var c) || c.Card.CardKind == kind) return;
            c.Card = c.Card with { CardKind = kind };
            Publish(id);
        }
        FlushCancels();
    }

    /// <summary>
    /// Marks a running chain as superseded. A card that is not visible is cancelled at once. A
    /// visible one keeps streaming and is recorded so that a replacement can cancel it once the
    /// replacement is shown.
    /// </summary>
    public void Supersede(int id, string reason)
    {
        lock (_gate)
        {
            if (!_chains.TryGetValue(id, out var c) || c.Finished) return;
            if (!c.Card.IsVisible)
            {
                CancelLocked(id, reason);
            }
            else
            {
                _superseded[id] = reason;
                Mark(id, "superseded", reason);
            }
        }
        FlushCancels();
    }

    /// <summary>
    /// Applies a longer version of the question to a chain. Cancelled chains, bridges, coding
    /// requests, probes and coding cards are left alone, as is an unchanged question. The run loop
    /// consumes PendingExtension on its next pass.
    /// </summary>
    public void Extend(int id, string question)
    {
        lock (_gate)
        {
            if (!_chains.TryGetValue(id, out var c) || c.Cancelled || c.IsBridge || c.CodingRequest || c.Probe
                || c.Card.CardKind == AnswerCardKind.Coding || question == c.Trigger.Text) return;
            Mark(id, "question_extended");
            // Keeps the first question text across repeated extensions; Prompts.Extending uses it
            // as the question the shown lead answered.
            c.SummaryQuestion ??= c.Trigger.Text;
            c.Trigger = c.Trigger with { Text = question };
            c.Card = c.Card with { Question = question };
            c.PendingExtension = question;
            // A finished chain has no loop left to pick up the extension, so a new one is started
            // on the same token.
            if (c.Finished)
            {
                c.Finished = false;
                var context = c.Context;
                var topics = c.Topics;
                var token = c.Cts.Token;
                Task.Run(() => RunChainAsync(id, context, topics, token));
            }
            else if (c.LeadDone)
            {
                // While the continuation is streaming, the details are cleared and the stop flag
                // makes ConsumeAsync return at the next delta. While the lead is still streaming,
                // nothing happens here: Apply sets the flag when the delimiter arrives.
                DropDetails(id);
                c.Stop.Set();
            }
            Publish(id);
        }
        FlushCancels();
    }

    /// <summary>
    /// Clears everything after the lead, translations included, and leaves the advanced phase
    /// streaming for whatever text follows. Resetting ContShown makes the next continuation mark
    /// its first token again.
    /// </summary>
    private void DropDetails(int id)
    {
        if (!_chains.TryGetValue(id, out var c)) return;
        if (c.Card.Advanced.Length > 0) Mark(id, "advanced_dropped");
        c.Card = c.Card with
        {
            Advanced = "",
            AdvancedStatus = PhaseState.Streaming,
            AdvancedUnavailable = false,
            AdvancedTruncated = false,
            ExpressTranslation = "",
            AdvancedTranslation = "",
            TranslationTruncated = false,
        };
        c.ContShown = false;
    }

    public void Cancel(int id, string reason)
    {
        lock (_gate) CancelLocked(id, reason);
        FlushCancels();
    }

    /// <summary>
    /// Cancels every unfinished chain with reason "session_stopped". Finished chains stay as they
    /// are.
    /// </summary>
    public void CancelAll()
    {
        lock (_gate)
        {
            foreach (var id in _order.ToArray())
            {
                if (_chains.TryGetValue(id, out var c) && !c.Finished) CancelLocked(id, "session_stopped");
            }
        }
        FlushCancels();
    }

    /// <summary>
    /// Polls every 20 ms until every chain is finished, cancelled ones included. Returns true at
    /// once when there are no chains, and false once the timeout measured on the engine clock has
    /// passed.
    /// </summary>
    public async Task<bool> WaitForIdleAsync(TimeSpan timeout)
    {
        var deadline = NowNs + (ulong)(timeout.Ticks * 100);
        while (true)
        {
            lock (_gate)
            {
                if (_chains.Values.All(c => c.Finished)) return true;
            }
            if (NowNs >= deadline) return false;
            await Task.Delay(TimeSpan.FromMilliseconds(20), _time).ConfigureAwait(false);
        }
    }

    public override string ToString()
    {
        lock (_gate) return $"AnswerEngine {{ Chains = {_chains.Count} }}";
    }

    /// <summary>
    /// Must be called with _gate held. The replacement bookkeeping is cleared even for finished
    /// chains. For a running chain the in-flight call is recorded as cancelled, the token source is
    /// queued, and any phase still pending or streaming becomes Cancelled.
    /// </summary>
    private void CancelLocked(int id, string reason)
    {
        _replacing.Remove(id);
        // When a superseded card goes away, chains waiting to replace it lose the link, so they
        // will not try to cancel it later.
        if (_superseded.Remove(id)) RemoveReplacementsOf(id);
        if (!_chains.TryGetValue(id, out var c) || c.Finished) return;
        _pendingCancels.Add(c.Cts);
        c.Cancelled = true;
        c.Finished = true;
        FinalizeCall(id, "cancelled");
        var card = c.Card;
        if (card.ExpressStatus.Status is PhaseStatus.Pending or PhaseStatus.Streaming)
            card = card with { ExpressStatus = PhaseState.Cancelled };
        // A bridge that produced no advanced text is shown as cancelled, although its express
        // phase started out Done.
        if (c.IsBridge && card.Advanced.Length == 0)
            card = card with { ExpressStatus = PhaseState.Cancelled };
        if (card.AdvancedStatus.Status is PhaseStatus.Pending or PhaseStatus.Streaming)
            card = card with { AdvancedStatus = PhaseState.Cancelled };
        c.Card = card;
        Mark(id, "cancelled", reason);
        Publish(id);
    }

    /// <summary>
    /// Removes every link whose target is the given id. Keys are copied first because the
    /// dictionary is changed inside the loop.
    /// </summary>
    private void RemoveReplacementsOf(int old)
    {
        foreach (var id in _replacing.Where(p => p.Value == old).Select(p => p.Key).ToArray())
            _replacing.Remove(id);
    }

    /// <summary>
    /// Takes the queued sources under the lock and cancels them outside it. Each chain helper calls
    /// this after releasing _gate.
    /// </summary>
    private void FlushCancels()
    {
        CancellationTokenSource[] pending;
        lock (_gate)
        {
            if (_pendingCancels.Count == 0) return;
            pending = _pendingCancels.ToArray();
            _pendingCancels.Clear();
        }
        foreach (var cts in pending) cts.Cancel();
    }

    /// <summary>
    /// Sends the card to the card callback. A probe stays unpublished until it has shown text, and
    /// on that first publish it gets the "coding_probe_shown" mark.
    /// </summary>
    private void Publish(int id)
    {
        if (!_chains.TryGetValue(id, out var c)) return;
        if (c.Probe && !c.ProbeShown)
        {
            if (!IsShown(id)) return;
            c.ProbeShown = true;
            Mark(id, "coding_probe_shown");
        }
        _onCard(c.Card);
        // The first publish that shows a replacing card's text cancels the card it replaces.
        if (_replacing.TryGetValue(id, out var old) && IsShown(id)) SwapIn(id, old);
    }

    /// <summary>
    /// Walks the replacement links backwards from the newly shown card and cancels each older card.
    /// Example: C replaces B, which replaces A. When C is shown, B is cancelled, then A, each with
    /// its supersede reason or "turn_resumed".
    /// </summary>
    private void SwapIn(int id, int old)
    {
        _replacing.Remove(id);
        int? next = old;
        while (next is int current)
        {
            // Reads the next older link before CancelLocked runs, because CancelLocked removes the
            // link for the id it cancels.
            next = _replacing.Remove(current, out var older) ? older : null;
            var reason = _superseded.Remove(current, out var why) ? why : "turn_resumed";
            RemoveReplacementsOf(current);
            CancelLocked(current, reason);
        }
    }

    /// <summary>
    /// True when this chain was replacing a card that is still superseded. Its failure is then
    /// shown as cancelled, so the older card stays in place.
    /// </summary>
    private bool DropFailedReplacement(int id)
    {
        if (!_replacing.Remove(id, out var old) || !_superseded.ContainsKey(old)) return false;
        Mark(id, "replacement_dropped", old.ToString(CultureInfo.InvariantCulture));
        return true;
    }

    internal static bool IsNewTopic(Trigger t, AnswerConfig config, string? conversationBlock, string context,
        string? summary, bool codingRequest, bool probe) =>
        NewTopicHint(t, config, conversationBlock, context, summary, codingRequest, probe) != null;

    /// <summary>
    /// Returns null when no hint applies: the hint is off, a reply language is set, the question is
    /// not from the other speaker, it is a bridge, coding request or probe, there is no
    /// conversation block, or the question does not look new. Otherwise it returns an empty list,
    /// or up to four earlier topics when NewTopicNamesEarlier is set.
    /// </summary>
    internal static IReadOnlyList<string>? NewTopicHint(Trigger t, AnswerConfig config, string? conversationBlock,
        string context, string? summary, bool codingRequest, bool probe)
    {
        if (!config.NewTopicHint || config.ReplyLanguage != null || t.Source != SourceId.Others || t.Bridge != null
            || codingRequest || probe || conversationBlock == null) return null;
        var earlier = conversationBlock.StartsWith(ConversationPreamble, StringComparison.Ordinal)
            ? conversationBlock[ConversationPreamble.Length..]
            : conversationBlock;
        // Earlier conversation, recent context and summary are checked together as one history
        // text.
        var history = string.Join("\n", earlier, context, summary ?? "");
        if (!TopicShift.LooksNew(t.Text, history)) return null;
        if (!config.NewTopicNamesEarlier) return Array.Empty<string>();
        return TopicShift.EarlierTopics(history, t.Text, 4);
    }

    private void Mark(int id, string name, string? detail = null) =>
        _onMark(new TimingMark(id, name, NowNs, detail));

    /// <summary>
    /// True when the chain is gone, was cancelled, or its token was cancelled. All run-loop
    /// checkpoints use this.
    /// </summary>
    private bool IsDead(int id, CancellationToken token) =>
        !_chains.TryGetValue(id, out var c) || c.Cancelled || token.IsCancellationRequested;

    /// <summary>
    /// Shown means visible and with text in the part the user reads first: express text, or
    /// advanced text for a bridge. The &amp;&amp; binds tighter than ||.
    /// </summary>
    private bool IsShown(int id) =>
        _chains.TryGetValue(id, out var c) && c.Card.IsVisible
        && (c.Card.Express.Length > 0 || c.Card.ContinuesCardId.HasValue && c.Card.Advanced.Length > 0);

    private void Record(CallUsageRecord record)
    {
        _usageLog.Add(record);
        // Totals are summed again over the whole log on every record.
        _onUsage(record, UsageTotals.Sum(_usageLog));
    }

    /// <summary>
    /// Closes the chain's in-flight call at most once: Inflight is cleared, so later calls are
    /// no-ops. The call is logged with the tokens reported so far, plus estimates where the service
    /// did not report them.
    /// </summary>
    private void FinalizeCall(int id, string outcome)
    {
        if (!_chains.TryGetValue(id, out var c) || c.Inflight is not { } call) return;
        c.Inflight = null;
        var usage = call.Current;
        int? estimatedIn = null;
        int? estimatedOut = null;
        // Input estimate only for calls cut off before input was reported. Without calibration the
        // ratio is 1/3.5, so a 7,000-character request is estimated at 2,000 tokens.
        if (usage.InputTokens == null && outcome is "cancelled" or "timeout")
        {
            var ratio = _calibInChars > 0 && _calibInTokens > 0 ? (double)_calibInTokens / _calibInChars : 1 / 3.5;
            estimatedIn = (int)Math.Round(call.RequestChars * ratio, MidpointRounding.AwayFromZero);
        }
        // Output estimate when input was reported but output was not. The default ratio 0.25 makes
        // 400 streamed characters about 100 tokens.
        if (usage.InputTokens != null && usage.OutputTokens == null)
        {
            var ratio = _calibOutChars > 0 && _calibOutTokens > 0 ? (double)_calibOutTokens / _calibOutChars : 0.25;
            estimatedOut = (int)Math.Round(call.DeltaChars * ratio, MidpointRounding.AwayFromZero);
        }
        // Only completed calls feed calibration, so estimates rest on full request and response
        // sizes.
        if (outcome == "done")
        {
            if (usage.InputTokens is int inTokens && call.RequestChars > 0)
            {
                _calibInTokens += inTokens;
                _calibInChars += call.RequestChars;
            }
            if (usage.OutputTokens is int outTokens && call.DeltaChars > 0)
            {
                _calibOutTokens += outTokens;
                _calibOutChars += call.DeltaChars;
            }
        }
        Record(new CallUsageRecord(id, call.Phase, call.Attempt, outcome, usage.InputTokens, usage.OutputTokens,
            usage.CacheReadTokens.GetValueOrDefault(), usage.CacheCreationTokens.GetValueOrDefault(), NowNs,
            estimatedIn, estimatedOut));
    }

    /// <summary>
    /// Whatever way the loop ends, sources queued during it are cancelled.
    /// </summary>
    private async Task RunChainAsync(int id, string context, IReadOnlyList<string> topics, CancellationToken token)
    {
        try
        {
            await RunChainCoreAsync(id, context, topics, token).ConfigureAwait(false);
        }
        finally
        {
            FlushCancels();
        }
    }

    /// <summary>
    /// Attempt loop for one chain. It picks the prompt or a prepared answer, then streams in a
    /// loop: each pass first handles a pending extension, then builds a fresh, resumed or extending
    /// request, races the clients, and either completes, loops for an extension, retries, resumes
    /// from the shown text, or fails.
    /// </summary>
    private async Task RunChainCoreAsync(int id, string context, IReadOnlyList<string> topics, CancellationToken token)
    {
        // Slot 0 is the primary. Slots 1 and 2 are hedges that start only if no token has arrived
        // by their configured delay.
        var clients = new[] { _llm, _hedgeLlm, _hedgeLlm2 };
        Trigger trigger;
        IReadOnlyList<string>? topicHint;
        bool profileEligible;
        // Trigger, topic hint and profile eligibility are read under the lock, because Extend can
        // change the chain concurrently.
        lock (_gate)
        {
            if (!_chains.TryGetValue(id, out var c) || c.Finished) return;
            trigger = c.Trigger;
            topicHint = NewTopicHint(trigger, _config, c.ConversationBlock, context, c.Summary, c.CodingRequest, c.Probe);
            if (topicHint != null) Mark(id, "new_topic_hint");
            profileEligible = trigger.Bridge == null && c.PendingExtension == null && trigger.Source == SourceId.Others
                && _config.ReplyLanguage == null && _config.TranslationTarget == null && !c.CodingRequest && !c.Probe;
        }

        var profileGrounding = "";
        PreparedQA? profileAnswer = null;
        var bank = _config.PreparedAnswers;
        // Answer bank matches are looked up outside the lock. The grounding text is used only when
        // no reply language is configured. Prepared profile answers come only from eligible
        // questions.
        if (bank != null && (profileEligible || _config.ReplyLanguage == null))
        {
            var (qa, matches) = bank.Evaluate(trigger.Text, profileEligible);
            profileAnswer = qa;
            if (_config.ReplyLanguage == null) profileGrounding = Prompts.PreparedGrounding(matches);
        }

        CaptureContext? capture = null;

        // Builds the request for a question from the chain's current state. Recent lead openings
        // are passed only for fresh non-bridge answers. A bridge passes what was already said. The
        // system text is fitted to MaxSystemChars, and bank grounding is appended to the user
        // text.
        AnswerRequest RequestFor(Chain chain, string question, bool extending = false)
        {
            var t = chain.Trigger;
            var request = Prompts.AnswerRequestFor(question, t.Source, context, topics, t.SkipAllowed, _config,
                    t.Bridge == null && !extending ? _leadOpenings.Items : null, t.Bridge?.SaidSoFar,
                    chain.RecentQuestions, capture?.Block, chain.Summary, t.MaybeQuestion, chain.CodingRequest,
                    chain.CodingContext, chain.ContextLabel, chain.ConversationBlock, topicHint != null, topicHint)
                .FittingSystemChars(_config.MaxSystemChars);
            if (profileGrounding.Length != 0) return request with { UserText = request.UserText + profileGrounding };
            return request;
        }

        Trigger current;
        AnswerRequest baseRequest;
        double[] hedgeAt;
        ulong startedAt;
        IAnswerStreaming[] pools;
        lock (_gate)
        {
            if (!_chains.TryGetValue(id, out var c) || c.Finished) return;
            current = c.Trigger;
            capture = _config.CaptureContext?.Current;
            baseRequest = RequestFor(c, current.Text);
            string? prepared = null;
            // A prepared answer is used only for a fresh question, never for bridges or
            // extensions. The capture context's answer takes precedence over a profile answer. Its
            // translation part is stripped when no translation target is set.
            if (current.Bridge == null && c.PendingExtension == null
                && capture?.PreparedAnswer(current.Text, _config.ResponseLanguage) is { } found)
            {
                prepared = _config.TranslationTarget == null ? CaptureContext.WithoutTranslation(found) : found;
            }
            if (prepared != null)
            {
                Mark(id, "capture_prepared_answer");
            }
            else if (profileAnswer != null && c.PendingExtension == null && current.Bridge == null)
            {
                prepared = profileAnswer.CardText;
                Mark(id, "profile_prepared_answer");
            }
            // Zero, one or two hedge delays. The second is used only when the first is configured.
            hedgeAt = _config.HedgeAfterSeconds is double first
                ? _config.SecondHedgeAfterSeconds is double second ? new[] { first, second } : new[] { first }
                : Array.Empty<double>();
            startedAt = NowNs;
            // A prepared answer fills all three slots with the same local stream, so it goes
            // through the same race and splitting path as model output.
            pools = prepared != null
                ? Enumerable.Repeat<IAnswerStreaming>(new PreparedAnswerStream(prepared), 3).ToArray()
                : clients;
        }

        // Retries count restarts before any text was shown; continuations count resumes after text
        // was shown. Both add to the attempt number, and order is the slot rotation for the next
        // attempt.
        var retries = 0;
        var continuations = 0;
        var order = new[] { 0, 1, 2 };
        while (true)
        {
            InflightCall call;
            AnswerRequest request;
            double firstTokenTimeout;
            StreamWatch watch;
            StopFlag stop;
            lock (_gate)
            {
                if (IsDead(id, token))
                {
                    // A chain restarted under the same id belongs to a newer loop, so this loop
                    // exits without marking anything.
                    if (_chains.TryGetValue(id, out var owner) && owner.Cts.Token != token) return;
                    MarkFinished(id);
                    return;
                }
                var c = _chains[id];
                var extension = c.PendingExtension;
                if (extension != null)
                {
                    c.PendingExtension = null;
                    // An extension always goes to the live clients, because the prepared answer
                    // fit only the original question.
                    pools = clients;
                    // If the lead is complete, only the part after it is regenerated for the new
                    // question. Otherwise the whole answer starts over with a fresh retry count
                    // and first-token budget.
                    if (BeginExtension(id))
                    {
                        baseRequest = RequestFor(c, extension, true);
                    }
                    else
                    {
                        baseRequest = RequestFor(c, extension);
                        RestartAnswer(id);
                        startedAt = NowNs;
                        retries = 0;
                    }
                }
                if (c.Extending)
                {
                    var express = c.Card.Express;
                    // The extension prompt uses the first question text and the shown lead. Once
                    // advanced text exists, it becomes a continuation of everything shown, and the
                    // join is seeded with that text.
                    var extending = Prompts.Extending(baseRequest, c.SummaryQuestion ?? current.Text, express, TranslationTarget != null);
                    var advanced = c.Card.Advanced;
                    var shown = advanced.Length == 0 ? express : ShownSoFar(c);
                    c.JoinShown = shown;
                    c.JoinBuffer = "";
                    c.MarkerActive = false;
                    c.Translation.Restart();
                    c.TranslationThisAttempt = false;
                    request = advanced.Length == 0 ? extending : Prompts.Continuing(extending, shown, false);
                    firstTokenTimeout = _config.ExpressFirstTokenTimeout;
                    Mark(id, advanced.Length == 0 ? "extension_request_sent" : "continue_request_sent");
                    c.Card = c.Card with { AdvancedStatus = PhaseState.Streaming };
                }
                else
                {
                    var shown = c.ShownAnyText ? ShownSoFar(c) : null;
                    // Nothing shown yet: skip detection, splitter, bridge head and code marker all
                    // start fresh for this attempt.
                    if (shown == null)
                    {
                        c.SkipBuffer = "";
                        c.SkipDecided = !c.Trigger.SkipAllowed;
                        c.Splitter = new LeadSplitter(false, false);
                        c.BridgeHead = "";
                        c.Marker = new CodeMarker.Detector();
                    }
                    else if (!c.LeadDone)
                    {
                        // Resuming inside the lead: the splitter is rebuilt for text that
                        // continues an already started lead.
                        c.Splitter = new LeadSplitter(true, false);
                    }
                    c.JoinShown = shown;
                    c.JoinBuffer = "";
                    // Code-marker detection runs only on fresh non-bridge attempts when
                    // configured.
                    c.MarkerActive = _config.CodingMarker && current.Bridge == null && shown == null;
                    c.Translation.Restart();
                    c.TranslationThisAttempt = false;
                    var inLead = current.Bridge == null && !c.LeadDone;
                    request = shown == null ? baseRequest : Prompts.Continuing(baseRequest, shown, inLead);
                    // Fresh attempts share one first-token budget measured from startedAt.
                    // Example: a 6 s budget after 2.5 s spent on a failed attempt leaves 3.5 s,
                    // and at zero the deadline fires at once. Resumes get the full budget.
                    var elapsed = (NowNs - startedAt) / 1e9;
                    firstTokenTimeout = shown == null
                        ? Math.Max(0, _config.ExpressFirstTokenTimeout - elapsed)
                        : _config.ExpressFirstTokenTimeout;
                    Mark(id, shown == null ? "express_request_sent" : "continue_request_sent");
                    c.Card = current.Bridge == null && !c.LeadDone
                        ? c.Card with { ExpressStatus = PhaseState.Streaming }
                        : c.Card with { AdvancedStatus = PhaseState.Streaming };
                }
                Publish(id);
                call = new InflightCall("answer", retries + continuations + 1, request.RequestChars);
                c.Inflight = call;
                // A new watch and stop flag are made for each attempt. The watch is armed while
                // the lead is unfinished, and FinishLead disarms it, so stalls are policed only
                // during the lead.
                watch = new StreamWatch(!c.LeadDone, _time);
                c.Watch = watch;
                stop = new StopFlag();
                c.Stop = stop;
            }
            FlushCancels();

            // Clients in this attempt's rotated order. race.Value later indexes this array, not
            // the slots.
            var attemptClients = order.Select(i => pools[i]).ToArray();
            var race = new WinnerBox();
            AnswerStreamException error;
            try
            {
                // Stream callbacks run on stream threads and take _gate through Locked. Every
                // delta adds to the call's character count, which output estimates use.
                var stopReason = await ConsumeAsync(request, attemptClients, hedgeAt, firstTokenTimeout,
                    _config.StallAfterSeconds, watch, race,
                    i => Locked(() => StartedBackup(id, i)),
                    (i, u, won) => Locked(() => RecordBackup(id, i, u, won)),
                    () => call.LostRace = true,
                    d =>
                    {
                        call.AddChars(d.Length);
                        Locked(() => HandleDelta(id, d));
                    },
                    call.Update, stop, token).ConfigureAwait(false);
                lock (_gate)
                {
                    // A chain cancelled during the stream is closed here, unless a newer loop owns
                    // the id.
                    if (IsDead(id, token))
                    {
                        if (_chains.TryGetValue(id, out var owner) && owner.Cts.Token != token) return;
                        FinalizeCall(id, "cancelled");
                        MarkFinished(id);
                        return;
                    }
                    // When a backup won, the primary's in-flight call is logged as cancelled. The
                    // winner's usage arrives through RecordBackup.
                    if (call.LostRace) FinalizeCall(id, "cancelled");
                    // An extension that arrived during the stream closes this attempt and loops to
                    // send the extended request.
                    if (_chains[id].PendingExtension != null)
                    {
                        EndForExtension(id, stopReason == ExtensionStop);
                        continue;
                    }
                    Complete(id, stopReason);
                }
                return;
            }
            catch (Exception e) when (e is not OperationCanceledException || !token.IsCancellationRequested)
            {
                // Errors of other types are wrapped with the default error kind.
                error = e as AnswerStreamException
                    ?? new AnswerStreamException(default(StreamErrorKind), null, null, null, null);
            }
            catch (OperationCanceledException)
            {
                lock (_gate)
                {
                    if (_chains.TryGetValue(id, out var owner) && owner.Cts.Token != token) return;
                    FinalizeCall(id, "cancelled");
                    MarkFinished(id);
                }
                return;
            }

            bool backoff;
            lock (_gate)
            {
                if (IsDead(id, token))
                {
                    if (_chains.TryGetValue(id, out var owner) && owner.Cts.Token != token) return;
                    FinalizeCall(id, "cancelled");
                    MarkFinished(id);
                    return;
                }
                FinalizeCall(id, error.Kind == StreamErrorKind.Timeout ? "timeout" : "failed");
                // A failure while an extension is pending is treated like a stopped stream, and
                // the extended request is sent next.
                if (_chains[id].PendingExtension != null)
                {
                    EndForExtension(id, true);
                    continue;
                }
                // The answer text was complete and only the translation failed, so the card keeps
                // the answer and ends.
                if (_chains[id].AnswerPartDone)
                {
                    EndTranslationAfterError(id, error);
                    return;
                }
                var c = _chains[id];
                var resuming = c.ShownAnyText;
                // Resumes need a transient error and must stay under MaxContinuations. Fresh
                // retries follow MayRetry.
                if (!(resuming
                        ? error.IsTransient && continuations < _config.MaxContinuations
                        : MayRetry(error, retries, current)))
                {
                    Fail(id, error);
                    return;
                }
                if (resuming) continuations++;
                else retries++;
                Mark(id, resuming ? "continue_retry" : "express_retry",
                    error.Code + (resuming ? "; resuming from the shown text" : "; retrying"));
                // Only a fresh retry shows the retrying state; a resume keeps the shown text as it
                // is.
                if (!resuming)
                {
                    c.Card = c.Card with { Retrying = true };
                    Publish(id);
                }
                // Fresh retries always back off. Resumes back off only when the service throttled.
                backoff = !resuming || error.IsThrottled;
                // The next attempt starts with the slot after the last winner and puts the winner
                // last. Example: slot 0 won, so the order becomes 1, 2, 0. With no winner it
                // rotates from the first slot in the current order.
                var winner = order[race.Value.GetValueOrDefault()];
                order = new[] { (winner + 1) % 3, (winner + 2) % 3, winner };
            }
            FlushCancels();
            if (backoff)
            {
                try
                {
                    // A cancellation during backoff is ignored here; the next pass sees the dead
                    // chain and exits.
                    await BackoffAsync(error, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
        }
    }

    /// <summary>
    /// Races the primary against backups started by hedge timers. Every task posts an Outcome to
    /// one channel, and the loop reacts to each. Returns the winner's stop reason, ExtensionStop
    /// when the stop flag ended the stream, or throws on timeout, stall or failure.
    /// </summary>
    private async Task<string> ConsumeAsync(
        AnswerRequest request,
        IAnswerStreaming[] clients,
        double[] hedgeAt,
        double deadline,
        double? stallAfter,
        StreamWatch watch,
        WinnerBox race,
        Action<int> onHedge,
        Action<int, TokenUsage, bool> onBackupUsage,
        Action onBackupWon,
        Action<string> onDelta,
        Action<TokenUsage> onUsage,
        StopFlag stopFlag,
        CancellationToken token)
    {
        // Cancelling this linked source ends every stream and timer of the attempt at once, in the
        // finally block below.
        using var group = CancellationTokenSource.CreateLinkedTokenSource(token);
        var groupToken = group.Token;
        var outcomes = Channel.CreateUnbounded<Outcome>();
        var tasks = new List<Task>();
        // Set to 1 by the first delta from any stream. The timers read it to tell whether text has
        // arrived.
        var firstToken = 0;

        // Each task reports exactly one outcome. Cancellation becomes Ignored, which the read loop
        // skips.
        void Run(Func<Task<Outcome>> work) => tasks.Add(Task.Run(async () =>
        {
            Outcome outcome;
            try
            {
                outcome = await work().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                outcome = new Outcome.Ignored();
            }
            outcomes.Writer.TryWrite(outcome);
        }));

        // One client's stream. Each delta must claim the race; a stream that finds another winner
        // stops with Lost. Only slot 0's usage goes to the in-flight call, and backups report
        // theirs through onBackupUsage.
        async Task<Outcome> Stream(int index)
        {
            var usage = new TokenUsage(null, null, null, null);
            string? stopReason = null;
            var stopped = false;

            void ReportUsage()
            {
                if (index > 0) onBackupUsage(index, usage, race.Value == index);
            }

            try
            {
                await foreach (var e in clients[index].StreamAsync(request, groupToken).WithCancellation(groupToken).ConfigureAwait(false))
                {
                    switch (e)
                    {
                        case AnswerStreamEvent.TextDelta delta:
                            if (!race.Claim(index))
                            {
                                ReportUsage();
                                return new Outcome.Lost();
                            }
                            // The first delta overall ends hedging. When it comes from a backup,
                            // the primary's call is flagged as having lost.
                            if (Interlocked.Exchange(ref firstToken, 1) == 0 && index > 0) onBackupWon();
                            watch.Delta();
                            onDelta(delta.Text);
                            // The flag is checked after the delta is delivered, so the text that
                            // made Apply set it is kept.
                            if (stopFlag.IsSet)
                            {
                                ReportUsage();
                                return new Outcome.Stopped();
                            }
                            break;
                        case AnswerStreamEvent.Usage u:
                            usage = usage.Merge(u.Tokens);
                            if (index == 0) onUsage(u.Tokens);
                            break;
                        case AnswerStreamEvent.MessageStop messageStop:
                            stopped = true;
                            stopReason = messageStop.StopReason;
                            break;
                    }
                }
                ReportUsage();
                // Ends without a stop event and nothing won: failure. Stopped cleanly with no text
                // anywhere: EmptyStop. Another stream won: Lost. This stream won but had no stop
                // event: failure.
                if (!stopped && race.Value == null)
                    throw new AnswerStreamException(default(StreamErrorKind), null, null, null, null);
                if (race.Value == null) return new Outcome.EmptyStop(stopReason ?? "end_turn");
                if (race.Value != index) return new Outcome.Lost();
                if (!stopped)
                    throw new AnswerStreamException(default(StreamErrorKind), null, null, null, null);
                return new Outcome.Done(stopReason ?? "end_turn");
            }
            catch (Exception ex)
            {
                ReportUsage();
                // Winner tells the read loop whether the failing stream was the one supplying
                // text.
                return new Outcome.Failed(ex, race.Value == index);
            }
        }

        async Task<Outcome> HedgeTimer(int index, double delay)
        {
            await Task.Delay(TimeSpan.FromSeconds(delay), _time, groupToken).ConfigureAwait(false);
            return new Outcome.HedgeDue(index);
        }

        async Task<Outcome> DeadlineDue()
        {
            await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, deadline)), _time, groupToken).ConfigureAwait(false);
            return new Outcome.Deadline();
        }

        // Polls the watch until it is disarmed (WatchOff, which the read loop ignores) or until
        // text has arrived and the watch reports no delta for stallSeconds.
        async Task<Outcome> WatchStall(double stallSeconds)
        {
            do
            {
                await Task.Delay(WatchdogInterval, _time, groupToken).ConfigureAwait(false);
                watch.Poll();
                if (!watch.IsArmed) return new Outcome.WatchOff();
            } while (Volatile.Read(ref firstToken) != 1 || !watch.Stalled(stallSeconds));
            return new Outcome.Stalled();
        }

        // streaming counts live streams and pendingHedges counts timers not yet fired. Hedges are
        // capped by both the configured delays and the clients available.
        Run(() => Stream(0));
        var streaming = 1;
        var pendingHedges = 0;
        for (var i = 0; i < hedgeAt.Length && i + 1 < clients.Length; i++)
        {
            pendingHedges++;
            var index = i + 1;
            var delay = hedgeAt[i];
            Run(() => HedgeTimer(index, delay));
        }
        Run(DeadlineDue);
        // The stall watcher runs only when a stall threshold is set and the watch is armed.
        if (stallAfter is double stallSeconds && watch.IsArmed) Run(() => WatchStall(stallSeconds));

        try
        {
            while (true)
            {
                switch (await outcomes.Reader.ReadAsync(groupToken).ConfigureAwait(false))
                {
                    case Outcome.Done done:
                        return done.StopReason;
                    case Outcome.HedgeDue hedge:
                        pendingHedges--;
                        // A hedge that fires after the first token is dropped.
                        if (Volatile.Read(ref firstToken) == 1) break;
                        streaming++;
                        onHedge(hedge.Index);
                        Run(() => Stream(hedge.Index));
                        break;
                    case Outcome.Deadline:
                        // The first-token deadline fails the attempt only if no text has arrived
                        // yet.
                        if (Volatile.Read(ref firstToken) != 0) break;
                        throw new AnswerStreamException(StreamErrorKind.Timeout, null, null, null, null);
                    case Outcome.Stalled:
                        throw new AnswerStreamException(StreamErrorKind.Stalled, null, null, null, null);
                    case Outcome.Stopped:
                        return ExtensionStop;
                    case Outcome.Lost:
                        streaming--;
                        break;
                    case Outcome.EmptyStop empty:
                        streaming--;
                        // An empty answer is accepted only when no stream is running, no hedge is
                        // pending and no text arrived. Otherwise the loop waits for the others.
                        if (streaming != 0 || pendingHedges != 0 || Volatile.Read(ref firstToken) != 0) break;
                        return empty.StopReason;
                    case Outcome.Failed failed:
                        streaming--;
                        // A backup that had not won may fail quietly while other streams run. A
                        // failure of the winner, or of the last running stream, ends the attempt.
                        if (!failed.Winner && streaming != 0) break;
                        throw failed.Error;
                }
            }
        }
        finally
        {
            // Cancels every stream and timer and waits for all of them, so no task outlives the
            // attempt. Run turns their cancellations into outcomes, so WhenAll does not throw on
            // them.
            group.Cancel();
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Collapses each whitespace run from start onwards into one space. ends[k] is the index just
    /// past the source characters of collapsed character k. Example: "a  b" gives "a b" with ends
    /// 1, 3, 4.
    /// </summary>
    private static (List<char> Chars, List<int> Ends) Collapsed(string s, int start = 0)
    {
        var chars = new List<char>();
        var ends = new List<int>();
        for (var i = start; i < s.Length; i++)
        {
            if (char.IsWhiteSpace(s[i]))
            {
                if (chars.Count == 0 || chars[^1] != ' ')
                {
                    chars.Add(' ');
                    ends.Add(i + 1);
                }
                else
                {
                    ends[^1] = i + 1;
                }
            }
            else
            {
                chars.Add(s[i]);
                ends.Add(i + 1);
            }
        }
        return (chars, ends);
    }

    /// <summary>
    /// Candidate repeats of the shown tail: from each word start in the last 80 characters, the
    /// collapsed rest of the text without trailing space. Anchors under four characters with no
    /// space are dropped. Example: "the big cat" yields "the big cat" and "big cat" but not "cat".
    /// Longest anchors come first.
    /// </summary>
    private static List<List<char>> Anchors(string shown)
    {
        var anchors = new List<List<char>>();
        for (var i = shown.Length - Math.Min(JoinTailChars, shown.Length); i < shown.Length; i++)
        {
            if (char.IsWhiteSpace(shown[i])) continue;
            if (i > 0 && !char.IsWhiteSpace(shown[i - 1])) continue;
            var anchor = Collapsed(shown, i).Chars;
            while (anchor.Count > 0 && anchor[^1] == ' ') anchor.RemoveAt(anchor.Count - 1);
            if (anchor.Count >= 4 || anchor.Contains(' ')) anchors.Add(anchor);
        }
        return anchors;
    }

    private static bool StartsWith(List<char> text, List<char> prefix) =>
        text.Count >= prefix.Count && text.Take(prefix.Count).SequenceEqual(prefix);

    /// <summary>
    /// Trailing word of the shown text, or empty when it ends in whitespace. Example: "data migr"
    /// gives "migr".
    /// </summary>
    private static string LastToken(string shown)
    {
        if (shown.Length == 0 || char.IsWhiteSpace(shown[^1])) return "";
        var i = shown.Length - 1;
        while (i >= 0 && !char.IsWhiteSpace(shown[i])) i--;
        return shown[(i + 1)..];
    }

    private static bool IsNewline(char c) =>
        c is '\n' or '\v' or '\f' or '\r' or '\u0085' or '\u2028' or '\u2029';

    /// <summary>
    /// Drops a first line made only of dashes, spaces and tabs that starts with "---", together
    /// with its line break, and returns the text after it without leading whitespace. Returns the
    /// input unchanged while that line has no line break yet.
    /// </summary>
    private static string StrippingDelimiterLine(string output)
    {
        var trimmed = output.TrimStart();
        if (!trimmed.StartsWith("---", StringComparison.Ordinal)) return output;
        var newline = -1;
        for (var i = 0; i < trimmed.Length; i++)
        {
            if (IsNewline(trimmed[i]))
            {
                newline = i;
                break;
            }
        }
        if (newline < 0 || trimmed[..newline].Any(c => c is not (' ' or '\t' or '-'))) return output;
        var skip = trimmed[newline] == '\r' && newline + 1 < trimmed.Length && trimmed[newline + 1] == '\n' ? 2 : 1;
        return trimmed[(newline + skip)..];
    }

    // The join between an answer and what it continues.  An answer arrives in pieces — a sentence,
    // a paragraph, a whole continuation at once — and when it continues something a word can already
    // be visibly begun by the time its first delta arrives, because the card is published as text
    // lands.  What is added must then join what is there.
    internal static bool ContinuationJoinPending(string shown, string buffer, bool dropDelimiterLine = false)
    {
        // Returns true to keep buffering. That holds for delimiter-only text when the delimiter is
        // dropped, for whitespace only, for a strict prefix of a shown-tail anchor, or for one
        // word that is a prefix or extension of the last shown word. Example: shown "the migr"
        // with buffer "migr" waits, while "migration runs" is flushed.
        if (buffer.Length >= JoinMaxBuffer) return false;
        if (dropDelimiterLine && buffer.TrimStart().All(c => c is ' ' or '\t' or '-')) return true;
        var text = dropDelimiterLine ? StrippingDelimiterLine(buffer) : buffer;
        var added = Collapsed(text.TrimStart()).Chars;
        if (added.Count == 0) return true;
        if (Anchors(shown).Any(a => a.Count > added.Count && StartsWith(a, added))) return true;
        if (!added.Contains(' '))
        {
            var last = LastToken(shown).ToList();
            if (last.Count > 0 && (StartsWith(last, added) || StartsWith(added, last))) return true;
        }
        return false;
    }

    /// <summary>
    /// Joins continuation output to the shown text. A repeat of a shown-tail anchor is cut off, a
    /// word that completes the shown partial word keeps only its new letters, and a missing space
    /// is added between words. Example: shown "We use Postgres", output "Postgres because it
    /// scales" gives " because it scales".
    /// </summary>
    internal static string ContinuationJoin(string shown, string output, bool dropDelimiterLine = false)
    {
        output = dropDelimiterLine ? StrippingDelimiterLine(output) : output;
        var trimmed = output.TrimStart();
        var (chars, ends) = Collapsed(trimmed);
        foreach (var anchor in Anchors(shown))
        {
            if (!StartsWith(chars, anchor)) continue;
            // ends maps the anchor's last collapsed character back to its position in the
            // uncollapsed output.
            var rest = trimmed[ends[anchor.Count - 1]..];
            // When the shown text already ends in whitespace, leading spaces and tabs of the
            // remainder are dropped so it is not doubled.
            if (shown.Length > 0 && char.IsWhiteSpace(shown[^1])) rest = rest.TrimStart(' ', '\t');
            return rest;
        }
        var last = LastToken(shown);
        var firstWord = 0;
        while (firstWord < trimmed.Length && !char.IsWhiteSpace(trimmed[firstWord])) firstWord++;
        // Only when the output's first word is longer than the shown partial word. Example: shown
        // "migr", output "migration runs" gives "ation runs".
        if (last.Length > 0 && firstWord > last.Length && trimmed.StartsWith(last, StringComparison.Ordinal))
            return trimmed[last.Length..];
        // Shown text ends mid-word and the output starts with a letter or digit, so a space is
        // added to keep the two words apart.
        if (shown.Length > 0 && !char.IsWhiteSpace(shown[^1]) && output.Length > 0 && char.IsLetterOrDigit(output[0]))
            return " " + output;
        return output;
    }

    /// <summary>
    /// Closes an attempt interrupted for an extension. Held marker, join and translation text is
    /// flushed first. If the lead was still open, it is finished unless the answer is a skip. The
    /// call is logged as cancelled when stopped and as done otherwise.
    /// </summary>
    private void EndForExtension(int id, bool stopped)
    {
        var c = _chains[id];
        FlushMarker(id);
        FlushJoin(id);
        if (TranslationTarget != null) RoutePieces(id, c.Translation.Finish());
        if (!c.LeadDone)
        {
            Apply(id, c.Splitter.Finish());
            if (!c.SkipAtDelimiter && (c.SkipDecided || !IsSkip(c.SkipBuffer)))
            {
                FlushSkipBuffer(id);
                if (!c.LeadDone && !string.IsNullOrWhiteSpace(c.Card.Express)) FinishLead(id);
            }
        }
        FinalizeCall(id, stopped ? "cancelled" : "done");
    }

    /// <summary>
    /// Starts an extension only when the lead finished normally with text and was not a skip. The
    /// details are cleared and a splitter is built that takes everything as continuation. Returning
    /// false tells the caller to restart the whole answer.
    /// </summary>
    private bool BeginExtension(int id)
    {
        var c = _chains[id];
        if (!c.LeadDone || c.Card.ExpressStatus.Status != PhaseStatus.Done || c.SkipAtDelimiter
            || string.IsNullOrWhiteSpace(c.Card.Express)) return false;
        DropDetails(id);
        c.Extending = true;
        c.Finished = false;
        c.AnswerPartDone = false;
        c.Splitter = new LeadSplitter(false, true);
        c.SkipDecided = true;
        c.SkipBuffer = "";
        c.TranslationText = "";
        Mark(id, "extension_started");
        return true;
    }

    /// <summary>
    /// Returns the chain to its fresh state, as if no text had been shown, so the extended question
    /// gets a complete new answer.
    /// </summary>
    private void RestartAnswer(int id)
    {
        var c = _chains[id];
        c.Extending = false;
        c.SummaryQuestion = null;
        c.Finished = false;
        c.ShownAnyText = false;
        c.LeadDone = false;
        c.ContShown = false;
        c.SkipBuffer = "";
        c.SkipDecided = !c.Trigger.SkipAllowed;
        c.SkipAtDelimiter = false;
        c.Splitter = new LeadSplitter(false, false);
        c.AnswerPartDone = false;
        c.TranslationText = "";
        c.JoinShown = null;
        c.JoinBuffer = "";
        c.Card = c.Card with { Express = "", ExpressStatus = PhaseState.Pending, Retrying = false };
        DropDetails(id);
        c.Card = c.Card with { AdvancedStatus = PhaseState.Pending };
        Mark(id, "answer_restarted");
    }

    /// <summary>
    /// Wraps stream callbacks: the action runs under _gate, and queued cancellations are flushed
    /// once the lock is released.
    /// </summary>
    private void Locked(Action action)
    {
        lock (_gate) action();
        FlushCancels();
    }

    private void MarkFinished(int id)
    {
        if (_chains.TryGetValue(id, out var c)) c.Finished = true;
    }

    /// <summary>
    /// Only transient errors retry. The first retry is always allowed, the second only while the
    /// trigger is younger than SecondRetryMaxAgeS, and there is never a third. Example: with a
    /// limit of 8 s, an error 5 s after firing retries, and one at 10 s fails.
    /// </summary>
    private bool MayRetry(AnswerStreamException e, int retries, Trigger t)
    {
        if (!e.IsTransient) return false;
        if (retries == 0) return true;
        if (retries != 1) return false;
        var now = NowNs;
        return now >= t.FiredAtNs && (now - t.FiredAtNs) / 1e9 < _config.SecondRetryMaxAgeS;
    }

    private Task BackoffAsync(AnswerStreamException? e, CancellationToken token)
    {
        var (min, max) = _config.RetryBackoff;
        // Random delay within the configured range. When the range is empty or reversed, the
        // minimum is used.
        var delay = max > min ? min + Random.Shared.NextDouble() * (max - min) : min;
        // A throttle with a retry-after value waits that long, clamped to 0 to 1 s. Example: 30 s
        // gives 1 s.
        if (e is { IsThrottled: true, RetryAfterSeconds: double retryAfter })
            delay = Math.Min(Math.Max(retryAfter, 0), 1);
        if (!(delay > 0)) return Task.CompletedTask;
        return Task.Delay(TimeSpan.FromSeconds(delay), _time, token);
    }

    /// <summary>
    /// The text a continuation prompt resumes from. Lead and details are joined with the same "---"
    /// delimiter line the splitter separates them by.
    /// </summary>
    private static string ShownSoFar(Chain c)
    {
        if (c.Card.ContinuesCardId.HasValue) return c.Card.Advanced;
        if (!c.LeadDone) return c.Card.Express;
        return c.Card.Express + "\n---\n" + c.Card.Advanced;
    }

    /// <summary>
    /// Ends a stream that finished normally. Held text is flushed first, and since that can finish
    /// the chain, Finished is checked again afterwards. A "max_tokens" stop counts as cut by the
    /// limit.
    /// </summary>
    private void Complete(int id, string? stopReason = null)
    {
        if (!_chains.TryGetValue(id, out var c) || c.Finished) return;
        FlushMarker(id);
        FlushJoin(id);
        if (TranslationTarget != null) RoutePieces(id, c.Translation.Finish());
        if (c.Finished) return;
        var cutByLimit = stopReason == "max_tokens";
        // The answer part was completed earlier at the translation marker, so only the translation
        // is finished, truncated when cut by the limit.
        if (c.AnswerPartDone)
        {
            if (cutByLimit) TruncateTranslation(id);
            FinishTranslation(id);
            FinalizeCall(id, "done");
            c.Finished = true;
            Publish(id);
            return;
        }
        FinishAnswerPart(id, cutByLimit && TranslationTarget != null, true);
    }

    /// <summary>
    /// Closes the answer part of a card. atEnd is false when the translation marker closes it
    /// mid-stream, so the chain keeps running for the translation.
    /// </summary>
    private void FinishAnswerPart(int id, bool cutByLimit, bool atEnd)
    {
        var c = _chains[id];
        if (c.IsBridge)
        {
            CompleteBridge(id, cutByLimit, atEnd);
            return;
        }
        Apply(id, c.Splitter.Finish());
        // A skip answer hides the card and drops any pending replacement link.
        if (c.SkipAtDelimiter || !c.SkipDecided && IsSkip(c.SkipBuffer))
        {
            _replacing.Remove(id);
            FinalizeCall(id, "skipped");
            c.Card = c.Card with { ExpressStatus = PhaseState.Skipped, AdvancedStatus = PhaseState.Cancelled };
            c.Finished = true;
            Mark(id, "skipped");
            if (c.Probe) Mark(id, "coding_probe_skip");
            Publish(id);
            return;
        }
        FlushSkipBuffer(id);
        // No lead text at all is an invalid response, or a cancellation if this was a replacement
        // that can be dropped.
        if (string.IsNullOrWhiteSpace(c.Card.Express))
        {
            FinalizeCall(id, "failed");
            c.Card = c.Card with
            {
                ExpressStatus = DropFailedReplacement(id) ? PhaseState.Cancelled : PhaseState.Failed(AnswerFailure.InvalidResponse),
                AdvancedStatus = PhaseState.Cancelled,
            };
            c.Finished = true;
            Mark(id, "error", "empty answer");
            Publish(id);
            return;
        }
        var leadWasDone = c.LeadDone;
        if (!leadWasDone) FinishLead(id);
        if (atEnd) FinalizeCall(id, "done");
        // Missing details are marked unavailable, with "no delimiter" when the lead only ended
        // here and "empty continuation" when it had ended before.
        if (string.IsNullOrWhiteSpace(c.Card.Advanced))
        {
            c.Card = c.Card with { AdvancedStatus = PhaseState.Cancelled, AdvancedUnavailable = true };
            Mark(id, "advanced_unavailable", leadWasDone ? "empty continuation" : "no delimiter");
        }
        else
        {
            _continuationOpenings.Record(c.Card.Advanced);
            c.Card = c.Card with { AdvancedStatus = PhaseState.Done, AdvancedTruncated = c.Card.AdvancedTruncated | cutByLimit };
            Mark(id, "advanced_done", cutByLimit ? "max_tokens" : null);
        }
        c.AnswerPartDone = true;
        if (atEnd) c.Finished = true;
        Publish(id);
    }

    private LiveLanguage? TranslationTarget => _config.TranslationTarget;

    /// <summary>
    /// The translation part has begun, so the held join is flushed and the answer part closed
    /// without finishing the chain.
    /// </summary>
    private void TranslationMarkerSeen(int id)
    {
        var c = _chains[id];
        if (c.AnswerPartDone || c.Finished) return;
        FlushJoin(id);
        FinishAnswerPart(id, false, false);
    }

    /// <summary>
    /// The answer stays as shown; the translation keeps whatever arrived, and the chain ends.
    /// </summary>
    private void EndTranslationAfterError(int id, AnswerStreamException e)
    {
        FinishTranslation(id);
        _chains[id].Finished = true;
        Mark(id, "translation_failed", e.Code);
        Publish(id);
    }

    /// <summary>
    /// Drops the last unfinished translation line. Example: "Hola\nAdi" becomes "Hola", and text
    /// with no line break becomes empty.
    /// </summary>
    private void TruncateTranslation(int id)
    {
        var target = TranslationTarget;
        if (target == null) return;
        var c = _chains[id];
        var cut = c.TranslationText.LastIndexOf('\n');
        c.TranslationText = cut >= 0 ? c.TranslationText[..cut] : "";
        c.Card = c.Card with { TranslationTruncated = true, TranslationLanguage = TranslationLocale(target) };
        Mark(id, "translation_truncated");
    }

    /// <summary>
    /// Answer pieces are applied first. Then, if the translation marker was seen, the answer part
    /// is closed. Then translation pieces are appended. Nothing is translated once the chain is
    /// finished or an extension is pending.
    /// </summary>
    private void RoutePieces(int id, IReadOnlyList<TranslationSplitter.Piece> pieces)
    {
        foreach (var piece in pieces)
        {
            if (piece is TranslationSplitter.Piece.Answer answer) RouteAnswer(id, answer.Text);
        }
        var c = _chains[id];
        if (c.Finished || c.PendingExtension != null) return;
        if (c.Translation.SawMarker && !c.AnswerPartDone)
        {
            TranslationMarkerSeen(id);
            if (c.Finished) return;
        }
        foreach (var piece in pieces)
        {
            if (piece is not TranslationSplitter.Piece.Translation translation) continue;
            // The first translation piece of each attempt replaces the earlier translation text
            // instead of adding to it.
            if (!c.TranslationThisAttempt)
            {
                c.TranslationThisAttempt = true;
                c.TranslationText = "";
            }
            c.TranslationText += translation.Text;
            UpdateTranslation(id, false);
        }
    }

    private void FinishTranslation(int id) => UpdateTranslation(id, true);

    /// <summary>
    /// Re-parses the whole translation text into its express and details parts, and publishes only
    /// when one of them changed. Nothing is done without a target or when there was never any
    /// translation.
    /// </summary>
    private void UpdateTranslation(int id, bool final)
    {
        var c = _chains[id];
        var target = TranslationTarget;
        if (target == null || c.TranslationText.Length == 0 && c.Card.ExpressTranslation.Length == 0
            && c.Card.AdvancedTranslation.Length == 0) return;
        var (express, advanced) = TranslationSplitter.Parse(c.TranslationText, final);
        if (express == c.Card.ExpressTranslation && advanced == c.Card.AdvancedTranslation) return;
        c.Card = c.Card with
        {
            ExpressTranslation = express,
            AdvancedTranslation = advanced,
            TranslationLanguage = TranslationLocale(target),
        };
        Publish(id);
    }

    /// <summary>
    /// The configured locale is used only when it resolves to the target language; otherwise the
    /// target's default locale is used.
    /// </summary>
    private string TranslationLocale(LiveLanguage target)
    {
        var configured = _config.TranslationLanguage;
        if (configured == null || LiveLanguages.Resolve(configured)?.Id != target.Id) return target.DefaultLocale;
        return configured;
    }

    /// <summary>
    /// Ends a chain whose attempt cannot be retried. Held text is flushed first so partial output
    /// reaches the card. A failure after the lead marks only the details failed, and a failure
    /// during the lead shows the buffered text unless it is a skip.
    /// </summary>
    private void Fail(int id, AnswerStreamException e)
    {
        if (!_chains.TryGetValue(id, out var c)) return;
        if (DropFailedReplacement(id))
        {
            c.Card = c.Card with { ExpressStatus = PhaseState.Cancelled, AdvancedStatus = PhaseState.Cancelled };
            c.Finished = true;
            Mark(id, "error", e.Code);
            Publish(id);
            return;
        }
        FlushMarker(id);
        FlushJoin(id);
        if (TranslationTarget != null) RoutePieces(id, c.Translation.Finish());
        if (c.AnswerPartDone)
        {
            EndTranslationAfterError(id, e);
            return;
        }
        if (c.LeadDone)
        {
            c.Card = c.Card with { AdvancedStatus = PhaseState.Failed(e.Failure) };
        }
        else
        {
            if (!c.SkipDecided)
            {
                if (!IsSkip(c.SkipBuffer)) AppendLead(id, c.SkipBuffer, "express_partial_before_error");
                c.SkipBuffer = "";
                c.SkipDecided = true;
            }
            c.Card = c.Card with { ExpressStatus = PhaseState.Failed(e.Failure), AdvancedStatus = PhaseState.Cancelled };
        }
        c.Finished = true;
        Mark(id, "error", e.Code);
        Publish(id);
    }

    /// <summary>
    /// Matches "SKIP" alone or any text up to six characters that starts with it, compared
    /// case-insensitively after trimming. Example: "skip." matches, "SKIPPED" does not.
    /// </summary>
    private static bool IsSkip(string buffer)
    {
        var text = buffer.Trim().ToUpperInvariant();
        return text == "SKIP" || text.StartsWith("SKIP", StringComparison.Ordinal) && text.Length <= 6;
    }

    /// <summary>
    /// Entry point for each streamed delta, under _gate. The code marker may hold text back, then
    /// the join buffer may hold it, and otherwise it goes straight on to routing.
    /// </summary>
    private void HandleDelta(int id, string delta)
    {
        if (!_chains.TryGetValue(id, out var c) || c.Cancelled || c.Finished) return;
        if (c.MarkerActive && !c.Marker.IsPassing)
        {
            delta = c.Marker.Feed(delta);
            if (c.Marker.Flagged) CodeMarkerSeen(id);
            // A code-only probe whose marker decided the answer is not code is cancelled at once.
            if (c.Trigger.ProbeCodeOnly && c.Probe && c.Marker.IsPassing && !c.Marker.Flagged)
            {
                Mark(id, "coding_probe_skip");
                CancelLocked(id, "probe_not_code");
                return;
            }
            if (delta.Length == 0) return;
        }
        // While a join is pending, text is buffered until the join can be decided, then flushed as
        // one piece.
        if (c.JoinShown is { } shown)
        {
            c.JoinBuffer += delta;
            if (!ContinuationJoinPending(shown, c.JoinBuffer, !DelimiterPending(c))) FlushJoin(id);
            return;
        }
        Route(id, delta);
    }

    /// <summary>
    /// The delimiter still matters while a non-bridge lead is unfinished, so the join keeps the
    /// "---" line for the splitter. Otherwise it is dropped.
    /// </summary>
    private static bool DelimiterPending(Chain c) => !c.IsBridge && !c.LeadDone;

    /// <summary>
    /// Reported at most once per chain. Coding requests, bridges and coding cards are excluded. A
    /// probe that flags code stops being a probe, so it is no longer hidden or cancelled as one.
    /// </summary>
    private void CodeMarkerSeen(int id)
    {
        var c = _chains[id];
        if (c.MarkerReported || c.CodingRequest || c.IsBridge || c.Card.CardKind == AnswerCardKind.Coding) return;
        c.MarkerReported = true;
        c.Probe = false;
        Mark(id, "coding_marker");
        _onCodeMarker(c.Trigger, c.Card.Kind);
    }

    /// <summary>
    /// Releases text the code marker still holds at the end of a stream and feeds it through the
    /// normal delta path.
    /// </summary>
    private void FlushMarker(int id)
    {
        var c = _chains[id];
        if (!c.MarkerActive || c.Marker.IsPassing) return;
        var held = c.Marker.Finish();
        if (held.Length > 0) HandleDelta(id, held);
    }

    private bool IsHiddenProbe(int id) =>
        _chains.TryGetValue(id, out var c) && c.Probe && !c.ProbeShown;

    private void CancelUnshownProbes()
    {
        foreach (var id in _order.ToArray())
        {
            if (_chains.TryGetValue(id, out var c) && !c.Finished && IsHiddenProbe(id)) CancelLocked(id, "probe_superseded");
        }
    }

    /// <summary>
    /// Clears the join state before routing the joined text, so the routed text is not buffered
    /// again.
    /// </summary>
    private void FlushJoin(int id)
    {
        var c = _chains[id];
        var shown = c.JoinShown;
        if (shown == null) return;
        var buffer = c.JoinBuffer;
        c.JoinShown = null;
        c.JoinBuffer = "";
        var joined = ContinuationJoin(shown, buffer, !DelimiterPending(c));
        if (joined.Length > 0) Route(id, joined);
    }

    private void Route(int id, string delta)
    {
        if (TranslationTarget != null)
        {
            RoutePieces(id, _chains[id].Translation.Feed(delta));
            return;
        }
        RouteAnswer(id, delta);
    }

    /// <summary>
    /// Bridge text goes straight to the details. Other text is split into lead, delimiter and
    /// continuation pieces.
    /// </summary>
    private void RouteAnswer(int id, string delta)
    {
        var c = _chains[id];
        if (c.IsBridge)
        {
            BridgeDelta(id, delta);
            return;
        }
        Apply(id, c.Splitter.Feed(delta));
    }

    private void Apply(int id, IReadOnlyList<AnswerPiece> pieces)
    {
        foreach (var piece in pieces)
        {
            var c = _chains[id];
            // Once the lead has been decided as a skip at the delimiter, all later pieces are
            // ignored.
            if (c.SkipAtDelimiter) return;
            switch (piece)
            {
                case AnswerPiece.Lead lead:
                    LeadText(id, lead.Text);
                    break;
                case AnswerPiece.Delimiter:
                    // The delimiter forces the skip decision: a buffered skip ends processing, and
                    // any other buffered text is shown.
                    if (!c.SkipDecided)
                    {
                        if (IsSkip(c.SkipBuffer))
                        {
                            c.SkipAtDelimiter = true;
                            return;
                        }
                        FlushSkipBuffer(id);
                    }
                    FinishLead(id);
                    c.Card = c.Card with { AdvancedStatus = PhaseState.Streaming };
                    Publish(id);
                    // An extension that arrived during the lead stops the stream once the lead is
                    // complete.
                    if (c.PendingExtension != null) c.Stop.Set();
                    break;
                // Continuation text is dropped while an extension is pending, since those details
                // answer the old question.
                case AnswerPiece.Continuation continuation when c.LeadDone && c.PendingExtension == null:
                    if (!c.ContShown)
                    {
                        c.ContShown = true;
                        Mark(id, "advanced_first_token");
                    }
                    c.Card = c.Card with { Advanced = c.Card.Advanced + continuation.Text };
                    Publish(id);
                    break;
            }
        }
    }

    /// <summary>
    /// Marks the lead complete, disarms the stall watch and records the opening.
    /// </summary>
    private void FinishLead(int id)
    {
        var c = _chains[id];
        c.LeadDone = true;
        c.Watch?.Disarm();
        c.Card = c.Card with { ExpressStatus = PhaseState.Done };
        Mark(id, "express_done");
        _leadOpenings.Record(c.Card.Express);
    }

    private void FlushSkipBuffer(int id)
    {
        var c = _chains[id];
        if (c.SkipDecided) return;
        var buffered = c.SkipBuffer;
        c.SkipBuffer = "";
        c.SkipDecided = true;
        AppendLead(id, buffered);
    }

    /// <summary>
    /// The first text shown for a chain gets the first-token mark, or the given mark when a partial
    /// lead is shown after an error.
    /// </summary>
    private void AppendLead(int id, string text, string? firstMark = null)
    {
        if (text.Length == 0 || !_chains.TryGetValue(id, out var c)) return;
        if (!c.ShownAnyText)
        {
            c.ShownAnyText = true;
            Mark(id, firstMark ?? "express_first_token");
        }
        c.Card = c.Card with { Express = c.Card.Express + text };
        Publish(id);
    }

    /// <summary>
    /// Holds lead text until it cannot be a skip: at least five trimmed characters, and either not
    /// starting with SKIP or longer than six. Example: "Sure" waits, "Sure, " is shown, and "SKIP."
    /// keeps waiting.
    /// </summary>
    private void LeadText(int id, string delta)
    {
        var c = _chains[id];
        if (c.SkipDecided)
        {
            AppendLead(id, delta);
            return;
        }
        c.SkipBuffer += delta;
        var buffered = c.SkipBuffer;
        var trimmed = buffered.Trim();
        if (trimmed.Length >= 5
            && (!trimmed.ToUpperInvariant().StartsWith("SKIP", StringComparison.Ordinal) || trimmed.Length > 6))
        {
            c.SkipDecided = true;
            c.SkipBuffer = "";
            AppendLead(id, buffered);
        }
    }

    /// <summary>
    /// Bridge output may open with a "---" line. BridgeHead holds the opening text until that is
    /// decided ("" means undecided, null means passing through), and a delimiter line is dropped
    /// along with the whitespace around it.
    /// </summary>
    private void BridgeDelta(int id, string delta)
    {
        var c = _chains[id];
        var head = c.BridgeHead;
        if (head == null)
        {
            BridgeText(id, delta);
            return;
        }
        var text = head + delta;
        var trimmed = text.TrimStart();
        // Whitespace or a prefix of "---", such as "--", is held until more arrives.
        if (trimmed.Length == 0 || "---".StartsWith(trimmed, StringComparison.Ordinal))
        {
            c.BridgeHead = text;
            return;
        }
        c.BridgeHead = null;
        if (trimmed.StartsWith("---", StringComparison.Ordinal))
        {
            var newline = trimmed.IndexOfAny(new[] { '\r', '\n' });
            var lineEnd = newline >= 0 ? newline : trimmed.Length;
            if (trimmed[..lineEnd].Trim() == "---")
            {
                // A full "---" line without a line break yet stays held.
                if (lineEnd == trimmed.Length)
                {
                    c.BridgeHead = text;
                    return;
                }
                var skip = trimmed[lineEnd] == '\r' && lineEnd + 1 < trimmed.Length && trimmed[lineEnd + 1] == '\n' ? 2 : 1;
                var rest = trimmed[(lineEnd + skip)..].TrimStart();
                // Only the delimiter line so far: the head restarts empty to keep trimming
                // whitespace.
                if (rest.Length == 0)
                {
                    c.BridgeHead = "";
                    return;
                }
                BridgeText(id, rest);
                return;
            }
        }
        BridgeText(id, trimmed);
    }

    /// <summary>
    /// The first bridge text marks the details' first token.
    /// </summary>
    private void BridgeText(int id, string text)
    {
        if (text.Length == 0 || !_chains.TryGetValue(id, out var c)) return;
        if (!c.ShownAnyText)
        {
            c.ShownAnyText = true;
            c.ContShown = true;
            Mark(id, "advanced_first_token");
        }
        c.Card = c.Card with { Advanced = c.Card.Advanced + text };
        Publish(id);
    }

    /// <summary>
    /// Releases held head text unless it is only the delimiter. An empty result is an invalid
    /// response; otherwise the details are marked done.
    /// </summary>
    private void CompleteBridge(int id, bool cutByLimit = false, bool atEnd = true)
    {
        var c = _chains[id];
        var head = c.BridgeHead;
        if (head != null)
        {
            c.BridgeHead = null;
            var pending = head.Trim();
            if (pending != "---") BridgeText(id, pending);
        }
        if (string.IsNullOrWhiteSpace(c.Card.Advanced))
        {
            FinalizeCall(id, "failed");
            c.Card = c.Card with { AdvancedStatus = PhaseState.Failed(AnswerFailure.InvalidResponse) };
            c.Finished = true;
            Mark(id, "error", "empty answer");
            Publish(id);
            return;
        }
        if (atEnd) FinalizeCall(id, "done");
        _continuationOpenings.Record(c.Card.Advanced);
        c.Card = c.Card with { AdvancedStatus = PhaseState.Done, AdvancedTruncated = c.Card.AdvancedTruncated | cutByLimit };
        c.AnswerPartDone = true;
        if (atEnd) c.Finished = true;
        Mark(id, "advanced_done", cutByLimit ? "max_tokens" : null);
        Publish(id);
    }

    /// <summary>
    /// Marks a started backup as a lead or continuation hedge. Before any text, the card shows the
    /// retrying state.
    /// </summary>
    private void StartedBackup(int id, int index)
    {
        if (!_chains.TryGetValue(id, out var c) || c.Finished) return;
        var mark = c.ShownAnyText
            ? index == 1 ? "continue_hedge" : "continue_hedge2"
            : index == 1 ? "express_hedge" : "express_hedge2";
        if (!c.ShownAnyText) c.Card = c.Card with { Retrying = true };
        Mark(id, mark, $"backup {index}");
        if (!c.ShownAnyText) Publish(id);
    }

    /// <summary>
    /// Backup usage is logged only when input tokens were reported, as done if it won and as
    /// cancelled otherwise.
    /// </summary>
    private void RecordBackup(int id, int index, TokenUsage u, bool won)
    {
        if (!u.HasInput) return;
        Record(new CallUsageRecord(id, index == 1 ? "hedge" : "hedge2", 1, won ? "done" : "cancelled",
            u.InputTokens, u.OutputTokens, u.CacheReadTokens.GetValueOrDefault(),
            u.CacheCreationTokens.GetValueOrDefault(), NowNs, null, null));
    }

    /// <summary>
    /// Messages posted by ConsumeAsync's tasks to its channel. WatchOff and Ignored have no case
    /// there and are skipped.
    /// </summary>
    private abstract record Outcome
    {
        public sealed record Done(string StopReason) : Outcome;

        public sealed record Lost : Outcome;

        public sealed record EmptyStop(string StopReason) : Outcome;

        public sealed record Failed(Exception Error, bool Winner) : Outcome;

        public sealed record HedgeDue(int Index) : Outcome;

        public sealed record Deadline : Outcome;

        public sealed record Stalled : Outcome;

        public sealed record WatchOff : Outcome;

        public sealed record Stopped : Outcome;

        public sealed record Ignored : Outcome;
    }

    /// <summary>
    /// Mutable state of one trigger's answer, read and written only under _gate.
    /// </summary>
    private sealed class Chain(AnswerCard card, Trigger trigger, CancellationTokenSource cts)
    {
        public AnswerCard Card = card;
        public Trigger Trigger = trigger;
        public readonly CancellationTokenSource Cts = cts;
        public bool Finished;
        public bool ShownAnyText;
        public bool Cancelled;
        public string SkipBuffer = "";
        public bool SkipDecided;
        public LeadSplitter Splitter = new(false, false);
        public bool LeadDone;
        public bool ContShown;
        public bool SkipAtDelimiter;
        public InflightCall? Inflight;
        public StreamWatch? Watch;
        /// <summary>
        /// Non-null while a join with this text is pending, and JoinBuffer collects output until it
        /// is decided.
        /// </summary>
        public string? JoinShown;
        public string JoinBuffer = "";
        /// <summary>
        /// Starts empty, which means the bridge's opening is still undecided; null means text
        /// passes straight through.
        /// </summary>
        public string? BridgeHead = "";
        public IReadOnlyList<string> RecentQuestions = Array.Empty<string>();
        public string? Summary;
        public readonly TranslationSplitter Translation = new();
        public string TranslationText = "";
        public bool TranslationThisAttempt;
        public bool AnswerPartDone;
        public bool CodingRequest;
        public CodeMarker.Detector Marker = new();
        public bool MarkerActive;
        public bool MarkerReported;
        public bool Probe;
        public bool ProbeShown;
        public bool CodingContext;
        public string Context = "";
        public IReadOnlyList<string> Topics = Array.Empty<string>();
        public string ContextLabel = "last ~45 s";
        public string? ConversationBlock;
        /// <summary>
        /// A longer question waiting for the run loop, which clears it when it builds the next
        /// request.
        /// </summary>
        public string? PendingExtension;
        public bool Extending;
        public string? SummaryQuestion;
        /// <summary>
        /// Replaced for every attempt; set to end the stream early for an extension.
        /// </summary>
        public StopFlag Stop = new();

        public bool IsBridge => Trigger.Bridge != null;
    }
}
