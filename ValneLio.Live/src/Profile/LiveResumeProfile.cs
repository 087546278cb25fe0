/*
 * Turns resume markdown into two outputs: a short keyword profile and a redacted work text with a
 * list of terms to deny. Both paths first cap the input with Truncated. Then SplitSections cuts
 * the text into keyed sections, using HeadingText to spot heading lines and ClassifyHeading to
 * name them. KeywordProfile and BuildProfile add weighted vocabulary hits and job titles into
 * Table counters that share one first-seen order map, prune entries contained in longer ones, and
 * drop the lightest items until the text fits. WorkText walks the same sections with a
 * WorkExtractor that gathers names, organisations and product names as it goes, joins the kept
 * lines under a character budget and only then removes every gathered term. Contact details such
 * as emails, URLs, phone numbers and handles are replaced by regex in both paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ValneLio.Live.Profile;

internal static class LiveResumeProfile
{
    /// <summary>
    /// 10 × 1,048,576 = 10,485,760 bytes.
    /// </summary>
    public const int MaxInputBytes = 10 * 1048576;

    /// <summary>
    /// 200 × 1024 = 204,800; Truncated keeps at most this many runes of the markdown.
    /// </summary>
    public const int MaxMarkdownChars = 200 * 1024;

    /// <summary>
    /// Budget for the joined work text, where each entry also costs one character for its newline.
    /// </summary>
    public const int MaxWorkChars = 6000;

    public const string NoVocabularyMessage = "Resume keywords unavailable: the vocabulary could not be loaded.";

    private const string Months = "jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec|january|february|march|april|june|july|august|september|october|november|december";

    /// <summary>
    /// Sentinel that HeadingText returns for a line holding two or more heading-like columns;
    /// SplitSections checks for it with string equality and then opens a "drop" section.
    /// </summary>
    private const string Merged = "\0merged";

    /// <summary>
    /// Sentinel that HeadingText returns for a short line where exactly one column reads like a
    /// heading; SplitSections then opens a "mixed" section in which only firm vocabulary hits
    /// count.
    /// </summary>
    private const string Mixed = "\0mixed";

    /// <summary>
    /// The constructor that takes only a factory uses thread-safe lazy loading, so the resource is
    /// read once, on the first access to CommonWords.
    /// </summary>
    private static readonly Lazy<IReadOnlySet<string>> s_commonWords = new(LoadCommonWords);

    public static IReadOnlySet<string> CommonWords => s_commonWords.Value;

    /// <summary>
    /// Reads a gzip-compressed embedded list with one word per line and lowercases each entry. A
    /// missing resource gives an empty set. An empty set makes ProseNames return after the
    /// honorific scan, so prose names are not guessed.
    /// </summary>
    private static IReadOnlySet<string> LoadCommonWords()
    {
        var words = new HashSet<string>(StringComparer.Ordinal);
        using (var stream = typeof(LiveResumeProfile).Assembly.GetManifestResourceStream("ValneLio.Live.Profile.LiveResumeCommonWords.txt.gz"))
        {
            if (stream is null) return words;
            try
            {
                using var zip = new GZipStream(stream, CompressionMode.Decompress);
                using var reader = new StreamReader(zip);
                string? raw;
                while ((raw = reader.ReadLine()) != null)
                {
                    // Lines that are empty after stripping are skipped, so blank lines never add
                    // "" to the set.
                    var word = Py.Strip(raw).ToLowerInvariant();
                    if (word.Length > 0) words.Add(word);
                }
            }
            catch (InvalidDataException)
            {
                // A corrupt archive discards what was read so far; callers then see the same empty
                // set as when the resource is missing.
                words.Clear();
            }
        }
        return words;
    }

    /// <summary>
    /// Rewritten to plain "projects" before classification, so the drop word "personal" does not
    /// mark a personal-projects heading for dropping.
    /// </summary>
    private static readonly PyRegex PersonalProjectsRx = new(@"\bpersonal projects?\b", true);

    /// <summary>
    /// Everything except ASCII letters, '&amp;', '/' and space becomes a space before the keep and
    /// drop patterns run.
    /// </summary>
    private static readonly PyRegex NonAlphaRx = new(@"[^A-Za-z&/ ]");

    private static readonly PyRegex SpacesRx = new(@"\s+");

    private static readonly PyRegex LanguagesRx = new(@"\blanguages?\b", true);

    private static readonly PyRegex LanguagesFullRx = new(@"languages?", true);

    private static readonly PyRegex SpokenRx = new(@"\b(?:spoken|foreign|natural)\b", true);

    private static readonly PyRegex ExperienceOrProjectsRx = new(@"\bexperience\b|\bprojects?\b", true);

    private static readonly PyRegex ExperienceRx = new(@"\bexperience\b", true);

    public static string Redact(string s)
    {
        return new PyRegex[] {
            EmailRe, UrlRe, SocialRe, DomainRe, PhoneRe, HandleRe, SeasonDateRe,
        }.Aggregate(s, (acc, rx) => rx.Sub(acc, " "));
    }

    /// <summary>
    /// Firm (non-ambiguous) hits are always kept. Ambiguous hits are dropped when firmOnly is set,
    /// kept when inSkills is set, and otherwise kept only when they sit next to a firm hit with at
    /// most one separator between them. Example: in "Python, Go", with Go ambiguous and Python
    /// firm, the gap ", " passes AdjRe and Go is kept; a lone "Go" in prose is not.
    /// </summary>
    private static List<LiveResumeVocabulary.Hit> AcceptedHits(LiveResumeVocabulary vocab, string line, bool inSkills, bool firmOnly = false)
    {
        var hits = vocab.Hits(line);
        var firm = hits.Where(h => !h.Ambiguous).ToList();
        var accepted = new List<LiveResumeVocabulary.Hit>();
        foreach (var hit in hits)
        {
            if (!hit.Ambiguous) { accepted.Add(hit); continue; }
            if (firmOnly) continue;
            if (inSkills) { accepted.Add(hit); continue; }
            foreach (var f in firm)
            {
                // When the firm hit starts before the ambiguous one ends, the gap runs from the
                // firm end to the ambiguous start, and Math.Max turns an overlap into an empty
                // slice. Otherwise the firm hit lies after, and the gap runs from the ambiguous
                // end to the firm start.
                var gap = f.Start < hit.End
                    ? line[f.End..Math.Max(f.End, hit.Start)]
                    : line[hit.End..f.Start];
                // Overlapping pairs are rejected here. AdjRe also matches an empty gap, so
                // "Python/Go" qualifies through "/".
                if ((f.Start >= hit.End || f.End <= hit.Start) && AdjRe.MatchStart(gap) != null)
                {
                    accepted.Add(hit);
                    break;
                }
            }
        }
        return accepted;
    }

    private static readonly PyRegex EmailRe = new(@"[\w.+-]+@[\w-]+(?:\.[\w-]+)+");

    private static readonly PyRegex UrlRe = new(@"(?:https?://|ftp://|www\.)\S+", true);

    private static readonly PyRegex SocialRe = new(@"\b(?:linkedin|github|gitlab|bitbucket|twitter|x|medium|kaggle|stackoverflow|leetcode)\.com/\S*", true);

    private static readonly PyRegex DomainRe = new(@"\b[\w-]+(?:\.[\w-]+)*\.(?:com|org|edu|co|me|us|uk|dev|app|info|biz|in|xyz)\b(?:/\S*)?", true);

    /// <summary>
    /// The negative lookahead stops year ranges such as "2019 - 2021" or "2019 – present" from
    /// being taken as phone numbers. A match needs a digit, at least seven digits or phone
    /// punctuation characters, then a digit, so at least nine characters.
    /// </summary>
    private static readonly PyRegex PhoneRe = new(@"(?<![\w.])(?!(?:19|20)\d\d\s*[-–—]\s*(?:(?:19|20)\d\d|present)\b)\+?\(?\d[\d\s().\-]{7,}\d(?![\w])", true);

    private static readonly PyRegex HandleRe = new(@"(?<![\w])@[A-Za-z0-9_.-]+");

    /// <summary>
    /// Removes season-and-year dates like "Summer 2021", which the other patterns leave alone.
    /// </summary>
    private static readonly PyRegex SeasonDateRe = new(@"\b(?:spring|summer|fall|autumn|winter)\s+(?:19|20)\d\d\b", true);

    /// <summary>
    /// Words that mark a heading as work-related. ClassifyHeading lets a drop word win over these.
    /// </summary>
    private static readonly PyRegex KeepRe = new(@"\b(?:skills?|technolog\w*|tech stack|stack|tools?|experience|employment|projects?|summary|profile|about(?: me)?|competenc\w*|expertise|work history|career|objective|programming|frameworks?|librar\w+)\b", true);

    /// <summary>
    /// Words that mark personal, contact or education headings; such sections give no keywords.
    /// </summary>
    private static readonly PyRegex DropRe = new(@"\b(?:education|hobb\w+|interests?|references?|personal|contact|languages?|awards?|honou?rs?|publications?|volunteer\w*|certif\w+|courses?|extracurricular|activit\w+|achievements?|declaration|training|scholar\w*|affiliations?|address|clients?|locations?|fun facts?|outside of work|family|social|handles?|phone|e-?mail|mobile|nationality|visa|dob|marital|community|relocat\w+|availability)\b", true);

    private static readonly PyRegex SummaryRe = new(@"\b(?:summary|profile|about(?: me)?|objective)\b", true);

    private static readonly PyRegex SkillRe = new(@"\b(?:skills?|tools?|technolog\w*|tech stack|stack|competenc\w*|expertise|programming|frameworks?|librar\w+)\b", true);

    private static readonly PyRegex ProjectRe = new(@"\b(?:projects?)\b", true);

    /// <summary>
    /// A list marker or a number followed by "." or ")", then whitespace, at the start of the line.
    /// </summary>
    private static readonly PyRegex BulletRe = new(@"^\s*(?:[-*+•·▪●‣>]|\d+[.)])\s+");

    /// <summary>
    /// Captures a 2–29 character label before a colon or a spaced dash, possibly wrapped in bold
    /// markers. For example, "**Phone:** 555" captures "Phone".
    /// </summary>
    private static readonly PyRegex LabelRe = new(@"^[\s\-*+•]*(?:\*\*|__)?([A-Za-z][A-Za-z &/]{1,28}?)\s*(?::|\s[-–—]\s)(?:\*\*|__)?\s*\S");

    /// <summary>
    /// Weight added for each occurrence of a term in a section of this key. Preamble and dropped
    /// sections add nothing, and GetValueOrDefault gives unknown keys 1.0.
    /// </summary>
    private static readonly Dictionary<string, double> SectionWeight = new()
    {
        ["skills"] = 3.0, ["experience"] = 2.0, ["projects"] = 2.0,
        ["summary"] = 1.5, ["flat"] = 1.5, ["other"] = 1.0, ["mixed"] = 1.0,
        ["preamble"] = 0.0, ["drop"] = 0.0,
    };

    /// <summary>
    /// Normalises the text, then tests keep and drop words; a drop word wins. The skill test runs
    /// first, so "Skills Summary" gives "skills". "Profile &amp; Experience" gives "experience"
    /// because summary needs no experience or project word. A heading that has neither kind of word
    /// gives null.
    /// </summary>
    public static string? ClassifyHeading(string text, bool label = false)
    {
        var g = PersonalProjectsRx.Sub(text, "projects");
        g = NonAlphaRx.Sub(g, " ");
        g = Py.Strip(SpacesRx.Sub(g, " "));
        if (g.Length == 0) return null;
        bool keep = KeepRe.Found(g), drop = DropRe.Found(g);
        // Exception for "languages": if taking out the language words leaves no other drop word, a
        // heading that also has a keep word is not dropped. So "Languages & Frameworks" gives
        // "skills" while "Spoken Languages" stays "drop". With label true, a bare "Languages:"
        // label is also forced to keep and falls through to "experience".
        if (drop && LanguagesRx.Found(g) && !SpokenRx.Found(g))
        {
            var nonLanguage = DropRe.Sub(g, m =>
                LanguagesFullRx.FullMatch(m) != null ? "" : m);
            if (!DropRe.Found(nonLanguage) && (keep || label))
            {
                drop = false;
                if (label && !keep) keep = true;
            }
        }
        if (drop) return "drop";
        if (keep)
        {
            if (SkillRe.Found(g)) return "skills";
            if (SummaryRe.Found(g) && !ExperienceOrProjectsRx.Found(g)) return "summary";
            if (ProjectRe.Found(g) && !ExperienceRx.Found(g)) return "projects";
            return "experience";
        }
        return null;
    }

    private static readonly PyRegex HashHeadingRx = new(@"^#{1,6}\s+(.*)$");

    private static readonly PyRegex MarkupRx = new(@"[*_`]");

    private static readonly PyRegex BoldHeadingRx = new(@"(?:\*\*|__)(.+?)(?:\*\*|__)\s*:?");

    private static readonly PyRegex MarkupHashRx = new(@"[*_`#]");

    private static readonly PyRegex WideGapRx = new(@"\s{3,}");

    private static readonly PyRegex PunctRx = new(@"[,:;|]");

    /// <summary>
    /// Recognises three heading forms. A '#' heading is always returned, even when ClassifyHeading
    /// rejects it, so SplitSections can still open an "other" section. A fully bold line must be at
    /// most five words, have no inner colon and classify. A plain line is split into columns or
    /// tested as a short title-case line.
    /// </summary>
    public static string? HeadingText(string line)
    {
        var stripped = Py.Strip(line);
        if (stripped.Length == 0) return null;
        var m = HashHeadingRx.MatchStart(stripped);
        if (m != null) return Py.RStrip(Py.Strip(MarkupRx.Sub(Py.Group(m, 1) ?? "", "")), ":");
        m = BoldHeadingRx.FullMatch(stripped);
        if (m != null)
        {
            var inner = Py.RStrip(Py.Strip(Py.Group(m, 1) ?? ""), ":");
            return Py.Words(inner).Length <= 5 && !inner.Contains(':') && ClassifyHeading(inner) != null ? inner : null;
        }
        var p = Py.Strip(MarkupHashRx.Sub(stripped, ""));
        // Runs of three or more whitespace characters are treated as column gaps between several
        // headings set on one line.
        var parts = WideGapRx.Split(p).Where(x => Py.Strip(x).Length > 0).ToList();
if (parts.Count >= 2)
        {
            int n = parts.Count(x => Py.Words(x).Length <= 4 && ClassifyHeading(Py.Strip(x)) != null);
            if (n >= 2) return Merged;
            // Exactly one heading-like column on a short non-bullet line marks the line as mixed
            // rather than as a heading.
            if (n == 1 && BulletRe.MatchStart(stripped) == null && Py.Words(p).Length <= 12)
                return Mixed;
        }
        p = Py.Strip(Py.RStrip(p, ":"));
        // A plain line counts only if it has at most four words, no , : ; or |, and no bullet, and
        // it classifies. It must also be all upper case or have every non-connector word pass
        // Py.FirstUpper, so "Work Experience" qualifies and "work experience" does not.
        if (Py.Words(p).Length <= 4 && !PunctRx.Found(p) && BulletRe.MatchStart(stripped) == null && ClassifyHeading(p) != null)
        {
            var content = Py.Words(p).Where(w => !Connect.Contains(w.ToLowerInvariant())).ToList();
            if (Py.IsUpper(p) || content.All(Py.FirstUpper)) return p;
        }
        return null;
    }

    private static readonly PyRegex WordRx = new(@"[A-Za-z]+");

    private static readonly PyRegex BlankSplitRx = new(@"(\s\|\s|\s[-–—]\s|\s·\s)");

    private static readonly PyRegex MidSepRx = new(@"\s\|\s|\s[-–—]\s|\s·\s");

    /// <summary>
    /// Works as a small state machine over the lines: cur names the open section and buf holds its
    /// body lines. Heading lines never go into any buffer. Before the first recognised heading,
    /// unrecognised headings are simply discarded; after it, they open an "other" section. The
    /// first section is always "preamble", even when empty. Found is true once any classified,
    /// merged or mixed heading was seen.
    /// </summary>
    public static (List<(string Key, List<string> Lines)> Sections, bool Found) SplitSections(string md)
    {
        var sections = new List<(string Key, List<string> Lines)>();
        var cur = "preamble";
        var buf = new List<string>();
        bool found = false;
        foreach (var line in Py.SplitLines(md))
        {
            var heading = HeadingText(line);
            if (heading == Merged)
            {
                sections.Add((cur, buf));
                cur = "drop";
                buf = new List<string>();
                found = true;
                continue;
            }
            if (heading == Mixed)
            {
                sections.Add((cur, buf));
                cur = "mixed";
                buf = new List<string>();
                found = true;
                continue;
            }
            var key = heading is null ? null : ClassifyHeading(heading);
            if (heading is not null && key is not null)
            {
                sections.Add((cur, buf));
                cur = key; buf = new List<string>(); found = true;
            }
            else if (heading is not null)
            {
                if (found)
                {
                    sections.Add((cur, buf));
                    cur = "other"; buf = new List<string>();
                }
            }
            else buf.Add(line);
        }
        // Closes the last open section; sections with empty line lists are kept as they are.
        sections.Add((cur, buf));
        return (sections, found);
    }

    /// <summary>
    /// True for label lines such as "Phone: …" or "Education - …", whose label classifies as drop.
    /// Because label: true forces a bare language label to keep, "Languages: …" is not dropped
    /// while "Spoken Languages: …" is.
    /// </summary>
    public static bool IsDropLabelLine(string line)
    {
        var m = LabelRe.MatchStart(line);
        if (m != null) { var k = Py.Group(m, 1); return k != null && ClassifyHeading(k, label: true) == "drop"; }
        return false;
    }

    /// <summary>
    /// One to four qualifier words, then a role noun, then an optional roman numeral I–IV. Longer
    /// multi-word qualifiers come first in the alternation, so "data science" is tried before
    /// "data". The lookarounds keep matches from starting or ending inside hyphenated or longer
    /// words.
    /// </summary>
    private static readonly PyRegex TitleQRe = new(@"(?<![\w-])(?<q>(?:(?:machine\ learning|site\ reliability|computer\ vision|infrastructure|deep\ learning|generative\ ai|applications|quantitative|data\ science|application|integration|reliability|engineering|full\ stack|full\-stack|automation|kubernetes|front\-end|front\ end|fullstack|solutions|principal|associate|analytics|technical|software|platform|back\-end|back\ end|frontend|security|solution|research|big\ data|business|database|embedded|delivery|backend|systems|applied|product|network|release|project|program|devops|senior|junior|mobile|python|cloud|mlops|genai|staff|azure|ai/ml|ml/ai|data|test|tech|java|lead|sre|nlp|sr\.|jr\.|web|aws|gcp|llm|etl|ml|ai|sr|jr|qa|bi)\s+){1,4})(?<n>engineer|developer|scientist|architect|analyst|lead|manager|consultant|administrator|specialist|researcher|programmer|tester|director|designer|strategist)(?:\s+(?:I{1,3}|IV))?(?![\w-])", true);
    /// <summary>
    /// The empty q group gives CanonTitle the same named groups. It is used only with FullMatch, so
    /// the whole segment must be the bare noun.
    /// </summary>
    private static readonly PyRegex TitleBareRe = new(@"(?<q>)(?<n>architect|developer|engineer|scientist)(?:\s+(?:I{1,3}|IV))?", true);

    /// <summary>
    /// Splits on column gaps, dashes, bars, brackets, bullets and commas, and also on prepositions.
    /// So "Data Engineer at Acme" yields "Data Engineer " and " Acme", and the company never joins
    /// the title.
    /// </summary>
    private static readonly PyRegex SegSplitRe = new(@"\s{2,}|\s--\s|\s[–—-]+\s|[|;@()•·,]|\s[–—]\s|\b(?:at|with|who|specializing|focused|in|for|of|on)\b", true);

    private static readonly PyRegex DateRe = new(@"\b(?:(?:jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec|january|february|march|april|june|july|august|september|october|november|december)\.?\s+)?(?:19|20)\d\d\b|\bpresent\b|\bcurrent\b", true);

    private static readonly Dictionary<string, string> Acronyms = new()
    {
        ["ml"] = "ML", ["ai"] = "AI", ["nlp"] = "NLP", ["sre"] = "SRE",
        ["qa"] = "QA", ["genai"] = "GenAI", ["mlops"] = "MLOps", ["devops"] = "DevOps",
        ["aws"] = "AWS", ["gcp"] = "GCP", ["llm"] = "LLM", ["bi"] = "BI",
        ["etl"] = "ETL", ["ai/ml"] = "AI/ML", ["ml/ai"] = "ML/AI",
    };

    /// <summary>
    /// Rebuilds a title word by word: "sr"/"jr" (with or without a trailing dot) become
    /// Senior/Junior, known acronyms get fixed casing, and other words are split on hyphens with
    /// each piece passed through Py.Capitalize. For example, q "sr. ml" gives "Senior ML" before
    /// the noun.
    /// </summary>
    public static string CanonTitle(string q, string n)
    {
        return string.Join(' ', Py.Words(q + " " + n).Select(w =>
        {
            var lower = Py.RStrip(w.ToLowerInvariant(), ".");
            if (lower == "sr") return "Senior";
            if (lower == "jr") return "Junior";
            if (Acronyms.TryGetValue(lower, out var mapped)) return mapped;
            return string.Join('-', w.Split('-').Select(Py.Capitalize));
        }));
    }

    /// <summary>
    /// Lines of more than 18 words are treated as prose: only qualified titles are searched, at
    /// most three. Shorter lines are cut with SegSplitRe and cleared of dates. Segments over nine
    /// words are skipped. Each segment then gives its first qualified title or, failing that, a
    /// bare noun that fills the whole segment.
    /// </summary>
    public static List<string> ExtractRoles(string line)
    {
        var text = BulletRe.Sub(Py.Strip(line), "");
        text = MarkupHashRx.Sub(text, "");
        if (Py.Words(text).Length > 18)
            return TitleQRe.FindIter(text).Select(m => CanonTitle(Py.Strip(Py.Group(m, "q") ?? ""), Py.Group(m, "n") ?? "")).Take(3).ToList();
        var roles = new List<string>();
        foreach (var seg in SegSplitRe.Split(text))
        {
            // Example: "Senior Data Engineer | Acme | 2020 – Present" gives the segments "Senior
            // Data Engineer", "Acme", "2020" and "Present". The dates become blanks, so only
            // "Senior Data Engineer" is returned.
            var piece = Py.Strip(DateRe.Sub(seg, " "), " .:\t");
            if (piece.Length == 0 || Py.Words(piece).Length > 9) continue;
            var m = TitleQRe.Search(piece);
            if (m is not null) { roles.Add(CanonTitle(Py.Strip(Py.Group(m, "q") ?? ""), Py.Group(m, "n") ?? "")); continue; }
            var stripped = Py.Strip(piece);
            var bare = TitleBareRe.FullMatch(stripped);
            if (bare is not null) roles.Add(CanonTitle("", Py.Group(bare, "n") ?? ""));
        }
        return roles;
    }

    /// <summary>
    /// Accepts an empty gap or one separator (, / &amp; ; | and or) with optional whitespace around
    /// it, nothing else.
    /// </summary>
    private static readonly PyRegex AdjRe = new(@"^\s*(?:[,/&;|]|\band\b|\bor\b)?\s*$", true);

    /// <summary>
    /// Characters and words typical of job header lines ("Engineer | Acme", "Engineer at Acme").
    /// </summary>
    private static readonly PyRegex HeaderishSep = new(@"[|@–—·]|\s-{1,2}\s|\bat\b");

    /// <summary>
    /// Role vocabulary, excluded from name tokens so titles are not redacted as names.
    /// </summary>
    private static readonly HashSet<string> RoleWords = new()
    {
        "administrator","ai","ai/ml","analyst","analytics","application","applications","applied","architect","associate","automation","aws","azure","back end","back-end","backend","bi","big data","business","cloud","computer vision","consultant","data","data science","database","deep learning","delivery","designer","developer","devops","director","embedded","engineer","engineering","etl","front end","front-end","frontend","full stack","full-stack","fullstack","gcp","genai","generative ai","infrastructure","integration","java","jr","jr.","junior","kubernetes","lead","llm","machine learning","manager","ml","ml/ai","mlops","mobile","network","nlp","platform","principal","product","program","programmer","project","python","qa","quantitative","release","reliability","research","researcher","scientist","security","senior","site reliability","software","solution","solutions","specialist","sr","sr.","sre","staff","strategist","systems","tech","technical","test","tester","web",
    };

    private static readonly HashSet<string> Verbs = new()
    {
        "administered","analysed","analyzed","architected","automate","automated","build","building","built","collaborated","configured","contributed","coordinated","create","created","deliver","delivered","deploy","deployed","design","designed","develop","developed","documented","drove","engineered","established","help","helped","implement","implemented","improve","improved","integrated","launch","launched","led","made","maintain","maintained","manage","managed","mentor","mentored","migrate","migrated","modernized","monitored","optimised","optimized","own","owned","partnered","ran","reduce","reduced","refactored","reviewed","scale","scaled","ship","shipped","spearheaded","supported","tested","train","trained","upgraded","use","used","using","won","work","worked","wrote",
    };

    /// <summary>
    /// True if any ASCII word is in Verbs, or is longer than four characters by Py.Len and ends in
    /// "ed". Since &amp;&amp; binds tighter than ||, the length rule applies only to the suffix
    /// test, so "handled" counts and "shed" does not.
    /// </summary>
    public static bool HasVerb(string text)
    {
        foreach (System.Text.RegularExpressions.Match m in WordRx.FindIter(text))
        {
            var low = m.Value.ToLowerInvariant();
            if (Verbs.Contains(low) || Py.Len(low) > 4 && low.EndsWith("ed", StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// The code treats odd indices of the split as the captured separators. Segments and their
    /// separators are replaced by the same number of spaces until the first segment that has a verb
    /// or more than six words; from there on everything is kept. Example: "Data Engineer | Acme |
    /// Built pipelines in Spark" blanks the first two segments and both bars.
    /// </summary>
    private static string BlankHeaderSegments(string line)
    {
        var segs = BlankSplitRx.Split(line, true);
        var sb = new StringBuilder();
        bool header = true;
        for (int i = 0; i < segs.Count; i++)
        {
            var seg = segs[i];
            if (i % 2 == 1)
            {
                sb.Append(header ? new string(' ', Py.Len(seg)) : seg);
                continue;
            }
            if (header && (HasVerb(seg) || Py.Words(seg).Length > 6)) header = false;
            sb.Append(header ? new string(' ', Py.Len(seg)) : seg);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns null to keep the line as it is, "" to skip it entirely, or a partly blanked copy.
    /// Bullets are never masked.
    /// </summary>
    private static string? HeaderMask(string line, bool hasRole)
    {
        if (BulletRe.MatchStart(line) != null) return null;
        int n = Py.Words(line).Length;
        // Short lines with a role, a date or a header separator count as job headers and give no
        // keywords.
        if (n <= 15 && (hasRole || DateRe.Found(line) || HeaderishSep.Found(line))) return "";
        // Short lines with no colon and no verb, such as a lone company name, are skipped too.
        if (n <= 8 && !line.Contains(':') && !HasVerb(line)) return "";
        if (n > 8 && MidSepRx.Found(line)) return BlankHeaderSegments(line);
        return null;
    }

    /// <summary>
    /// Matches "**Org: Title**", capturing the organisation and then the title, each 2–80
    /// characters.
    /// </summary>
    private static readonly PyRegex BoldColonRe = new(@"\*\*\s*([^*:]{2,80}?)\s*:\s*([^*]{2,80}?)\s*\*\*");

    /// <summary>
    /// Adds up weighted terms per section, prunes entries shadowed by a longer one, and trims the
    /// list to maxChars. Found is passed through so the caller can warn when no headings were seen.
    /// </summary>
    public static (string Profile, bool Found) BuildProfile(string md, LiveResumeVocabulary vocab, int maxChars = 600)
    {
        var (raw, found) = SplitSections(md);
        // With no headings the whole document becomes one "flat" section with weight 1.5.
        var sections = found ? raw : new List<(string, List<string>)> { ("flat", Py.SplitLines(md)) };
        var tbl = new Table();
        var practiceTable = new Table();
        var roleTable = new Table();
        // Shared by all three tables, so ties are broken by first appearance across the whole
        // document, whichever table a term landed in.
        var order = new Dictionary<string, int>();
        foreach (var (key, lines) in sections)
        {
if (key == "drop") continue;
            double weight = SectionWeight.GetValueOrDefault(key, 1.0);
            foreach (var line in lines)
            {
                if (Py.Strip(line).Length == 0) continue;
if (IsDropLabelLine(line)) continue;
                // Bullet lines in experience, other or projects sections are skipped for title
                // extraction, because titles are expected on header lines and not in achievement
                // bullets.
                bool isBullet = BulletRe.MatchStart(line) != null && (key == "experience" || key == "other" || key == "projects");
                var roles = isBullet ? new List<string>() : ExtractRoles(line);
                // Titles weigh at least 1.0, so titles from the preamble, whose section weight is
                // 0, still count.
                if (key is "preamble" or "experience" or "summary" or "flat" or "other")
                    foreach (var role in roles) roleTable.Add(role, Math.Max(weight, 1.0), order);
// The preamble contributes titles only, never keywords.
if (key == "preamble") continue;
                var s = line;
                if (key is "experience" or "other")
                {
                    var mask = HeaderMask(line, hasRole: roles.Count > 0);
                    if (mask is not null)
                    {
                        if (mask.Length == 0) continue;
                        s = mask;
                    }
                }
                // Contacts are removed before matching, so pieces of a URL or email are not
                // counted as technologies.
                s = Redact(s);
                // Mixed lines accept only firm hits, and skills sections accept ambiguous hits
                // without needing a firm neighbour.
                foreach (var hit in AcceptedHits(vocab, s, inSkills: key == "skills", firmOnly: key == "mixed"))
                {
                    if (vocab.PracticeTerms.Contains(hit.Term))
                        practiceTable.Add(hit.Term, weight, order);
                    else
                        tbl.Add(hit.Term, weight, order);
                }
            }
        }
        // Drops a title when a longer title ends with " " + that title and weighs at least as
        // much. For example, "engineer" (2.0) goes when "data engineer" has 3.0. Iterating over a
        // copy and checking ContainsKey skips titles already removed. The break right after Remove
        // ends the inner loop over Keys before the changed list is enumerated again.
        foreach (var term in roleTable.Keys.ToList())
        {
            if (!roleTable.Vals.ContainsKey(term)) continue;
            foreach (var k in roleTable.Keys)
                if (k != term && k.EndsWith(" " + term, StringComparison.Ordinal)
                    && roleTable.Vals[term].W <= roleTable.Vals[k].W)
                { roleTable.Remove(term); break; }
        }
        // Same pruning for technical terms, using containment on letter and digit boundaries.
        // "spark" goes when "apache spark" is at least as heavy, but "java" is not contained in
        // "javascript" because "s" follows it.
        foreach (var term in tbl.Keys.ToList())
        {
            if (!tbl.Vals.ContainsKey(term)) continue;
            var pat = new PyRegex(@"(?<![a-z0-9])" + Regex.Escape(term) + @"(?![a-z0-9])");
            foreach (var k in tbl.Keys)
                if (k != term && Py.Len(k) > Py.Len(term) && pat.Found(k)
                    && tbl.Vals[term].W <= tbl.Vals[k].W)
                { tbl.Remove(term); break; }
        }
        // At most three titles, each lifted by 1000, so the trim loop removes every term and
        // practice before touching a title.
        var items = roleTable.Ranked(order).Take(3).Select(x => (Kind: 'r', x.Key, x.Surface, W: x.W + 1000.0)).ToList();
        items.AddRange(tbl.Ranked(order).Select(x => (Kind: 't', x.Key, x.Surface, x.W)));
items.AddRange(practiceTable.Ranked(order).Select(x => (Kind: 'p', x.Key, x.Surface, x.W)));
        // Each pass rebuilds the full text and removes the lightest item. Ties remove the item
        // first seen later, because a smaller −order means a larger order index.
        while (items.Count > 0 && Py.Len(ProfileText(items)) > maxChars)
        {
            int k = 0;
            for (int i = 1; i < items.Count; i++)
                if (items[i].W < items[k].W || items[i].W == items[k].W && -order[items[i].Key] < -order[items[k].Key])
                    k = i;
            items.RemoveAt(k);
        }
        return (ProfileText(items), found);
    }

    /// <summary>
    /// Splits items by kind while keeping their ranked order, then formats them and removes
    /// contacts a second time.
    /// </summary>
    internal static string ProfileText(List<(char Kind, string Key, string Surface, double W)> its)
    {
        var roles = its.Where(x => x.Kind == 'r').Select(x => x.Surface).ToList();
        var practices = its.Where(x => x.Kind == 'p').Select(x => x.Surface).ToList();
        var tech = its.Where(x => x.Kind == 't').Select(x => x.Surface).ToList();
        return FinalRedact(FormatProfile(roles, tech, practices));
    }

    /// <summary>
    /// Example: roles ["Data Engineer"] and tech ["Python", "Spark"] with no practices give "Role:
    /// Data Engineer. Experienced with: Python, Spark."; three empty lists give "".
    /// </summary>
    public static string FormatProfile(IReadOnlyList<string> roles, IReadOnlyList<string> tech, IReadOnlyList<string> practices)
    {
        var parts = new List<string>();
        if (roles.Count > 0) parts.Add("Role: " + string.Join(", ", roles) + ".");
        if (tech.Count > 0) parts.Add("Experienced with: " + string.Join(", ", tech) + ".");
        if (practices.Count > 0) parts.Add("Practices: " + string.Join(", ", practices) + ".");
return string.Join(' ', parts);
    }

    /// <summary>
    /// A weighted counter keyed by lowercase term, keeping insertion order in Keys and the first
    /// surface spelling in Vals.
    /// </summary>
    private sealed class Table
    {
        public readonly List<string> Keys = new();

        public readonly Dictionary<string, (string Surface, double W)> Vals = new();

        public void Add(string key, double w, Dictionary<string, int> order)
        {
            var k = key.ToLowerInvariant();
            // TryAdd keeps the earlier index when the same lowercase key was already recorded by
            // another table.
            if (!Vals.ContainsKey(k)) { Vals[k] = (key, 0.0); Keys.Add(k); order.TryAdd(k, order.Count); }
            var v = Vals[k]; Vals[k] = (v.Surface, v.W + w);
        }

        public void Remove(string k)
        {
            Vals.Remove(k);
            Keys.Remove(k);
        }

        /// <summary>
        /// Sorts by weight, highest first, then by global first appearance.
        /// </summary>
        public List<(string Key, string Surface, double W)> Ranked(Dictionary<string, int> order)
        {
            return Keys.Select(k => (k, Surface: Vals[k].Surface, W: Vals[k].W))
                .OrderByDescending(x => x.W).ThenBy(x => order[x.k]).ToList();
        }
    }

    /// <summary>
    /// Removes matches outright instead of spacing them out, then collapses whitespace; DomainRe
    /// and SeasonDateRe are not applied here.
    /// </summary>
    public static string FinalRedact(string profile)
    {
        var r = new PyRegex[] { EmailRe, UrlRe, SocialRe, PhoneRe, HandleRe };
        var s = r.Aggregate(profile, (acc, rx) => rx.Sub(acc, ""));
        return Py.Strip(SpacesRx.Sub(s, " "));
    }

    /// <summary>
    /// Entry point for the keyword profile; a truncation warning, if any, comes before the
    /// empty-profile or no-headings warning.
    /// </summary>
    public static (string Profile, List<string> Warnings) KeywordProfile(string markdown, LiveResumeVocabulary vocab)
    {
        var warnings = new List<string>();
        var md = Truncated(markdown, warnings);
        var (profile, found) = BuildProfile(md, vocab);
        if (profile.Length == 0) warnings.Add("No technical keywords were found in the resume.");
        else if (!found) warnings.Add("No section headings detected; scanned whole document for known technical terms only.");
return (profile, warnings);
    }

    /// <summary>
    /// Counts runes, so a surrogate pair is never split. The post-increment check stops when n was
    /// 204,800, after exactly MaxMarkdownChars runes were appended.
    /// </summary>
    internal static string Truncated(string markdown, List<string> warnings)
    {
        if (Py.Len(markdown) <= MaxMarkdownChars) return markdown;
        warnings.Add("Resume text was longer than 200 KB; only the first 200 KB was used.");
        var sb = new StringBuilder();
        int n = 0;
        foreach (var r in markdown.EnumerateRunes())
        {
            if (n++ == MaxMarkdownChars) break;
            sb.Append(r.ToString());
        }
        return sb.ToString();
    }

    private static readonly PyRegex MonthYearRx = new(@"\b(?:jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec|january|february|march|april|june|july|august|september|october|november|december)\.?\s+(?:19|20)\d\d\b", true);

    private static readonly PyRegex YearRangeRx = new(@"\b(?:19|20)\d\d\s*[-–—]\s*(?:(?:19|20)\d\d|present|current|now)\b", true);

    private static readonly PyRegex YearRx = new(@"\b(?:19|20)\d\d\b");

    private static readonly PyRegex PresentRx = new(@"\b(?:present|current)\b", true);

    private static readonly PyRegex PlainMarkupRx = new(@"[*_`]+");

    private static readonly PyRegex TwoSpacesRx = new(@"\s{2,}");

    /// <summary>
    /// Month-year runs first, so "Jan 2020" goes whole; ranges go before lone years, so "2019 –
    /// 2021" does not leave a dangling dash. "present" and "current" are removed last.
    /// </summary>
    private static string StripDates(string s) =>
        PresentRx.Sub(YearRx.Sub(YearRangeRx.Sub(MonthYearRx.Sub(s, " "), " "), " "), " ");

    /// <summary>
    /// Drops *, _ and ` markup, collapses whitespace and passes the result through Py.Strip.
    /// </summary>
    public static string Plain(string s) => Py.Strip(SpacesRx.Sub(PlainMarkupRx.Sub(s, ""), " "));

    /// <summary>
    /// Returns the term, its Py.FoldDiacritics form and a German transliteration (for example "ü" →
    /// "ue", "ß" → "ss"). Forms identical to the term or to each other are left out, so an ASCII
    /// term yields only itself.
    /// </summary>
    private static List<string> FoldVariants(string t)
    {
        var variants = new List<string> { t };
        var fold = Py.FoldDiacritics(t);
        var transliterated = t;
        foreach (var (a, b) in new[] {
            ("ä", "ae"), ("ö", "oe"), ("ü", "ue"), ("Ä", "Ae"), ("Ö", "Oe"), ("Ü", "Ue"), ("ß", "ss"),
        })
            transliterated = transliterated.Replace(a, b, StringComparison.Ordinal);
        foreach (var v in new[] { fold, transliterated })
            if (!string.Equals(v, t, StringComparison.Ordinal) && !variants.Contains(v, StringComparer.Ordinal))
                variants.Add(v);
        return variants;
    }

    /// <summary>
    /// Collects terms to redact while WorkText walks the sections. Many of its methods classify and
    /// add to the deny list at the same time.
    /// </summary>
    private sealed class WorkExtractor
    {
        public LiveResumeVocabulary Vocab { get; }
        public IReadOnlySet<string> Common { get; }

        public WorkExtractor(LiveResumeVocabulary vocab, IReadOnlySet<string> common)
        {
            Vocab = vocab;
            Common = common;
        }

        /// <summary>
        /// Insertion order of deny keys; _deny maps each lowercase key to the first surface form
        /// added.
        /// </summary>
        private readonly List<string> _denyKeys = new();
        private readonly Dictionary<string, string> _deny = new();

        public List<string> DenyValues => _denyKeys.Select(k => _deny[k]).ToList();

        /// <summary>
        /// Each term is whitespace-normalised and expanded into its fold variants. Variants shorter
        /// than three characters, duplicates by lowercase key, and vocabulary terms are skipped, so
        /// known technologies are never redacted.
        /// </summary>
        public void AddDeny(IEnumerable<string> terms)
        {
            foreach (var t in terms)
            {
                foreach (var v in FoldVariants(Py.Strip(SpacesRx.Sub(t, " "))))
                {
                    var key = v.ToLowerInvariant();
                    if (Py.Len(v) >= 3 && !_deny.ContainsKey(key) && !Vocab.LowerSet.Contains(key))
                    {
                        _deny[key] = v;
                        _denyKeys.Add(key);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps tokens of at least four characters that pass Py.FirstUpper and are not generic,
        /// role or vocabulary words. Example: from "Acme Data Systems" only "Acme" survives.
        /// </summary>
        private List<string> NameTokens(string phrase) =>
            NameTokenRx.FindIter(phrase).Select(m => m.Value).Where(t =>
            {
                var low = t.ToLowerInvariant();
                return Py.Len(t) >= 4 && Py.FirstUpper(t) && !GenericNameWords.Contains(low)
                    && !RoleWords.Contains(low) && !Vocab.LowerSet.Contains(low);
            }).ToList();

        /// <summary>
        /// Trims punctuation and rejects phrases under three characters or over eight words.
        /// Returns the phrase, its form without a legal suffix, and its name tokens. Example: "Acme
        /// Analytics GmbH" gives "Acme Analytics GmbH", "Acme Analytics" and "Acme", since
        /// "Analytics" is generic.
        /// </summary>
        public List<string> OrgTerms(string phrase)
        {
            var location = Py.Strip(Plain(phrase), " .,;:|-–—");
            if (Py.Len(location) < 3 || Py.Words(location).Length > 8) return new List<string>();
            var terms = new List<string> { location };
            var core = Py.Strip(LegalSuffixRe.Sub(location, ""), " ,");
            if (core.Length > 0 && !string.Equals(core, location, StringComparison.Ordinal)) terms.Add(core);
            terms.AddRange(NameTokens(core.Length == 0 ? location : core));
            return terms;
        }

        /// <summary>
        /// Takes the first '#' heading or short line of two to four words with no digits, @, :, / ,
        /// | or comma, and denies it whole plus each word of three or more characters. A non-H1
        /// candidate must also not read as a section heading. The scan stops at the first accepted
        /// line, or at the first H1 even if that H1 is rejected.
        /// </summary>
        public void FindName(IEnumerable<string> preamble)
        {
            foreach (var line in preamble)
            {
                var stripped = Py.Strip(line);
                if (stripped.Length == 0) continue;
                var h1 = H1Rx.MatchStart(stripped);
                var text = h1 != null
                    ? Plain(Py.Group(h1, 1) ?? "")
                    : Py.Words(stripped).Length <= 4
                        ? Plain(stripped)
                        : "";
                var n = Py.Words(text).Length;
if (text.Length > 0 && !NameBadRx.Found(text) && n >= 2 && n <= 4
                    && (h1 != null || ClassifyHeading(text) == null))
                {
                    AddDeny(new[] { text }.Concat(NameWordRx.FindIter(text).Select(x => x.Value).Where(x => Py.Len(x) >= 3)));
                    return;
                }
                if (h1 != null) return;
            }
        }

        /// <summary>
        /// Returns whether the line is a job header and, if so, its title, adding organisation
        /// names to the deny list as a side effect. A bold "**Org: Title**" line denies Org and
        /// returns Title. Bullet lines never count.
        /// </summary>
        public (bool IsHeader, string? Title) HeaderTitle(string line)
        {
            var stripped = Py.Strip(line);
            var bold = BoldColonRe.Search(stripped);
            if (bold != null && BulletRe.MatchStart(stripped) == null)
            {
                AddDeny(OrgTerms(Py.Group(bold, 1) ?? ""));
                return (true, Plain(Py.Group(bold, 2) ?? ""));
            }
if (BulletRe.MatchStart(stripped) != null) return (false, null);
var clean = Plain(stripped);
            var n = Py.Words(clean).Length; var hasD = DateRe.Found(clean);
            var roles = ExtractRoles(stripped);
            // A plain header needs at most 15 words and a date, a title or a header separator; a
            // line with a verb but no date or title is prose.
            if (n > 15 || (!hasD && roles.Count <= 0 && !HeaderishSep.Found(clean))) return (false, null);
            if (HasVerb(clean) && !hasD && roles.Count == 0) return (false, null);
            string? title = null;
            var orgs = new List<string>();
            // Example: "Data Engineer @ Acme Corp (2019 – 2021)" splits into "Data Engineer",
            // "Acme Corp", the years and empty pieces. The title becomes "Data Engineer", and
            // "Acme Corp" is denied as an organisation.
            foreach (var part in HeaderSplitRx.Split(stripped))
            {
                var c = Plain(StripDates(part));
                if (c.Length == 0) continue;
                var head = ExtractRoles(c).FirstOrDefault();
                // Only the first short segment with a title is used; segments without a title that
                // contain a capital letter are treated as organisations.
                if (head != null && title == null && Py.Words(c).Length <= 9) title = Plain(c);
                else if (head == null && UpperRx.Found(c)) orgs.Add(c);
            }
            foreach (var o in orgs) AddDeny(OrgTerms(o));
            return (true, title);
        }

        /// <summary>
        /// A line directly above or below a header that looks like a bare organisation name: at
        /// most six words, no colon, end punctuation, verb, title or date. Each word must pass
        /// Py.FirstUpper or be a connector. It is denied and WorkText drops the line.
        /// </summary>
        public bool StandaloneOrg(string line, bool nextToHeader)
        {
            var stripped = Py.Strip(line);
            if (!nextToHeader || BulletRe.MatchStart(stripped) != null || stripped.Contains(':')) return false;
var clean = Plain(stripped);
            var words = Py.Words(clean);
            if (words.Length < 1 || words.Length > 6 || EndPunctRx.Found(clean)
                || HasVerb(clean) || ExtractRoles(stripped).Count > 0 || DateRe.Found(clean)) return false;
            if (!words.All(w => Py.FirstUpper(w) || Connect.Contains(w.ToLowerInvariant()) || w is "&" or "-" or "&-" or "")) return false;
AddDeny(OrgTerms(clean));
            return true;
        }

        /// <summary>
        /// Denies client-label values, quoted names of up to four words containing a capital
        /// letter, and camelCase product-like tokens whose first word is not in the vocabulary. It
        /// also denies capitalised names followed by a version number, unless the vocabulary knows
        /// the name or has a hit in it.
        /// </summary>
        public void ScanNames(string line)
        {
            var label = ClientLabelRe.MatchStart(line);
            if (label != null) AddDeny(OrgTerms(Py.Group(label, 1) ?? ""));
foreach (System.Text.RegularExpressions.Match q in QuotedRe.FindIter(line))
            {
                var name = Py.Group(q, 1) ?? "";
                if (UpperRx.Found(name) && Py.Words(name).Length <= 4) AddDeny(new[] { Py.Strip(name) });
            }
            foreach (System.Text.RegularExpressions.Match c in CamelProductRe.FindIter(line))
            {
                var name = Py.Strip(c.Value);
                var first = Py.Words(name).FirstOrDefault() ?? name;
                if (!Vocab.LowerSet.Contains(first.ToLowerInvariant())) AddDeny(new[] { name, first });
            }
            foreach (System.Text.RegularExpressions.Match v in VersionedProductRe.FindIter(line))
            {
                var name = Py.Group(v, 1) ?? "";
                if (!Vocab.LowerSet.Contains(name.ToLowerInvariant()) && Vocab.Hits(name).Count == 0)
                    AddDeny(new[] { v.Value, name });
            }
        }

        /// <summary>
        /// Runs only on dropped sections, so education entries add deny terms but no output text.
        /// Hyphenated university names are also denied with spaces in place of the hyphens.
        /// </summary>
        public void ScanEducation(IEnumerable<string> lines)
        {
            foreach (var line in lines)
            {
                var bold = BoldColonRe.Search(line);
                if (bold != null) AddDeny(OrgTerms(Py.Group(bold, 1) ?? ""));
var plain = Plain(line);
                PyRegex[] uniRxs = { UniHyphenRe, UniRe };
                foreach (var rx in uniRxs)
                {
                    foreach (System.Text.RegularExpressions.Match m in rx.FindIter(plain))
                    {
                        AddDeny(OrgTerms(m.Value));
                        AddDeny(new[] { m.Value.Replace('-', ' ') });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Starts with a letter (no digit or underscore), then word characters, Latin-extended letters,
    /// apostrophes or hyphens.
    /// </summary>
    private static readonly PyRegex NameTokenRx = new(@"[^\W\d_][\wÀ-ɏ'\-]*");

    /// <summary>
    /// Generic organisation and name words, including German connectors, that must not be redacted
    /// on their own.
    /// </summary>
    private static readonly HashSet<string> GenericNameWords = new()
    {
        "academy","advanced","analytics","and","application","applications","applied","associate","business","central","cloud","college","company","computer","consultants","consulting","das","data","der","des","development","die","digital","engineering","enterprise","enterprises","federal","for","fur","für","general","global","group","information","innovation","innovations","institute","intelligence","international","junior","lab","labs","lead","management","modern","national","network","networks","of","partners","platform","platforms","principal","regional","research","school","science","sciences","senior","services","software","solutions","staff","state","studio","studios","system","systems","team","tech","technical","technologies","technology","the","und","university","von","works",
    };

    private static readonly PyRegex NameWordRx = new(@"[^\W\d_][\w'\-]*");
    private static readonly PyRegex H1Rx = new(@"^#\s+(.+)$");
    private static readonly PyRegex NameBadRx = new(@"[\d@:/|,]");
    /// <summary>
    /// Separators used to cut a header line into title, organisation and date parts.
    /// </summary>
    private static readonly PyRegex HeaderSplitRx = new(@"\s\|\s|\s@\s|\s[–—]\s|\s-{1,2}\s|·|\bat\b|[(),]");

    private static readonly PyRegex UpperRx = new(@"[A-Z]");

    /// <summary>
    /// Connector words allowed in lower case inside headings and organisation names.
    /// </summary>
    private static readonly HashSet<string> Connect = new()
    {
        "&", "a", "and", "for", "in", "of", "the", "to",
    };

    private static readonly PyRegex EndPunctRx = new(@"[.!?;]$");

    private static readonly PyRegex H1PrefixRx = new(@"^#\s+");
    private static readonly PyRegex H2To6Rx = new(@"^#{2,6}\s+");
    /// <summary>
    /// Marks contact lines: a run of four or more digits, a bar or dot followed by a domain-like
    /// token, or "+" followed by a digit.
    /// </summary>
    private static readonly PyRegex ContactLineRx = new(@"\d{4,}|[|·]\s*\S+\.\w{2,}|\+\d");
    private static readonly PyRegex HashesRx = new(@"^#+\s*");

    /// <summary>
    /// Accepts straight or curly quotes around 3–40 characters without a line break.
    /// </summary>
    private static readonly PyRegex QuotedRe = new(@"[""“‘]([^""”’\n]{3,40})[""”’]");

    /// <summary>
    /// One to four lowercase letters followed by a capital, optionally with a version such as
    /// "v2.1"; it may not follow a word character or a dot.
    /// </summary>
    private static readonly PyRegex CamelProductRe = new(@"(?<![\w.])[a-z]{1,4}[A-Z][A-Za-z0-9]*(?:\s+v?\d+(?:\.\d+)+)?");

    /// <summary>
    /// One or two capitalised words followed by a dotted version number; group 1 is the name.
    /// </summary>
    private static readonly PyRegex VersionedProductRe = new(@"\b([A-Z][A-Za-z]{2,}(?:\s+[A-Z][A-Za-z]{2,})?)\s+v?(\d+(?:\.\d+)+)\b");

    /// <summary>
    /// "Client:", "Employer:" and similar labels at the start of a line; group 1 is the value after
    /// the colon.
    /// </summary>
    private static readonly PyRegex ClientLabelRe = new(@"^[\s\-*+•]*(?:\*\*|__)?\s*(?:client|customer|employer|company|organi[sz]ation)s?\s*:\s*(?:\*\*|__)?\s*(.+)$", true);

    private static readonly PyRegex UniHyphenRe = new(@"[A-ZÀ-ɏ][\wÀ-ɏ']*(?:-[\wÀ-ɏ']+)*-(?:Universit\w+|Hochschule|Institut\w*)(?:\s+[A-ZÀ-ɏ][\wÀ-ɏ\-]+)?");

    private static readonly PyRegex UniRe = new(@"([A-ZÀ-ɏ][\wÀ-ɏ.&'\-]*(?:\s+(?:of|for|de|der|di|du|and|&|the|[A-ZÀ-ɏ][\wÀ-ɏ.&'\-]*))*\s+(?:University|College|Institute|School|Academy|Hochschule|Universit\w+|Polytechnic)(?:\s+of\s+[A-Z][\w\-]*(?:\s+[A-Z][\w\-]*)?|\s+[A-ZÀ-ɏ][\wÀ-ɏ\-]+)?|(?:University|College|Institute|School|Academy|Universit\w+)\s+of\s+[A-ZÀ-ɏ][\wÀ-ɏ\-]*(?:\s+[A-Z][\w\-]*)?)");

    /// <summary>
    /// Legal suffix only at the end of the text, after a space or comma, so "Acme Co" becomes
    /// "Acme".
    /// </summary>
    private static readonly PyRegex LegalSuffixRe = new(@"[\s,]+(?:AG|GmbH|Inc\.?|LLC|Ltd\.?|Limited|Corp\.?|Corporation|Co\.?|SE|S\.A\.|B\.V\.|Pvt\.?|PLC|LLP|KG|OY|AB|NV|SA|SAS|SRL)\s*$", true);

    /// <summary>
    /// Longest terms go first, so "Acme Analytics" is removed before "Acme" could split it. Each
    /// term's words are joined by \s+, so line breaks or extra spaces between them still match.
    /// Matches become spaces; then spaces before , ; . are removed and runs of spaces or tabs are
    /// collapsed, while newlines are kept.
    /// </summary>
    internal static string RedactTerms(string text, IReadOnlyList<string> deny)
    {
        var t = text;
        foreach (var q in deny.OrderByDescending(Py.Len))
        {
            var parts = Py.Words(q);
            if (parts.Length == 0) continue;
            var pat = new PyRegex(
                @"(?<![\w])" + string.Join(@"\s+", parts.Select(Regex.Escape)) + @"(?![\w])",
                true);
            t = pat.Sub(t, " ");
        }
        return TabSpacesRx.Sub(SpaceBeforePunctRx.Sub(t, "$1"), " ");
    }

    /// <summary>
    /// Example: "**Acme** | Jan 2020 – Present" becomes "Acme | – " after markup and date removal
    /// and then "Acme" after the edge trim.
    /// </summary>
    internal static string CleanLine(string line) =>
        Py.Strip(TwoSpacesRx.Sub(StripDates(Plain(Redact(line))), " "), " |·•-–—");

    private static readonly PyRegex SpaceBeforePunctRx = new(@"[ \t]+([,;.])");
    private static readonly PyRegex TabSpacesRx = new(@"[ \t]{2,}");

    /// <summary>
    /// Produces the redacted work text, the deny list sorted longest first, and warnings.
    /// </summary>
    public static (string WorkText, List<string> DenyTerms, List<string> Warnings) WorkText(
        string markdown, LiveResumeVocabulary vocab, IReadOnlySet<string>? common = null)
    {
        common ??= CommonWords;
        var warnings = new List<string>();
        var md = Truncated(markdown, warnings);
        var wx = new WorkExtractor(vocab, common);
        var (raw, found) = SplitSections(md);
        var lines0 = Py.SplitLines(md);
        // Without headings only the first six lines are searched for a name, and the work text
        // stays empty; the deny list is still returned.
        if (!found)
        {
wx.FindName(lines0.Take(6));
            warnings.Add("No section headings detected; work text left empty.");
            return ("", wx.DenyValues.OrderByDescending(Py.Len).ToList(), warnings);
        }
        var blocks = new List<(string Key, List<string> Lines)>();
        wx.FindName(lines0.Take(12));
        foreach (var (key, rawLines) in raw)
        {
            // The preamble gives at most two headline lines. Short H1 lines without a title, lines
            // Redact would change, and contact-like lines are skipped. Lines that are neither a
            // '##'–'######' heading nor carry a title are skipped too.
            if (key == "preamble")
            {
                var headline = new List<string>();
                foreach (var line in rawLines)
                {
                    var s = Py.Strip(line);
                    if (s.Length == 0) continue;
                    if (H1PrefixRx.MatchStart(s) != null && Py.Words(s).Length <= 6 && ExtractRoles(s).Count == 0) continue;
                    if (!string.Equals(Redact(s), s, StringComparison.Ordinal)) continue;
                    if (ContactLineRx.Found(s)) continue;
                    if (H2To6Rx.MatchStart(s) == null && ExtractRoles(s).Count == 0) continue;
                    var t = CleanLine(HashesRx.Sub(s, ""));
                    if (t.Length > 0 && Py.Words(t).Length <= 20) headline.Add(t);
                }
                if (headline.Count > 0) blocks.Add(("HEADLINE", headline.Take(2).ToList()));
                continue;
            }
            // Dropped sections only feed the education scan; sections that are not work kinds,
            // such as "other" and "mixed", are ignored.
            if (key == "drop") { wx.ScanEducation(rawLines); continue; }
            if (!WorkKinds.Contains(key)) continue;
            var kept = new List<string>();
            var rows = rawLines.Where(l => Py.Strip(l).Length > 0 && !IsDropLabelLine(l)).ToList();
            var headerTitles = new Dictionary<int, string?>();
            // Headers are found in a first pass, because StandaloneOrg must know whether the next
            // row is a header as well as the previous one.
            if (key == "experience" || key == "projects")
                for (int i = 0; i < rows.Count; i++)
                {
                    var (isH, title) = wx.HeaderTitle(rows[i]);
                    if (isH) headerTitles[i] = title;
                }
for (int i = 0; i < rows.Count; i++)
            {
                var l = rows[i];
                // A header row is replaced by "Role: " plus its cleaned title, or dropped when
                // there is no title.
                if (headerTitles.TryGetValue(i, out var title))
                {
                    var role = CleanLine(title ?? "");
                    if (role.Length > 0) kept.Add("Role: " + role);
                    continue;
                }
                if ((key == "experience" || key == "projects") && wx.StandaloneOrg(l, headerTitles.ContainsKey(i - 1) || headerTitles.ContainsKey(i + 1)))
                    continue;
                wx.ScanNames(l);
                if (key != "skills") wx.AddDeny(ProseNames(l, vocab, common));
                // Client-label lines are left out of the text after ScanNames has denied their
                // value.
                if (ClientLabelRe.MatchStart(l) != null) continue;
                var c = CleanLine(l);
                if (Py.Len(c) >= 3) kept.Add(c);
            }
            if (kept.Count > 0) blocks.Add((key.ToUpperInvariant(), kept));
        }
        var parts = new List<string>();
        // Each entry costs its length plus one for the newline; the block header "EXPERIENCE:"
        // costs 12. Once an entry would pass 6000, all later blocks are left out too, so a block
        // header can appear with none of its lines.
        int budget = 0; bool cut = false;
        foreach (var (key, kept) in blocks)
        {
            foreach (var entry in new[] { key + ":" }.Concat(kept))
            {
                if (budget + Py.Len(entry) + 1 > MaxWorkChars)
                {
                    warnings.Add("Work text was cut at 6000 characters."); cut = true; break;
                }
                parts.Add(entry);
                budget += Py.Len(entry) + 1;
            }
            if (cut) break;
        }
        // Ties in length are ordered by lowercase ordinal comparison, so the output order is
        // deterministic.
        var deny = wx.DenyValues.OrderByDescending(Py.Len).ThenBy(d => d.ToLowerInvariant(), StringComparer.Ordinal).ToList();
        // Redaction runs after joining, so a term found in a later section is also removed from
        // earlier lines.
        var workText = RedactTerms(string.Join('\n', parts), deny);
        if (workText.Length == 0) warnings.Add("No work content found in the resume.");
return (workText, deny, warnings);
    }

    private static readonly HashSet<string> WorkKinds = new()
    {
        "experience", "projects", "skills", "summary",
    };

    /// <summary>
    /// An honorific with an optional dot, followed by one or more capitalised words.
    /// </summary>
    private static readonly PyRegex PersonTitleRe = new(@"\b(?:Dr|Prof|Mr|Mrs|Ms|Herr|Frau)\.?\s+(?:[A-Z][\wÀ-ɏ'\-]+(?:\s+|\b))+");

    /// <summary>
    /// A token starting with an ASCII or Latin-1 uppercase letter.
    /// </summary>
    private static readonly PyRegex TokenRe = new(@"[A-ZÀ-Þ][\wÀ-ɏ'\-]*");

    /// <summary>
    /// Guesses proper names in a line of prose. It cuts a short label prefix and collects honorific
    /// names. Then it blanks vocabulary hits and groups capitalised tokens separated by at most one
    /// space. Each group and its kept tokens are added, except a sentence-initial first token.
    /// </summary>
    private static List<string> ProseNames(string line, LiveResumeVocabulary vocab, IReadOnlySet<string> common)
    {
        var prose = new List<string>();
        var text = Plain(line);
        var prefix = LabelPrefixRx.MatchStart(text);
// A label of at most five words before ": " is cut, so "Tech: Foo Bar" is scanned from "Foo Bar".
if (prefix != null && Py.Words(Py.Group(prefix, 1) ?? "").Length <= 5)
            text = text[(prefix.Index + prefix.Length)..];
foreach (System.Text.RegularExpressions.Match m in PersonTitleRe.FindIter(text))
            prose.Add(Py.Strip(m.Value));
// Without a common-word list only honorific names are returned.
if (common.Count == 0) return prose;
        var chars = text.ToCharArray();
        // Hits are computed on the same text and masked in place with spaces, so token indices in
        // masked still line up with text.
        foreach (var hit in vocab.Hits(text))
            for (int i = hit.Start; i < hit.End; i++) chars[i] = ' ';
        var masked = new string(chars);
        var tokens = TokenRe.FindIter(masked).Select(m => (m.Index, m.Index + m.Length, m.Value)).ToList();
        var groups = new List<List<(int Start, int End, string Value)>>();
        var group = new List<(int Start, int End, string Value)>();
        foreach (var t in tokens)
        {
            // Tokens stay in one group only when separated by nothing or a single space; "New
            // York" with two spaces gives two groups.
            bool contiguous = group.Count > 0 && Py.Strip(masked[group[^1].End..t.Index], " ").Length == 0 && t.Index - group[^1].End <= 1;
            if (group.Count > 0 && !contiguous) { groups.Add(group); group = new List<(int, int, string)>(); }
            group.Add(t);
        }
if (group.Count > 0) groups.Add(group);
foreach (var g in groups)
        {
#pragma warning disable S3220, MA0002
            // True when nothing precedes pos, or when the last non-space character before it is
            // one of . ! ? : ; | • -.
            var sentenceStart = (int pos) =>
            {
                var before = Py.RStrip(masked[..pos]);
                return (before.Length == 0) || (".!?:;|•-".Contains(before[^1]));
            };
            // Rejects short, generic, role, vocabulary and common words. It also rejects
            // inflections of common words with a stem of at least three characters: "reports" →
            // "report", "based" → "base". Known acronyms, and all-caps tokens whose plural "s"
            // strips to a known acronym, are rejected as well.
            bool KeepToken(string tok)
            {
                var low = Py.Strip(tok.ToLowerInvariant(), "'-");
                if (Py.Len(low) < 3 || GenericNameWords.Contains(low) || RoleWords.Contains(low)
                    || vocab.LowerSet.Contains(low) || common.Contains(low)) return false;
                foreach (var (suffix, repl) in new[] { ("ies","y"),("es",""),("s",""),("ed",""),("ed","e"),("ing",""),("ing","e"),("ly",""),("ment","") })
                    if (low.EndsWith(suffix, StringComparison.Ordinal) && common.Contains(low[..^suffix.Length] + repl) && Py.Len(low) - suffix.Length >= 3) return false;
                if (AcronymsOk.Contains(tok) || (Py.IsUpper(tok) && AcronymsOk.Contains(Py.RStrip(tok, "s")))) return false;
                return true;
            }
            bool firstStart = sentenceStart(g[0].Item1);
            var words = g.Select((x, i) => (x, i))
                .Where(p => KeepToken(p.x.Value) && !(p.i == 0 && firstStart))
                .Select(p => p.x.Value).ToList();
            // A group with no kept token adds nothing. The phrase below keeps every token except a
            // sentence-initial first one, so "Acme Labs" is denied whole even though "Labs" alone
            // is not.
            if (words.Count == 0) continue;
            prose.Add(string.Join(' ', g.Select((x, i) => (x, i)).Where(p => !(p.i == 0 && firstStart)).Select(p => p.x.Value)));
            prose.AddRange(words);
#pragma warning restore S3220, MA0002
        }
return prose;
    }

    /// <summary>
    /// Acronyms that ProseNames never treats as names.
    /// </summary>
    private static readonly HashSet<string> AcronymsOk = new()
    {
        "AB", "ACID", "ADR", "AGI", "AI", "API", "APIs", "AWS", "B2B", "B2C", "BDD",
        "BERT", "BFF", "BI", "CD", "CDN", "CI", "CI/CD", "CLI", "CMS", "CNN", "CPU",
        "CRM", "CRUD", "CSV", "DAG", "DAGs", "DB", "DDD", "DNS", "DWH", "DevOps",
        "EDA", "EDI", "ELT", "ERP", "ETL", "EU", "EUR", "FAQ", "FAQs", "FHIR", "FTP",
        "GAN", "GCP", "GDPR", "GPT", "GPU", "GUI", "GenAI", "HIPAA", "HPC", "HR",
        "HTTP", "HTTPS", "IAM", "ID", "IDE", "IDs", "IP", "ISO", "IT", "IaaS", "IoT",
        "JSON", "KG", "KGs", "KPI", "KPIs", "LAN", "LLM", "LLMs", "LSTM", "MCP", "MDM",
        "ML", "MLOps", "MVP", "NER", "NLP", "NoSQL", "OAuth", "OCR", "OKR", "OKRs",
        "OLAP", "OLTP", "ORM", "OS", "PDF", "PHI", "PII", "POC", "PR", "PWA", "PaaS",
        "PoC", "QA", "RAG", "RBAC", "REST", "RFC", "RLHF", "RNN", "ROI", "RPA", "SAP",
        "SDK", "SDLC", "SLA", "SLO", "SMB", "SOC", "SPA", "SQL", "SRE", "SSH", "SSL",
        "SSO", "SaaS", "TCO", "TCP", "TDD", "TLS", "TPU", "UDP", "UI", "UK", "URL",
        "URLs", "USA", "USD", "UX", "VM", "VPC", "VPN", "WAN", "XML", "YAML"
    };

    /// <summary>
    /// Up to 40 characters without a colon, followed by ": ".
    /// </summary>
    private static readonly PyRegex LabelPrefixRx = new(@"^([^:]{1,40}):\s");
}
