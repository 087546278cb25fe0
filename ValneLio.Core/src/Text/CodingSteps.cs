/*
 * Turns a markdown coding answer, possibly still arriving, into a CodingSolution made of idea and
 * code steps. Parse normalises line endings and feeds each line to a ParseState. Lines before the
 * first `## ` heading fill the title, status and section; each `## ` heading then opens a Tier,
 * and `### ` subheadings pick which Part of that tier later lines go into. Solution maps each tier
 * to an idea step plus an optional code step and estimates the total step count. ProgressCut and
 * SplitComplexity stand on their own, and Text.Trim is the trimming used throughout.
 */
namespace ValneLio.Core.Text;

/// <summary>
/// Parses a (possibly still streaming) markdown coding answer into idea and code steps, tier by
/// tier: brute force, semi-optimised, optimised, a single solution, or any other heading.
/// </summary>
public static class CodingSteps
{
    /// <summary>
    /// Separates a complexity's notation from its note, as in `O(n) — one pass over the input`.
    /// </summary>
    public const string ComplexityNoteSeparator = " — ";

    public static CodingSolution Parse(string markdown, bool isComplete = true)
    {
        // `\r\n` is replaced before a lone `\r`, so a Windows line ending becomes one newline
        // rather than two.
        var lines = markdown.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n').ToList();
        string? pending = null;
        if (!isComplete)
        {
            // Split always returns at least one element, so this exists even for empty input; it
            // is the line still arriving and is held back.
            pending = lines[^1];
            lines.RemoveAt(lines.Count - 1);
        }
        var state = new ParseState();
        foreach (var line in lines) state.Consume(line);
        // The held-back line is used only if it cannot be misread while cut short; for example,
        // `## Brut` would open a wrongly classified tier, so it is dropped.
        if (pending is { Length: > 0 } && state.AcceptsPartial(pending)) state.Consume(pending);
        return state.Solution(isComplete);
    }

    /// <summary>
    /// Offset in <paramref name="text"/> up to which the answer counts as read: just past a closed
    /// code fence, or just past a Space line outside code. Null when nothing has been passed yet.
    /// </summary>
    public static int? ProgressCut(string text)
    {
        int? cut = null;
        var inCode = false;
        var offset = 0;
        var split = text.Split('\n');
        // The last element is the line still arriving, so nothing in it can end a reading yet.
        for (var i = 0; i < split.Length - 1; i++)
        {
            var line = split[i];
            // The +1 counts the `\n` removed by Split, so offset points just past this line. For
            // "```\nx\n```\nrest", offsets run 4, 6, 10, and the cut is 10, the start of `rest`.
            offset += line.Length + 1;
            var trimmed = Text.Trim(line);
            if (trimmed.StartsWith("```", StringComparison.Ordinal))
            {
                // An opening fence never sets the cut; only its closing fence does.
                if (inCode) cut = offset; // the fence is closed and the whole fence behind us
                inCode = !inCode;
            }
            else if (!inCode
                && (trimmed.StartsWith("- Space:", StringComparison.Ordinal)
                    || trimmed.StartsWith("Space:", StringComparison.Ordinal)))
            {
                cut = offset;
            }
        }
        return cut;
    }

    /// <summary>
    /// Splits `O(n) — note` into its notation and its note. Without the separator there is no note,
    /// and an empty note is none either.
    /// </summary>
    public static (string Notation, string? Note) SplitComplexity(string value)
    {
        var at = value.IndexOf(ComplexityNoteSeparator, StringComparison.Ordinal);
        // Without the separator, the whole trimmed value is the notation.
        if (at < 0) return (Text.Trim(value), null);
        return (
            Text.Trim(value[..at]),
            Text.Trim(value[(at + ComplexityNoteSeparator.Length)..]) is [_, ..] note ? note : null);
    }

    /// <summary>
    /// Chooses which collection receives the lines under a `### ` subheading; Idea is the default
    /// value, so text directly under a `## ` heading is treated as idea.
    /// </summary>
    private enum Part { Idea, Closing, Complexity, Skipped }

    private enum TierKind { BruteForce, SemiOptimised, Optimised, Single, Other }

    /// <summary>
    /// Trims tabs and space separators from both ends, and nothing else.
    /// </summary>
    internal static class Text
    {
        public static string Trim(string s)
        {
            int start = 0, end = s.Length;
            while (start < end && IsWs(s[start])) start++;
            while (end > start && IsWs(s[end - 1])) end--;
            return s[start..end];
        }

