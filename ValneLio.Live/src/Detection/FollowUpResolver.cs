namespace ValneLio.Live.Detection;

/// <summary>
/// Resolves a colleague's short follow-up — "tell me more", "keep going", a "yes" to an offer —
/// against what was just answered or just said.
/// </summary>
public static class FollowUpResolver
{
    /// <summary>How long after an utterance it still counts as fresh.</summary>
    public const double FreshWindowSeconds = 3;

    /// <summary>
    /// Separates a follow-up from the question it follows up on. Renderings may nest, one marker
    /// per level; <see cref="OriginalQuestion"/> unwraps them.
    /// </summary>
    public const string FollowUpMarker = " (follow-up on: ";

    /// <summary>
    /// The bound is strict: an utterance exactly 3 seconds old is no longer fresh.
    /// </summary>
    public static bool IsFresh(double utteranceAgeSeconds) => utteranceAgeSeconds < FreshWindowSeconds;

    /// <summary>"Do you want to hear about X?" → "tell me about X"; otherwise the object of an offer lead, or null.</summary>
    public static string? Offer(string mine)
    {
        var text = mine.Trim().Trim('?', '.', '!').Trim();
        // Each ending is stripped at most once, in this order, so "X if you like if you want"
        // loses both but "X if you want if you like" keeps " if you want".
        foreach (var intro in new[] { " if you want", " if you like", " if that helps", " if you'd like" })
        {
            if (text.EndsWith(intro, StringComparison.OrdinalIgnoreCase))
            {
                text = text[..^intro.Length];
            }
        }

        // The first probe found wins, and the object is whatever follows its last occurrence.
        foreach (var probe in new[] { "do you want to hear more about ", "do you want to hear about ", "want to hear about " })
        {
            var at = text.LastIndexOf(probe, StringComparison.OrdinalIgnoreCase);
            if (at >= 0)
            {
                return "tell me about " + text[(at + probe.Length)..];
            }
        }

        int? best = null;
        var bestLen = 0;
        foreach (var lead in OfferLeads)
        {
            var idx = text.LastIndexOf(lead, StringComparison.OrdinalIgnoreCase);
            if (idx > (best ?? -1))
            {
                best = idx;
                bestLen = lead.Length;
            }
        }

        if (best is null)
        {
            return null;
        }

        var object_ = text[(best.Value + bestLen)..].Trim();
        var lower = object_.ToLowerInvariant();
        foreach (var nonContent in NonContent)
        {
            if (lower == nonContent || lower.StartsWith(nonContent + " ", StringComparison.Ordinal))
            {
                return null;
            }
        }

        // A lead at the very end, as in "may I", leaves nothing to offer.
        return object_.Length > 0 ? object_ : null;
    }

    /// <summary>The original question named by a follow-up rendering; unmarked questions pass through.</summary>
    public static string OriginalQuestion(string question)
    {
        // Nested renderings are unwrapped one level at a time.
        while (question.EndsWith(')'))
        {
            // The first marker is the outermost, so "more (follow-up on: why (follow-up on: Q))"
            // unwraps to "why (follow-up on: Q)" and then to "Q". A question ending in ')' without
            // a marker passes through unchanged.
            var at = question.IndexOf(FollowUpMarker, StringComparison.Ordinal);
            if (at < 0)
            {
                break;
            }
            question = question[(at + FollowUpMarker.Length)..^1];
        }

        return question;
    }

    public static FollowUp? Resolution(
        string colleague, string? myLast, double? myLastAgeSeconds, string? lastAnswerQuestion, double? lastAnswerAgeSeconds, QuestionLexicon? language)
    {
        // Delegation keeps the vocabularies separate: without a lexicon the English reading
        // below applies, the lexicon is what everything else means.
        if (language is null)
        {
            return Resolution(colleague, myLast, myLastAgeSeconds, lastAnswerQuestion, lastAnswerAgeSeconds);
        }

        var units = language.LengthUnits(colleague);
        // Same limits as the English reading: between 1 and 12 units, no negative opening, and an
        // explicit follow-up.
        if (units <= 0 || units > 12 || language.OpensNegative(colleague) || !language.IsExplicitFollowUp(colleague))
        {
            return null;
        }

        var answer = QuestionRules.TrimPunctuation(colleague);
        // A recent answer, up to 120 seconds old, takes precedence and may not be skipped. Only
        // without one does my own last line count, up to 60 seconds old, and then skipping is
        // allowed.
        if (lastAnswerQuestion is not null && lastAnswerAgeSeconds is <= 120)
        {
            return new FollowUp(answer + FollowUpMarker + OriginalQuestion(lastAnswerQuestion) + ")", SkipAllowed: false);
        }

        return myLast is not null && myLastAgeSeconds is <= 60
            ? new FollowUp(answer + FollowUpMarker + myLast + ")", SkipAllowed: true)
            : null;
    }

