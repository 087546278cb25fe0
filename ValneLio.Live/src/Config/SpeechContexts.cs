using System;
using System.Collections.Generic;
using System.Linq;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;
using ValneLio.Live.Worker;

namespace ValneLio.Live.Config;

/// <summary>
/// Speech-recognizer phrase hints taken from the user's profile. The
/// profile's own nouns are in it by construction, so the hints reach terms
/// that no static list would.
/// </summary>
public static class SpeechContexts
{
    /// <summary>
    /// The cap applies after de-duplication and keeps discovery order: multi-word product names
    /// first, then single tokens in the order they appear in the profile.
    /// </summary>
    public const int MaxProfilePhrases = 60;

    private const string Separators = ",;()[]{}|";

    public static readonly IReadOnlyList<string> ProductNames =
    [
        "Kubernetes", "Docker", "Helm", "Terraform", "Ansible", "Bicep", "Jenkins",
        "GitHub", "GitHub Actions", "GitLab", "AWS", "Azure", "GCP", "EKS", "AKS", "ECS",
        "GKE", "EC2", "S3", "Lambda", "Key Vault", "PostgreSQL", "Postgres", "MySQL",
        "Redis", "Kafka", "PgBouncer", "MongoDB", "DynamoDB", "Cassandra", "Elasticsearch",
        "RabbitMQ", "Snowflake", "BigQuery", "Databricks", "Spark", "Airflow", "PyTorch",
        "TensorFlow", "CUDA", "ONNX", "LangChain", "LangGraph", "LLM", "RAG", "OAuth",
        "OpenID Connect", "JWT", "PKCE", "gRPC", "GraphQL", "REST", "WebSocket", "nginx",
        "Python", "TypeScript", "JavaScript", "Node.js", "React", "FastAPI", "Django",
        "Flask", "Java", "Golang", "Rust", "Linux", "Git", "CI/CD", "SQL", "NoSQL",
        "API", "Microservices"
    ];
    private static readonly Dictionary<string, string> s_products = BuildProducts();

    /// Single-word glossary terms of at least four graphemes.
    private static readonly HashSet<string> s_glossary = TechGlossary.Terms
        .Where(t => !t.Contains(' ') && Graphemes.Count(t) >= 4)
        .ToHashSet(StringComparer.Ordinal);

    /// Code points counted as numerals in addition to what
    /// <see cref="Graphemes.IsNumber"/> recognizes. Each one is listed
    /// explicitly rather than found by a Unicode-category scan.
    private static readonly HashSet<int> s_otherNumeric = [
        13317, 13443, 14378, 15181, 19968, 19971, 19975, 19977, 20004,
        20061, 20108, 20116, 20118, 20140, 20159, 20160, 20191, 20200, 20237,
        20336, 20457, 20486, 20740, 20806, 20841, 20843, 20845,
        21313, 21315, 21316, 21317, 21324, 21441, 21442, 21443, 21444,
        22235, 22769, 22777, 24186, 24318, 24319, 24332,
        24333, 24334, 24336, 25296, 25342, 25420,
        26578, 27934, 28422, 29590, 30334, 30357,
        31213, 32902, 33836, 36014, 36019, 36144,
        37390, 38057, 38433, 38470, 38476, 38520, 38646,
        63851, 63859, 63864, 63922, 63953, 63955, 63997,
        73784, 73785, 73849, 74278, 74283, 74507, 74509, 74649,
        131073, 131172, 131298, 131361, 133418, 133507, 133516, 133532, 133866,
        133885, 133913,
        140176,
        141720, 146203, 156269,
        194704,
    ];

    /// Punctuation trimmed from each token before it is judged.
    private static readonly char[] s_trim = ".:!?\"'“”‘’«»*".ToCharArray();
    private static Dictionary<string, string> BuildProducts()
    {
        Dictionary<string, string> map = new(StringComparer.Ordinal);
        foreach (string name in ProductNames)
        {
            // Keys are lowercase; if two names differ only in case, TryAdd keeps the first one
            // listed.
            map.TryAdd(name.ToLowerInvariant(), name);
        }

        return map;
    }

    /// Recognizer phrase hints for a profile. Empty profile -> none.
    public static IReadOnlyList<string> Build(string profile) =>
        WorkerCommand.CleanedSpeechContexts(ProfileTerms(profile));

    /// The user's profile is ground truth, so use its own form. Products
    /// are listed in preferred case; other tokens qualify if the author
    /// wrote them with proper-noun or acronym shape -- short ALL-CAPS
    /// (NATO, PBFT), interior case (PgBouncer, macOS, FastAPI), a
    /// letter-led token carrying a numeral (Route53, S3), or, in prose
    /// where mid-sentence capitals are rare, a capitalized word after the
    /// sentence's first. Lowercase standalone words and tokens with fewer
    /// than two letters do not qualify. At most
    /// <see cref="MaxProfilePhrases"/> are returned.
    public static IReadOnlyList<string> ProfileTerms(string profile)
    {
        // A null, empty or all-whitespace profile yields no terms.
        string? trimmed = profile?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return [];
        }

