namespace ValneLio.Live.Pipeline;

using ValneLio.Live.Detection;
using ValneLio.Live.Transcript;

/// <summary>The shared note (design §4): a live trigger becomes a remembered
/// question that ages out after <see cref="AskedBook.ExpiryNs"/> of stream time. Holds
/// questions only — never answers, never practice runs, and never is injected
/// into the model context (that would be the poisoning §0 item 3 forbids);
/// every approved request is built fresh from the transcript.</summary>
public sealed record AskedQuestion(int Id, string Text, ulong AtNs, UtteranceKey Key)
{
    public override string ToString() =>
        $"AskedQuestion {{ Id = {Id}, Source = {Key.Source} }}";
}

/// <summary>
/// Expiry runs on stream time. A question fired at 0 ns is still live at exactly 600,000,000,000 ns
/// and is expired one nanosecond later.
/// </summary>
public sealed class AskedBook
{
    /// <summary>Ten minutes of stream time — old enough that a card on screen
    /// rights itself, short enough that a topic from the opening chatter does
    /// not follow the whole conversation around.</summary>
    public const ulong ExpiryNs = 10 * 60 * Time.Second;

    private readonly List<AskedQuestion> _asked = new();

    // An early trigger outlives its own speculation and may be superseded only
    // later, so the lineage is remembered until the record itself ages out.
    private readonly Dictionary<int, (AskedQuestion Question, int? Extends, int? Replaces)>
        _speculative = new();

    /// <summary>Questions currently recorded live + speculative (after the last
    /// prune) — the orchestrator's terminal-event rate-limited debug line.</summary>
    public int Count => _asked.Count + _speculative.Count;

    /// <summary>The live questions, in the order they were asked — the
    /// orchestrator's entry gate checks a fresh detection against these for
    /// the same-question-different-words case. Read-only view.</summary>
    public IReadOnlyList<AskedQuestion> Asked => _asked.AsReadOnly();

    public void Clear()
    {
        _asked.Clear();
        _speculative.Clear();
    }

    /// <summary>Status → <c>Asked</c>: a question worth
    /// answering is now in the world. The text kept is the RAW question — a
    /// follow-up's bare token is paired with what it referred back to, exactly
    /// as the replay resolver presents it downstream (§15.3).</summary>
    public void Fired(Trigger trigger)
    {
        var question = new AskedQuestion(
            trigger.Id,
            FollowUpResolver.OriginalQuestion(trigger.Text),
            trigger.FiredAtNs,
            trigger.Key);

        // Speculative firings stay out of _asked, so Asked and Live never show them, and nothing
        // is superseded until Promoted.
        if (trigger.Kind == TriggerKind.SpeculativeSubmit)
        {
            _speculative[trigger.Id] =
                (question, trigger.ExtendsTriggerId, trigger.Replaces);
            return;
        }

        // A Full supersedes the earlier firing it builds on or corrects (§15.3):
        // only the more complete firing is in the world.
        Supersede(trigger.ExtendsTriggerId, trigger.Replaces);
        // Supersede runs before Note so the replaced record does not count against the cap of ten.
        Note(question);
    }

    /// <summary>Status: Speculative → Asked (§15.3) — the pause and the drift
    /// both confirmed, and the held run's answer is the one that is shown.</summary>
    public void Promoted(int id)
    {
        // An id that was never held, or was already promoted, cancelled or pruned, is ignored.
        if (!_speculative.Remove(id, out var held)) return;
        Supersede(held.Extends, held.Replaces);
        Note(held.Question);
    }

    /// <summary>Status: Speculative → Extended (§15.3) — the same utterance was
    /// re-read as carrying more words, so the pending firing is re-labelled and
    /// re-built from the longer raw text rather than submitted twice.</summary>
    public void Extended(int id, string text)
    {
        var raw = FollowUpResolver.OriginalQuestion(text);
        var index = _asked.FindIndex(q => q.Id == id);
        // Only the text changes. AtNs stays, so the record still ages from its first firing. An id
        // in neither collection is a no-op.
        if (index >= 0) _asked[index] = _asked[index] with { Text = raw };
        if (_speculative.TryGetValue(id, out var held))
            _speculative[id] = (held.Question with { Text = raw }, held.Extends, held.Replaces);
    }

    /// <summary>Status → <c>Cancelled</c>: the asker went
    /// back inside a sentence (§15.3) — nothing is shown, and the record goes
    /// so a later firing does not resolve against it.</summary>
    public void Cancelled(int id)
    {
        _speculative.Remove(id);
        _asked.RemoveAll(q => q.Id == id);
    }

    /// <summary>
    /// This filters without removing anything. A record stamped later than nowNs counts as live.
    /// </summary>
    public IReadOnlyList<AskedQuestion> Live(ulong nowNs) =>
        _asked.Where(q => !IsExpired(q.AtNs, nowNs)).ToArray();

    /// <summary>True once <paramref name="atNs"/> is older than
    /// <see cref="ExpiryNs"/> at <paramref name="nowNs"/>. Stream time, so a
    /// replay prunes exactly as the live run did.</summary>
    public static bool IsExpired(ulong atNs, ulong nowNs) =>
        nowNs > atNs && nowNs - atNs > ExpiryNs;

    /// <summary>Drops what aged out, speculation and all — no firing may still
    /// be deciding against a question this old.</summary>
    public void Prune(ulong nowNs)
    {
        _asked.RemoveAll(q => IsExpired(q.AtNs, nowNs));
        // The ids are copied first because a Dictionary cannot be changed while it is being
        // enumerated.
        foreach (var id in _speculative.Where(pair => IsExpired(pair.Value.Question.AtNs, nowNs))
                                       .Select(pair => pair.Key).ToArray())
            _speculative.Remove(id);
    }

    private void Supersede(int? extends, int? replaces)
    {
        // A null extends or replaces matches no id, so a firing with neither removes nothing.
        _asked.RemoveAll(q => q.Id == extends || q.Id == replaces);
    }

    private void Note(AskedQuestion question)
    {
        _asked.Add(question);

        // A handful at most: the opening plus current replies. A backstop, not
        // the ageing model — that is the time window.
        if (_asked.Count > 10) _asked.RemoveRange(0, _asked.Count - 10);

        // The newest firing's time is used as now, so pruning only happens as questions are noted.
        Prune(question.AtNs);
    }
}
