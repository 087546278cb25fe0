namespace ValneLio.Core.Settings;

/// <summary>Test double: a settable flag, starting unlearned unless constructed otherwise.</summary>
public sealed class InMemoryOverlayStepHintStore : IOverlayStepHintStore
{
    public InMemoryOverlayStepHintStore(bool hasLearnedStepping = false) =>
        HasLearnedStepping = hasLearnedStepping;

    public bool HasLearnedStepping { get; private set; }

    /// <summary>
    /// Recording is one-way; nothing here sets the flag back to false.
    /// </summary>
    public void RecordLearnedStepping() => HasLearnedStepping = true;
}
