namespace ValneLio.Live.Audio;

/// <summary>Which side of the call a stream carries: the user's microphone or everyone else
/// (the meeting apps' loopback). Wire names "you" and "others".</summary>
public enum SourceId
{
    You,
    Others,
}

/// <summary>What the default output device plays through.</summary>
public enum AudioOutputKind
{
    Unknown,
    Speakers,
    Headphones,
}

/// <summary>Where the microphone test step stands.</summary>
public enum MicrophoneTestPhase
{
    Idle,
    Starting,
    Listening,
    Measuring,
    Result,
    Denied,
    Failed,
}
