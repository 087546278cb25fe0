namespace ValneLio.Live.Session;

/// <summary>Whether Windows lets this app use the microphone.</summary>
public enum MicrophoneAccess
{
    Unknown,
    Allowed,
    Denied,
}

/// <summary>Why Live could not start or stopped.</summary>
public enum LiveError
{
    NotSignedIn,
    NotSetUp,
    MicDenied,
    CaptureDenied,
    AppAudioUnsupported,
    UnsupportedLanguage,
    DailyLimit,
    Maintenance,
    LiveUnavailable,
    Network,
    ModelFailed,
    WorkerFailed,
}

/// <summary>What a session was started as.</summary>
public enum LiveStartMode
{
    Interview,
    Meeting,
    MockInterview,
    TestLive,
}

/// <summary>Which prompt the meeting-call detector shows.</summary>
public enum LiveCallPromptKind
{
    Start,
    Concurrent,
    MicDenied,
    NeedsMicrophone,
}
