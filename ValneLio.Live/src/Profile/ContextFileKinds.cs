namespace ValneLio.Live.Profile;

/// <summary>Mapping between <see cref="ContextFileKind"/> and its stored wire name. The wire names are part
/// of the stored context format and must stay stable across releases.</summary>
public static class ContextFileKinds
{
    /// <summary>Words that are characteristic of a job description, thesis proposal or project brief and
    /// rare in a personal one.</summary>
    private static readonly string[] RoleCues =
    [
        "job description", "responsibilities", "requirements", "qualifications",
        "we are looking for", "we're looking for", "you will", "you'll", "the ideal candidate",
        "what you'll do", "what you will do", "nice to have", "must have", "about the role",
        "about the team", "apply now", "benefits",
        "thesis topic", "thesis proposal", "research question", "the student will", "supervisor",
        "expected outcomes", "objectives of the thesis", "master thesis", "master's thesis", "bachelor thesis",
    ];

    /// <summary>
    /// Cues for a personal document. " cv " carries spaces so it matches only as a separate word,
    /// which the padding in Guess also allows at the very start or end.
    /// </summary>
    private static readonly string[] MeCues =
    [
        "experience", "education", "curriculum vitae", " cv ", "resume", "résumé", "skills",
        "projects", "achievements", "certifications", "i built", "i led", "i designed", "linkedin",
    ];

    /// <summary>The stored wire name.</summary>
    public static string WireName(this ContextFileKind kind) =>
        kind == ContextFileKind.Role ? "role" : "about_me";

    /// <summary>Parses a stored wire name, defaulting to <see cref="ContextFileKind.AboutMe"/> for anything
    /// unrecognised. Pure, so it is directly testable.</summary>
    public static ContextFileKind Parse(string wire) =>
        wire == "role" ? ContextFileKind.Role : ContextFileKind.AboutMe;

    /// <summary>The other kind. Used when re-filing a file.</summary>
    public static ContextFileKind Other(this ContextFileKind kind) =>
        kind == ContextFileKind.Role ? ContextFileKind.AboutMe : ContextFileKind.Role;

    /// <summary>Guesses whether a document is about the person or about a role they are preparing for, by
    /// counting cue phrases. Phrases are matched against the lower-cased first 20,000 characters of the
    /// document, with line feeds turned into spaces.
    ///
    /// Ties and below: <see cref="ContextFileKind.AboutMe"/>, because a wrong guess about the person is the
    /// expensive direction and the user can always switch.</summary>
    public static ContextFileKind Guess(string text)
    {
        var head = text.Length > 20_000 ? text[..20_000] : text;
        // Line feeds become spaces so a cue split over two lines still matches.
        var t = " " + head.ToLowerInvariant().Replace("\n", " ", StringComparison.Ordinal) + " ";
        var roleScore = Score(RoleCues);
        var meScore = Score(MeCues);
        // Role needs at least two role cues and more than the personal ones: 3 against 2 gives
        // Role, while 2 against 2 or 1 against 0 gives AboutMe.
        return roleScore >= 2 && roleScore > meScore ? ContextFileKind.Role : ContextFileKind.AboutMe;

        // Each cue counts once however often it appears.
        int Score(string[] cues) => cues.Count(c => t.Contains(c, StringComparison.Ordinal));
    }

    /// <summary>Reads the file and guesses its kind. An unreadable file reads as
    /// <see cref="ContextFileKind.AboutMe"/>, for the same reason a tie does.</summary>
    public static ContextFileKind GuessFile(string path)
    {
        // Only these exception types map to AboutMe; any other propagates to the caller.
        try { return Guess(ResumeTextExtractor.DocumentText(path)); }
        catch (ResumeLoadException)
        { return ContextFileKind.AboutMe; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        { return ContextFileKind.AboutMe; }
    }
}