        /// <summary>
        /// Only tabs and Unicode Zs characters count, so `\r` and `\n` are kept while a no-break
        /// space is trimmed.
        /// </summary>
        private static bool IsWs(char c) =>
            c is '\t' || char.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.SpaceSeparator;
    }

    private sealed class Tier
    {
        public readonly TierKind Kind;
        public readonly string? HeadingTopic;
        public readonly string OtherHeading = "";

        public Part Part;
        public readonly Paragraphs Idea = new();
        public readonly Paragraphs Closing = new();
        public (string Value, string? Note)? Time;
        public (string Value, string? Note)? Space;
        public List<string>? Code;
        public string? Language;
        public bool CodeClosed;

        public Tier(string heading)
        {
            var trimmed = Text.Trim(heading);
            var lower = trimmed.ToLowerInvariant();
            // The topic is read for every kind, Other included, and Solution uses it to name
            // steps.
            HeadingTopic = Parenthesised(trimmed);
            // The checks run in order on the lowercased heading. `optimal` needs its own test
            // because it does not start with `optimi`.
            if (lower is "brute force" || lower.StartsWith("brute force ", StringComparison.Ordinal)
                || lower.StartsWith("brute-force", StringComparison.Ordinal))
                Kind = TierKind.BruteForce;
            else if (lower.StartsWith("semi-optimi", StringComparison.Ordinal)
                || lower.StartsWith("semi optimi", StringComparison.Ordinal))
                Kind = TierKind.SemiOptimised;
            else if (lower.StartsWith("fully optimi", StringComparison.Ordinal)
                || lower.StartsWith("optimi", StringComparison.Ordinal) || lower == "optimal")
                Kind = TierKind.Optimised;
            else if (lower == "solution"
                || (lower.EndsWith(')') && Text.Trim(lower[..Math.Max(lower.IndexOf('('), 0)]) == "solution"))
                Kind = TierKind.Single;
            else
            {
                Kind = TierKind.Other;
                OtherHeading = trimmed;
            }
        }

        /// <summary>The `with a heap` in `## Fully optimised (with a heap)` — the tier's own words.</summary>
        private static string? Parenthesised(string heading)
        {
            if (!heading.EndsWith(')')) return null;
            var open = heading.IndexOf('(');
            // The first `(` is used, so `Optimised (a (b))` yields `a (b)`.
            if (open < 0) return null;
            var topic = Text.Trim(heading[(open + 1)..^1]);
            return topic.Length == 0 ? null : topic;
        }
    }

    /// <summary>
    /// Gathers trimmed lines into paragraphs that are ended by blank lines.
    /// </summary>
    private sealed class Paragraphs
    {
        private readonly List<string> _finished = new();
        private readonly List<string> _current = new();

        public void Append(string line)
        {
            var trimmed = Text.Trim(line);
            // Repeated blank lines add nothing, because Close ignores an empty current paragraph.
            if (trimmed.Length == 0) { Close(); return; }
            _current.Add(trimmed);
        }

        /// <summary>
        /// A bullet keeps its own line; any other line is joined to the one before with a space.
        /// </summary>
        private static string Join(List<string> lines)
        {
            var builder = "";
            for (var i = 0; i < lines.Count; i++)
            {
                var line = lines[i];
                // Lines arrive already trimmed. `Use a map`, `- key: value` become two lines
                // joined by a newline, while `a`, `b` become `a b`.
                if (i > 0) builder += line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal) ? "\n" : " ";
                builder += line;
            }
            return builder;
        }

        public void Close()
        {
            if (_current.Count == 0) return;
            _finished.Add(Join(_current));
            _current.Clear();
        }

