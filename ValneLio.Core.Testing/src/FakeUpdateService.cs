using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>Updates, faked: state controlled by the test, calls counted, and every change of the
/// interruption flag recorded.</summary>
public sealed class FakeUpdateService : IUpdateService
{
    public UpdateState State { get; private set; }
    public string? AvailableVersion { get; private set; }
    public DateTimeOffset? LastChecked { get; set; }
    public bool InterruptionActive { get; private set; }

    /// <summary>Whether the background check is wanted; tests flip it to watch the controller
    /// begin and cease checking when the preference changes.</summary>
    public bool AutomaticChecks { get; set; } = true;
    public List<bool> InterruptionHistory { get; } = [];
    public int CheckNowCount { get; private set; }
    public int InstallCount { get; private set; }

    public event Action? StateChanged;

    public void CheckNow() => CheckNowCount++;

    public void Install() => InstallCount++;

    public void SetInterruptionActive(bool active)
    {
        InterruptionActive = active;
        // Appended even when the value is unchanged, so [true, true] shows a repeated set.
        InterruptionHistory.Add(active);
    }

    public void SetState(UpdateState state, string? availableVersion = null)
    {
        State = state;
        // Omitting the version clears it to null.
        AvailableVersion = availableVersion;
        // Raised after both fields are set, so handlers read the new pair.
        StateChanged?.Invoke();
    }
}
