using ValneLio.Core.Text;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// Colours the card's code blocks with the bundled highlighter.
///
/// <see cref="SyntaxPalette.BrushKey"/> names the theme resource the card binds each run's brush
/// to, so only a handful of brushes exist and a change of palette restyles
/// every colour span at once.
/// </summary>
public static class SyntaxPalette
{
    /// <summary>The theme resource a span of this colour binds its brush to.</summary>
    public static string BrushKey(SyntaxColor color) => color switch
    {
        SyntaxColor.Keyword => "OverlayCodeKeywordBrush",
        SyntaxColor.Builtin => "OverlayCodeBuiltinBrush",
        SyntaxColor.Comment => "OverlayCodeCommentBrush",
        _ => "OverlayCodeDefaultBrush",
    };

    /// <summary>The palette colour a token is drawn in.</summary>
    public static SyntaxColor For(SyntaxToken token) => token switch
    {
        SyntaxToken.Keyword => SyntaxColor.Keyword,
        SyntaxToken.Builtin => SyntaxColor.Builtin,
        SyntaxToken.Comment => SyntaxColor.Comment,
        _ => SyntaxColor.Default,
    };

    /// <summary>
    /// Tokenises <paramref name="source"/> and merges adjacent same-colour tokens
    /// into runs.
    /// </summary>
    public static IReadOnlyList<CodeRun> Runs(string source, string language)
    {
        var runs = new List<CodeRun>();
        foreach (var (token, text) in SyntaxHighlighter.Tokenize(source, language))
        {
            var color = For(token);
            // Merging yields fewer inline runs. Builtin and Type tokens share one colour, so a
            // Builtin followed by a Type becomes a single run.
            if (runs.Count > 0 && runs[^1].Color == color)
            {
                // CodeRun is an immutable record, so the last run is replaced by a copy with the
                // longer text.
                runs[^1] = runs[^1] with { Text = runs[^1].Text + text };
            }
            else
            {
                runs.Add(new CodeRun(color, text));
            }
        }

        return runs;
    }
}

/// <summary>One run of code with a single palette colour.</summary>
public sealed record CodeRun(SyntaxColor Color, string Text)
{
    /// <summary>
    /// This prints the length rather than the text, so code from a card never appears in the string
    /// form.
    /// </summary>
    public override string ToString() => $"CodeRun {{ Color = {Color}, Length = {Text.Length} }}";
}
