namespace ValneLio.Live.Detection;

public sealed partial class QuestionRules
{
    /// <summary>
    /// An English sentence worded as a question or a request, whatever its punctuation: after any
    /// lead-in words ("so", "okay", "yeah") and an opening phrase closed by a comma ("Given the
    /// load, …"), it opens with a question word before an auxiliary or subject ("how do you…",
    /// "what's the plan"), with an auxiliary before a subject ("can you…", "is there…"), or with a
    /// request phrase ("walk me through…"). Needs at least <see cref="QuestionPatterns.MinWords"/> words.
    /// </summary>
    bool Matches(string text)
    {
        string[] words = Tokens(text);
        if (words.Length < Patterns.MinWords) return false;
        int i = 0;
        while (i < words.Length && (LeadIns.Contains(words[i]) || AgreeWords.Contains(words[i]) || Patterns.Fillers.Contains(words[i]))) i++;
        // "Given the deadline, how would you…": the opening phrase ends at its comma.
        if (i < words.Length && PhraseLeads.Contains(words[i]))
        {
            int resume = CommaBefore(text).Where(c => c > i).DefaultIfEmpty(-1).Min();
            if (resume > 0 && resume < words.Length && ClauseResumesOrAsks(words[resume])) i = resume;
        }
        if (words.Length - i < 2) return false;
        string first = words[i], next = words[i + 1];
        if (WhContractionAsks(first, next)) return true;
        if (Patterns.WhWords.Contains(first)
            && (Patterns.AuxStarts.Contains(next) || Subjects.Contains(next) || Inverting.Contains(next))) return true;
        if (Patterns.AuxStarts.Contains(first) && (Subjects.Contains(next) || ClauseResumes.Contains(next))) return true;
        string rest = string.Join(' ', words[i..]) + " ";
        return Patterns.RequestPhrases.Any(p => rest.StartsWith(p + " ", StringComparison.Ordinal));
    }

    bool ClauseResumesOrAsks(string word) =>
        ClauseResumes.Contains(word) || Patterns.WhWords.Contains(word) || Patterns.AuxStarts.Contains(word);

    /// <summary>
    /// A relative word that names rather than asks: "the service which is down", "the day when we
    /// shipped". It must follow another word directly, not a comma, a lead-in, a verb or a
    /// subordinator.
    /// </summary>
    static bool IsRelativeClause(string[] words, int i, HashSet<int> afterComma) =>
        RelativeWords.Contains(words[i]) && i > 0 && !afterComma.Contains(i)
        && !LeadIns.Contains(words[i - 1]) && !Inverting.Contains(words[i - 1]) && !Subordinators.Contains(words[i - 1]);
}
