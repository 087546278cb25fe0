using ValneLio.Live.Answer;

namespace ValneLio.Live.Presentation;

/// <summary>
/// Which cards may be painted, and where. A visible card never moves: display rank is card id order,
/// newest first. A substitute takes its former card's slot once it has text of its own, and a card that
/// a visible replacement supersedes leaves the board. Cards only join the board once shown on their own.
/// <see cref="Displayed"/> is a snapshot copy, never a live reference.
/// </summary>
public sealed class CardBoard
{
    private readonly Dictionary<int, AnswerCard> _all = [];
    private readonly HashSet<int> _everShown = [];
    private readonly HashSet<int> _expressMarked = [];
    private readonly HashSet<int> _advancedMarked = [];
    private readonly HashSet<int> _collapsed = [];
    private readonly List<int> _order = [];
    private readonly Dictionary<int, HashSet<int>> _replacers = [];

    /// <summary>The visible cards in display order. A fresh copy each call — safe to read on the UI thread.</summary>
    public IReadOnlyList<AnswerCard> Displayed => _order.Select(id => _all[id]).ToArray();

    /// <summary>How many cards have fired their Express first-visible key.</summary>
    public int ExpressMarkCount => _expressMarked.Count;

    /// <summary>
    /// Files a card version — a complete snapshot, so nothing has to be merged. Returns the loader keys
    /// not yet fired: at most one <c>express_first_visible</c> and one <c>advanced_first_visible</c> per card.
    /// </summary>
    public IReadOnlyList<string> Apply(AnswerCard card)
    {
        _all[card.Id] = card;
        if (card.IsVisible) _everShown.Add(card.Id);

        // A replaced card and the chain it replaced leave the board the moment the replacement shows text.
        // Guarded on different-source swaps and on having something to show: an empty replacement must not
        // blank an answer that is loading — the swap happens when the text does.
        var collapsedHere = new List<int>();
        // Walks back through the cards each replaced card itself replaced. It stops at this card's
        // own id or at a card already collapsed, so a cycle cannot loop forever. A continuation of
        // the same card is not a swap.
        if (card.ReplacesCardId is { } gone && gone != card.ContinuesCardId && card.IsVisible && HasText(card))
            for (int? id = gone; id is { } next && next != card.Id && _collapsed.Add(next); id = _all.GetValueOrDefault(next)?.ReplacesCardId)
                collapsedHere.Add(next);

        // Recorded even for a hidden or text-less replacement, so a later version of the replaced
        // card re-places it.
        if (card.ReplacesCardId is { } replaced)
        {
            if (!_replacers.TryGetValue(replaced, out var replacers)) _replacers[replaced] = replacers = [];
            replacers.Add(card.Id);
        }

        // Order matters: the card first, then its former card, whose eligibility may just have
        // changed, then the collapsed cards to drop them, and last the replacers, whose
        // AwaitingSwap depends on their source.
        Place(card.Id);
        if (card.ReplacesCardId is { } former) Place(former);
        foreach (var id in collapsedHere) Place(id);
        foreach (var id in collapsedHere.Prepend(card.Id))
            if (_replacers.TryGetValue(id, out var conversions))
                foreach (var conversion in conversions) Place(conversion);

        var backfilled = new List<string>();
        // Add fails once a card is marked, so each key fires once per card, on its first visible
        // version with that text.
        if (card.IsVisible && card.Express.Length > 0 && _expressMarked.Add(card.Id)) backfilled.Add("express_first_visible");
        if (card.IsVisible && card.Advanced.Length > 0 && _advancedMarked.Add(card.Id)) backfilled.Add("advanced_first_visible");
        return backfilled;
    }

    /// <summary>Forgets every card and every mark.</summary>
    public void Clear()
    {
        _all.Clear(); _everShown.Clear(); _expressMarked.Clear(); _advancedMarked.Clear(); _collapsed.Clear(); _order.Clear(); _replacers.Clear();
    }

    /// <remarks>
    /// A card earns its slot while not superseded and either visible now, or once shown and still
    /// holding Express text.
    /// </remarks>
    private bool ShownAlone(AnswerCard card) =>
        !_collapsed.Contains(card.Id) && (card.IsVisible || _everShown.Contains(card.Id) && card.Express.Length > 0);

    /// <remarks>Express text, or Advanced text on a continuation.</remarks>
    private static bool HasText(AnswerCard card) => card.Express.Length > 0 || card.ContinuesCardId is not null && card.Advanced.Length > 0;

    /// <remarks>
    /// A text-less card waiting to replace its source holds back while that source is still
    /// <see cref="ShownAlone"/>, so the swap shows up instead of the line it answers, not beside it.
    /// </remarks>
    private bool AwaitingSwap(AnswerCard card) =>
        card.ReplacesCardId is { } gone && gone != card.ContinuesCardId && !HasText(card) && _all.TryGetValue(gone, out var source) && ShownAlone(source);

    private void Place(int id)
    {
        bool eligible = _all.TryGetValue(id, out var card) && ShownAlone(card) && !AwaitingSwap(card);
        // _order stays in descending id order. The first id not above this one is this id or its
        // insertion point: in [9, 5, 2], id 5 is found at 1 and id 7 goes in at 1.
        int at = _order.FindIndex(existing => existing <= id);
        if (at < 0) at = _order.Count;
        bool present = at < _order.Count && _order[at] == id;

        if (eligible && !present) _order.Insert(at, id);
        else if (!eligible && present) _order.RemoveAt(at);
    }
}
