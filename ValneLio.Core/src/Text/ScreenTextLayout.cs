namespace ValneLio.Core.Text;

using System.Text;
using System.Text.RegularExpressions;

using ValneLio.Core.Platform;

public static class ScreenTextLayout
{
    /// <summary>The per-fragment confidence floor. Fragments below it are dropped before any
    /// layout math.</summary>
    public const double ConfidenceFloor = 0.3;

    /// <summary>The hard cap on the composed text.</summary>
    public const int MaxChars = 12000;

    private const string StandalonePunctuation = "?.,:;()[]{}+-=/*<>%$#@&";
    private const double LineOverlapFraction = 0.5;
    private const double WideGapCharWidths = 1.5;
    private const string WideGap = "   ";
    private const double BlockGapLineHeights = 1.6;
    private const int ProjectionBins = 200;
    private const double ValleyCoverageCeiling = 0.1;
    private const double ValleyMinimumWidthFraction = 0.04;
    private const int MaximumSplittableValleys = 2;
    private const int MinimumLinesForColumnSplit = 4;
    private const int MinimumRowsForFragmentColumnSplit = 8;
    private const int RepeatedLineCap = 3;
    private const double HeadFraction = 0.6;

    /// <summary>Compose <paramref name="fragments"/> into a <c>ScreenText</c>: fragments
    /// that survive the floor return as lines in reading order, each column as its own
    /// block separated by a blank line. Null when nothing survives.</summary>
    public static ScreenText? Compose(IReadOnlyList<TextFragment> fragments)
    {
        var accepted = Accepted(fragments);
        if (accepted.Count == 0) return null;

        // The column split runs on the raw fragments first: a fragment from a pill or
        // icon can overlap both columns vertically, and merging it into one line would
        // hide the divider from the projection profile.
        var columns = SplitFragmentsIntoColumns(accepted);
        // When the fragment-level split finds columns, lines are grouped per column. Otherwise the
        // line-level split is tried, which needs only 4 lines rather than 8 rows.
        var lineColumns = columns.Count > 1
            ? columns.Select(GroupIntoLines).ToList()
            : SplitIntoColumns(GroupIntoLines(accepted)).ToList();
        var blocks = lineColumns
            .Select(RenderBlocks)
            .Where(block => block.Length > 0);
        // Repeats are counted across all columns together, because collapsing runs on the joined
        // text.
        var text = CollapseRepeats(string.Join("\n\n", blocks));
        (text, _) = Normalize(text) is { Length: > 0 } normalized ? TruncateMiddleOut(normalized) : ("", false);
        // This is also null when normalization leaves nothing, even though fragments passed the
        // floor.
        if (text.Length == 0) return null;

        // Confidence weighted by text length, so a one-glyph fragment weighs less than
        // one spanning an entire line.
        long totalLength = 0;
        double weightedConfidence = 0;
        // This averages over all accepted fragments, including text later dropped as a repeat or
        // cut by truncation.
        foreach (var fragment in accepted)
        {
            weightedConfidence += fragment.Confidence * fragment.Text.Length;
            totalLength += fragment.Text.Length;
        }

        var meanConfidence = totalLength > 0 ? weightedConfidence / totalLength : 0;
        var lineCount = lineColumns.Sum(column => column.Count);
        // The reported block count is the number of columns, and paragraph breaks inside a column
        // are not counted. Line count is taken before repeats are collapsed and before truncation.
        return new ScreenText(text, new ScreenTextSignals(text.Length, meanConfidence, lineCount, lineColumns.Count));
    }

    /// <summary>Drop fragments below <see cref="ConfidenceFloor"/> and those that are blank
    /// or carry no content; the rest are kept with their text trimmed.</summary>
    public static IReadOnlyList<TextFragment> Accepted(IEnumerable<TextFragment> fragments)
    {
        var result = new List<TextFragment>();
        foreach (var fragment in fragments)
        {
            // The floor is inclusive, so a confidence of exactly 0.3 is kept.
            if (fragment.Confidence < ConfidenceFloor) continue;
            var trimmed = fragment.Text.Trim();
            if (trimmed.Length == 0) continue;
            // Example: "---" or "( )" is kept as punctuation, while a lone "•" or "|" is dropped.
            if (!CarriesContent(trimmed)) continue;
            result.Add(fragment with { Text = trimmed });
        }
        return result;
    }

