using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>A trigger source the test fires by hand: <see cref="Fire"/>/<see cref="StartDwell"/>
/// simulate the hotkey and a sustained selection, and <see cref="ConfigureThrows"/>/
/// <see cref="ConfigureThrowsWhen"/> inject the registration failures the pump must survive.</summary>
public sealed class FakeTriggerSource : ITriggerSource
{
    public List<TriggerConfiguration> Configurations { get; } = [];
    public TriggerConfiguration? LastConfiguration { get; private set; }
    public Exception? ConfigureThrows { get; set; }

    /// <summary>Optional injector that sees the configuration being applied. A non-null returned
    /// exception is thrown before the configuration is recorded, so a test can fail exactly one
    /// chosen configuration.</summary>
    public Func<TriggerConfiguration, Exception?>? ConfigureThrowsWhen { get; set; }
    public int StopCount { get; private set; }

    public event Action<MonitorId>? Triggered;
    public event Action? DwellStarted;

    public void Configure(TriggerConfiguration config)
    {
        // ConfigureThrows fails every configuration and is checked first, so the injector is not
        // consulted.
        if (ConfigureThrows is { } error) throw error;
        if (ConfigureThrowsWhen?.Invoke(config) is { } injected) throw injected;
        // Failed configurations are never recorded, so LastConfiguration and Configurations show
        // only applied ones.
        LastConfiguration = config;
        Configurations.Add(config);
    }

    /// <summary>
    /// Only counts; Fire and StartDwell still raise events after Stop.
    /// </summary>
    public void Stop() => StopCount++;

    /// <summary>Simulates the hotkey being pressed for a monitor.</summary>
    public void Fire(MonitorId monitor) => Triggered?.Invoke(monitor);

    /// <summary>Simulates a sustained selection gesture.</summary>
    public void StartDwell() => DwellStarted?.Invoke();
}
