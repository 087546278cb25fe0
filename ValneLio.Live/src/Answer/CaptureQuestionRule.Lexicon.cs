using ValneLio.Live.Detection;

namespace ValneLio.Live.Answer;

/// <summary>
/// Capture detection backed by a locale's <see cref="CodingLexicon"/>: the
/// same window-bounded shapes as the English rule, with token and n-gram
/// matching instead of the space split so CJK and spaceless text work.
/// </summary>
internal static class CodingLexiconCapture
{
    internal static CaptureQuestionKind? CaptureKind(this CodingLexicon lexicon, string question)
    {
        var words = CodingLexicon.Flatten(lexicon.Document(question));
        // Unspaced locales allow up to 40 tokens; spaced ones share the English word cap.
        if (words.Length == 0 || words.Length > (lexicon.Unspaced ? 40 : CaptureQuestionRule.MaxWords))
            return null;
        // Blockers reject before either shape is considered, as in the English rule.
        if (lexicon.HasMatch(lexicon.CaptureBlockers, words)) return null;

        // An own-solution cue turns any complexity match into the complexity
        // ask; the walkthrough ask needs a walk-through cue alongside it.
        var own = lexicon.Matches(lexicon.OwnSolution, words);
        var complexity = lexicon.Matches(lexicon.Complexity, words);
        if (complexity.Count > 0)
        {
            // With an own-solution cue, the coverage and length checks below are skipped.
            if (own.Count > 0) return CaptureQuestionKind.Complexity;

            // Coverage: every token must belong to a complexity or bare
            // complexity match (spaceless text tolerates two strays), within
            // a short length cap.
            var covered = new bool[words.Length];
            foreach (var m in complexity.Concat(lexicon.Matches(lexicon.ComplexityBare, words)))
                for (var i = m.Start; i < m.End; i++) covered[i] = true;
            // On spaced text one uncovered token rejects, and the length cap is six. On unspaced
            // text two uncovered tokens are tolerated, and the cap is 16.
            if (covered.Count(c => !c) > (lexicon.Unspaced ? 2 : 0) ||
                words.Length > (lexicon.Unspaced ? 16 : CaptureQuestionRule.BareComplexityMaxWords))
                return null;
            return CaptureQuestionKind.Complexity;
        }

        if (own.Count > 0 && lexicon.HasMatch(lexicon.WalkThrough, words))
            return CaptureQuestionKind.Walkthrough;

        return null;
    }
}
