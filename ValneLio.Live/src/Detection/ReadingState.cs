namespace ValneLio.Live.Detection;

/// <summary>
/// Display-only: the speech books on the card speak of ("read in 20–30 seconds") do not apply
/// while the question is being read back — the displayed time is "talk for the remaining
/// 20–30 seconds". No timer drives anything (principle δ).
///
/// SaidSoFar is the displayed words already read when detection entered Noticed — the renderer
/// thirds the measured remainder with it. SplicePhrase is the explicit joint, never a
/// selection gesture (§12) — it is *advisory*: a band is ceilinged from reaching a splice (a
/// hard truncation of the measured remainder), but when only one band would speak, the current
/// one speaks in full — an estimate capping a band is strictly worse than never speaking
/// (example log, 2026-07-02, three bands behind a phrase-less splice).
/// </summary>
public sealed record ReadingState(int CardId, string? Question, string SaidSoFar, int SplicePhrase)
{
    /// <summary>
    /// Prints the ids only: the Question and SaidSoFar text are left out of the generated record
    /// form.
    /// </summary>
    public override string ToString() => $"ReadingState {{ CardId = {CardId}, SplicePhrase = {SplicePhrase} }}";
}
