using System.Text.Json;
using System.Text.Json.Nodes;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Updates;

/// <summary>
/// The app's own update preferences: whether automatic checks are on and when the last check ran.
/// </summary>
public sealed record UpdatePreferences(
    bool AutomaticChecks,
    DateTimeOffset? LastChecked)
{
    /// <summary>
    /// On, with no check yet.
    /// </summary>
    public static UpdatePreferences Default { get; } = new(true, null);
}

/// <summary>
/// The store for <see cref="UpdatePreferences"/>.
/// </summary>
/// <remarks>
/// An unreadable or corrupt file, an unknown shape and a missing <c>automaticChecks</c> value all
/// behave as the default (checks on), so nothing opts out by accident.
/// </remarks>
public sealed class UpdatePreferencesStore
{
    private readonly ILogSink _log;

    public const string FileName = "updates.json";

    public UpdatePreferencesStore(string path, ILogSink log)
    {
        _log = log;
        FilePath = path ?? throw new ArgumentNullException(nameof(path));
    }

    /// <summary>
    /// The file this store reads and writes.
    /// </summary>
    public string FilePath { get; }

    public UpdatePreferences Load()
    {
        string text;
        try
        {
            // A missing file is the normal first-run case, so no log line is written.
            if (!File.Exists(FilePath))
            {
                return UpdatePreferences.Default;
            }

            text = File.ReadAllText(FilePath);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Log(
                LogCategory.Settings,
                LogLevel.Warning,
                $"Update preferences unreadable; using defaults; errorType={e.GetType().Name}");
            return UpdatePreferences.Default;
        }

        try
        {
            // Valid JSON that is not an object, including a literal null, is routed into the same
            // corrupt-file fallback.
            if (JsonNode.Parse(text) is not JsonObject node)
            {
                throw new JsonException("not an object");
            }

            // Only a JSON boolean is honoured. A missing value, null or the string "false" all
            // leave checks on.
            var automaticChecks = node["automaticChecks"] is JsonValue ac && ac.TryGetValue<bool>(out var b)
                ? b
                : true;
            DateTimeOffset? lastChecked = null;
            // An unusable lastChecked becomes null without discarding the automaticChecks value
            // read above.
            if (node["lastChecked"] is JsonValue lc &&
                lc.TryGetValue<string>(out var stamp) &&
                DateTimeOffset.TryParse(
                    stamp,
                    null,
                    global::System.Globalization.DateTimeStyles.RoundtripKind,
                    out var parsed))
            {
                lastChecked = parsed;
            }

            return new UpdatePreferences(automaticChecks, lastChecked);
        }
        catch (JsonException)
        {
            _log.Log(LogCategory.Settings, LogLevel.Information, "Update preferences corrupt; using defaults");
            return UpdatePreferences.Default;
        }
    }

    /// <returns>Whether the preference was durably written.</returns>
    public bool Save(UpdatePreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath))!;
        // The temp file sits in the target's own directory, so the move is a rename on one volume.
        // A fresh name per call keeps concurrent saves apart.
        var temp = Path.Combine(directory, $"{FileName}.{Guid.NewGuid():N}.tmp");
        var node = new JsonObject
        {
            ["automaticChecks"] = preferences.AutomaticChecks,
            ["lastChecked"] = preferences.LastChecked
                ?.ToUniversalTime()
                .ToString("O"),
        };

        try
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(
                temp,
                node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            // If writing the temp file fails, the previous updates.json is left untouched.
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log.Log(
                LogCategory.Settings,
                LogLevel.Warning,
                $"Update preferences not saved; errorType={e.GetType().Name}");
            return false;
        }
        finally
        {
            try
            {
                // After a successful move the temp file no longer exists, so only a failed save
                // has anything to delete here.
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch (Exception e) when (
                e is IOException or UnauthorizedAccessException)
            {
                // A leftover temp file is harmless; the next Save writes a new one.
            }
        }
    }
}
