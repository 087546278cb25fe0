/*
 * Splits source text into a list of (kind, text) tokens for highlighting, using the rules carried
 * by a SyntaxLanguage. Tokenize scans left to right and, at each position, tries a line comment, a
 * block comment, a string, a number and an identifier in that order; otherwise it emits a single
 * character. The local Emit helper merges adjacent plain text into one token. A definitionName
 * flag carries over between iterations, so the identifier after a name-introducing keyword is
 * marked as a function. Joining the returned texts in order gives back the source.
 */
using System.Text;

namespace ValneLio.Core.Text;

public static class SyntaxHighlighter
{
    /// <summary>
    /// Letters that may prefix a string literal when PythonStrings is set; StringEnd consumes at
    /// most two of them, as in rb"x".
    /// </summary>
    private const string StringPrefixes = "rRbBfFuU";
    public static IReadOnlyList<(SyntaxToken Kind, string Text)> Tokenize(string source, string tag) => Tokenize(source, SyntaxLanguage.Named(tag));
    public static IReadOnlyList<(SyntaxToken Kind, string Text)> Tokenize(string source, SyntaxLanguage language)
    {
        ArgumentNullException.ThrowIfNull(source);
        // With no language, the source comes back as one plain token, or as an empty list when the
        // source is empty.
        if (language is null) return source.Length == 0 ? Array.Empty<(SyntaxToken, string)>() : [(SyntaxToken.Plain, source)];
        List<(SyntaxToken Kind, string Text)> tokens = [];
        StringBuilder plain = new();
        // Plain text is buffered rather than added, and any other kind flushes the buffer first,
        // so runs of spaces, punctuation and plain words become one token while order is kept.
        void Emit(string text, SyntaxToken kind)
        {
            if (kind == SyntaxToken.Plain) { plain.Append(text); return; }
            if (plain.Length > 0) { tokens.Add((SyntaxToken.Plain, plain.ToString())); plain.Clear(); }
            tokens.Add((kind, text));
        }
        // Set after a keyword listed in NameIntroducers. Whitespace leaves it set and any other
        // token clears it, so in "def  foo" foo becomes Function, but in "def (foo" the '(' clears
        // the flag.
        bool definitionName = false;
        int length = source.Length;
        for (int i = 0; i < length;)
        {
            char c = source[i];
            if (LineCommentAt(source, i, language) is not null)
            {
                int end = i;
                while (end < length && !IsNewline(source[end])) end++;
                Emit(source[i..end], SyntaxToken.Comment);
                definitionName = false;
                i = end;
            }
            else if (language.BlockComment is var (open, close) && Starts(source, open, i))
            {
                int end = i + open.Length;
                while (end < length && !Starts(source, close, end)) end++;
                // If the block comment is never closed, the scan stops at length and Math.Min
                // keeps the end in range, so the comment runs to the end of the source.
                end = Math.Min(length, end + close.Length);
                Emit(source[i..end], SyntaxToken.Comment);
                definitionName = false;
                i = end;
            }
            else if (StringEnd(source, i, language) is { } stringEnd)
            {
                Emit(source[i..stringEnd], SyntaxToken.String);
                definitionName = false;
                i = stringEnd;
            }
            else if (c >= '0' && c <= '9' && (i == 0 || !IsIdentifier(source[i - 1])))
            {
                // A digit starts a number only when it does not continue an identifier, so "x1"
                // stays one word. The number then absorbs letters, digits, underscores and dots,
                // so "0x1F" and "1.2.3" are each a single token.
                int end = i;
                while (end < length && (IsIdentifier(source[end]) || source[end] == '.')) end++;
                Emit(source[i..end], SyntaxToken.Number);
                definitionName = false;
                i = end;
            }
            else if (char.IsLetter(c) || c == '_')
            {
                int end = i;
                while (end < length && IsIdentifier(source[end])) end++;
                string word = source[i..end];
                string key = language.CaseInsensitive ? word.ToLowerInvariant() : word;
                // A word right after '.' is a member access and is never a keyword or builtin,
                // though it can still be a Function when followed by '('.
                bool member = i > 0 && source[i - 1] == '.';
                bool call = language.CallsAreFunctions && end < length && source[end] == '(';
                if (definitionName)
                {
                    Emit(word, SyntaxToken.Function);
                    definitionName = false;
                }
                else if (!member && language.Keywords.Contains(key))
                {
                    Emit(word, SyntaxToken.Keyword);
                    definitionName = language.NameIntroducers.Contains(key);
                }
                else if (!member && language.Builtins.Contains(key)) Emit(word, SyntaxToken.Builtin);
                else if (call) Emit(word, SyntaxToken.Function);
                else Emit(word, SyntaxToken.Plain);
                i = end;
            }
            else
            {
                Emit(c.ToString(), SyntaxToken.Plain);
                if (!char.IsWhiteSpace(c)) definitionName = false;
                i++;
            }
        }
        if (plain.Length > 0) tokens.Add((SyntaxToken.Plain, plain.ToString()));
        return tokens;
    }
    private static string? LineCommentAt(string s, int index, SyntaxLanguage language)
    {
        foreach (string marker in language.LineComments)
        {
            if (Starts(s, marker, index))
            {
                // With HashCommentNeedsBoundary set, '#' opens a comment only at the start of the
                // source or after whitespace, so "a#b" is not a comment.
                if (marker == "#" && language.HashCommentNeedsBoundary && index > 0 && !char.IsWhiteSpace(s[index - 1])) return null;
                return marker;
            }
        }
        return null;
    }
    private static bool Starts(string s, string marker, int index) => index + marker.Length <= s.Length && string.CompareOrdinal(s, index, marker, 0, marker.Length) == 0;
    private static bool IsIdentifier(char c) => char.IsLetter(c) || char.IsNumber(c) || c == '_';
    private static bool IsNewline(char c) => c is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029';
    private static int? StringEnd(string s, int start, SyntaxLanguage language)
    {
        int length = s.Length;
        int q = start;
        if (language.PythonStrings && StringPrefixes.Contains(s[start]))
        {
            // A prefix letter that continues an identifier belongs to that word, not to a string.
            if (start > 0 && IsIdentifier(s[start - 1])) return null;
            while (q < length && q - start < 2 && StringPrefixes.Contains(s[q])) q++;
        }
        if (q >= length) return null;
        char quote = s[q];
        if (!language.Quotes.Contains(quote)) return null;
        if (quote == '\'' && language.SingleQuoteIsChar)
        {
            // A char literal must close within five characters of its opening quote, and a
            // backslash skips the escaped character. For example, '\n' closes at q+3. A newline or
            // a missing close returns null, so the quote is then emitted as plain text.
            for (int k = q + 1; k < length && k - q <= 5;)
            {
                if (s[k] == '\\') k += 2;
                else if (IsNewline(s[k])) return null;
                else if (s[k] == '\'') return k + 1;
                else k++;
            }
            return null;
        }
        bool triple = (language.PythonStrings || language.TripleQuotes && quote == '"') && q + 2 < length && s[q + 1] == quote && s[q + 2] == quote;
        bool multiline = triple || quote == '`' && language.MultilineBacktick;
        for (int i = q + (triple ? 3 : 1); i < length;)
        {
            char cc = s[i];
            // Skipping the character after a backslash keeps an escaped quote from closing the
            // string.
            if (cc == '\\') { i += 2; continue; }
            if (triple ? cc == quote && i + 2 < length && s[i + 1] == quote && s[i + 2] == quote : cc == quote) return i + (triple ? 3 : 1);
            // A single-line string stops before the newline, so the newline is not part of the
            // token. A string that is never closed runs to the end of the source.
            if (!triple && IsNewline(cc) && !multiline) return i;
            i++;
        }
        return length;
    }
}
