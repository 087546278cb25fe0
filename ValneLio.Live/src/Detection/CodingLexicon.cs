using System.Globalization;
using System.Text;
using ValneLio.Live.Teleprompter;

namespace ValneLio.Live.Detection;

/// <summary>
/// What a conversation about writing code is made of — a build verb, the thing being built, a
/// screen, an ordinal — in every language the recognizer handles, not only the tester's.
/// </summary>
/// <remarks>
/// Text is folded with <see cref="QuestionLexicon"/>'s normalization, so both detectors read
/// the same tokens.
/// </remarks>
public sealed class CodingLexicon
{
    /// <summary>
    /// Built once, on first use, with one lexicon per language key in the raw data. Keys compare
    /// ordinally, so a locale id must match the data's casing exactly.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, CodingLexicon>> All =
        new(() => RawLists.ToDictionary(
            p => p.Key,
            p => new CodingLexicon(p.Key, p.Value),
            StringComparer.Ordinal));

    /// <summary>
    /// The lexicon for a locale: English for any English locale, otherwise the resolved
    /// language's own, or null when that language has no lexicon.
    /// </summary>
    public static CodingLexicon? ForLocale(string? locale)
    {
        // Every English locale maps to "en" before resolving. A language with no lexicon entry
        // makes GetValueOrDefault return null.
        string id = Config.LiveLanguages.IsEnglish(locale) ? "en" : Config.LiveLanguages.Resolve(locale)?.Id ?? "";
        return All.Value.GetValueOrDefault(id);
    }

    /// <summary>Every engine whose lexicon file exists, for the conformance test.</summary>
    public static IReadOnlyList<string> LanguageCodes => [.. All.Value.Keys.Order(StringComparer.Ordinal)];

    public string Code { get; }

    internal readonly Unit[][] Verbs;
    internal readonly Unit[][] Objects;
    internal readonly Unit[][] Screens;
    internal readonly Unit[][] Direct;
    internal readonly Unit[][] Strong;
    internal readonly Unit[][] Pronouns;
    internal readonly Unit[][] FollowUps;
    internal readonly Unit[][] Experience;
    internal readonly Unit[][] Wh;
    internal readonly Unit[][] Selfs;
    internal readonly Unit[][] Asks;
    internal readonly Unit[][] FollowCues;
    internal readonly Unit[][] EditVerbs;
    internal readonly Unit[][] Sames;
    internal readonly Unit[][] Modifies;
    internal readonly Unit[][] Leads;
    internal readonly Unit[][] WhAsks;
    internal readonly string[] LooseCues;
    internal readonly Unit[][] Offers;
    internal readonly Unit[][] Affirms;
    internal readonly Unit[][] Declines;
    internal readonly string[] OfferVerbs;
    internal readonly string[] FirstPersons;
    internal readonly Unit[][] OfferVetos;
    internal readonly Unit[][] Gos;
    internal readonly Unit[][] OfferModals;
    internal readonly Unit[][] BuildFrames;
    internal readonly Unit[][] BuildNouns;
    internal readonly Unit[][] BuildVerbs;
    internal readonly Unit[][] ScreenActs;
    internal readonly Unit[][] ScreenRefs;
    internal readonly Unit[][] WalkThrough;
    internal readonly Unit[][] OwnSolution;
    internal readonly Unit[][] Complexity;
    internal readonly Unit[][] ComplexityBare;
    internal readonly Unit[][] CaptureBlockers;
    internal bool Unspaced { get; }
    internal bool Arabic { get; }
    internal bool VerbSecond { get; }

    /// <summary>The German/Dutch/Swedish informal second-person pronouns.</summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlySet<string>> InformalYou =
        new Dictionary<string, IReadOnlySet<string>>(StringComparer.Ordinal)
        {
            ["de"] = new HashSet<string>(["du"], StringComparer.Ordinal),
            ["nl"] = new HashSet<string>(["je", "jij"], StringComparer.Ordinal),
            ["sv"] = new HashSet<string>(["du"], StringComparer.Ordinal),
        };

    /// <summary>
    /// Expose the raw data for the conformance test, nothing more — every reader here still goes
    /// through <see cref="ForLocale"/>, so a capability cannot be consulted for a language whose
    /// file never declared it.
    /// </summary>
    internal static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> RawLists => CodingLexiconData.RawLists;

    /// <summary>
    /// The English data's <c>codeCue</c> entries as patterns, which every spaced language also
    /// matches as loose cues.
    /// </summary>
    private static readonly Lazy<Unit[][]> SharedCues = new(() => Split(
        RawLists.TryGetValue("en", out var en) ? en.GetValueOrDefault("codeCue") : null)
        .Select(e => Pattern(e, "en", false, false)).OfType<Unit[]>().ToArray());

