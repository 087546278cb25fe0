/*
 * Reads the embedded JSON coding lexicon once, on first use, and offers it in two views: a list of
 * languages with their non-empty fields in the fixed field order, and ordinal-keyed dictionaries
 * built from that same list. Since both views come from one loaded list, they agree. A language
 * carrying a field outside the allowed set makes the load throw.
 */
using System.IO;
using System.Text.Json;

namespace ValneLio.Live.Detection;

/// <summary>The rule-detector coding lexicon's on-disk shape, in one place so the detector and its views cannot drift apart.</summary>
internal static class CodingLexiconData
{
    internal const string ResourceName = "ValneLio.Live.Detection.Data.coding-lexicon.json";

    /// <summary>The fields one language may carry, in their own order. A language that carries any other field fails the load.</summary>
    internal static readonly string[] Fields =
    {
        "codeVerb", "codeObject", "codeScreen", "codeDirect", "codeStrong", "codePronoun", "codeFollowUp", "codeExperience",
        "codeWh", "codeSelf", "codeAsk", "codeFollowCue", "codeEditVerb", "codeSame", "codeCue", "codeOffer", "codeGo",
        "codeOfferVerb", "codeFirstPerson", "codeOfferVeto", "codeOfferModal", "codeModify", "codeLead", "codeWhAsk",
        "codeBuildFrame", "codeBuildNoun", "codeBuildVerb", "codeScreenAct", "codeScreenRef", "walkThrough",
        "ownSolution", "complexity", "complexityBare", "captureBlockers"
    };

    /// <summary>
    /// Lazy defers the resource read until either view is first touched. By default it runs Load
    /// once, and an exception thrown there is cached and rethrown on later access.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyList<(string Code, IReadOnlyList<(string Name, string Text)> Fields)>> Ordered =
        new(Load);

    /// <summary>
    /// ToDictionary throws if two languages share a code, which a JSON document with a repeated
    /// property name under "languages" would produce.
    /// </summary>
    private static readonly System.Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> ByCode = new(
        () => Ordered.Value.ToDictionary(
            language => language.Code,
            language => (IReadOnlyDictionary<string, string>)language.Fields.ToDictionary(field => field.Name, field => field.Text, StringComparer.Ordinal),
            StringComparer.Ordinal));

    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> RawLists => ByCode.Value;

    /// <summary>The languages in the document's own order, each with its non-empty fields in <see cref="Fields"/> order.</summary>
    public static IReadOnlyList<(string Code, IReadOnlyList<(string Name, string Text)> Fields)> InSourceOrder => Ordered.Value;

    private static IReadOnlyList<(string Code, IReadOnlyList<(string Name, string Text)> Fields)> Load()
    {
        using Stream stream = typeof(CodingLexiconData).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The coding lexicon resource is missing.");
        using JsonDocument document = JsonDocument.Parse(stream);
        HashSet<string> allowed = new(Fields, StringComparer.Ordinal);
        List<(string, IReadOnlyList<(string, string)>)> languages = new();
        // GetProperty throws if the root object has no "languages" member.
        foreach (JsonProperty language in document.RootElement.GetProperty("languages").EnumerateObject())
        {
            Dictionary<string, string> raw = new(StringComparer.Ordinal);
            foreach (JsonProperty field in language.Value.EnumerateObject())
            {
                if (!allowed.Contains(field.Name))
                {
                    throw new InvalidOperationException("The coding lexicon has an unknown field.");
                }
                // A JSON null becomes "" and is dropped below as empty. A field named twice keeps
                // its last value.
                raw[field.Name] = field.Value.GetString() ?? "";
            }
            List<(string, string)> populated = new();
            // Walking Fields rather than raw puts fields in canonical order. For example, JSON
            // listing complexity before codeVerb yields codeVerb first.
            foreach (string name in Fields)
            {
                if (raw.TryGetValue(name, out string? text) && text.Length > 0)
                {
                    populated.Add((name, text));
                }
            }
            languages.Add((language.Name, populated));
        }
        return languages;
    }
}