        List<string> output = [];
        void Add(string t)
        {
            // De-duplication ignores case and keeps the first spelling seen, so "kafka" after
            // "Kafka" adds nothing.
            if (!output.Exists(o => string.Equals(o, t, StringComparison.OrdinalIgnoreCase)))
            {
                output.Add(t);
            }
        }

        // The leading space lets a name at the very start of the profile match the " " + name
        // pattern.
        string lower = " " + trimmed.ToLowerInvariant() + " ";
        foreach (string multi in ProductNames
                     .Where(n => n.Contains(' ', StringComparison.Ordinal)))
        {
            if (lower.Contains(" " + multi.ToLowerInvariant(), StringComparison.Ordinal))
            {
                Add(multi);
            }
        }

        // Splitting is by grapheme, so a combining mark stays with its base character. A separator
        // counts only when it is a single-character grapheme.
        List<string> raw = Graphemes.Split(trimmed,
            x => Graphemes.IsWhiteSpace(x) ||
                 (x.Length == 1 && Separators.Contains(x[0])));
        // grams runs parallel to raw. EndsSentence reads raw because trimming here strips the full
        // stop it looks for.
        string[] grams = raw.Select(x => x.Trim(s_trim)).ToArray();

        // A token ending in terminal punctuation makes the next token
        // sentence-initial.
        bool EndsSentence(string raw)
        {
            string[] gs = Graphemes.Of(raw);
            return gs is { Length: > 0 } && gs[^1].Length == 1 &&
                   ".!?:".Contains(gs[^1][0]);
        }
        // Capitalization density: among sentence-interior, all-letter words
        // with no capital after the first grapheme, the share that start
        // with a capital. Only when at least 8 such words exist and under
        // 25% of them are capitalized does a mid-sentence capital count as
        // a proper noun.
        int density = 0;
        int capped = 0;
        // The first token is always sentence-initial.
        bool at = true;
        for (int i = 0; i < raw.Count; i++)
        {
            string[] gs = Graphemes.Of(grams[i]);
            bool atWas = at;
            // The boundary is updated before any skip, so a skipped token still marks where the
            // next sentence starts.
            at = EndsSentence(raw[i]);
            if (atWas || gs.Length < 2 ||
                !gs.All(Graphemes.IsLetter) ||
                gs.Skip(1).Any(Graphemes.IsUpper))
            {
                continue;
            }

            density++;
            if (Graphemes.IsUpper(gs[0])) capped++;
        }

        // Worked example: 10 eligible words with 2 capitalized gives 0.2, which counts as dense.
        // With 3 capitalized it gives 0.3, which does not. Fewer than 8 eligible words never
        // counts.
        bool allCapsDense = density >= 8 && (double)capped / density < 0.25;
        at = true;
        for (int i = 0; i < raw.Count; i++)
        {
            string gram = grams[i];
            string[] characters = Graphemes.Of(gram);
            bool atWas = at;
            // This loop tracks sentence starts the same way as the density pass, so both passes
            // agree on them.
            at = EndsSentence(raw[i]);

            // At least two letters, at most 64 graphemes.
            string[] letters = characters.Where(Graphemes.IsLetter).ToArray();
            if (letters.Length < 2 || characters.Length > 64)
            {
                continue;
            }

            string lowerGram = gram.ToLowerInvariant();
            // A known product is always added in its listed case, e.g. "kubernetes" becomes
            // "Kubernetes".
            if (s_products.TryGetValue(lowerGram, out string name))
            {
                Add(name);
                continue;
            }

            // A glossary word counts only if the author capitalized part of it, and it is added
            // exactly as written.
            if (s_glossary.Contains(lowerGram) &&
                characters.Any(Graphemes.IsUpper))
            {
                Add(gram);
                continue;
            }

            // Short acronyms, except common capitalized words.
            if (letters.All(Graphemes.IsUpper) &&
                letters.Length <= 6 &&
                !TechGlossary.CommonCaps.Contains(gram))
            {
                Add(gram);
            }
            else if (characters.Skip(1).Any(Graphemes.IsUpper) &&
                     characters.Any(Graphemes.IsLower))
            {
                Add(gram); // Interior case: PgBouncer, macOS.
            }
            else if (characters.Any(IsNumber) && Graphemes.IsLetter(characters[0]))
            {
                Add(gram); // A letter-led token with a numeral: S3, EC2.
            }
            else if (allCapsDense && !atWas && Graphemes.IsUpper(characters[0]) &&
                     characters.Length >= 3 &&
                     !gram.StartsWith("I'", StringComparison.Ordinal))
            {
                // Mid-sentence capital in prose that rarely capitalizes.
                Add(gram);
            }
        }

        return output.Count > MaxProfilePhrases
            ? output.GetRange(0, MaxProfilePhrases)
            : output;
    }
    /// <summary>
    /// The extra set is checked against the first code point of the element only.
    /// </summary>
    internal static bool IsNumber(string element) =>
        Graphemes.IsNumber(element) ||
        (element.Length > 0 && s_otherNumeric.Contains(Graphemes.First(element).Value));
}
