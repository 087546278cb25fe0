namespace ValneLio.Core.Text;

/// <summary>
/// Rates a big-O notation as good, fair or poor, and words that rating for screen readers.
/// </summary>
public static class ComplexityRatings
{
    public static ComplexityRating Classify(string notation)
    {
        var argument = BigOArgument(notation);
        if (argument is null) return ComplexityRating.Unknown;
        var growth = new ComplexityGrowthParser(argument).Parse();
        if (growth is null) return ComplexityRating.Unknown;
        // Degree is a double, so each bound has a small tolerance. Degree 2 rates Poor, 1 Fair and
        // 0 Good, and a degree a hair above 1 still rates Fair.
        if (growth.Value.SuperPolynomial || growth.Value.Degree > 1.000000001) return ComplexityRating.Poor;
        if (growth.Value.Degree > 1e-09) return ComplexityRating.Fair;
        return ComplexityRating.Good;
    }

    /// <summary>
    /// The text inside the first `O(…)` that does not follow a letter or digit, or null when there
    /// is none or its parentheses never close.
    /// </summary>
    public static string? BigOArgument(string notation)
    {
        for (var i = 0; i + 1 < notation.Length; i++)
        {
            // Skips an O inside a word, as in "BigO(n)".
            var atWordStart = i == 0 || (!char.IsLetter(notation[i - 1]) && !char.IsNumber(notation[i - 1]));
            if (notation[i] != 'O' || notation[i + 1] != '(' || !atWordStart) continue;
            // Depth starts at the opening parenthesis, so nested groups stay inside: "O(n (log
            // n))" gives "n (log n)".
            var depth = 0;
            for (var j = i + 1; j < notation.Length; j++)
            {
                if (notation[j] == '(') depth++;
                else if (notation[j] == ')')
                {
                    depth--;
                    if (depth == 0) return notation[(i + 2)..j];
                }
            }
            // Only the first candidate is tried. If it never closes, later O(…) are not searched.
            return null;
        }
        return null;
    }

    /// <summary>
    /// How a rating is spoken: time is fast or slow, space small or large, and both can be moderate.
    /// </summary>
    public static string? Spoken(this ComplexityRating rating, bool forTime) => rating switch
    {
        ComplexityRating.Good => forTime ? "fast" : "small",
        ComplexityRating.Fair => "moderate",
        ComplexityRating.Poor => forTime ? "slow" : "large",
        _ => null,
    };

    public static string AccessibilityText(string label, string? value, string? note)
    {
        if (value is null) return label + ", not available yet";
        var parts = new List<string> { label, value };
        // Only the exact label "Time" selects time words. If O(n²) rates Poor, this reads "Time,
        // O(n²), slow, nested loops".
        var spoken = Classify(value).Spoken(label == "Time");
        if (spoken is not null) parts.Add(spoken);
        if (note is not null) parts.Add(note);
        return string.Join(", ", parts);
    }
}
