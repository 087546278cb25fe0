namespace ValneLio.Live.Profile;

/// <summary>What a context file tells about: the user, or the role. Wire "about_me" / "role".</summary>
public enum ContextFileKind
{
    AboutMe,
    Role,
}

/// <summary>Why a file was not attached.</summary>
public enum LiveProfileAttachErrorKind
{
    TooMany,
    TooLarge,
    Unsupported,
    Duplicate,
    Unreadable,
}

/// <summary>What the notes button does.</summary>
public enum LiveProfileNotesAction
{
    None,
    Generate,
    Clear,
    Detach,
    ConfirmReplace,
}

/// <summary>How the profile notes were made. Wire "ai" / "keywords".</summary>
public enum LiveProfileNotesKind
{
    Ai,
    Keywords,
}

/// <summary>What the answer profile was built from.</summary>
public enum ResumeProfileSource
{
    None,
    Manual,
    Resume,
    ManualResume,
    ResumeNotes,
    ManualResumeNotes,
}
