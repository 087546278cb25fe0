namespace ValneLio.Live.Model;

/// <summary>The two speech models: English-only, and the multilingual one.</summary>
public enum LiveModelSlot
{
    English,
    Multilingual,
}

/// <summary>Why a model download or check failed.</summary>
public enum LiveModelErrorKind
{
    ManifestUnavailable,
    Network,
    UnexpectedStatus,
    SizeExceeded,
    SizeMismatch,
    IntegrityMismatch,
    InsufficientDiskSpace,
    FileSystem,
    Cancelled,
}
