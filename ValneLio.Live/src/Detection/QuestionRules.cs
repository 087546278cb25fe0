using System.Globalization;
using System.Text;
using ValneLio.Live.Answer;
using ValneLio.Live.Config;
using ValneLio.Live.Teleprompter;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Detection;

/// <summary>
/// The question rules of a conversation's language: the built-in English vocabulary, or a
/// lexicon that answers in its place for any other language.
/// </summary>
public sealed partial class QuestionRules
{
    public QuestionPatterns Patterns { get; }
    /// <summary>
    /// Null means English, and every lexicon-backed method then falls back to the built-in rules.
    /// </summary>
    public QuestionLexicon? Lexicon { get; }
    /// <summary>English needs no separate rules: its own vocabulary is <see cref="QuestionPatterns.Defaults"/>.</summary>
    public QuestionRules(QuestionPatterns? patterns = null) { Patterns = patterns ?? QuestionPatterns.Defaults; }
    public QuestionRules(QuestionPatterns patterns, QuestionLexicon lexicon) : this(patterns) { Lexicon = lexicon; }
    /// <summary>English keeps the built-in vocabulary; any other language gets its own lexicon.</summary>
    public static QuestionRules ForLanguage(string code, QuestionPatterns? patterns = null) =>
        LiveLanguages.IsEnglish(code) ? new QuestionRules(patterns) : new QuestionRules(patterns, QuestionLexicon.ForLocale(code));
    public static string Normalize(string text)
    {
        StringBuilder builder = new(text.Length);
        // Lowercases and keeps only letters, decimal digits, spaces and apostrophes, with the
        // curly apostrophe folded into the straight one. "What’s up, Wi-Fi?" becomes "what's up
        // wifi". Tabs and line breaks are dropped, not turned into spaces.
        foreach (Rune rune in text.ToLowerInvariant().Replace('’', '\'').EnumerateRunes())
            if (Rune.IsLetter(rune) || Rune.GetUnicodeCategory(rune) == UnicodeCategory.DecimalDigitNumber || rune.Value is ' ' or '\'')
                builder.Append(rune);
        // Collapses runs of spaces and trims both ends, so tokens split on single spaces.
        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    /// <summary>A question by its words alone, without counting on a question mark.</summary>
    public bool IsWordedQuestion(string text) =>
        Lexicon?.IsWordedQuestion(text) ?? IsCandidate(text.Replace('?', '.'), tags: false);

    public bool IsCandidate(string text) => Lexicon?.IsCandidate(text) ?? IsCandidate(text, tags: true);

    /// <summary>
    /// A statement closed by a tag such as "right?" or "isn't it?": "it was running
    /// yesterday, right?" asks just as a question word would. The tag has to be attached to
    /// something, so a subject must stand somewhere before it.
    /// </summary>
    public static bool IsTagQuestion(string text)
    {
        // Only the last sentence after a '.' or '!' is searched. When the text itself ends in one
        // of them, start equals the length and the whole text is used instead.
        int start = text.LastIndexOfAny(['.', '!']) + 1;
        string[] words = Tokens(start == text.Length ? text : text[start..]);
        if (words.Length < 4) return false;
        foreach (string[] tag in Tags)
        {
            // The tag may start no earlier than the fourth word, which also keeps words[i - 1] in
            // range below, and no further back than six words from the end. For "it was running
            // yesterday, right?" (five words) only positions 4 and 3 are tried, and "right" at 4
            // matches.
            for (int i = words.Length - tag.Length; i >= Math.Max(3, words.Length - 6); i--)
            {
                if (!words.AsSpan(i, tag.Length).SequenceEqual(tag)) continue;
                if (i + tag.Length < words.Length && NotTagAfter.Contains(words[i + tag.Length])) continue;
                if (tag.Length == 1 && tag[0] == "right" && words[i - 1] == "all") continue; // "that all right"
                if (words.Take(i).Any(TagSubjects.Contains)) return true;
            }
        }
        return false;
    }

    bool IsCandidate(string text, bool tags)
    {
        // && binds tighter than ||, so tags gates only the tag check and Matches always runs.
        if (tags && IsTagQuestion(text) || Matches(text)) return true;
        List<string> sentences = [];
        int start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] is '!' or '.' or '?')
            {
                // Each sentence keeps its closing mark, which the '?' check below relies on.
                // Trailing text without one is kept only if it is not blank.
                sentences.Add(text[start..(i + 1)]);
                start = i + 1;
            }
        }
        if (!string.IsNullOrWhiteSpace(text[start..])) sentences.Add(text[start..]);
        // Every sentence after the first is checked on its own as well.
        if (sentences.Skip(1).Any(Matches)) return true;
        // A closing '?' counts only on a sentence of at least MinWords normalized words. With the
        // default of four, "Ready?" alone is not a candidate.
        if (sentences.Any(s => s.TrimEnd().EndsWith('?') && Tokens(s).Length >= Patterns.MinWords)) return true;
        return EmbeddedQuestion(Tokens(text), text);
    }
    bool EmbeddedQuestion(string[] words, string raw)
    {
        if (words.Length < Patterns.MinWords) return false;
        if (words.Length < 2) return false;
        HashSet<int> afterComma = CommaBefore(raw);
        bool clauseEnds = raw.TrimEnd().EndsWith('?');
        // Stops one short of the end so next is always in range. The inverted-verb rule needs i >
        // 0, so a line that opens with the verb is left to the other checks.
        for (int i = 0; i < words.Length - 1; i++)
        {
            string word = words[i], next = words[i + 1];
            // A relative clause names rather than asks, unless the whole line ends on the
            // question mark itself.
            if (clauseEnds || !IsRelativeClause(words, i, afterComma))
            {
                // "what's the plan" asks. "what's" before a word outside ContractionTakes does not
                // count by this rule.
                if (WhContractionAsks(word, next)) return true;
                if (Patterns.WhWords.Contains(word) && (Patterns.AuxStarts.Contains(next) || next == "i")) return true;
                // One filler may stand between them: "how um do we".
                if (Patterns.WhWords.Contains(word) && Patterns.Fillers.Contains(next)
                    && i + 2 < words.Length && Patterns.AuxStarts.Contains(words[i + 2])) return true;
            }
            // An inverted verb and subject in mid-sentence ("so I was wondering can you restart
            // it") asks, unless what stands before it makes it a follow-on clause
            if (i > 0 && Inverting.Contains(word) && Subjects.Contains(next)
                && !Subjects.Contains(words[i - 1]) && !Inverting.Contains(words[i - 1])
                && !Patterns.AuxStarts.Contains(words[i - 1]) && !Subordinators.Contains(words[i - 1])) return true;
        }
        return false;
    }

    /// <summary>Every token index that directly follows a word ending in a comma.</summary>
    static HashSet<int> CommaBefore(string text)
    {
        HashSet<int> marks = [];
        int index = 0;
        bool pending = false;
        // Counts tokens word by word with Tokens, so a word that normalizes to nothing takes no
        // index and one that yields two tokens takes two. Only the first token after a comma is
        // marked.
        foreach (string word in TeleprompterText.Words(text))
        {
            foreach (string token in Tokens(word))
            {
                if (pending) marks.Add(index);
                index++;
                pending = false;
            }
            pending = word.EndsWith(',');
        }
        return marks;
    }
    static bool WhContractionAsks(string word, string next) =>
        WhContractions.Contains(word) && ContractionTakes.Contains(next);
    static string[] Tokens(string text) => Normalize(text).Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Speech that is not a question put to the listener: a request addressed to someone by
    /// name, a question being retold ("he goes what's that?"), or a rhetorical question.
    /// </summary>
    public static bool IsSoftSignal(string text) => IsNameAddressed(text) || IsReportedSpeech(text) || IsRhetorical(text);

    /// <summary>
    /// A name of one word, a comma, then a request verb - "Name, can you look at this?": the
    /// request is put to that person, not to the listener. A bare name with no request verb
    /// after it ("Name, this project is going well") is ordinary speech.
    /// </summary>
    public static bool IsNameAddressed(string text)
    {
        string[] words = TeleprompterText.Words(text);
        // A leading "hey" or "hi", with or without a comma, is set aside, so "Hey Sam, can you
        // check?" is judged from "Sam,".
        if (words.Length > 0 && TrimPunctuation(words[0]).ToLowerInvariant() is "hey" or "hi")
            words = words[1..];
        // The first remaining word must end in a comma and start with a capital, so a lowercased
        // transcript never matches.
        if (words.Length < 3 || !words[0].EndsWith(',') || !char.IsUpper(words[0][0])) return false;
        string name = words[0][..^1];
        // Letters only and at least two of them, so digits, hyphens or apostrophes rule a word out
        // as a name.
        if (name.Length < 2 || !name.All(char.IsLetter)
            || NotNames.Contains(name.ToLowerInvariant())
            || TechGlossary.MentionsTech(name)) return false;
        // NotNames and AddressVerbs hold lowercase words and HashSet compares ordinally, so both
        // lookups lowercase first.
        return AddressVerbs.Contains(TrimPunctuation(words[1]).ToLowerInvariant());
    }

    /// <summary>
    /// A marker of retold speech followed by a question word or an auxiliary: the question is
    /// being quoted, not asked.
    /// </summary>
    public static bool IsReportedSpeech(string text)
    {
        string[] words = Tokens(text);
        foreach (string marker in ReportedMarkers)
        {
            string[] parts = marker.Split(' ');
            // The strict bound means a marker is tried only when at least one word follows it.
            for (int i = 0; i < words.Length - parts.Length; i++)
            {
                if (!words.AsSpan(i, parts.Length).SequenceEqual(parts)) continue;
                int after = i + parts.Length;
                // One filler may be skipped: "he goes like what's that" still counts. The English
                // defaults are used whatever patterns this instance holds.
                if (after < words.Length && QuestionPatterns.Defaults.Fillers.Contains(words[after])) after++;
                if (after < words.Length
                    && (QuestionPatterns.Defaults.WhWords.Contains(words[after])
                        || QuestionPatterns.Defaults.AuxStarts.Contains(words[after]))) return true;
            }
        }
        return false;
    }

    public static bool IsRhetorical(string text)
    {
        // Padding both ends with a space makes each template match whole words only. "what could
        // go wrong" does not match "what could go wronged".
        string padded = " " + Normalize(text) + " ";
        return RhetoricalTemplates.Any(p => padded.Contains(" " + p + " ", StringComparison.Ordinal));
    }

    public static bool IsOwnOffer(string text)
    {
        // Any number of lead-ins are skipped first, so "okay so should i revert it" is judged from
        // "should i revert it". The trailing space lets a lead that is the whole line still match.
        string padded = string.Join(' ', Tokens(text).SkipWhile(LeadIns.Contains)) + " ";
        return OfferLeads.Any(p => padded.StartsWith(p + " ", StringComparison.Ordinal));
    }

    public static bool EndsHalfFinished(string text)
    {
        string[] words = Tokens(text);
        if (words.Length == 0) return false;
        // Either the last word only ever comes before an object, or the last two form an
        // infinitive left open, such as "need to".
        return HalfFinishedWords.Contains(words[^1])
            || words.Length >= 2 && DanglingInfinitives.Contains(words[^2] + " " + words[^1]);
    }

    public bool IsEnglish => Lexicon is null;
    internal bool Spaced => Lexicon?.Spaced ?? true;

    public bool EndsAsked(string text)
    {
        string trimmed = text.Trim();
        // English looks only for a final '?'. Other languages compare the last grapheme, so a mark
        // made of more than one char is still read as one.
        if (Lexicon is null) return trimmed.EndsWith('?');
        // Guards the [^1] index below.
        if (trimmed.Length == 0) return false;
        string[] graphemes = Graphemes.Of(trimmed);
        return QuestionLexicon.QuestionMarks.Contains(graphemes[^1]);
    }

    /// <summary>
    /// For any other language these English heuristics answer false, so they filter nothing there.
    /// </summary>
    public bool StartsWithConnective(string text) => IsEnglish && QuestionRelations.StartsWithConnective(text);
    public bool IsConnectiveFragment(string text) => IsEnglish && QuestionRelations.IsConnectiveFragment(text);
    public bool IsFollowUpFragment(string text) => IsEnglish && QuestionRelations.IsFollowUpFragment(text);
    public bool EndsHalfFinishedInLanguage(string text) => IsEnglish && EndsHalfFinished(text);
    public bool IsSoftSignalInLanguage(string text) => IsEnglish && IsSoftSignal(text);
    public bool IsOwnOfferInLanguage(string text) => IsEnglish && IsOwnOffer(text);
    public bool IsMaybeQuestion(string text) => Lexicon?.IsMaybeQuestion(text) ?? false;
    internal IReadOnlyList<string> SentencesOf(string text) => Lexicon?.SentencesOf(text) ?? QuestionDetector.Sentences(text);

    /// <summary>Words where a language spaces them, otherwise visible characters.</summary>
    public int Units(string text) => Units(text, Spaced);
    /// <summary>
    /// "ab c" is two units when spaced and three when not.
    /// </summary>
    internal static int Units(string text, bool spaced) =>
        spaced
            ? text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length
            : Graphemes.Of(text).Count(c => !Graphemes.IsWhiteSpace(c));
    internal int UnitScale => Spaced ? 1 : 2;

    public string DropUnits(string text, int n) => DropUnits(text, n, Spaced);
    /// <summary>
    /// Skips n non-space graphemes, along with any whitespace between them, then trims what is
    /// left. Dropping 2 from "ab c" leaves "c", and an n of zero or less drops nothing. The spaced
    /// path also collapses runs of spaces.
    /// </summary>
    internal static string DropUnits(string text, int n, bool spaced)
    {
        if (spaced) return string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(n));
        string[] graphemes = Graphemes.Of(text);
        int remaining = n;
        int index = 0;
        while (index < graphemes.Length && remaining > 0)
        {
            if (!Graphemes.IsWhiteSpace(graphemes[index])) remaining--;
            index++;
        }
        return TrimSwiftWhitespace(string.Concat(graphemes.Skip(index)));
    }

    public string SuffixUnits(string text, int n)
    {
        if (Spaced) return string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries).TakeLast(n));
        // Keeps the last n units by dropping the rest. Five units with n = 2 drops three.
        int units = Units(text);
        return units > n ? DropUnits(text, units - n) : text;
    }

    /// <summary>
    /// Trims only tabs and Unicode space separators. Line breaks at either end are kept.
    /// </summary>
    static string TrimSwiftWhitespace(string s)
    {
        static bool White(char c) => c == '\t' || char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
        int start = 0, end = s.Length;
        while (start < end && White(s[start])) start++;
        while (end > start && White(s[end - 1])) end--;
        return s[start..end];
    }

    /// <summary>
    /// Strips punctuation and whitespace from both ends only. Symbols such as '$' and punctuation
    /// inside the text stay.
    /// </summary>
    internal static string TrimPunctuation(string text)
    {
        static bool Trimmed(char c) => char.IsPunctuation(c) || char.IsWhiteSpace(c);
        int start = 0, end = text.Length;
        while (start < end && Trimmed(text[start])) start++;
        while (end > start && Trimmed(text[end - 1])) end--;
        return text[start..end];
    }

    /// <summary>
    /// Every list below is compared with normalized tokens, so its entries are lowercase with
    /// straight apostrophes. A word spelt without its apostrophe is a separate entry.
    /// </summary>
    private static readonly HashSet<string> TagSubjects = new()
        { "you", "we", "it", "they", "that", "this", "i", "you've", "we've", "it's", "that's", "you're", "we're", "they're" };
    /// <summary>
    /// A tag word followed by one of these is an adverb phrase, as in "right now" or "right there",
    /// and not a tag.
    /// </summary>
    private static readonly HashSet<string> NotTagAfter = new() { "now", "away", "after", "before", "there", "here", "then", "to" };
    private static readonly HashSet<string> Subjects = new() { "i", "we", "you", "they", "it", "he", "she" };
    private static readonly HashSet<string> RelativeWords = new() { "which", "who", "whose", "where", "when" };
    private static readonly HashSet<string> LeadIns = new()
        { "so", "and", "but", "okay", "ok", "um", "uh", "well", "like", "now", "then", "also", "anyway", "right", "hey", "sorry", "actually", "basically" };
    private static readonly HashSet<string> WhContractions = new() { "what's", "how's", "where's", "who's", "whats", "hows", "wheres" };
    private static readonly HashSet<string> ContractionTakes = new()
        { "a", "an", "the", "your", "our", "my", "this", "that", "best", "right", "wrong", "different", "going", "been", "new", "next", "plan", "status", "difference" };
    private static readonly HashSet<string> Inverting = new()
        { "do", "does", "did", "would", "could", "should", "can", "will", "is", "are", "was", "were", "have", "has", "shall", "might", "may" };
    private static readonly HashSet<string> AgreeWords = new()
        { "yeah", "yes", "yep", "sure", "right", "exactly", "true", "fine", "no", "ok", "okay",
          "correct", "agreed", "absolutely", "cool", "great", "good", "perfect" };
    private static readonly HashSet<string> PhraseLeads = new()
        { "given", "for", "in", "on", "at", "after", "before", "during", "with", "without", "about",
          "regarding", "considering", "assuming", "once", "since", "if", "from", "across",
          "between", "under", "quick" };
    private static readonly HashSet<string> ClauseResumes = new()
        { "i", "we", "you", "they", "it", "he", "she", "the", "a", "an", "our", "this", "that",
          "there", "will", "would", "is", "are", "was", "were", "can", "could", "should", "has", "have", "had" };
    /// <summary>
    /// Words of asking someone to do a thing, as the word directly after the name:
    /// "Name, can you..." and "Name, please send..." alike.
    /// </summary>
    private static readonly HashSet<string> AddressVerbs = new()
        { "can", "could", "would", "will", "please", "do", "did", "have", "are" };
    /// <summary>
    /// Words that open a clause with a comma without being names of a person: "Hey,",
    /// "Okay,", "Honestly," and the like.
    /// </summary>
    private static readonly HashSet<string> NotNames = new()
        { "so", "okay", "ok", "well", "now", "right", "yes", "yeah", "no", "sorry", "hey",
          "and", "but", "also", "then", "anyway", "actually", "honestly", "look", "listen",
          "guys", "folks", "everyone", "team", "sure", "great", "cool", "thanks", "alright",
          "um", "uh", "wait", "oh", "hmm", "ah", "question", "quick", "fine", "perfect",
          "good", "nice", "exactly", "first", "next", "finally", "otherwise" };
    /// <summary>
    /// Things a speaker reports having heard somebody else say: what is quoted back is
    /// quoted, not asked.
    /// </summary>
    private static readonly string[] ReportedMarkers =
    {
        "he goes", "she goes", "they go", "he went", "she went", "they went",
        "asked me", "asked us", "asked him", "asked her", "he asked", "she asked", "they asked",
        "he said", "she said", "they said", "i told them", "i told him", "i told her",
        "was like", "were like",
    };

    /// <summary>
    /// A question asked without needing an answer. Kept to phrasings that are unmistakable -
    /// generic rhetoric that would also catch real questions is deliberately left out of
    /// this list.
    /// </summary>
    static readonly string[] RhetoricalTemplates =
    {
        "who doesn't love", "who doesnt love", "who doesn't like", "who doesnt like",
        "why do we always", "why does this always", "why does it always",
        "how hard can it be", "what could go wrong",
        "who knew", "who would have thought", "who'd have thought",
    };

    /// <summary>
    /// "Shall I revert this file then?" is the speaker offering to act, not asking for an
    /// answer.
    /// </summary>
    /// <remarks>
    /// Only the start counts. "You don't want me to revert this file, is that right?" is a
    /// confirmation being asked, and its "me to" must not condemn it.
    /// </remarks>
    internal static readonly string[] OfferLeads =
    {
        "do you want me to", "would you like me to", "want me to", "should i", "shall i", "would it help if i", "do you want me",
    };
    /// <summary>
    /// A turn that stopped short of its object: "I need to" with nothing after it is not a
    /// finished ask, and the next turn continues from exactly this word. The words below are
    /// ones that only come before an object.
    /// </summary>
    private static readonly HashSet<string> HalfFinishedWords = new() { "the", "a", "an", "my", "your", "our", "their", "this", "these", "some", "any" };
    /// <summary>
    /// Two-word keys joined by one space, matched against the last two tokens.
    /// </summary>
    private static readonly HashSet<string> DanglingInfinitives = new() { "way to", "how to", "want to", "need to" };
    private static readonly string[][] Tags =
    {
        new[] { "right" }, new[] { "correct" }, new[] { "yeah" }, new[] { "no" },
        new[] { "isn't", "it" }, new[] { "isnt", "it" }, new[] { "aren't", "they" },
        new[] { "don't", "you" }, new[] { "dont", "you" }, new[] { "didn't", "we" }, new[] { "didnt", "we" },
        new[] { "wasn't", "it" }, new[] { "won't", "it" }, new[] { "doesn't", "it" },
        new[] { "you", "know" }, new[] { "true" },
    };
    private static readonly HashSet<string> Subordinators = new() { "if", "when", "as", "because", "that", "what", "how", "where", "which", "who", "to", "not", "so", "than" };
}
