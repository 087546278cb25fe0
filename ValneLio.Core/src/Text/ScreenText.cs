namespace ValneLio.Core.Text;

/// <summary>
/// What on-device OCR read off a screenshot, plus how sure it was (RFC 006, "bottom").
/// A screenshot of words jumbles under naive OCR â€” Apple's Vision recognizer garbles
/// multi-column layouts worst of all â€” so the confidence signals ride along and the
/// multi-column layer (Reflow, RFC 007) degrades gracefully when they run low.
/// </summary>
public sealed record ScreenText(string Text, ScreenTextSignals Signals)
{
    // The recognized text stays out of the string form, so logs never carry screen content.
    public override string ToString() => $"ScreenText {{ Signals = {Signals} }}";
}

/// <summary>
/// The recognizer's own mean per-line confidence, read down to the few presentational
/// numbers a UI may show (theory-05 Â§5.5). ONLY those numbers cross the boundary: the
/// native layer is the sole place that understands where they came from.
/// </summary>
public sealed record ScreenTextSignals(int CharCount, double MeanConfidence, int LineCount, int ColumnCount);
