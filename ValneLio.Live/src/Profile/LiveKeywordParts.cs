namespace ValneLio.Live.Profile;

using System.Text.RegularExpressions;

/// <summary>
/// Parts feeding the live keyword lists: roles, technologies and practices, each
/// read from a profile sentence and split on ", " into elements.
/// </summary>
public sealed record LiveKeywordParts(
    IReadOnlyList<string> Roles,
    IReadOnlyList<string> Tech,
    IReadOnlyList<string> Practices)
{
    public static LiveKeywordParts Empty { get; } = new([], [], []);
    public bool IsEmpty => Roles.Count == 0 && Tech.Count == 0 && Practices.Count == 0;

    /// <summary>
    /// The lazy text ends at the first period followed by another label or trailing whitespace, so
    /// inner periods survive. Example: "Role: Dev. Experienced with C#, ASP.NET." gives "Dev" and
    /// "C#, ASP.NET".
    /// </summary>
    private static readonly Regex ListRx = new(
        """(Role|Experienced with|Practices): (.*?)\.(?= (?:Role|Experienced with|Practices): |\s*$)""",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    public static LiveKeywordParts Parse(string profile)
    {
        IReadOnlyList<string> roles = Array.Empty<string>(), tech = Array.Empty<string>(), practices = Array.Empty<string>();
        foreach (Match m in ListRx.Matches(profile))
        {
            // Items split only on exact ", ", so "a,b" stays one item. Blank items are dropped.
            var items = m.Groups[2].Value.Split(", ")
                .Select(s => s.Trim(' ', '\t'))
                .Where(s => s.Length > 0).ToArray();
            // A repeated label replaces the earlier list. The default arm only ever sees
            // Practices.
            switch (m.Groups[1].Value)
            {
                case "Role": roles = items; break;
                case "Experienced with": tech = items; break;
                default: practices = items; break;
            }
        }
        return new(roles, tech, practices);
    }

    /// <summary>Notes text from the parts: roles as experience, technologies and
    /// practices as skills, each list deduplicated ignoring case.</summary>
    public static string Notes(IReadOnlyList<LiveKeywordParts> parts,
        int limit = 2000)
    {
        static List<string> Merged(IEnumerable<IReadOnlyList<string>> lists)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // seen.Add keeps the first spelling and the order. Example: C#, c#, Go gives C#, Go.
            return lists.SelectMany(l => l).Where(seen.Add).ToList();
        }
        var (notes, _) = ProfileNotes.Fit(
        [
            new("Experience", Merged(parts.Select(p => p.Roles))),
            new("Skills", Merged(parts.Select(p => p.Tech).Concat(parts.Select(p => p.Practices)))),
        ], limit);
        return ProfileNotes.Render(notes);
    }
}
