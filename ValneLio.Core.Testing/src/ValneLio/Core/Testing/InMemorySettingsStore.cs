/*
 * Holds AppSettings in memory for tests, normalizing them when constructed, loaded, saved and
 * reset, so callers always get normalized values; a null initial value starts from the defaults.
 */
using ValneLio.Core.Models;
using ValneLio.Core.Settings;

namespace ValneLio.Core.Testing;

public sealed class InMemorySettingsStore : ISettingsStore
{
    private AppSettings _current;

    public InMemorySettingsStore(AppSettings? initial = null)
    {
        _current = (initial ?? AppSettings.Defaults).Normalized();
    }

    /// <summary>When set, <see cref="Save"/> throws it — to exercise revert-on-failure paths.</summary>
    public Exception? SaveError { get; set; }

    public AppSettings Load() => _current.Normalized();

    public void Save(AppSettings settings)
    {
        // Throwing before assignment leaves the previous settings in place, so a failed save
        // changes nothing.
        if (SaveError is { } e) throw e;
        _current = settings.Normalized();
    }

    public void Reset() => _current = AppSettings.Defaults.Normalized();
}
