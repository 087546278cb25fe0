using System;
using System.Linq;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Startup;

/// <summary>
/// Projects a ui-testing launch flag onto the update service, so the need for a
/// restart is demonstrable: nothing is downloaded or installed.
/// </summary>
public sealed class UiTestingUpdateService : IUpdateService
{
    public const string DefaultVersion = "5.1.0";

    private readonly UpdateState _state;
    private bool _automaticChecks = true;

    private UiTestingUpdateService(UpdateState state, string? version,
        DateTimeOffset lastChecked)
    {
        _state = state;
        AvailableVersion = version;
        LastChecked = lastChecked;
    }

    /// <summary>
    /// A service projecting <c>--update</c>, or <c>null</c> when the launch does
    /// not project one.
    /// </summary>
    /// <param name="ui">The parsed launch projections; <c>null</c> fails closed.</param>
    /// <param name="now">The notional "now" the last check is reported against.</param>
    public static UiTestingUpdateService? For(UiTestingOptions? ui, DateTimeOffset now)
    {
        // No "update=" switch, or a null options object, means no fake service at all.
        if (ui is null || Value(ui, "update") is not { } flag) return null;
        var state = flag switch
        {
            "available" => UpdateState.Available,
            "downloaded" => UpdateState.ReadyToInstall,
            "failed" => UpdateState.Failed,
            _ => (UpdateState?)null,
        };
        // An unknown state name also gives null rather than a guessed state.
        if (state is not { } chosen) return null;
        // Failed carries no version. An empty "update-version=" falls back to DefaultVersion.
        var version = chosen == UpdateState.Failed
            ? null
            : Value(ui, "update-version") is { Length: > 0 } named ? named : DefaultVersion;
        // Reported as checked two minutes before the given now.
        return new UiTestingUpdateService(chosen, version, now.AddMinutes(-2));
    }

    public UpdateState State => _state;
    public string? AvailableVersion { get; }
    public DateTimeOffset? LastChecked { get; }

    public bool AutomaticChecks
    {
        get => _automaticChecks;
        set
        {
            // StateChanged fires only on a real change.
            if (_automaticChecks == value) return;
            _automaticChecks = value;
            StateChanged?.Invoke();
        }
    }

    /// <summary>How often the harness asked to install.</summary>
    public int InstallCount { get; private set; }

    /// <summary>How often the harness asked for a manual check.</summary>
    public int CheckNowCount { get; private set; }

    public event Action? StateChanged;

    /// <summary>
    /// Only counted: State, the version and LastChecked never change, and no StateChanged is
    /// raised.
    /// </summary>
    public void CheckNow() => CheckNowCount++;

    public void Install() => InstallCount++;

    public bool InterruptionActive { get; private set; }

    public void SetInterruptionActive(bool active)
    {
        // Nothing to defer: the fixture never downloads or installs.
        InterruptionActive = active;
    }

    /// <summary>
    /// Same parsing as the settings: the first "key=" flag wins, matched case-sensitively.
    /// </summary>
    private static string? Value(UiTestingOptions ui, string key)
    {
        var prefix = key + "=";
        var flag = ui.Flags.FirstOrDefault(
            value => value.StartsWith(prefix, StringComparison.Ordinal));
        return flag?[prefix.Length..];
    }
}
