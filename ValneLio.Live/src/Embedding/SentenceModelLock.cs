/*
 * Reads the lockfile describing the sentence model and its vocabulary from a resource embedded in
 * this assembly, and turns it into one LiveModelManifest per file. Parse checks that the revision
 * is 40 hex characters and each sha256 is 64. It reports malformed or missing fields as a
 * LiveModelException with ManifestUnavailable.
 */
using System.Text.Json;

using ValneLio.Live.Model;

namespace ValneLio.Live.Embedding;

/// <summary>
/// Lockfile surface for the shipped sentence-model artefacts (spec §11.1).
/// </summary>
public sealed record SentenceModelLock(
    string Id,
    LiveModelManifest Model,
    LiveModelManifest Vocab
)
{
    public const string ResourceName = "ValneLio.Live.Embedding.SentenceModel.lock.json";

    /// <summary>The packaged lockfile, parsed strictly.</summary>
    public static SentenceModelLock Bundled()
    {
        // A missing resource throws instead of returning null.
        var stream = typeof(SentenceModelLock).Assembly
            .GetManifestResourceStream(ResourceName)
            ?? throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
        using (stream)
        {
            return Parse(stream);
        }
    }

    public static SentenceModelLock Parse(Stream json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var id = root.GetProperty("id").GetString()!;
            var repository = root.GetProperty("repository").GetString()!;
            var revision = root.GetProperty("revision").GetString()!;
            // Uri.IsHexDigit accepts both upper and lower case, so either spelling of the revision
            // or hash passes.
            if (revision.Length != 40 || !revision.All(Uri.IsHexDigit))
            {
                throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
            }

            // Reads the "model" or "vocab" object; each manifest shares the top-level repository
            // and revision and gets an id such as "{id}-model".
            LiveModelManifest File(string name)
            {
                var e = root.GetProperty(name);
                var sha = e.GetProperty("sha256").GetString()!;
                if (sha.Length != 64 || !sha.All(Uri.IsHexDigit))
                {
                    throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
                }

                return new LiveModelManifest(
                    $"{id}-{name}",
                    repository,
                    revision,
                    e.GetProperty("filename").GetString()!,
                    e.GetProperty("bytes").GetInt64(),
                    sha
                );
            }

            return new SentenceModelLock(id, File("model"), File("vocab"));
        }
        catch (Exception ex) when (
            ex is JsonException
                or KeyNotFoundException
                or InvalidOperationException
                or FormatException
                or NullReferenceException
        )
        {
            // The filter maps a missing property (KeyNotFoundException), a wrong JSON kind
            // (InvalidOperationException), an unreadable "bytes" (FormatException) and a JSON null
            // string that is then measured (NullReferenceException) to this one error. The
            // LiveModelException thrown above is not in the filter and passes through unchanged.
            throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
        }
    }
}
