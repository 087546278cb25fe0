namespace ValneLio.Live.Profile;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ValneLio.Live.Answer;

/// <summary>
/// One slot on disk, keyed by content not by time: the sha already covers every byte
/// that feeds extraction, so it is the whole invalidation story.
/// </summary>
public static class AutoNotesCache
{
    /// <summary>
    /// Bumping this renames every slot. Older files then miss in Read and are swept by the next
    /// Write. Example: sha "abc" maps to "notes-abc-notes-v6.json".
    /// </summary>
    private const string PromptVersion = "notes-v6";

    /// <summary>
    /// Version lives in the filename so a stale generation never reads as current.
    /// <see cref="Read"/> rejects a stale file by this token and also by the body's
    /// own <c>prompt_version</c> (a hand-copied file never touches the name), and
    /// <see cref="Write"/>'s sweep reclaims the rest.
    /// </summary>
    public static string FileName(string sha256,
        string version = PromptVersion)
        => $"notes-{sha256}-{version}.json";

    /// <summary>
    /// Null means "queue the extraction" — a missing file, a mismatch, and every
    /// failure all take that one path. A corrupt slot is a cache miss.
    /// </summary>
    public static AutoNotes? Read(string directory, string sha256)
    {
        var fileName = FileName(sha256, PromptVersion);
        try
        {
            var path = Path.Combine(directory, fileName);
            if (!File.Exists(path)) return null;

            using var doc = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;

            // Both helpers return null for an absent key or the wrong kind. Int is also null for a
            // fraction or a value outside Int32, so a bad count reads as unknown rather than
            // rejecting the slot.
            string? String(string k) => root.TryGetProperty(k, out var v)
                && v.ValueKind == JsonValueKind.String
                    ? v.GetString()
                    : null;
            int? Int(string k) => root.TryGetProperty(k, out var v)
                && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var n) ? n : null;

            // Three gates, not two: a valid file for a different resume, or for an
            // older prompt, is none of ours — parse fine, extract later.
            if (String("resume_sha256") != sha256) return null;
            if (String("prompt_version") != PromptVersion) return null;
            var notes = String("notes");
            // Notes must have 1 to 2000 characters. Empty or oversized text counts as a miss, so
            // extraction reruns.
            if (notes is not { Length: > 0 and <= 2000 }) return null;

            // A missing or unparseable time falls back to the Unix epoch instead of rejecting the
            // slot. A time without an offset is read as UTC.
            var generatedAt = DateTimeOffset.TryParse(String("generated_at"),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var at)
                ? at
                : DateTimeOffset.UnixEpoch;

            // Only a JSON true counts. An absent key or the string "true" reads as not truncated.
            var truncated = root.TryGetProperty("truncated", out var t)
                && t.ValueKind == JsonValueKind.True;

            return new AutoNotes(notes, generatedAt, Cached: true,
                Int("input_tokens"), Int("output_tokens"), fileName, truncated,
                AnswerModes.Parse(String("suggested_mode")));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                  or JsonException)
        {
            // Only IO, access and JSON errors become a miss. Any other exception propagates.
            return null;
        }
    }

    /// <summary>
    /// Atomic, and sweeps stale versions after landing — this is the one place per
    /// sha that writes, so shared ownership of the directory never came up.
    /// <paramref name="truncated"/> records that extraction hit its output cap
    /// mid-resume: the sha stays current, so without the sentinel every launch
    /// against the saved resume would rerun a deterministic truncation.
    /// </summary>
    public static string Write(string directory, string sha256, string notes,
        TokenUsage usage, bool truncated = false, AnswerMode? suggestedMode = null,
        DateTimeOffset? at = null)
    {
        Directory.CreateDirectory(directory);
        // The time is stored as UTC at whole seconds, e.g. 14:05:09.7+02:00 becomes 12:05:09Z.
        var json = new JsonObject
        {
            ["generated_at"] = (at ?? DateTimeOffset.UtcNow).ToUniversalTime()
                .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'",
                    CultureInfo.InvariantCulture),
            ["input_tokens"] = usage.InputTokens,
            ["notes"] = notes,
            ["output_tokens"] = usage.OutputTokens,
            ["prompt_version"] = PromptVersion,
            ["resume_sha256"] = sha256,
            ["truncated"] = truncated,
        };
        // Only when it names a mode: an absent key reads back as not stated.
        if (suggestedMode is { } mode)
            json["suggested_mode"] = AnswerModes.WireName(mode);
        var fileName = FileName(sha256, PromptVersion);
        var target = Path.Combine(directory, fileName);
        // The write goes to a sibling file and is then moved over the target. Readers see the old
        // complete slot or the new one, never a half-written file.
        var tmp = target + ".tmp";
        try
        {
            File.WriteAllText(tmp, json.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
            }));
            File.Move(tmp, target, overwrite: true);
        }
        catch
        {
            // The previous target is left untouched and the error still reaches the caller.
            TryDelete(tmp);
            throw;
        }

        // The sweep runs only after the move succeeds, so a failed write never removes the last
        // good slot. It deletes every other notes file, including other shas', leaving one slot.
        foreach (var stale in Directory.EnumerateFiles(directory, "notes-*.json"))
            if (!string.Equals(Path.GetFileName(stale), fileName,
                    StringComparison.Ordinal))
                TryDelete(stale);
        return fileName;
    }

    /// <summary>The resume-replace path: the slot is about to describe the wrong bytes.</summary>
    public static void Clear(string directory)
    {
        try
        {
            // A missing directory is a no-op, and IO or access failures are swallowed, so clearing
            // never throws for them.
            if (!Directory.Exists(directory)) return;
            foreach (var stale in Directory.EnumerateFiles(directory, "notes-*.json"))
                TryDelete(stale);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // A file that can't be deleted stays behind. Read's gates still reject it, and a later
            // sweep retries it.
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <remarks>
    /// Every key a notes slot may carry.
    /// </remarks>
    public static readonly IReadOnlySet<string> AllowedKeys =
        new HashSet<string>
        {
            "notes", "resume_sha256", "prompt_version",
            "generated_at", "input_tokens", "output_tokens", "truncated",
            // Optional: absent in slots written without a suggested mode.
            "suggested_mode",
        };
}
