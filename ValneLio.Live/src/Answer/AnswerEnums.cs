namespace ValneLio.Live.Answer;

/// <summary>What an answer card holds.</summary>
public enum AnswerCardKind
{
    Live,
    Answer,
    Coding,
}

/// <summary>Why an answer could not be shown.</summary>
public enum AnswerFailure
{
    Timeout,
    Connection,
    InvalidResponse,
    RateLimited,
    LimitReached,
    AuthenticationRequired,
    Unavailable,
}

/// <summary>The answer style.</summary>
public enum AnswerMode
{
    Technical,
    Business,
    QA,
    ExpressOnly,
}

/// <summary>The spoken question about a captured problem that has a ready answer.</summary>
public enum CaptureQuestionKind
{
    Walkthrough,
    Complexity,
}

/// <summary>The captured problem's kind.</summary>
public enum CaptureKind
{
    Coding,
    MultipleChoice,
}

/// <summary>Where one phase of an answer stands.</summary>
public enum PhaseStatus
{
    Pending,
    Running,
    Streaming,
    Done,
    Skipped,
    Cancelled,
    Failed,
}

/// <summary>How a new question relates to the card on show.</summary>
public enum QuestionRelation
{
    New,
    Extension,
    Refire,
    Replay,
}

/// <summary>What a relay call is for. Wire names in <see cref="RelayRequestBody"/>.</summary>
public enum RelayPurpose
{
    Answer,
    Prime,
    Notes,
    Explain,
    Summary,
    AnswerTranslated,
    ExplainTranslated,
    Prepare,
    PracticeGround,
    PracticeEvaluate,
    PracticeReport,
}

/// <summary>Why an answer stream failed.</summary>
public enum StreamErrorKind
{
    Transport,
    Http,
    ApiError,
    Timeout,
    Stalled,
    Throttled,
    Retryable,
    Terminal,
    Unavailable,
}

/// <summary>What of the conversation an answer is given.</summary>
public enum ConversationContextMode
{
    Disabled,
    Recent,
    Summary,
}
