using ValneLio.Core.Models;

namespace ValneLio.Core.Text;

/// <summary>
/// Parses and presents the LeetCode answer artifact (theory-02 Â§8.1â€“Â§8.4). Pure: the
/// same object could serve the Avalonia UI today and any other renderer later.
/// </summary>
public static class LeetCodeMarkdown
{
    private const string StatusPrefix = "**Status:**";

    public static string StatusChip(LeetCodeAnswerStatus status) => status switch
    {
        LeetCodeAnswerStatus.LocallyChecked => "Locally checked",
        _ => "Live / Unvalidated",
    };

    public static LeetCodeDocument Parse(string markdown)
    {
        string? title = null;
        string? status = null;
        var blocks = new List<LeetCodeBlock>();
        var paragraph = new List<string>();
        var items = new List<string>();
        var code = new List<string>();
        var inCode = false;
        string language = "";

        void FlushParagraph()
        {
            if (paragraph.Count > 0) blocks.Add(new LeetCodeBlock.Paragraph(string.Join("\n", paragraph)));
            paragraph.Clear();
        }
        void FlushList() { if (items.Count > 0) blocks.Add(new LeetCodeBlock.List(items.ToArray())); items.Clear(); }
        void FlushText() { FlushParagraph(); FlushList(); }
        // A block is added even for an empty fence, which yields a Code with empty source.
        void FlushCode() { blocks.Add(new LeetCodeBlock.Code(language, string.Join("\n", code))); code.Clear(); }

        var inComplexity = false; // inside a "### Complexity" section (theory-02 Â§8.4)
        // The language IMPLIED by a "### Code (...)" heading. A fence need not repeat it
        // (theory-02 Â§8.1 shows a bare "```" fence under "### Code (Java)"), and the UI
        // must still syntax-highlight it â€” so a fence falls back to this inferred
        // language, exactly as the Swift port did (theory-02 Â§8.4).
        // Both the fence and the heading speak in Pygments language names; the platform
        // layer maps Pygments â†’ SCE at its own membrane (theory-05 Â§5.3).
        var language_from_heading = "";

        // "\r\n" must be replaced before a lone '\r'; otherwise each CRLF would become two lines,
        // and the empty one between them would break paragraphs.
        var lines = markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (var rawLine in lines)
        {
            // This tests the raw line, so an indented fence is ordinary text. Inside code, any
            // line starting with three backticks closes the block.
            if (rawLine.StartsWith("```", StringComparison.Ordinal))
            {
                if (inCode) { FlushCode(); inCode = false; }
                else
                {
                    FlushText();
                    // A fence like "```c" names its own language; a bare "```" â€” common
                    // under a "### Code (Java)" heading â€” inherits the heading's.
                    var info = rawLine[3..].Trim().ToLowerInvariant();
                    // For example, "```Python" gives "python", and a bare fence under "### Code
                    // (Java 17)" gives "java".
                    language = info.Length > 0 ? info : language_from_heading;
                    inCode = true;
                }
                continue;
            }
            if (inCode) { code.Add(rawLine); continue; }

            var line = rawLine;
            if (line.Trim().Length == 0) { FlushText(); continue; }

            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                FlushText();
                var heading = line[4..].Trim();
                // The Complexity section lasts until the next "###" or "##" heading; a "# "
                // heading leaves it open.
                inComplexity = heading.Equals("complexity", StringComparison.OrdinalIgnoreCase);
                // Remember the language a code heading names, so the fence below it
                // inherits it; any other heading clears it (theory-02 Â§8.4).
                language_from_heading = heading.StartsWith("code", StringComparison.OrdinalIgnoreCase)
                    ? LanguageFromCodeHeading(heading) : "";
                blocks.Add(new LeetCodeBlock.Heading(3, heading));
            }
            else if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                FlushText(); inComplexity = false; language_from_heading = "";
                blocks.Add(new LeetCodeBlock.Heading(2, line[3..].Trim()));
            }
            else if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                FlushText();
                var heading = line[2..].Trim();
                // Only the first "# " heading becomes the title; later ones stay in the block
                // list.
                if (title is null) title = heading; else blocks.Add(new LeetCodeBlock.Heading(1, heading));
            }
            else if (line.StartsWith(StatusPrefix, StringComparison.Ordinal) && status is null)
            {
                // Only the first status line is taken; a later one fails the null test and becomes
                // paragraph text.
                FlushText();
                status = line[StatusPrefix.Length..].Trim();
            }
            else if (inComplexity && TryComplexity(line, out var complexity))
            {
                // This is tested before the list branch, so "- Time:" inside Complexity becomes a
                // cost line; elsewhere it stays a list item.
                FlushText();
                blocks.Add(complexity);
            }
            else if (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))
            {
                // A list item ends a paragraph but continues the list; a plain line ends the list.
                FlushParagraph();
                items.Add(line[2..].Trim());
            }
            else { FlushList(); paragraph.Add(rawLine.TrimEnd()); }
        }

        if (inCode) FlushCode(); // an unterminated fence still renders its code
        FlushText();
        return new LeetCodeDocument(title, status, blocks);
    }

    // A Big-O label and its expression (theory-02 Â§8.4).
    private static bool TryComplexity(string line, out LeetCodeBlock.Complexity block)
    {
        foreach (var label in new[] { "Time", "Space" })
        {
            var prefix = "- " + label + ":";
            if (line.StartsWith(prefix, StringComparison.Ordinal))
            {
                block = new LeetCodeBlock.Complexity(label, line[prefix.Length..].Trim());
                return true;
            }
        }
        // Callers read block only when true is returned.
        block = null!;
        return false;
    }

    // The language a "### Code (...)" heading names: its first token, lowercased
    // (theory-02 Â§8.4). Empty when the heading carries no parenthesised language.
    private static string LanguageFromCodeHeading(string heading)
    {
        var open = heading.IndexOf('(');
        var close = heading.LastIndexOf(')');
        // A ')' must follow the '('. "Code (Java 17)" yields "java"; "Code" yields empty.
        if (open < 0 || close < open) return "";
        return heading[(open + 1)..close]
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.ToLowerInvariant() ?? "";
    }
}
