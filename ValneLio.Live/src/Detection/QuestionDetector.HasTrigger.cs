using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

public sealed partial class QuestionDetector
{
    /// <summary>Whether the utterance already holds a live trigger of any kind.</summary>
    internal bool HasTrigger(UtteranceKey key) =>
        _tracks.TryGetValue(key, out var t)
        && (t.SpeculativeId ?? t.ConfirmedId ?? t.HotkeyId ?? t.KeptId ?? t.ExtendId) is not null;
}
