using ValneLio.Live.Audio;
using ValneLio.Live.Worker;

namespace ValneLio.Live.Transcript;

/// <summary>
/// One utterance's rolling text from the recognizer. <see cref="Revision"/> is the
/// recognizer's monotonic counter and the store's conflict rule; times live on the
/// <see cref="WordTiming"/>s, never as separate fields.
/// </summary>
/// <param name="Key">The source and utterance this text belongs to.</param>
/// <param name="Text">The current text, never null.</param>
/// <param name="IsFinal">Whether the recognizer has finalized the utterance.</param>
/// <param name="Revision">The worker's monotonic counter; <see cref="TranscriptStore.Apply"/>'s conflict rule.</param>
/// <param name="Words">Word timings of the current revision.</param>
/// <param name="FirstSeenNs">When the rolling text started; stable across revisions.</param>
/// <param name="LastUpdateNs">When the latest revision was applied; the store's eviction clock.</param>
public sealed record Utterance(
    UtteranceKey Key,
    string Text,
    bool IsFinal,
    int Revision,
    IReadOnlyList<WordTiming> Words,
    ulong FirstSeenNs,
    ulong LastUpdateNs)
{
    /// <summary>First word's start; null when the recognizer gave no timings.</summary>
    public int? StartMs => Words.Count > 0 ? Words[0].StartMs : null;

    /// <summary>Last word's end; null when the recognizer gave no timings.</summary>
    public int? EndMs => Words.Count > 0 ? Words[^1].EndMs : null;

    /// <summary>Leaves the spoken text out.</summary>
    public override string ToString() =>
        $"Utterance {{ Source = {Key.Source}, Revision = {Revision}, Final = {IsFinal} }}";
}
