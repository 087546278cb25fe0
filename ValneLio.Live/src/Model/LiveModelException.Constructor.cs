namespace ValneLio.Live.Model;

public sealed partial class LiveModelException
{
    /// <summary>
    /// The message holds only the kind's name. The reason argument is stored as Code.
    /// </summary>
    public LiveModelException(LiveModelErrorKind kind, long? required = null, long? available = null,
        int? status = null, string? reason = null) : base(kind.ToString())
        => (Kind, Required, Available, Status, Code) = (kind, required, available, status, reason);
}
