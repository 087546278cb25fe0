using System.Text.Json;

namespace ValneLio.Live.Model;

/// <summary>The two pinned manifests, parsed from the one committed resource.</summary>
/// <remarks><see cref="Parse"/> checks the shape: a missing entry is a changed
/// resource, so a partly-shaped file is rejected rather than trusted.</remarks>
public sealed record LiveModelManifests(LiveModelManifest English, LiveModelManifest Multilingual)
{
    /// <summary>The name of the committed manifest resource.</summary>
    public const string ResourceName = "ValneLio.Live.Model.LiveModelManifest.json";

    /// <summary>The manifest of one slot.</summary>
    public LiveModelManifest this[LiveModelSlot slot] =>
        slot == LiveModelSlot.English ? English : Multilingual;

    /// <summary>Parses the committed resource bundled with the assembly.</summary>
    /// <exception cref="LiveModelException">The resource is missing or malformed -
    /// surfaced as <see cref="LiveModelErrorKind.ManifestUnavailable"/>.</exception>
    public static LiveModelManifests Bundled()
    {
        // A missing resource yields null, reported as the same kind as a malformed one.
        using var stream =
            typeof(LiveModelManifests).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
        return Parse(stream);
    }

    /// <summary>Parses a manifests document - both entries are mandatory.</summary>
    /// <exception cref="LiveModelException">The document is not valid JSON or
    /// omits an entry - a changed resource.</exception>
    public static LiveModelManifests Parse(Stream json)
    {
        try
        {
            // Entries are handed to From inside this scope; a disposed document's elements cannot
            // be read.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // TryGetProperty throws on a non-object root, so arrays and scalars are rejected
            // first.
            if (root.ValueKind != JsonValueKind.Object)
                throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
            return new LiveModelManifests(
                LiveModelManifest.From(Entry(root, "english")),
                LiveModelManifest.From(Entry(root, "multilingual")));
        }
        catch (JsonException)
        {
            // Only JSON syntax errors are mapped here; LiveModelExceptions thrown above pass
            // through.
            throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
        }
    }

    private static JsonElement Entry(JsonElement root, string name)
    {
        // An entry present but not an object, such as null, counts as missing.
        if (!root.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.Object)
            throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
        return element;
    }
}
