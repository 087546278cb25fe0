namespace ValneLio.Live.Pipeline;

/// <summary>Where a session stands. The lower-cased names are the wire strings.</summary>
public enum SessionState
{
    Idle,
    Loading,
    Running,
    Flushing,
    Finished,
    Cancelled,
    Interrupted,
    Invalid,
}

/// <summary>Why a session could not load or start.</summary>
public enum SessionErrorKind
{
    Busy,
    WorkerLaunch,
    LoadFailed,
    LoadTimeout,
    NotLoaded,
    UnsupportedLanguage,
    InvalidSpeechContexts,
}
