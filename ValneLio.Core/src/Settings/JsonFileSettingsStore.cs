using System.Text.Json;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Settings;

/// <summary>ISettingsStore over one JSON text file: Load returns Defaults when the file
/// does not exist, and a corrupt file is logged and read as Defaults; a transiently
/// unavailable file retries briefly and then either keeps the last value this instance read
/// or throws SettingsReadException, so a corrupt file and an unavailable disk stay
/// distinguishable. Save writes atomically; a value that cannot be written throws and the
/// previous file is untouched.</summary>
public sealed class JsonFileSettingsStore : ISettingsStore
{
    public JsonFileSettingsStore(string filePath, ILogSink? log = null)
    {
        _filePath = filePath; _log = log;
        // Sleep is settable through init so a test can replace the real wait between read retries.
        Sleep = Thread.Sleep;
    }

    internal Action<TimeSpan> Sleep { get; init; }

    public AppSettings Load()
    {
        string? json;
        try { json = DataFile.ReadWithRetry(_filePath, Sleep); }
        catch (Exception e) when (DataFile.IsReadFailure(e))
        {
            _log?.Log(LogCategory.Settings, LogLevel.Error,
                "Settings file could not be read; errorType=" + e.GetType().Name
                + " keptLastValue=" + (_last is null ? "false" : "true"));
            // The last value loaded or saved is returned when there is one. Only a read failure
            // with no earlier value throws.
            return _last ?? throw new SettingsReadException(e);
        }
        AppSettings loaded;
        try
        {
            // Both a missing file and a parsed one pass through Normalized, so Load never returns
            // an unnormalized value.
            loaded = json is null ? AppSettings.Defaults.Normalized() : SettingsJson.Deserialize(json).Normalized();
        }
        catch (JsonException)
        {
            _log?.Log(LogCategory.Settings, LogLevel.Error, "Settings file is corrupt; using defaults");
            loaded = AppSettings.Defaults.Normalized();
        }
        // _last changes only after a decode or the defaults fallback, never after a read failure.
        _last = loaded;
        return loaded;
    }

    public void Save(AppSettings settings)
    {
        AppSettings normalized = settings.Normalized();
        // Serialize runs before anything touches the disk, so a value that fails to serialize
        // leaves the file as it was.
        DataFile.WriteAtomically(_filePath, SettingsJson.Serialize(normalized));
        // _last is updated only once the write has succeeded.
        _last = normalized;
    }

    /// <summary>Deletes the file so the next Load returns defaults; a file that cannot be
    /// deleted throws.</summary>
    public void Reset()
    {
        if (File.Exists(_filePath)) File.Delete(_filePath);
        // With _last cleared, a read failure after Reset throws instead of returning the value
        // from before the reset.
        _last = null;
    }

    private readonly string _filePath;
    private readonly ILogSink? _log;
    private AppSettings? _last;
}
