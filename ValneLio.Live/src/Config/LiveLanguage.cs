using System.Globalization;

namespace ValneLio.Live.Config;

/// <summary>
/// A spoken language the application can listen to. <see cref="LiveLanguages.All"/> lists every one
/// the application offers.
/// </summary>
/// <param name="Id">First hyphen segment of <see cref="DefaultLocale"/> — the recognizer's language key.</param>
/// <param name="EnglishName">The English name, shown beside the native one as <c>English · Native</c>.</param>
/// <param name="NativeName">The language's own name for itself.</param>
/// <param name="DefaultLocale">The culture a manual selection sets.</param>
/// <param name="Beta">Tagged Beta in the menu.</param>
/// <param name="Spaced">Whether the script separates words by spaces; false for Japanese and Chinese.</param>
/// <param name="Variants">Regional alternatives offered besides <see cref="DefaultLocale"/>.</param>
public sealed record LiveLanguage(
    string Id,
    string EnglishName,
    string NativeName,
    string DefaultLocale,
    bool Beta = false,
    bool Spaced = true,
    IReadOnlyList<LiveLanguage.Variant>? Variants = null)
{
    /// <summary>
    /// A regional variety: its culture name and its menu label.
    /// </summary>
    public sealed record Variant(string Locale, string Label);

    /// <summary><see langword="true"/> when the -en model hears this language.</summary>
    public bool UsesEnglishModel => Id == "en";

    /// <summary>The primary <see cref="DefaultLocale"/> followed by the alternatives, in menu order.</summary>
    public IReadOnlyList<string> Locales
    {
        // A new list is built on every read.
        get
        {
            // The default locale always comes first, even when Variants also lists it.
            var all = new List<string> { DefaultLocale };
            foreach (var variant in Variants ?? Array.Empty<Variant>())
            {
                // Exact string match drops repeats, so English gives ["en-US", "en-GB"] rather
                // than three entries.
                if (!all.Contains(variant.Locale)) all.Add(variant.Locale);
            }
            return all;
        }
    }
}

/// <summary>
/// The languages the application supports, the way <see cref="System.Globalization.CultureInfo"/> spells
/// them.
/// </summary>
public static class LiveLanguages
{
    /// <summary>
    /// The English entry, with its United States and United Kingdom variants.
    /// </summary>
    public static LiveLanguage English { get; } = new("en", "English", "English", "en-US", Variants:
    [
        new("en-US", "United States"),
        new("en-GB", "United Kingdom"),
    ]);

    /// <summary>
    /// Every supported language, in menu order.
    /// </summary>
    public static IReadOnlyList<LiveLanguage> All { get; } =
    [
        English,
        new("de", "German", "Deutsch", "de-DE"),
        new("fr", "French", "Français", "fr-FR", Variants:
        [
            new("fr-FR", "France"),
            new("fr-CA", "Canada"),
        ]),
        new("es", "Spanish", "Español", "es-US", Variants:
        [
            new LiveLanguage.Variant("es-US", "Latin America"),
            new LiveLanguage.Variant("es-ES", "Spain"),
        ]),
        new("it", "Italian", "Italiano", "it-IT"),
        new("pt", "Portuguese", "Português", "pt-BR", Variants:
        [
            new("pt-BR", "Brazil"),
            new("pt-PT", "Portugal"),
        ]),
        new("pl", "Polish", "Polski", "pl-PL", Beta: true),
        new("nl", "Dutch", "Nederlands", "nl-NL", Beta: true),
        new("sv", "Swedish", "Svenska", "sv-SE", Beta: true),
        new("cs", "Czech", "Čeština", "cs-CZ"),
        new("ru", "Russian", "Русский", "ru-RU"),
        new("ar", "Arabic", "العربية", "ar-AR"),
        new("ja", "Japanese", "日本語", "ja-JP", Spaced: false),
        new("ko", "Korean", "한국어", "ko-KR"),
        new("zh", "Mandarin", "普通话", "zh-CN", false, false, new LiveLanguage.Variant[]
        {
            new("zh-CN", "Simplified"),
            new("zh-TW", "Traditional"),
        }),
    ];

    /// <summary>The entry for a culture name, matched case-insensitively against every locale it lists.</summary>
    public static LiveLanguage? ForLocale(string locale)
    {
        // Both sides are canonicalised, so " EN_gb" finds English through "en-GB".
        var key = Canonical(locale);
        // Any listed locale matches, not only the default: "es-ES" gives Spanish. The first
        // language in All wins.
        return All.FirstOrDefault(l => l.Locales.Any(x => Canonical(x) == key));
    }

    /// <summary>
    /// The entry a culture (<c>en-GB</c>) or a bare code (<c>en</c>) names: an exact locale first, then
    /// the primary tag. <see langword="null"/> when empty or unlisted.
    /// </summary>
    public static LiveLanguage? Resolve(string? code)
    {
        // Blank gives null here, whereas IsEnglish treats null and blank as English.
        if (string.IsNullOrWhiteSpace(code)) return null;
        if (ForLocale(code) is { } exact) return exact;
        // Fallback for unlisted regions: "de-AT" has no exact entry, and its primary tag "de"
        // gives German.
        var primary = Canonical(code).Split('-')[0];
        return All.FirstOrDefault(x => x.Id == primary);
    }

    /// <summary>
    /// Whether a culture name is English. Null and blank count as English.
    /// </summary>
    public static bool IsEnglish(string? code)
    {
        // Only tabs and space separators count as blank; a string holding a newline is not blank.
        if (code is null || code.All(static ch =>
            ch == '\t' || char.GetUnicodeCategory(ch) == UnicodeCategory.SpaceSeparator))
        {
            return true;
        }

        // `en` alone, or followed by a `-` or `_` separator.
        var lower = code.ToLowerInvariant();
        // "en", "en-GB" and "EN_us" are English. "eng" is not, and " en" is not either, since
        // nothing is trimmed here.
        return lower.StartsWith("en", StringComparison.Ordinal)
            && (lower.Length == 2 || lower[2] is '-' or '_');
    }

    /// <summary>
    /// The menu entry for one language. The Beta marker comes from <see cref="LiveLanguage.Beta"/> and
    /// from nothing else.
    /// </summary>
    public static string MenuLabel(LiveLanguage language)
    {
        // The name shows once when both names are equal: "English", not "English · English".
        var english = language.NativeName == language.EnglishName
            ? language.EnglishName
            : $"{language.EnglishName} · {language.NativeName}";
        // For example "Polish · Polski (Beta)".
        return language.Beta ? $"{english} (Beta)" : english;
    }

    /// <summary>
    /// Trim, `_` to `-`, then lowercase: " pt_BR " becomes "pt-br".
    /// </summary>
    private static string Canonical(string s) => s.Trim().Replace('_', '-').ToLowerInvariant();
}
