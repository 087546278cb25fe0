namespace ValneLio.Live.Worker;

/// <summary>Why the session gate refused audio or an acknowledgement.</summary>
public enum WorkerGateFailureKind
{
    DiscontinuousAudio,
    Overflow,
    InvalidAcknowledgement,
}

/// <summary>Why a worker line could not be read.</summary>
public enum WorkerProtocolError
{
    LineTooLong,
    InvalidJson,
    NotAnObject,
    MissingType,
    UnknownType,
    InvalidField,
}