    /// <summary>Whether a fragment holds a letter or number, or consists only of standalone
    /// punctuation and whitespace.</summary>
    private static bool CarriesContent(string value) =>
        value.Any(c => char.IsLetter(c) || char.IsNumber(c)) || value.All(c => StandalonePunctuation.Contains(c) || char.IsWhiteSpace(c));

    /// <summary>Group fragments into lines by vertical overlap (more than
    /// <see cref="LineOverlapFraction"/> of the shorter height), ordered top to bottom
    /// then left to right, each line carrying the bounding box of its fragments.</summary>
    public static IReadOnlyList<LayoutLine> GroupIntoLines(IReadOnlyList<TextFragment> fragments)
    {
        var ordered = fragments.OrderBy(f => f.Box.Y).ThenBy(f => f.Box.X).ToList();
        var groups = new List<List<TextFragment>>();
        List<TextFragment>? current = null;
        RectD? currentBox = null;

        foreach (var fragment in ordered)
        {
            if (current == null)
            {
                current = [fragment];
                currentBox = fragment.Box;
                continue;
            }

            // Each fragment is compared with the union of the line so far, not with the last
            // fragment. A line once closed is never reopened.
            if (SharesLine(currentBox!.Value, fragment.Box))
            {
                current.Add(fragment);
                currentBox = Union(currentBox.Value, fragment.Box);
            }
            else
            {
                groups.Add(current);
                current = [fragment];
                currentBox = fragment.Box;
            }
        }
        if (current != null) groups.Add(current);

        return groups.Select(g =>
        {
            var box = g.Skip(1).Aggregate(g[0].Box, (b, f) => Union(b, f.Box));
            return new LayoutLine(Join(g), box);
        }).ToList();
    }

    private static bool SharesLine(RectD line, RectD candidate)
    {
        var overlap = Math.Min(MaxY(line), MaxY(candidate)) - Math.Max(line.Y, candidate.Y);
        if (overlap <= 0) return false;
        var shorter = Math.Min(line.Height, candidate.Height);
        // Example: a line spanning 0–20 and a candidate spanning 12–32 overlap by 8, which is not
        // more than 10, so the candidate starts a new line. A zero-height box never shares a line.
        return shorter > 0 && overlap > LineOverlapFraction * shorter;
    }