    /// <summary>
    /// Languages written outside the Latin script, where any Latin word in the transcript counts
    /// as a loose cue.
    /// </summary>
    internal static readonly IReadOnlySet<string> LatinTokenCodes =
        new HashSet<string>(["ja", "zh", "ko", "ar", "ru"], StringComparer.Ordinal);

    /// <summary>
    /// A null list yields no entries, and empty entries between bars are dropped.
    /// </summary>
    private static string[] Split(string? list) => (list ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Also true for the empty string. Only tabs and space separators count, not line breaks.
    /// </summary>
    private static bool IsBlank(string s) =>
        s.All(ch => ch == '\t' || char.GetUnicodeCategory(ch) == UnicodeCategory.SpaceSeparator);

    internal static string StripWhitespace(string s)
    {
        // Returns the same instance when there is no whitespace. Otherwise whitespace is removed
        // grapheme by grapheme.
        if (!s.Any(char.IsWhiteSpace)) return s;
        var sb = new StringBuilder(s.Length);
        foreach (string g in Graphemes.Of(s))
        {
            if (!Graphemes.IsWhiteSpace(g)) sb.Append(g);
        }
        return sb.ToString();
    }

    private static string[] Characters(string s) => Graphemes.Of(s).Where(g => !Graphemes.IsWhiteSpace(g)).ToArray();

    private static string[] Words(string s) => s.Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Whether the line runs to sixteen characters (unspaced) or eight words.</summary>
    internal bool IsLongLine(string text)
    {
        string n = Normalized(text, Code);
        // Eight words, or sixteen non-whitespace graphemes, after folding.
        return Unspaced ? Characters(n).Length >= 16 : Words(n).Length >= 8;
    }

    /// <summary>Whether the text holds a run of at least two ASCII letters.</summary>
    internal static bool HasLatinWord(string text)
    {
        int run = 0;
        foreach (var r in text.EnumerateRunes())
        {
            // Only ASCII letters extend a run. Accented letters, digits and punctuation reset it,
            // so "é" or "a1" never qualify.
            bool latin = r.Value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
            run = latin ? run + 1 : 0;
            if (run >= 2) return true;
        }
        return false;
    }

    internal bool HasLooseCue(string text)
    {
        string folded = Normalized(text, Code);
        // One-segment languages match the bare substring, with no word boundary to get wrong.
        if (Unspaced) folded = StripWhitespace(folded);
        if (folded.Length == 0) return false;
        if (LooseCues.Any(c => folded.Contains(c, StringComparison.Ordinal))) return true;
        // Checked on the raw text rather than the folded form.
        if (LatinTokenCodes.Contains(Code) && HasLatinWord(text)) return true;
        // Unspaced languages skip the shared English cues because their tokens are characters, not
        // words.
        return !Unspaced && HasMatch(SharedCues.Value, Words(folded));
    }

    internal CodingLexicon(string code, IReadOnlyDictionary<string, string> raw)
    {
        // Unspaced languages are tokenized by character. Arabic turns on article dropping and
        // clitic stripping.
        bool unspaced = code is "ja" or "zh" or "ko";
        bool arabic = code == "ar";
        Code = code;
        Unspaced = unspaced;
        Arabic = arabic;
        VerbSecond = code is "de" or "nl" or "sv";
        Verbs = U("codeVerb");
        Objects = U("codeObject");
        Screens = U("codeScreen");
        Direct = U("codeDirect");
        Strong = U("codeStrong");
        Pronouns = U("codePronoun");
        FollowUps = U("codeFollowUp");
        Experience = U("codeExperience");
        Wh = U("codeWh");
        Selfs = U("codeSelf");
        Asks = U("codeAsk");
        FollowCues = U("codeFollowCue");
        EditVerbs = U("codeEditVerb");
        Sames = U("codeSame");
        Modifies = U("codeModify");
        Leads = U("codeLead");
        WhAsks = U("codeWhAsk");

        var cues = new List<string>();
        foreach (string key in new[] { "codeVerb", "codeObject", "codeScreen", "codeDirect", "codeStrong" })
            Widen(raw.GetValueOrDefault(key));
        // English's own codeCue list is left out here because SharedCues already matches it as
        // whole-word patterns. Adding it here would match the same entries as bare substrings.
        Widen(code == "en" ? "" : raw.GetValueOrDefault("codeCue"));
        LooseCues = cues.ToArray();

        Offers = U("codeOffer");
        OfferVerbs = D("codeOfferVerb");
        FirstPersons = D("codeFirstPerson");
        OfferVetos = U("codeOfferVeto");
        Gos = U("codeGo");
        OfferModals = U("codeOfferModal");
        BuildFrames = U("codeBuildFrame");
        BuildNouns = U("codeBuildNoun");
        BuildVerbs = U("codeBuildVerb");
        ScreenActs = U("codeScreenAct");
        ScreenRefs = U("codeScreenRef");

        // English reuses FollowUpResolver's own affirm/negative lists plus a few extra phrases;
        // every other locale reads the affirm/negative lists of its question lexicon data.
        if (code == "en")
        {
            Affirms = Plain(FollowUpResolver.Affirm.Concat(new[] { "go for it", "let's see it",
                "let's see", "do it", "yes please", "sure thing", "please go ahead",
                "yeah sure", "that works" }));
            Declines = Plain(FollowUpResolver.Negative
                .Concat(FollowUpResolver.NotAYes)
                .Concat(["not now", "maybe later", "let's not", "rather not", "no need"]));
        }
        else
        {
            // A language without question data gets empty affirm and decline lists, so only its go
            // phrases can affirm.
            Affirms = FromQuestions("affirm");
            Declines = FromQuestions("negative");
        }

        WalkThrough = U("walkThrough");
        OwnSolution = U("ownSolution");
        Complexity = U("complexity");
        ComplexityBare = U("complexityBare");
        CaptureBlockers = U("captureBlockers");

        Unit[][] Plain(IEnumerable<string> xs) => xs
            .Select(x => Pattern(x, code, false, false)).OfType<Unit[]>().ToArray();
        Unit[][] FromQuestions(string k) => Split(
                QuestionLexiconData.RawLists.TryGetValue(code, out var q) ? q.GetValueOrDefault(k) : null)
            .Select(e => Pattern(e, code, unspaced, arabic)).OfType<Unit[]>().ToArray();
        void Widen(string? list)
        {
            foreach (string e in Split(list))
            {
                string n = Normalized(e.Replace("*", "", StringComparison.Ordinal), code);
                if (unspaced) n = StripWhitespace(n);
                // Entries shorter than two graphemes are skipped, so a lone character never
                // becomes a substring cue. Duplicates keep their first position.
                if (Graphemes.Count(n) >= 2 && !cues.Contains(n)) cues.Add(n);
            }
        }
        Unit[][] U(string k) => Split(raw.GetValueOrDefault(k))
            .Select(e => Pattern(e, code, unspaced, arabic)).OfType<Unit[]>().ToArray();
        // Kept as the surface text rather than folded into a Unit pattern, so a multi-word
        // phrase is matched as a whole substring.
        string[] D(string k) => Split(raw.GetValueOrDefault(k))
            .Select(e =>
            {
                string n = Normalized(e.Replace("*", "", StringComparison.Ordinal), code);
                // The leading space anchors a phrase at a word start. Against SubstringForm's
                // padded text, " build" matches " builder" but not "rebuild"; the end of the word
                // is not checked.
                n = unspaced ? StripWhitespace(n) : " " + n;
                // An entry that folds to nothing leaves just the added space, or an empty string,
                // and IsBlank drops it.
                return IsBlank(n) ? null : n;
            })
            .OfType<string>().ToArray();
    }

    /// <summary>
    /// Whether <paramref name="text"/> offers to BUILD something.
    /// </summary>
    /// <remarks>
    /// Experience and veto matches refuse first. An offer phrase then needs an offer verb or a
    /// loose cue, an offer verb needs an offer modal, and a short line passes on a first-person
    /// phrase.
    /// </remarks>
    internal bool IsOffer(string text)
    {
        var sentences = Document(text);
        var s = Flatten(sentences);
        // Experience and veto phrases refuse before any offer phrase is considered, so a veto wins
        // even next to a strong offer.
        if (s.Length == 0 || HasMatch(Experience, s) || HasMatch(OfferVetos, s)) return false;
        string sub = SubstringForm(text);
        bool acted = OfferVerbs.Any(v => sub.Contains(v, StringComparison.Ordinal));
        if (HasMatch(Offers, s) && ((acted || HasLooseCue(text)))) return true;
        if (acted && HasMatch(OfferModals, s)) return true;
        // The first-person fallback applies only to short lines: at most 12 words, or 24
        // characters when unspaced.
        return s.Length <= (Unspaced ? 24 : 12)
            && FirstPersons.Any(p => sub.Contains(p, StringComparison.Ordinal));
    }

    /// <summary>The delimited form every substring check here matches against.</summary>
    internal string SubstringForm(string text)
    {
        string n = Normalized(text, Code);
        // Padding both ends lets an entry with a leading space match the first word of the line.
        return Unspaced ? StripWhitespace(n) : " " + n + " ";
    }

    /// <summary>
    /// Whether <paramref name="text"/> is an ANSWER — affirms the offer or asks for the work to
    /// start. Bounded in length, and the decline check runs first.
    /// </summary>
    internal bool IsAffirmation(string text)
    {
        var s = Flatten(Document(text));
        // The reply must be short: at most 10 words, or 24 characters when unspaced. Any unspanned
        // decline rejects it before affirms are read.
        if (s.Length == 0 || s.Length > (Unspaced ? 24 : 10) || IsDecline(s)) return false;
        int first = Unspaced ? 2 : 1;
        // An affirm must begin at token 0 or 1 (0 to 2 for characters). A go phrase counts
        // anywhere in the short reply.
        return Matches(Affirms, s).Any(m => m.Start <= first) || HasMatch(Gos, s);
    }

    /// <summary>
    /// Whether <paramref name="text"/> answers the OFFER directly with a go-ahead: a short reply,
    /// not declined, whose go phrase starts within its first few tokens. This is stricter than
    /// <see cref="IsAffirmation"/>.
    /// </summary>
    internal bool IsGoAhead(string text)
    {
        var u = Flatten(Document(text));
        if (u.Length == 0 || u.Length > (Unspaced ? 16 : 8) || IsDecline(u)) return false;
        // The go phrase must start by token 4, or by character 8 when unspaced.
        return Matches(Gos, u).Any(m => m.Start <= (Unspaced ? 8 : 4));
    }

    /// <summary>
    /// A decline, yielding only where an affirm or go match spans it
    /// ("no thanks please go ahead" is yes).
    /// </summary>
    internal bool IsDecline(string[] u)
    {
        var yes = Matches(Affirms, u).Concat(Matches(Gos, u)).ToArray();
        // A decline is forgiven only when a yes span fully contains it. A decline that merely
        // overlaps or sits beside a yes still counts.
        return Matches(Declines, u).Any(d => !yes.Any(y => y.Start <= d.Start && d.End <= y.End));
    }

    internal static Unit[]? Pattern(string entry, string code, bool unspaced, bool arabic)
    {
        if (unspaced)
        {
            var cs = Characters(Normalized(entry, code));
            return cs.Length == 0 ? null : cs.Select(c => new Unit(c, false)).ToArray();
        }
        var units = new List<Unit>();
        foreach (string part in entry.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Only the last word of a starred part becomes a stem. "set* up" gives "set" as a stem
            // and "up" as an exact unit.
            bool stem = part.EndsWith('*');
            string[] words = Words(Normalized(stem ? part[..^1] : part, code));
            for (int i = 0; i < words.Length; i++)
            {
                // Arabic entries drop a leading definite article from words longer than three
                // graphemes.
                string w = arabic && words[i].StartsWith("ال", StringComparison.Ordinal)
                    && Graphemes.Count(words[i]) > 3 ? DropFirst(words[i], 2) : words[i];
                units.Add(new Unit(w, stem && i == words.Length - 1));
            }
        }
        // Returns null for an entry that folds to nothing, which callers then drop with OfType.
        return units.Count == 0 ? null : units.ToArray();
    }

    private static string DropFirst(string s, int n) => string.Concat(Graphemes.Of(s).Skip(n));

    /// <summary>The shared detector's own folding, then the apostrophe-free English form.</summary>
    internal static string Normalized(string text, string code) =>
        string.Join(' ', QuestionLexicon.Normalize(text, code).Replace('\'', ' ')
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Every sentence-separator rune, CJK and Arabic included. They end thoughts too: "写个
    /// 表单。写个集合" is two instructions.
    /// </summary>
    internal static readonly IReadOnlySet<string> SentenceBreaks = new HashSet<string>(
        [".", "?", "!", "。", "？", "！", "؟", "\n", ";", "；"], StringComparer.Ordinal);

    /// <summary>
    /// The text as sentence-bounded token arrays: characters for unspaced languages, words
    /// otherwise.
    /// </summary>
    internal List<string[]> Document(string text)
    {
        var output = new List<string[]>();
        var current = new StringBuilder();
        void Flush()
        {
            string n = Normalized(current.ToString(), Code);
            current.Clear();
            // Empty sentences are dropped, so "..." yields no token arrays at all.
            if (n.Length > 0) output.Add(Unspaced ? Characters(n) : Words(n));
        }
        foreach (string g in Graphemes.Of(text))
        {
            // Separators are matched per grapheme, and the separator itself is discarded.
            if (SentenceBreaks.Contains(g)) Flush(); else current.Append(g);
        }
        Flush();
        return output;
    }

    internal static string[] Flatten(IEnumerable<string[]> sentences) => sentences.SelectMany(s => s).ToArray();

    /// <summary>
    /// A token matches a unit exactly, or by prefix for a stem. Arabic tokens may also match
    /// once a single clitic prefix is stripped.
    /// </summary>
    private bool UnitMatches(string t, Unit u)
    {
        // && binds tighter than ||, so this is an exact match, or a stem plus a prefix match.
        if (t == u.Text || u.Stem && t.StartsWith(u.Text, StringComparison.Ordinal)) return true;
        if (!Arabic) return false;
        foreach (string clitic in ArabicClitics)
        {
            // A clitic is stripped only when at least two graphemes remain. Every clitic in the
            // list is tried on its own, not just the longest that fits.
            if (t.StartsWith(clitic, StringComparison.Ordinal) && Graphemes.Count(t) > Graphemes.Count(clitic) + 1)
            {
                string rest = DropFirst(t, Graphemes.Count(clitic));
                if (rest == u.Text || u.Stem && rest.StartsWith(u.Text, StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Arabic clitic prefixes, longest first, each tried on its own against a token.
    /// </summary>
    private static readonly string[] ArabicClitics = ["وال", "فال", "بال", "كال", "لل", "ال", "و", "ف", "ب", "ل", "ك"];

    /// <summary>A matched span of tokens, end exclusive.</summary>
    internal readonly record struct Match(int Start, int End)
    {
        /// <summary>
        /// Tokens between two spans: (0,2) against (5,6) gives 3. Adjacent spans give 0;
        /// overlapping spans give null.
        /// </summary>
        public int? Gap(Match o) => End <= o.Start ? o.Start - End : o.End <= Start ? Start - o.End : null;
    }

    /// <summary>One token of a pattern; a stem matches any token it begins.</summary>
    internal readonly record struct Unit(string Text, bool Stem);

    /// <summary>
    /// Returns every occurrence of every pattern, overlaps included, grouped by pattern. The same
    /// span may appear twice when two patterns match it.
    /// </summary>
    internal List<Match> Matches(Unit[][] patterns, IReadOnlyList<string> s)
    {
        var found = new List<Match>();
        if (patterns.Length == 0 || s.Count == 0)
        {
            return found;
        }

        // First-unit index: for non-Arabic lexica (exact-match Unit semantics), a pattern
        // can begin at position m only if its first unit equals s[m] exactly. Precompute
        // surface→positions on each call -- O(N) to build, then O(K) + O(b) per pattern
        // where K is the count of positions matching the first unit's surface form, and
        // b is the pattern length. Arabic uses clitic-stripping so any position may match
        // a pattern's first unit, fall back to the linear scan there.
        Dictionary<string, List<int>>? byFirstText = null;
        if (!Arabic)
        {
            byFirstText = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int k = 0; k < s.Count; k++)
            {
                if (!byFirstText.TryGetValue(s[k], out var list))
                {
                    byFirstText[s[k]] = list = new List<int>();
                }
                list.Add(k);
            }
        }

        foreach (var p in patterns)
        {
            if (p.Length > s.Count) continue;
            // The index only serves exact first units. A stem first unit matches by prefix, so it
            // falls through to the full scan.
            if (byFirstText is not null && !p[0].Stem)
            {
                if (byFirstText.TryGetValue(p[0].Text, out var candidates))
                {
                    foreach (int m0 in candidates)
                    {
                        // Candidates near the end may leave too few tokens for the rest of the
                        // pattern.
                        if (m0 + p.Length > s.Count) continue;
                        if (!MatchesAt(m0, p)) continue;
                        found.Add(new Match(m0, m0 + p.Length));
                    }
                }
                continue;
            }
            for (int m = 0; m + p.Length <= s.Count; m++)
            {
                if (!MatchesAt(m, p)) continue;
                found.Add(new Match(m, m + p.Length));
            }
        }
        return found;

        bool MatchesAt(int m, Unit[] p)
        {
            for (int j = 0; j < p.Length; j++)
            {
                if (!UnitMatches(s[m + j], p[j])) return false;
            }
            return true;
        }
    }

    internal bool HasMatch(Unit[][] patterns, IReadOnlyList<string> s) => Matches(patterns, s).Count > 0;

    public override string ToString() => "CodingLexicon { Code = " + Code + " }";
}
