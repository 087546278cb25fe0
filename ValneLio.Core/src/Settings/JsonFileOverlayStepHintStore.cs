using System.Text.Json;
using System.Text.Json.Nodes;

namespace ValneLio.Core.Settings;

/// <summary>
/// The production store — one one-field file of its own, in the shared data directory
/// (the hint is not platform-specific); never the credential-bearing settings file.
/// </summary>
public sealed class JsonFileOverlayStepHintStore : IOverlayStepHintStore
{
    public const string LearnedKey = "stepHintLearned";
    private readonly string filePath;

    public JsonFileOverlayStepHintStore(string filePath)
    {
        this.filePath = filePath;
        // The default blocks the calling thread; tests can init a no-op Sleep so retries do not
        // really wait.
        Sleep = Thread.Sleep;
    }

    /// <summary>Overridable delay used by transient-read retry; production uses the OS clock.</summary>
    internal Action<TimeSpan> Sleep { get; init; }

    public bool HasLearnedStepping
    {
        get
        {
            try
            {
                var text = DataFile.ReadWithRetry(filePath, Sleep);
                // A null read means not learned, as do malformed JSON and read failures caught
                // below.
                var node = text is null ? null : JsonNode.Parse(text);
                // Only a JSON boolean true counts; a string "true", a number, a missing key or a
                // non-object root all read as false.
                return node is JsonObject obj &&
                    obj[LearnedKey] is JsonValue value &&
                    value.TryGetValue<bool>(out var learned) && learned;
            }
            catch (Exception ex) when (ex is JsonException || DataFile.IsReadFailure(ex))
            {
                return false;
            }
        }
    }

    public void RecordLearnedStepping()
    {
        try
        {
            // The file is rewritten with this single key, so any other keys it held are not kept.
            var json = new JsonObject { [LearnedKey] = true };
            DataFile.WriteAtomically(filePath, json.ToJsonString());
        }
        catch (Exception ex) when (DataFile.IsReadFailure(ex))
        {
            // In-memory hide still happens for this launch; the hint may reappear next time.
        }
    }
}
