using System.Text;
using ValneLio.Live.Audio;

namespace ValneLio.Live.Answer;

/// <summary>
/// The answer prompts. The reply shape they ask for is what the parsers downstream read: a short
/// lead, a line of three dashes (<see cref="LeadSplitter"/>), the details; <c>SKIP</c> alone when
/// skipping is allowed and nothing was asked; <see cref="CodeMarker.Marker"/> first for a coding
/// answer; and <see cref="TranslationSplitter.Marker"/> before a translation.
/// </summary>
public static class Prompts
{
    /// <summary>
    /// The "---" line asked for here is what LeadSplitter splits on, so changing that wording
    /// changes what the lead parser sees.
    /// </summary>
    private const string Base =
        "You help me answer questions live, in a job interview or a work call. I read your reply aloud as my own words, " +
        "so write in the first person, plainly, as I would speak.\n" +
        "Reply in this shape: first a short direct answer of one or two sentences. Then a line with only ---. " +
        "Then the details that back it up: a few short sentences or bullet points. No headings, no preamble.";

    /// <summary>
    /// The text depends only on the config and skipAllowed, never on the question. That keeps it
    /// identical across a session, which lets it be cached and primed.
    /// </summary>
    private static string SystemText(AnswerConfig config, bool skipAllowed)
    {
        var s = new StringBuilder(Base);
        // Any mode not listed here, including ones added later, gets the technical instruction.
        s.Append(config.Mode switch
        {
            AnswerMode.Business => "\nKeep it non-technical: outcomes, people and decisions.",
            AnswerMode.QA => "\nAnswer the question as asked, as briefly as is complete.",
            AnswerMode.ExpressOnly => "\nKeep the details short.",
            _ => "\nBe technically precise; name the tools and trade-offs.",
        });
        // PrimeRequest always passes true, so a prime matches the system text only of answers that
        // allow skipping.
        if (skipAllowed)
            s.Append("\nIf the newest line asks me nothing and requests nothing, reply with exactly SKIP.");
        if (config.CodingMarker)
            s.Append($"\nIf answering means writing code, start the reply with {CodeMarker.Marker}, then the lead, then ---, then the code in a fenced block.");
        if (config.ReplyLanguage is { } reply)
            s.Append($"\nWrite the whole reply in {reply.EnglishName}.");
        if (config.TranslationTarget is { } target)
            s.Append($"\nAfter the reply, write a line with only {TranslationSplitter.Marker}, then the same reply translated into {target.EnglishName}, in the same shape.");
        // When NormalizedProfile yields null, no "About me" section is added at all.
        if (AnswerConfig.NormalizedProfile(config.Profile) is { } profile)
            s.Append("\n\nAbout me (use it where it fits, never invent beyond it):\n").Append(profile);
        if (!string.IsNullOrWhiteSpace(config.RoleProfile))
            s.Append("\n\nThe role:\n").Append(config.RoleProfile.Trim());
        return s.ToString();
    }

    /// <summary>
    /// A null effort leaves the "effort" key out of the body. Any translation target makes the
    /// purpose AnswerTranslated, which still counts as an answer purpose for the session id.
    /// </summary>
    private static AnswerRequest Request(AnswerConfig config, bool skipAllowed, string userText) =>
        new(SystemText(config, skipAllowed), userText, config.EffectiveAnswerMaxTokens,
            config.EffortSupported ? "low" : null, CacheSystem: true)
        {
            Purpose = config.TranslationTarget is null ? RelayPurpose.Answer : RelayPurpose.AnswerTranslated,
        };

