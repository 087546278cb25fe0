using System.Text;

namespace ValneLio.Live.Answer;

/// <summary>
/// An explanation split into the answer and the translation that follows the translation marker.
/// </summary>
public sealed record CaptureExplanation(string Text, string? Translation)
{
    /// <summary>Splits a finished text with a <see cref="TranslationSplitter"/>, fed once and
    /// finished; an empty translation half counts as no translation.</summary>
    public static CaptureExplanation Split(string raw)
    {
        var splitter = new TranslationSplitter();
        var text = new StringBuilder();
        var translation = new StringBuilder();
        // Finish's pieces follow Feed's, so anything the splitter yields only on finishing is kept
        // in order.
        foreach (var piece in splitter.Feed(raw).Concat(splitter.Finish()))
        {
            if (piece is TranslationSplitter.Piece.Answer a)
            {
                text.Append(a.Text);
            }
            else if (piece is TranslationSplitter.Piece.Translation trans)
            {
                translation.Append(trans.Text);
            }
        }
        var translated = translation.ToString().Trim();
        // The answer is trimmed as well. A translation needs both the marker and non-blank text
        // after it.
        return new CaptureExplanation(text.ToString().Trim(), splitter.SawMarker && translated.Length > 0 ? translated : null);
    }

    /// <summary>The card text: answer lead plus the translation block (the layout lives in
    /// <see cref="CaptureContext.CardText(string,string?)"/>).</summary>
    public string Card => CaptureContext.CardText(Text, Translation);

    public override string ToString() => $"CaptureExplanation {{ Translated = {Translation is not null} }}";
}
