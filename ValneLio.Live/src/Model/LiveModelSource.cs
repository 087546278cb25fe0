namespace ValneLio.Live.Model;

/// <summary>
/// What Settings binds to for one slot: the pinned manifest and the slot's store.
/// </summary>
/// <remarks>
/// <see cref="EnsureModelAsync"/> is the only member that can start a download.
/// <see cref="InstalledModelPath"/> names only an already-verified local model.
/// </remarks>
public interface ILiveModelSource
{
    /// <summary>The slot this store serves.</summary>
    LiveModelSlot Slot => LiveModelSlot.English;
    /// <summary>The pinned manifest of the slot.</summary>
    LiveModelManifest Manifest { get; }
    /// <summary>The current state.</summary>
    LiveModelStatus Status { get; }
    /// <summary>Fires when the state changes.</summary>
    event Action<LiveModelStatus>? StatusChanged;
    /// <summary>The ONLY endpoint that may transfer model bytes; yields the path of
    /// the slot's model once it is present and verified.</summary>
    Task<string> EnsureModelAsync();
    /// <summary>Cancels an in-flight transfer.</summary>
    void Cancel();
    /// <summary>The installed bundle path once the pinned model verified - the only
    /// value the recognizer consumes.</summary>
    string? InstalledModelPath { get; }
}

/// <summary>A slot store that never downloads - every operation fails as rejected.</summary>
public sealed class UnavailableLiveModelSource(LiveModelSlot slot) : ILiveModelSource
{
    /// <summary>The slot this store serves.</summary>
    public LiveModelSlot Slot { get; } = slot;

    /// <summary>An empty description - no transfer ever starts.</summary>
    public LiveModelManifest Manifest { get; } = new("", "", "", "", 0, "");

    /// <summary>Always failed - rejected.</summary>
    public LiveModelStatus Status =>
        new LiveModelStatus.Failed(LiveModelErrorKind.ManifestUnavailable);

    /// <summary>Never fires - the source has no states to report.</summary>
    public event Action<LiveModelStatus>? StatusChanged { add { } remove { } }

    /// <summary>Always <c>null</c> - nothing can be installed.</summary>
    public string? InstalledModelPath => null;

    /// <summary>Rejects - the store never transfers anything.</summary>
    public Task<string> EnsureModelAsync() =>
        Task.FromException<string>(
            new LiveModelException(LiveModelErrorKind.ManifestUnavailable));

    /// <summary>No-op - nothing is in flight.</summary>
    public void Cancel() { }
}