    public static FollowUp? Resolution(
        string colleague, string? myLast = null, double? myLastAgeSeconds = null, string? lastAnswerQuestion = null, double? lastAnswerAgeSeconds = null)
    {
        var normalized = QuestionRules.Normalize(colleague);
        var words = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // Empty or longer than 12 words, an opening refusal such as "no" or "later", or "not now"
        // or "maybe later" anywhere, all rule out any follow-up.
        if (words.Length > 12 || words.Length == 0 || Negative.Contains(words[0])
            || normalized.Contains("not now", StringComparison.Ordinal) || normalized.Contains("maybe later", StringComparison.Ordinal))
        {
            return null;
        }

        var answer = QuestionRules.TrimPunctuation(colleague);

        // An explicit want needs no agreement shape: asking for more, more detail, an
        // elaboration, is unambiguous.
        if (IsExplicitRequest(normalized, words, colleague.TrimEnd().EndsWith('?')))
        {
            // Same precedence and windows as the lexicon reading.
            if (lastAnswerQuestion is not null && lastAnswerAgeSeconds is <= 120)
            {
                return new FollowUp(answer + FollowUpMarker + OriginalQuestion(lastAnswerQuestion) + ")", SkipAllowed: false);
            }

            return myLast is not null && myLastAgeSeconds is <= 60
                ? new FollowUp(answer + FollowUpMarker + myLast + ")", SkipAllowed: true)
                : null;
        }

        // A "but" or "however" in the first three words is an objection, not an agreement:
        // "Yes, but ..." accepts nothing.
        if (words.Take(3).Any(static w => w is "but" or "however"))
        {
            return null;
        }

        // The rest of this resolver is the yes-to-an-offer shape: short, anchored at the
        // start, opening with a clear "yes".
        var padded = " " + normalized + " ";
        // "yes, let's move on" opens with a yes but fails on "let's". An offer older than 20
        // seconds no longer counts.
        if (words.Length > 6
            || !Affirm.Any(p => normalized == p || normalized.StartsWith(p + " ", StringComparison.Ordinal))
            || NotAYes.Any(p => padded.Contains(" " + p + " ", StringComparison.Ordinal))
            || myLast is null || myLastAgeSeconds is not <= 20)
        {
            return null;
        }

        // This rendering joins with a dash rather than FollowUpMarker, so OriginalQuestion passes
        // it through whole.
        return Offer(myLast) is { } target ? new FollowUp(answer + " — " + target, SkipAllowed: false) : null;
    }

    private static bool IsExplicitRequest(string normalized, string[] words, bool asked)
    {
        var padded = " " + normalized + " ";
        // Padding with spaces makes each phrase match whole words only, so "elaborated" does not
        // hit "elaborate".
        if (Explicit.Any(p => padded.Contains(" " + p + " ", StringComparison.Ordinal)))
        {
            return true;
        }

        var core = words.Where(w => !Politeness.Contains(w)).ToArray();
        var coreText = string.Join(' ', core);
        // "yes please continue" leaves the core "continue" and counts. "continue with the agenda"
        // has four core words and does not.
        if (core.Length <= 3 && ContinueCues.Any(p => (" " + coreText + " ").Contains(" " + p + " ", StringComparison.Ordinal)))
        {
            return true;
        }

        // A bare "example" counts only when asked, as in "an example?", or with "please", as in
        // "example please".
        return ExampleCores.Contains(coreText) && (asked || words.Contains("please"));
    }

    /// <summary>Asking for more, an elaboration, or help understanding.</summary>
    internal static readonly string[] Explicit =
        ["tell me more", "more on that", "more about that", "elaborate", "expand on", "go deeper",
            "give me an example", "give an example", "give us an example", "i don't understand", "i dont understand",
            "i don't follow", "i dont follow", "not sure i follow", "lost me", "say more", "unpack that",
            "what do you mean", "can you clarify"];

    // "continue" verbs: they count only in a short request, three words at most once the
    // politeness words are dropped.
    private static readonly string[] ContinueCues = ["continue", "keep going", "go on"];

    private static readonly HashSet<string> Politeness = new(["please", "yeah", "yes", "ok", "okay", "sure", "so", "sorry"]);
    private static readonly HashSet<string> ExampleCores = new(["example", "an example", "for example"]);

    internal static readonly string[] Affirm =
        ["yes", "yeah", "yep", "yup", "sure", "please", "go ahead", "okay", "ok", "absolutely", "of course", "definitely", "sounds good", "why not", "that would help", "that'd be great", "please do"];

    internal static readonly HashSet<string> Negative = new(["no", "nope", "not", "don't", "dont", "later", "skip", "nah"]);

    internal static readonly string[] NotAYes =
        ["let's", "lets", "let us", "continue with", "move on", "moving on", "the agenda", "the slides", "next item", "next slide"];

    // Objects of an offer lead that are verbs of the offer itself, not a subject.
    private static readonly string[] NonContent =
        ["ask", "share", "continue", "go on", "start", "take", "interrupt", "jump in", "stop", "pause", "repeat", "go ahead", "keep going"];

    // Offer leads, each followed by the offered object: the shared offer phrasings except
    // "do you want me", plus "can i", "may i" and "i can".
    private static readonly string[] OfferLeads = Enumerable.Where(QuestionRules.OfferLeads, p => p != "do you want me")
        .Select(p => p + " ").Concat(["can i ", "may i ", "i can "]).ToArray();
}
