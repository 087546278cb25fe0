namespace ValneLio.Live.Model;

/// <summary>A model failure, classified by <see cref="Kind"/>.</summary>
public sealed partial class LiveModelException : Exception
{
    /// <summary>What went wrong.</summary>
    public LiveModelErrorKind Kind { get; }

    /// <summary>The bytes required, when known.</summary>
    public long? Required { get; }

    /// <summary>The bytes available, when known.</summary>
    public long? Available { get; }

    /// <summary>The status code, when known.</summary>
    public int? Status { get; }

    /// <summary>An additional code, when known.</summary>
    public string? Code { get; }
}
