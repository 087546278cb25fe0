/*
 * Loads the embedded JSON lexicon the first time either view is read and keeps it for the life of
 * the process. Each top-level property is a language code whose object holds string fields.
 * InSourceOrder keeps languages and fields in file order, and RawLists builds ordinal-keyed lookup
 * tables from that same list, so reading it also triggers the load.
 */
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace ValneLio.Live.Detection;

/// <summary>
/// The question vocabulary of each language, read once from the embedded lexicon file. It
/// carries no rule, only what each language says: its own tables, field by field.
/// </summary>
internal static class QuestionLexiconData
{
    internal const string ResourceName = "ValneLio.Live.Detection.Data.question-lexicon.json";
    static readonly Lazy<IReadOnlyList<(string Code, IReadOnlyList<(string Key, string Value)> Fields)>> Ordered =
        new(Load);
    /// <summary>
    /// Built from Ordered rather than from a second parse. A repeated language code, or a repeated
    /// field within one language, makes ToDictionary throw the first time RawLists is read.
    /// </summary>
    static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> ByCode = new(() =>
        Ordered.Value.ToDictionary(
            l => l.Code,
            l => (IReadOnlyDictionary<string, string>)l.Fields.ToDictionary(f => f.Key, f => f.Value,
                StringComparer.Ordinal),
            StringComparer.Ordinal));
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> RawLists => ByCode.Value;
    public static IReadOnlyList<(string Code, IReadOnlyList<(string Key, string Value)> Fields)> InSourceOrder => Ordered.Value;
    /// <summary>
    /// Throws if the resource is absent. Lazy caches an exception from its factory, so every later
    /// read rethrows it.
    /// </summary>
    static IReadOnlyList<(string Code, IReadOnlyList<(string Key, string Value)> Fields)> Load()
    {
        using Stream stream = typeof(QuestionLexiconData).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException("The question lexicon resource is missing.");
        using JsonDocument document = JsonDocument.Parse(stream);
        List<(string, IReadOnlyList<(string, string)>)> languages = [];
        foreach (JsonProperty language in document.RootElement.EnumerateObject())
        {
            List<(string, string)> fields = [];
            foreach (JsonProperty field in language.Value.EnumerateObject())
                fields.Add((field.Name, field.Value.GetString() ?? ""));
            languages.Add((language.Name, fields));
        }
        return languages;
    }
}
