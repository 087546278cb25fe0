using System.Text;

namespace ValneLio.Live.Answer;

/// <summary>
/// Splits a streamed reply at the translation marker line (<see cref="Marker"/>): the text before
/// it is the answer, the text after it the translation. A tail that may still turn into the marker
/// is held back until the next chunk or <see cref="Finish"/> decides it.
/// </summary>
public sealed class TranslationSplitter
{
    public const string Marker = "===TRANSLATION===";

    private readonly StringBuilder _held = new();

    public abstract record Piece(string Text)
    {
        public sealed record Answer(string Text) : Piece(Text);

        public sealed record Translation(string Text) : Piece(Text);
    }

    /// <summary>True once the marker was seen; everything after it is translation.</summary>
    public bool SawMarker { get; private set; }

    public IReadOnlyList<Piece> Feed(string delta)
    {
        if (delta.Length == 0) return [];
        if (SawMarker) return [new Piece.Translation(delta)];
        _held.Append(delta);
        var text = _held.ToString();
        var at = text.IndexOf(Marker, StringComparison.Ordinal);
        if (at >= 0)
        {
            SawMarker = true;
            _held.Clear();
            var pieces = new List<Piece>();
            if (at > 0) pieces.Add(new Piece.Answer(text[..at]));
            var rest = text[(at + Marker.Length)..].TrimStart('\r', '\n');
            if (rest.Length > 0) pieces.Add(new Piece.Translation(rest));
            return pieces;
        }
        // Keep back the longest tail that is a prefix of the marker.
        var keep = 0;
        for (var n = Math.Min(Marker.Length - 1, text.Length); n > 0; n--)
        {
            if (Marker.StartsWith(text[^n..], StringComparison.Ordinal)) { keep = n; break; }
        }
        _held.Clear().Append(text[^keep..]);
        var emit = text[..^keep];
        return emit.Length > 0 ? [new Piece.Answer(emit)] : [];
    }

    /// <summary>Releases whatever was held back as answer text.</summary>
    public IReadOnlyList<Piece> Finish()
    {
        if (_held.Length == 0) return [];
        var text = _held.ToString();
        _held.Clear();
        return [new Piece.Answer(text)];
    }

    /// <summary>Forgets everything for a new attempt.</summary>
    public void Restart()
    {
        _held.Clear();
        SawMarker = false;
    }

    /// <summary>
    /// The translation's lead and continuation, split by a <see cref="LeadSplitter"/> as the answer
    /// is. While streaming (<paramref name="final"/> false) a last line that may still be the rule
    /// is held back.
    /// </summary>
    public static (string Express, string Advanced) Parse(string text, bool final)
    {
        var splitter = new LeadSplitter();
        var pieces = splitter.Feed(text).Concat(final ? splitter.Finish() : []).ToList();
        return (string.Concat(pieces.OfType<AnswerPiece.Lead>().Select(p => p.Text)).Trim(),
            string.Concat(pieces.OfType<AnswerPiece.Continuation>().Select(p => p.Text)).Trim());
    }
}
