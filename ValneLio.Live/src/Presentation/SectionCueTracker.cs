using System.Collections.Generic;
using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Presentation;

/// <summary>
/// Works out which sections of a card the teleprompter has actually REACHED, so each section's
/// colour can cue once. The view feeds it the generation, the card id and the part being shown.
/// </summary>
public sealed class SectionCueTracker
{
    private int? _generation;
    private int? _cardId;
    private readonly HashSet<PhrasePart> _shown = new();

    /// <summary>
    /// The section of `cardId`'s card that the teleprompter has newly reached in this call, already
    /// recorded. `cardId == null` means nothing has been REACHED yet: return nothing and forget the
    /// view, so the card's sections cue afresh rather than arriving already lit.
    /// </summary>
    /// <remarks>
    /// Per-PART, not one flag per card: cleared whenever the spoken card changes.
    /// </remarks>
    public PhrasePart? Observe(int generation, int? cardId, PhrasePart? part)
    {
        // A new generation drops the card and its parts, so even the same card id cues afresh.
        if (generation != _generation)
        {
            Reset();
            _generation = generation;
        }

        if (cardId is not { } id)
        {
            // Reset also clears the generation, so it is stored again here.
            Reset();
            _generation = generation;
            return null;
        }

        // A different card starts with no parts shown. The same card and part asked again returns
        // null.
        if (id != _cardId)
        {
            _cardId = id;
            _shown.Clear();
        }
        // With no part, nothing is recorded, but a card change above still takes effect.
        if (part is not { } p) return null;

        return _shown.Add(p) ? p : null;     // a section already shown keeps its hue; only NEW ones cue
    }

    /// <summary>Forget everything — for when the strip is reset between sessions.</summary>
    public void Reset()
    {
        _generation = null;
        _cardId = null;
        _shown.Clear();
    }
}
