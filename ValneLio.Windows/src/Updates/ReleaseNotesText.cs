using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ValneLio.Windows.Updates;

/// <summary>
/// Turns the <c>releaseNotes</c> element of the appcast into plain text for the update dialog.
///
/// The notes may arrive as an HTML fragment (tags, entities) or as plain text. The dialog shows
/// one block of plain text, so HTML is flattened to readable lines (block elements and list items
/// become line breaks, bullets are kept, tags are dropped, entities decoded) and plain-text notes
/// are just cleaned up. Nothing in the document is ever interpreted or executed.
/// </summary>
public static partial class ReleaseNotesText
{
    /// <summary>
    /// The longest the notes region is ever asked to lay out; longer notes are cut here.
    /// </summary>
    public const int MaxLength = 20000;

    /// <summary>
    /// The notes as the dialog's plain text, or null when there are none, so that empty notes
    /// read as "no notes" rather than as a failure.
    /// </summary>
    public static string? FromAppcast(string? notes)
    {
        if (string.IsNullOrWhiteSpace(notes))
        {
            return null;
        }

        // CRLF is folded first: replacing lone '\r' first would turn every "\r\n" into "\n\n" and
        // add a blank line between each pair of lines.
        var text = notes
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');

        // The HTML steps run only when a tag-like "<" plus a letter appears, so plain notes such
        // as "a < b" keep their angle brackets.
        if (LooksLikeHtml().IsMatch(text))
        {
            text = Scripts().Replace(text, "");
            // This must run before AnyTag strips the remaining tags. BlockEnd does not match an
            // opening <li>, so each item gets exactly one bullet line.
            text = ListItem().Replace(text, "\n• ");
            text = LineBreak().Replace(text, "\n");
            text = BlockEnd().Replace(text, "\n");
            text = AnyTag().Replace(text, "");
            // Entities are decoded after tags are stripped, so "&lt;b&gt;" survives as visible
            // text and is not removed as a tag.
            text = WebUtility.HtmlDecode(text);
        }

        var lines = text
            .Split('\n')
            .Select(line => Spaces().Replace(line, " ").Trim());

        var result = new StringBuilder();
        var blanks = 0;
        foreach (var line in lines)
        {
            if (line.Length == 0)
            {
                if (result.Length > 0)
                {
                    blanks++;
                }

                continue;
            }

            if (result.Length > 0)
            {
                // A run of blank lines becomes one empty line. A bullet joins the line before it
                // directly. Leading blank lines are never counted and trailing ones are never
                // emitted.
                result.Append(blanks > 0 && !line.StartsWith('•') ? "\n\n" : "\n");
            }

            result.Append(line);
            blanks = 0;
        }

        if (result.Length == 0)
        {
            return null;
        }

        // The cut text ends with "…", so the result can be MaxLength + 1 characters long.
        return result.Length > MaxLength
            ? result.ToString(0, MaxLength).TrimEnd() + "…"
            : result.ToString();
    }

    [GeneratedRegex(@"<\s*/?\s*[a-zA-Z][^>]*>")]
    private static partial Regex LooksLikeHtml();

    // Dropped wholly, not just their tags: a raw <style> or <script> body (CSS or code) would
    // otherwise surface as visible plain text.
    [GeneratedRegex(@"<\s*(script|style)\b[^>]*>.*?<\s*/\s*\1\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Scripts();

    [GeneratedRegex(@"<\s*li\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItem();

    [GeneratedRegex(@"<\s*br\s*/?\s*>", RegexOptions.IgnoreCase)]
    private static partial Regex LineBreak();

    [GeneratedRegex(@"<\s*/\s*(p|div|h[1-6]|ul|ol|li|tr|table|section|article|header|footer|blockquote|pre)\s*>|<\s*(p|div|h[1-6]|ul|ol|tr|table|hr)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex BlockEnd();

    [GeneratedRegex("<[^>]*>")]
    private static partial Regex AnyTag();

    /// <summary>
    /// U+00A0 is included because decoding "&amp;nbsp;" produces it, and it would otherwise survive
    /// Trim as a visible gap.
    /// </summary>
    [GeneratedRegex(@"[ \t\f\v\u00A0]+")]
    private static partial Regex Spaces();
}