    /// <summary>Join a line's fragments left to right with one space, widened to
    /// <see cref="WideGap"/> where the horizontal gap exceeds
    /// <see cref="WideGapCharWidths"/> x the median character width, estimated from the
    /// fragments.</summary>
    public static string Join(IReadOnlyList<TextFragment> fragments)
    {
        var ordered = fragments.OrderBy(f => f.Box.X).ToList();
        if (ordered.Count == 0) return "";
        var charWidth = MedianCharacterWidth(ordered);

        var sb = new StringBuilder(ordered[0].Text);
        var previousBox = ordered[0].Box;
        foreach (var fragment in ordered.Skip(1))
        {
            var gap = fragment.Box.X - MaxX(previousBox);
            // Example: a median character width of 8 makes any gap above 12 wide. With no positive
            // width estimate, every gap gets one space.
            sb.Append(charWidth > 0 && gap > WideGapCharWidths * charWidth ? WideGap : " ");
            sb.Append(fragment.Text);
            previousBox = fragment.Box;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Width per character is box width over text length in UTF-16 units.
    /// </summary>
    private static double MedianCharacterWidth(IEnumerable<TextFragment> fragments) =>
        Median(fragments.Where(f => f.Text.Length > 0 && f.Box.Width > 0).Select(f => f.Box.Width / f.Text.Length));

    private static double Median(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        if (sorted.Count == 0) return 0;
        var middle = sorted.Count / 2;
        // Even counts average the middle pair, so 2, 4, 6, 8 give 5; no values give 0.
        return sorted.Count % 2 == 0 ? (sorted[middle - 1] + sorted[middle]) / 2 : sorted[middle];
    }

    /// <summary>Render lines in order, joined by a blank line where the vertical gap
    /// exceeds <see cref="BlockGapLineHeights"/> times the median line height (a paragraph
    /// block) and by a single newline (an ordinary wrap) otherwise.</summary>
    public static string RenderBlocks(IReadOnlyList<LayoutLine> lines)
    {
        if (lines.Count == 0) return "";
        // Example: a median line height of 20 turns gaps above 32 into paragraph breaks. With no
        // positive height every gap is a single newline, and overlapping lines have a negative
        // gap.
        var blockGap = BlockGapLineHeights * Median(lines.Select(l => l.Box.Height).Where(h => h > 0));

        var sb = new StringBuilder(lines[0].Text);
        var previous = lines[0];
        foreach (var line in lines.Skip(1))
        {
            var gap = line.Box.Y - MaxY(previous.Box);
            sb.Append(blockGap > 0 && gap > blockGap ? "\n\n" : "\n");
            sb.Append(line.Text);
            previous = line;
        }
        return sb.ToString();
    }

    /// <summary>Split lines into columns at the cuts <see cref="ColumnCuts"/> finds; fewer
    /// than <see cref="MinimumLinesForColumnSplit"/> lines stay one column.</summary>
    public static IReadOnlyList<IReadOnlyList<LayoutLine>> SplitIntoColumns(IReadOnlyList<LayoutLine> lines)
    {
        if (lines.Count < MinimumLinesForColumnSplit) return [lines];
        var cuts = ColumnCuts(lines.Select(l => l.Box).ToList());
        if (cuts.Count == 0) return [lines];

        var buckets = Enumerable.Range(0, cuts.Count + 1).Select(_ => new List<LayoutLine>()).ToList();
        foreach (var line in lines)
            buckets[ColumnIndex(MidX(line.Box), cuts)].Add(line);
        var columns = buckets.Where(c => c.Count > 0).ToList();
        // When every line lands in one bucket, the original list returns unchanged.
        return columns.Count <= 1 ? [lines] : columns;
    }

    /// <summary>The fragment-level counterpart to <see cref="SplitIntoColumns"/>: the
    /// projection runs on the raw, unmerged fragments, because <see cref="GroupIntoLines"/>
    /// can merge lines of two columns into one, hiding the divider from any line-level
    /// profile. Fewer than <see cref="MinimumRowsForFragmentColumnSplit"/> rows stay one
    /// column.</summary>
    public static IReadOnlyList<IReadOnlyList<TextFragment>> SplitFragmentsIntoColumns(IReadOnlyList<TextFragment> fragments)
    {
        if (DistinctRowCount(fragments) < MinimumRowsForFragmentColumnSplit) return [fragments];
        var cuts = ColumnCuts(fragments.Select(f => f.Box).ToList());
        if (cuts.Count == 0) return [fragments];

        var buckets = Enumerable.Range(0, cuts.Count + 1).Select(_ => new List<TextFragment>()).ToList();
        foreach (var fragment in fragments)
            buckets[ColumnIndex(MidX(fragment.Box), cuts)].Add(fragment);
        var columns = buckets.Where(c => c.Count > 0).ToList();
        return columns.Count <= 1 ? [fragments] : columns;
    }

    /// <summary>Cut x-positions for columns, found by a horizontal projection: the box
    /// union is split into <see cref="ProjectionBins"/> equal bins, and runs of bins whose
    /// covered vertical interval stays at or under <see cref="ValleyCoverageCeiling"/> of
    /// the content height form valleys. A valley that touches neither edge and is wider
    /// than <see cref="ValleyMinimumWidthFraction"/> of the width qualifies; each cut is
    /// the midpoint of a qualifying valley. No qualifying valley, more than
    /// <see cref="MaximumSplittableValleys"/>, or an empty content area returns no cuts —
    /// one column.</summary>
    private static List<double> ColumnCuts(IReadOnlyList<RectD> boxes)
    {
        if (boxes.Count == 0) return [];
        var content = boxes.Skip(1).Aggregate(boxes[0], Union);
        if (content.Width <= 0 || content.Height <= 0) return [];
        var binWidth = content.Width / ProjectionBins;
        if (binWidth <= 0) return [];

        // Each occupied bin keeps its fragments' vertical intervals: coverage is measured
        // as the UNION of those intervals, not a sum — stacked lines in one column must read as fully occupied.
        var intervals = new List<(double Low, double High)>[ProjectionBins];
        for (var i = 0; i < ProjectionBins; i++) intervals[i] = [];
        foreach (var box in boxes)
        {
            var first = BinIndex(box.X, content, binWidth);
            // The rightmost box ends at content.X + Width, which floors to bin 200; BinIndex
            // clamps it to 199.
            var last = BinIndex(MaxX(box), content, binWidth);
            // A box whose right edge lies left of its left edge occupies no bin.
            if (first > last) continue;
            for (var bin = first; bin <= last; bin++) intervals[bin].Add((box.Y, MaxY(box)));
        }
        // Example: intervals 0–10, 5–20 and 30–40 in one bin cover 30, not 35.
        var coverage = intervals.Select(UnionLength).ToArray();

        // A bin stays in a valley while its covered height is at most a tenth of the content
        // height, so one short fragment in a gutter does not close the valley.
        var ceiling = ValleyCoverageCeiling * content.Height;
        var valleys = new List<(int First, int Last)>();
        int? start = null;
        for (var i = 0; i < ProjectionBins; i++)
        {
            if (coverage[i] <= ceiling)
            {
                start ??= i;
                continue;
            }
            if (start is { } run)
            {
                valleys.Add((run, i - 1));
                start = null;
            }
        }
        if (start is { } trailing) valleys.Add((trailing, ProjectionBins - 1));

        // 0.04 × 200 is 8, and a valley must be wider than that, so it needs at least 9 bins. With
        // content 1,000 wide a bin is 5 wide and such a valley spans 45.
        var minimumBins = (int)Math.Ceiling(ValleyMinimumWidthFraction * ProjectionBins);
        var qualifying = valleys
            .Where(v => v.First > 0 && v.Last < ProjectionBins - 1 && v.Last - v.First + 1 > minimumBins)
            .ToList();
        // Three or more qualifying valleys produce no cut at all, not a cut at the widest two.
        if (qualifying.Count == 0 || qualifying.Count > MaximumSplittableValleys) return [];

        return qualifying
            .Select(v => content.X + (v.First + v.Last + 1) / 2.0 * binWidth)
            .ToList();
    }

    /// <summary>Index of the first cut the midpoint does not lie right of; cuts are
    /// ascending, and a midpoint exactly on a cut falls left.</summary>
    private static int ColumnIndex(double midX, IReadOnlyList<double> cuts)
    {
        var index = 0;
        while (index < cuts.Count && midX > cuts[index]) index++;
        return index;
    }

    /// <summary>Rows of fragments top to bottom, by the vertical-overlap rule
    /// <see cref="GroupIntoLines"/> applies, counted without joining any text.</summary>
    private static int DistinctRowCount(IReadOnlyList<TextFragment> fragments)
    {
        var rows = 0;
        RectD? rowBox = null;
        // Sorted by Y only, since X order does not change the count.
        foreach (var fragment in fragments.OrderBy(f => f.Box.Y))
        {
            if (rowBox is { } row && SharesLine(row, fragment.Box))
            {
                rowBox = Union(row, fragment.Box);
                continue;
            }
            rows++;
            rowBox = fragment.Box;
        }
        return rows;
    }

    private static int BinIndex(double x, RectD content, double binWidth) =>
        Math.Min(ProjectionBins - 1, Math.Max(0, (int)Math.Floor((x - content.X) / binWidth)));

    /// <summary>Total length covered by the union of vertical intervals, overlaps counted once.</summary>
    private static double UnionLength(List<(double Low, double High)> spans)
    {
        if (spans.Count == 0) return 0;
        var merged = spans.OrderBy(s => s.Low).ToList();
        double total = 0;
        var current = merged[0];
        foreach (var next in merged.Skip(1))
        {
            if (next.Low > current.High)
            {
                total += current.High - current.Low;
                current = next;
            }
            else
            {
                // An interval starting exactly where the current one ends is merged too.
                current.High = Math.Max(current.High, next.High);
            }
        }
        return total + (current.High - current.Low);
    }

    /// <summary>Drop a line that repeats the one right before it, and keep any non-blank
    /// line at most <see cref="RepeatedLineCap"/> times; blank lines are always kept.</summary>
    public static string CollapseRepeats(string text)
    {
        var counts = new Dictionary<string, int>();
        var kept = new List<string>();
        foreach (var line in text.Split('\n'))
        {
            if (line.Length == 0)
            {
                kept.Add(line);
                continue;
            }
            // Adjacent duplicates are skipped before counting, so they do not use up the cap. Five
            // separate "OK" paragraphs keep the first three.
            if (kept.Count > 0 && kept[^1] == line) continue;
            counts.TryGetValue(line, out var seen);
            if (seen >= RepeatedLineCap) continue;
            counts[line] = seen + 1;
            kept.Add(line);
        }
        return string.Join("\n", kept);
    }

    /// <summary>NFC normalization plus removal of control characters other than
    /// <c>\n</c> and of zero-width and directional format characters; wide space runs
    /// collapse to <see cref="WideGap"/>, trailing whitespace is removed, and blank-line
    /// runs are capped.</summary>
    public static string Normalize(string text)
    {
        var normalized = text.Normalize(NormalizationForm.FormC);
        var sb = new StringBuilder(normalized.Length);
        foreach (var c in normalized)
        {
            // Tab and carriage return pass this filter, and tabs become spaces below. The U+2028
            // and U+2029 separators are removed, not turned into newlines.
            if (c == '\n' || !IsDiscardable(c)) sb.Append(c);
        }

        // A run of spaces or tabs four or wider is a column boundary, not alignment width.
        var lines = sb.ToString().Split('\n').Select(line => Regex.Replace(CollapseWideRuns(line), @"[ \t]+$", ""));

        // Unbounded blank runs would inflate the text, so a run is capped at two blank lines.
        var result = new List<string>();
        var blanks = 0;
        foreach (var line in lines)
        {
            blanks = line.Length == 0 ? blanks + 1 : 0;
            // The blank count resets at any non-blank line.
            if (blanks > 2) continue;
            result.Add(line);
        }

        // Leading and trailing newlines are trimmed after capping, so only interior blank runs
        // remain.
        return string.Join("\n", result).Trim('\n', '\r', '\u0085');
    }

    private static bool IsDiscardable(char c) => c is
        >= '\x00' and <= '\x08' or '\x0B' or '\x0C' or >= '\x0E' and <= '\x1F' or >= '\x7F' and <= '\x9F' or
        >= '\u200B' and <= '\u200F' or >= '\u2028' and <= '\u202E' or >= '\u2060' and <= '\u2064' or
        '\uFEFF';

    /// <summary>
    /// Runs of four or more spaces become exactly three, matching the gap Join inserts; runs of
    /// three or fewer stay as they are.
    /// </summary>
    private static string CollapseWideRuns(string line) =>
        Regex.Replace(line.Replace('\t', ' '), "[ ]{4,}", WideGap);

    /// <summary>Keep <see cref="MaxChars"/> total by replacing the middle with a marker
    /// that states the omitted count, preserving head and tail, and flag that the result
    /// is truncated. Indexes UTF-16 code units; the cut points are moved so no surrogate
    /// pair is split.</summary>
    public static (string Text, bool Truncated) TruncateMiddleOut(string text)
    {
        var length = text.Length;
        if (length <= MaxChars) return (text, false);

        // Back the marker's width off MaxChars and recompute until it settles: the
        // marker's length depends on the omitted count.
        var keep = MaxChars - Marker(length - MaxChars).Length;
        // Bounded at four passes.
        for (var step = 0; step < 4; step++)
        {
            var recomputed = MaxChars - Marker(length - keep).Length;
            if (recomputed == keep) break;
            keep = recomputed;
        }

        // The floor of 2 gives head and tail one code unit each at least, since 2 × 0.6 truncates
        // to 1.
        keep = Math.Max(2, keep);
        // With keep 11,969 the head is 7,181 and the tail 4,788.
        var head = (int)(keep * HeadFraction);
        var tail = keep - head;
        // A high surrogate ending the head moves into the omitted part rather than being kept
        // alone. The marker is built after both adjustments, so its count includes it.
        if (head > 0 && char.IsHighSurrogate(text[head - 1])) head--;
        // Likewise a low surrogate opening the tail moves into the omitted part.
        if (tail > 0 && char.IsLowSurrogate(text[length - tail])) tail--;
        var result = text[..head] + Marker(length - head - tail) + text[(length - tail)..];
        return (result, true);
    }

    private static string Marker(int omitted) => $"\n[… {omitted} characters omitted …]\n";

    private static double MaxX(RectD r) => r.X + r.Width;
    private static double MaxY(RectD r) => r.Y + r.Height;
    private static double MidX(RectD r) => r.X + r.Width / 2;

    private static RectD Union(RectD a, RectD b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        return new(x, y, Math.Max(MaxX(a), MaxX(b)) - x, Math.Max(MaxY(a), MaxY(b)) - y);
    }

    /// <summary>One composed line and the box covering its fragments.</summary>
    public sealed record LayoutLine(string Text, RectD Box);
}