        /// <summary>
        /// The unfinished paragraph is included without being closed, so a streaming read shows it
        /// and later lines can still extend it.
        /// </summary>
        public string TextValue
        {
            get
            {
                var all = new List<string>(_finished);
                if (_current.Count > 0) all.Add(Join(_current));
                return string.Join("\n\n", all);
            }
        }
    }

    private sealed class ParseState
    {
        private const string StatusPrefix = "**Status:**";
        private const string SectionPrefix = "**Section:**";

        private readonly List<Tier> _tiers = new();
        private string? _title, _status, _section;
        private bool _inCode, _collectingCode, _sawContent;

        /// <summary>
        /// Throws on an empty list; every caller either checks _tiers.Count first or runs only
        /// after a tier exists.
        /// </summary>
        private Tier Last => _tiers[^1];

        public bool AcceptsPartial(string line)
        {
            // A line starting with a backtick may turn out to be a fence, so it waits. Inside
            // code, any other partial line is plain code.
            if (line.StartsWith('`')) return false;
            if (_inCode) return true;
            if (line.StartsWith('#')) return false;
            // Before any tier, a `**` prefix may grow into a Status or Section line.
            if (_tiers.Count == 0 && line.StartsWith("**", StringComparison.Ordinal)) return false;
            // A partial bullet such as `- Time: O(n` would store an incomplete Time value.
            if (_tiers.Count > 0 && Last.Part == Part.Complexity
                && (line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal))) return false;
            return true;
        }

        public void Consume(string line)
        {
            // Only a fence at column zero toggles code; an indented fence is handled as ordinary
            // text.
            if (line.StartsWith("```", StringComparison.Ordinal)) { ToggleFence(line); return; }
            // Lines inside a fence that is not being collected are dropped.
            if (_inCode) { if (_collectingCode) Last.Code?.Add(line); return; }

            var isBlank = Text.Trim(line).Length == 0;
            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                CloseParagraphs();
                _tiers.Add(new Tier(line[3..]));
                _sawContent = true;
                return;
            }
            // Until the first `## ` heading, every line goes to header parsing; after that, header
            // parsing never runs again.
            if (_tiers.Count == 0) { ConsumeHeader(line, isBlank); return; }

            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                CloseParagraphs();
                Last.Part = PartFor(line[4..]);
                return;
            }

            switch (Last.Part)
            {
                case Part.Idea: Last.Idea.Append(line); break;
                case Part.Closing: Last.Closing.Append(line); break;
                case Part.Complexity: ConsumeComplexity(line, Last); break;
                case Part.Skipped: break;
            }
        }

        private void ConsumeHeader(string line, bool isBlank)
        {
            // A `# ` line becomes the title only if no non-blank line came before it. Leading
            // blank lines are allowed, but a Status line first rules out a title.
            if (!_sawContent && _title is null && line.StartsWith("# ", StringComparison.Ordinal))
                _title = NonEmpty(line[2..]);
            else if (line.StartsWith(StatusPrefix, StringComparison.Ordinal))
                _status = NonEmpty(line[StatusPrefix.Length..]);
            else if (line.StartsWith(SectionPrefix, StringComparison.Ordinal))
                _section = NonEmpty(line[SectionPrefix.Length..]);
            if (!isBlank) _sawContent = true;
        }

        private void ToggleFence(string line)
        {
            if (_inCode)
            {
                // CodeClosed is set only when a collected fence closes, so code from a fence still
                // streaming stays marked open.
                if (_collectingCode) Last.CodeClosed = true;
                _inCode = false;
                _collectingCode = false;
                return;
            }

            _inCode = true;
            // Closing paragraphs here makes any text after the fence start a new paragraph.
            CloseParagraphs();
            // Only the first fence of a tier holds its code; later fences are skipped.
            if (_tiers.Count == 0 || Last.Code is not null) { _collectingCode = false; return; }
            // Text after the backticks is the language, for example `python` from "```python".
            var trimmed = Text.Trim(line[3..]);
            Last.Code = new List<string>();
            Last.Language = trimmed.Length == 0 ? null : trimmed;
            _collectingCode = true;
        }

        private void CloseParagraphs()
        {
            if (_tiers.Count == 0) return;
            Last.Idea.Close();
            Last.Closing.Close();
        }

        private static Part PartFor(string heading)
        {
            var lower = Text.Trim(heading).ToLowerInvariant();
            if (lower == "complexity") return Part.Complexity;
            if (lower.StartsWith("where i can optimi", StringComparison.Ordinal)) return Part.Idea;
            // Any subheading starting with `why`, such as `Why it works`, feeds the closing text.
            // Unrecognised subheadings are skipped.
            if (lower.StartsWith("why", StringComparison.Ordinal)) return Part.Closing;
            return Part.Skipped;
        }

        private static void ConsumeComplexity(string line, Tier tier)
        {
            var trimmed = Text.Trim(line);
            // Only bullet lines count. A later Time or Space bullet overwrites an earlier one, and
            // the label is matched case-insensitively.
            if (!trimmed.StartsWith("- ", StringComparison.Ordinal) && !trimmed.StartsWith("* ", StringComparison.Ordinal)) return;
            var entry = trimmed[2..];
            var lower = entry.ToLowerInvariant();
            if (lower.StartsWith("time:", StringComparison.Ordinal))
                tier.Time = SplitComplexity(entry[5..]);
            else if (lower.StartsWith("space:", StringComparison.Ordinal))
                tier.Space = SplitComplexity(entry[6..]);
        }

        private static string? NonEmpty(string value)
        {
            var trimmed = Text.Trim(value);
            return trimmed.Length == 0 ? null : trimmed;
        }

        public CodingSolution Solution(bool isComplete)
        {
            // An explicit Section line wins; otherwise the last tier heading with a parenthesised
            // topic supplies it.
            var section = _section
                ?? _tiers.Select(t => t.HeadingTopic).LastOrDefault(t => t is not null);

            var steps = new List<CodingStep>();
            for (var index = 0; index < _tiers.Count; index++)
            {
                var tier = _tiers[index];
                var (ideaTitle, ideaLead, codeTitle, codeLead) = NamesFor(tier, index == 0, tier.HeadingTopic ?? section);
                // A Single tier still reaches its idea step, but its step shows no complexity.
                var isPath = tier.Kind != TierKind.Single;
                var idea = tier.Idea.TextValue;
                var closing = tier.Closing.TextValue;
                // Closing text follows the idea, separated by a blank line, or stands alone when
                // there is no idea.
                if (closing.Length > 0) idea = idea.Length == 0 ? closing : idea + "\n\n" + closing;

                steps.Add(new CodingStep(
                    CodingStepKind.Idea,
                    ideaTitle,
                    ideaLead,
                    idea,
                    isPath ? tier.Time?.Value : null,
                    isPath ? tier.Time?.Note : null,
                    isPath ? tier.Space?.Value : null,
                    isPath ? tier.Space?.Note : null,
                    isPath,
                    "",
                    null,
                    false));

                // A code step exists only if the tier opened a fence, even one left empty or
                // unclosed.
                if (tier.Code is { } code)
                    steps.Add(new CodingStep(
                        CodingStepKind.Code,
                        codeTitle,
                        codeLead,
                        "",
                        null,
                        null,
                        null,
                        null,
                        false,
                        string.Join("\n", code),
                        tier.Language,
                        tier.CodeClosed));
            }

            // While streaming, the total is a minimum expected count: 2 for a single solution, 6
            // when a semi-optimised tier appears, else 4. For example, one brute-force tier with
            // only an idea so far gives 1 step and a total of 4.
            int total;
            if (isComplete) total = steps.Count;
            else if (_tiers.Any(t => t.Kind == TierKind.Single)) total = Math.Max(steps.Count, 2);
            else if (_tiers.Any(t => t.Kind == TierKind.SemiOptimised)) total = Math.Max(steps.Count, 6);
            else total = Math.Max(steps.Count, 4);
            return new CodingSolution(_title, _status, section, steps, total);
        }

        /// <summary>
        /// For Other tiers, the raw heading serves as both lead and title. Only the first tier is
        /// called Approach; later ones are called Optimise.
        /// </summary>
        private static (string IdeaTitle, string? IdeaLead, string CodeTitle, string? CodeLead) NamesFor(
            Tier tier, bool isFirst, string? topic) => tier.Kind switch
            {
                TierKind.BruteForce => ("Approach", "Brute-force idea", "Brute force", "Brute-force code"),
                TierKind.SemiOptimised => ("Optimise", "Optimisation strategy", "Semi-optimised", "Semi-optimised code"),
                TierKind.Optimised => ("Optimise", "Optimisation strategy", "Optimised",
                    topic is null ? "Optimised code" : "Optimised with " + topic),
                TierKind.Single => ("Approach", "The idea", "Solution",
                    topic is null ? "Solution code" : "Solution with " + topic),
                _ => (isFirst ? "Approach" : "Optimise", tier.OtherHeading, tier.OtherHeading, tier.OtherHeading + " code"),
            };
    }
}
