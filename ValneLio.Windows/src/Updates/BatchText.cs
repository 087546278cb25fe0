/*
 * Escapes text for a double-quoted batch assignment: percent signs are doubled, and carets and
 * exclamation marks are escaped only when the text contains an exclamation mark.
 */
namespace ValneLio.Windows.Updates;

public static class BatchText
{
    /// <summary>Escapes one argument for a direct double-quoted batch assignment.</summary>
    public static string EscapeQuoted(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Contains('"'))
        {
            throw new ArgumentException("A quoted batch argument cannot contain a double quote.", nameof(text));
        }

        var escaped = text.Replace("%", "%%");
        if (!escaped.Contains('!'))
        {
            return escaped;
        }

        // Carets are doubled first so the carets added before each "!" stay single; "a^!" becomes
        // "a^^!" and then "a^^^!".
        return escaped
            .Replace("^", "^^", StringComparison.Ordinal)
            .Replace("!", "^!", StringComparison.Ordinal);
    }
}
