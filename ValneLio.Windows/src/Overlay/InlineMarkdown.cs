namespace ValneLio.Windows.Overlay;

/// <summary>One styled run of answer text.</summary>
public sealed record InlineSpan(InlineStyle Style, string Text)
{
    public override string ToString() => $"InlineSpan {{ Style = {Style}, Length = {Text.Length} }}";
}

/// <summary>
/// The answer's inline markdown - <c>**bold**</c> and <c>`code`</c>.
///
/// The card's rendering layer turns the runs into an inline <c>TextBlock.Inlines</c>
/// collection; the parsing here is platform-independent.
/// </summary>
public static class InlineMarkdown
{
    /// <summary>
    /// Splits text into styled runs.
    ///
    /// An unclosed marker stays literal - a stray <c>`</c> in a card is shown as
    /// the character it is rather than turning the rest of the card into code.
    /// An opening marker with nothing between it and its close is not a span at
    /// all, so <c>****</c> comes out as the four asterisks it was typed as.
    /// </summary>
    public static IReadOnlyList<InlineSpan> Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        var spans = new List<InlineSpan>();
        var plain = new global::System.Text.StringBuilder();

        void Flush()
        {
            // No Plain span is ever empty. Text between two adjacent styled spans produces
            // nothing.
            if (plain.Length > 0)
            {
                spans.Add(new InlineSpan(InlineStyle.Plain, plain.ToString()));
            }

            plain.Clear();
        }

        var i = 0;
        while (i < text.Length)
        {
            if (text[i] == '*' && i + 1 < text.Length && text[i + 1] == '*')
            {
                // This finds the first single '*', so "**a*b**" is not bold: the '*' after "a" is
                // not followed by another '*'.
                var close = text.IndexOf('*', i + 2);
                // The close must come after at least one character, so in "****" it is found at i
                // + 2 and all four asterisks stay literal.
                if (close > i + 2 && close + 1 < text.Length && text[close + 1] == '*')
                {
                    Flush();
                    spans.Add(new InlineSpan(InlineStyle.Bold, text[(i + 2)..close]));
                    i = close + 2;
                    continue;
                }
            }

            if (text[i] == '`')
            {
                var close = text.IndexOf('`', i + 1);
                // Two backticks in a row ("``") have nothing between them and stay literal.
                if (close > i + 1)
                {
                    Flush();
                    spans.Add(new InlineSpan(InlineStyle.Code, text[(i + 1)..close]));
                    i = close + 1;
                    continue;
                }
            }

            // Any character that does not open a complete span, including an unmatched marker,
            // goes into plain text.
            plain.Append(text[i]);
            i++;
        }

        Flush();
        return spans;
    }
}