    /// <summary>The request for one question, with what was said before it.</summary>
    public static AnswerRequest AnswerRequestFor(
        string question, SourceId source, string context, IReadOnlyList<string> topics, bool skipAllowed,
        AnswerConfig config, IReadOnlyList<string>? recentOpenings, string? saidSoFar,
        IReadOnlyList<string> recentQuestions, string? captureBlock, string? summary, bool maybeQuestion,
        bool codingRequest, bool codingContext, string contextLabel, string? conversationBlock,
        bool newTopic, IReadOnlyList<string>? earlierTopics)
    {
        // Context sections come first and the question last, so the question ends the user text
        // before the per-question instructions.
        var u = new StringBuilder();
        if (summary is { Length: > 0 }) u.Append("Summary of the call so far:\n").Append(summary).Append("\n\n");
        if (context.Length > 0) u.Append($"What was said ({contextLabel}):\n").Append(context).Append("\n\n");
        if (topics.Count > 0) u.Append("Topics so far: ").Append(string.Join(", ", topics)).Append("\n\n");
        if (recentQuestions.Count > 0)
            u.Append("Already answered: ").Append(string.Join(" | ", recentQuestions)).Append("\n\n");
        u.Append(source == SourceId.You ? "I asked: " : "They asked: ").Append(question);
        if (maybeQuestion) u.Append("\n(It may not be finished, or not a question.)");
        // A coding request takes precedence; the on-screen hint is added only when no code was
        // asked for.
        if (codingRequest) u.Append("\nThey want code: give the lead, ---, then the code in a fenced block.");
        else if (codingContext) u.Append("\nThis is about the code on screen.");
        if (newTopic)
        {
            u.Append("\nThis starts a new topic: answer it on its own.");
            // Earlier topics are listed only when this is a new topic; otherwise they are ignored.
            if (earlierTopics is { Count: > 0 }) u.Append(" Leave out ").Append(string.Join(", ", earlierTopics)).Append('.');
        }
        if (recentOpenings is { Count: > 0 })
            u.Append("\nDon't open the way these earlier answers did: ").Append(string.Join(" | ", recentOpenings));
        if (saidSoFar is { Length: > 0 })
            u.Append("\nI have already said aloud: \"").Append(saidSoFar).Append("\". Carry on from there without repeating it.");
        // The screen capture and conversation go into their own system blocks rather than the user
        // text, so SystemValue can cache them separately.
        return Request(config, skipAllowed, u.ToString()) with
        {
            CaptureSystem = captureBlock is null ? null : "On my screen:\n" + captureBlock,
            ConversationSystem = conversationBlock,
        };
    }

    /// <summary>Asks to carry on after the text already shown.</summary>
    public static AnswerRequest Continuing(AnswerRequest request, string shown, bool inLead) =>
        request with
        {
            UserText = request.UserText + "\n\nThis much of your reply is already on screen:\n" + shown +
                "\nContinue exactly where it stops, without repeating any of it" +
                (inLead ? "; it stopped inside the short answer, so finish that, then ---, then the details." : "."),
        };

    /// <summary>Keeps the lead already shown and asks for details under the grown question.</summary>
    public static AnswerRequest Extending(AnswerRequest request, string question, string lead, bool translated) =>
        request with
        {
            UserText = request.UserText + "\n\nThe question went on: " + question +
                "\nYour short answer is already on screen:\n" + lead +
                "\nWrite only the details that follow it, for the whole question; no short answer and no --- line." +
                (translated ? $" Then {TranslationSplitter.Marker} and the translation of the short answer and the details." : ""),
        };

    /// <summary>A one-token call that warms the relay's prompt cache with the session's system text.</summary>
    public static AnswerRequest PrimeRequest(AnswerConfig config) =>
        Request(config, true, "Reply with OK.") with { MaxTokens = 1, Purpose = RelayPurpose.Prime };

    /// <summary>The same warm-up with the captured screen block.</summary>
    public static AnswerRequest CapturePrimeRequest(AnswerConfig config, string block) =>
        PrimeRequest(config) with { CaptureSystem = "On my screen:\n" + block };

    /// <summary>Prepared answers close to the question, appended to the user text; empty when none.</summary>
    public static string PreparedGrounding(IReadOnlyList<PreparedAnswerBank.Match> matches)
    {
        // Returning "" lets a caller append the result unconditionally.
        if (matches.Count == 0) return "";
        var s = new StringBuilder("\n\nNotes I prepared that may fit:");
        foreach (var m in matches) s.Append("\n- ").Append(m.Qa.Question).Append(": ").Append(m.Point);
        return s.ToString();
    }
}
