namespace ValneLio.Live.Profile;

/// <summary>Local, offline Experience note compression: deterministic reductions applied to one
/// raw saved line at a time. Never touches disk.</summary>
public static class ExperienceNotes
{
    private static readonly HashSet<string> Pronouns = new(StringComparer.OrdinalIgnoreCase)
    {
        "i", "me", "my", "mine", "myself", "we", "our", "ours", "us", "ourselves",
        "i'm", "i've", "i'd", "i'll", "we're", "we've", "we'd", "we'll",
        "i’m", "i’ve", "i’d", "i’ll", "we’re", "we’ve", "we’d", "we’ll",
    };
    private static readonly HashSet<string> Articles = new(StringComparer.OrdinalIgnoreCase) { "a", "an", "the" };
    private static readonly HashSet<string> Filler = new(StringComparer.OrdinalIgnoreCase)
    { "really", "basically", "just", "very", "actually", "quite" };
    private static readonly HashSet<string> Relatives = new(StringComparer.OrdinalIgnoreCase) { "that", "which", "who" };

    /// <summary>A token's word core: edges trimmed of any punctuation except apostrophes (those may be
    /// inside a word: "I'm"), then lowercased invariantly.</summary>
    private static string Core(string token) =>
        token.Trim(PunctuationExceptApostrophes(token)).ToLowerInvariant();

    /// <summary>The distinct punctuation characters of a token, apostrophes excluded.</summary>
    private static char[] PunctuationExceptApostrophes(string token) =>
        token.Where(c => char.IsPunctuation(c) && c is not ('\'' or '’')).Distinct().ToArray();

    /// <summary>The trailing sentence punctuation (.,;:!?) of a token, or "" if it doesn't end on one.</summary>
    private static string TrailingPunct(string token)
    {
        var n = 0;
        while (n < token.Length && ".,;:!?".Contains(token[^(1 + n)])) n++;
        // An all-punctuation token is returned whole, and n = 0 gives "". For example, "done!?"
        // gives "!?".
        return token[^n..];
    }

    /// <summary>NoteLines: the raw file's non-blank, non-# lines, each trimmed of spaces and tabs only
    /// (.Trim() alone would also strip other whitespace such as a form feed inside a line's edges).
    /// The one shared definition of what counts as a note.</summary>
    public static IReadOnlyList<string> NoteLines(string text) =>
        text.Split('\n', '\r')
            .Select(l => l.Trim(' ', '\t'))
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToArray();

    /// <summary>One saved line through the deterministic reductions: (1) drop pronouns (I/we/my/me/us/our
    /// and their contractions, straight and curly apostrophes), (2) drop articles a/an/the, (3) drop filler
    /// really/basically/just/very/actually/quite, (4) drop a relative pronoun that/which/who only when the
    /// very next token is a pronoun, (5) rejoin the kept tokens with single spaces, (6) a kept word ending
    /// in a single '.' that is not the last token gets ';' instead.</summary>
    internal static string CompressLine(string line)
    {
        var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        var kept = new List<string>();
        for (var i = 0; i < tokens.Length; i++)
        {
            var tok = tokens[i];
            var core = Core(tok);
            // A token opening with punctuation, such as "(I" or a quoted "the", is never dropped
            // even when its core matches.
            var leadsWord = tok.Length > 0 && char.IsLetterOrDigit(tok[0]);
            var drop = leadsWord && (Pronouns.Contains(core) || Articles.Contains(core) || Filler.Contains(core));
            // "the tool that we built" becomes "tool built". The article drops, "that" drops
            // because "we" follows it, and "we" drops too.
            if (!drop && leadsWord && Relatives.Contains(core) && i + 1 < tokens.Length && Pronouns.Contains(Core(tokens[i + 1]))) drop = true;
            if (drop)
            {
                // A dropped token's trailing sentence punctuation moves onto the kept word before it,
                // unless that word already ends on punctuation.
                var trail = TrailingPunct(tok);
                if (trail.Length > 0 && kept.Count > 0 && TrailingPunct(kept[^1]).Length == 0) kept[^1] += trail;
            }
            else kept.Add(tok);
        }

        // (6) a kept word (not the last) of at least three word characters with no other '.', ending
        // in '.', gets ';' in place of the '.'.
        for (var i = 0; i < kept.Count - 1; i++)
        {
            if (!kept[i].EndsWith('.')) continue;
            var word = kept[i][..^1];
            // "Led migrations. Cut costs" becomes "Led migrations; Cut costs". "e.g." (inner '.')
            // and "Dr." (two letters) keep their '.'.
            if (word.Length >= 3 && !word.Contains('.') && word.All(ch => char.IsLetterOrDigit(ch) || "-_'/%".Contains(ch))) kept[i] = word + ";";
        }

        // (5) single spaces: splitting already collapsed every run.
        var compressed = string.Join(' ', kept);
        // Strip trailing punctuation and spaces, stopping after a removed '.' that leaves another '.'
        // at the end.
        while (compressed.Length > 0 && ".;,: ".Contains(compressed[^1]))
        {
            var ch = compressed[^1];
            compressed = compressed[..^1];
            // Stopping here keeps two dots of an ellipsis: "wait..." ends as "wait..", while
            // "done." ends as "done".
            if (ch == '.' && compressed.EndsWith('.')) break;
        }
        return compressed;
    }

    /// <summary>Each note line of a raw file (see <see cref="NoteLines"/>) through
    /// <see cref="CompressLine"/>, dropping any line that compresses to nothing.</summary>
    public static IReadOnlyList<string> CompressedNotes(string text) =>
        NoteLines(text).Select(CompressLine).Where(n => n.Length > 0).ToArray();

    /// <summary>The prefix of notes that fits within <paramref name="limit"/> characters, joined with
    /// "; ", and whether any note was left out. If not even the first note fits, it is cut at the limit
    /// and the cut snaps back to the last space before it (when there is one), reported as
    /// truncated.</summary>
    public static (string Text, bool Truncated) Fit(IReadOnlyList<string> notes, int limit)
    {
        var joined = "";
        var count = 0;
        foreach (var note in notes)
        {
            var candidate = joined.Length == 0 ? note : joined + "; " + note;
            // The result is a prefix: the first note that doesn't fit ends the scan, even if later
            // ones would fit. Take limit 10 with "abc", "defg", "hi". "abc; defg" (9) fits, but
            // adding "; hi" makes 13, so the result is ("abc; defg", true).
            if (candidate.Length > limit) break;
            joined = candidate;
            count++;
        }
        // Reached only when the first note alone exceeds the limit; an empty list returns ("",
        // false). With limit 8, "alpha beta gamma" is cut to "alpha be" and snaps back to "alpha".
        // A space at index 0 doesn't count, which leaves a hard cut.
        if (count == 0 && notes.Count > 0)
        {
            var only = notes[0];
            var cut = only.Length > limit ? only[..limit] : only;
            if (only.Length > limit)
            {
                var lastSpace = cut.LastIndexOf(' ');
                if (lastSpace > 0) cut = cut[..lastSpace];
            }
            return (cut.Trim(' '), true);
        }
        return (joined, count < notes.Count);
    }
}
