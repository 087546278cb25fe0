/*
 * Holds one language's question vocabulary as an immutable set: a minimum word count plus lists of
 * question words, auxiliaries that open a question, request phrases and filler words.
 * QuestionRules reads these lists when it judges English text, and Defaults supplies the set it
 * uses when no patterns are given.
 */
namespace ValneLio.Live.Detection;

/// <summary>
/// The question vocabulary, exposed so that a lexicon for another language can fill it in.
/// </summary>
public sealed class QuestionPatterns
{
    /// <summary>
    /// The fewest tokens QuestionRules accepts for an embedded question or for a sentence ending in
    /// '?'. With the default of 4, "is it down?" has three tokens and does not pass that rule.
    /// </summary>
    public int MinWords { get; }
    public IReadOnlyList<string> WhWords { get; }
    public IReadOnlyList<string> AuxStarts { get; }
    public IReadOnlyList<string> RequestPhrases { get; }
    public IReadOnlyList<string> Fillers { get; }
    public QuestionPatterns(int minWords,
        IEnumerable<string> whWords, IEnumerable<string> auxStarts,
        IEnumerable<string> requestPhrases, IEnumerable<string> fillers)
    {
        // Zero or a negative count is rejected, so every pattern set demands at least one word.
        if (minWords < 1) throw new ArgumentOutOfRangeException(nameof(minWords));
        MinWords = minWords;
        // Each list is copied into a new array, so later changes to the caller's collection never
        // reach the patterns. The read-only wrapper offers no way to write.
        WhWords = Array.AsReadOnly(whWords.ToArray());
        AuxStarts = Array.AsReadOnly(auxStarts.ToArray());
        RequestPhrases = Array.AsReadOnly(requestPhrases.ToArray());
        Fillers = Array.AsReadOnly(fillers.ToArray());
    }
    /// <summary>
    /// Entries are lowercase with straight apostrophes, and unapostrophed spellings are listed too.
    /// QuestionRules compares them against tokens from Normalize, which lowercases the text,
    /// straightens curly apostrophes and keeps apostrophes. A request phrase may span several
    /// words.
    /// </summary>
    public static QuestionPatterns Defaults { get; } = new(4,
        whWords: ["what", "how", "why", "when", "where", "which", "who", "whom", "whose",
                  "what's", "how's", "where's", "who's", "why's", "whats", "hows", "wheres"],
        auxStarts: ["can", "could", "should", "would", "is", "are", "do", "does", "did", "will",
                    "was", "were", "have", "has", "shall", "may", "might",
                    "don't", "doesn't", "can't", "isn't", "aren't", "won't", "didn't",
                    "dont", "doesnt", "cant", "isnt"],
        requestPhrases: ["tell me", "walk me through", "explain", "what's the way to", "whats the way to",
                         "i forget how", "i forgot how", "remind me", "any idea", "i don't remember",
                         "i dont remember", "help me understand", "is there a way",
                         "what is the best way", "give me", "show me", "name some", "talk me through",
                         "i want to know", "i'd like to know", "i wonder", "any thoughts on", "describe"],
        fillers: ["so", "and", "but", "okay", "ok", "um", "uh", "well", "like", "hey", "also", "right", "now"]);
}
