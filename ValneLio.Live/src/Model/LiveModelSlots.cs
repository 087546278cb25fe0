using System.IO;
using System.Text.Json;
using ValneLio.Live.Config;

namespace ValneLio.Live.Model;

/// Selects the right manifest slot for live settings, and names its files.
public static class LiveModelSlots
{
    /// <summary>
    /// Every slot other than English gets the "asr-multilingual" base, so a new slot would share
    /// Multilingual's file names unless this test grows.
    /// </summary>
    public static string FileBaseName(this LiveModelSlot slot) =>
        slot == LiveModelSlot.English ? "asr" : "asr-multilingual";

    /// <summary>
    /// English gives asr.gguf and asr.verified.json; Multilingual gives asr-multilingual.gguf and
    /// its matching .verified.json.
    /// </summary>
    public static string ModelFileName(this LiveModelSlot slot) => FileBaseName(slot) + ".gguf";

    public static string VerifiedCacheFileName(this LiveModelSlot slot) => FileBaseName(slot) + ".verified.json";

    public static string WireName(this LiveModelSlot slot) =>
        slot == LiveModelSlot.English ? "english" : "multilingual";

    public static LiveModelSlot For(LiveSettings live) => For(live.SpeechLanguageEntry);

    public static LiveModelSlot For(LiveLanguage language) =>
        language.UsesEnglishModel ? LiveModelSlot.English : LiveModelSlot.Multilingual;

    public static IReadOnlyList<LiveModelSlot> All { get; } = [LiveModelSlot.English, LiveModelSlot.Multilingual];
}

/// <summary>An immutable, verifiable ASR model payload from the pinned manifest.</summary>
/// <param name="Id">Manifest slot identifier.</param>
/// <param name="Repository">Hugging Face repository.</param>
/// <param name="Revision">Pinned commit revision.</param>
/// <param name="Filename">File to download.</param>
/// <param name="Bytes">Expected total byte count.</param>
/// <param name="Sha256">Expected lowercase hex SHA-256 digest.</param>
public sealed record LiveModelManifest(string Id, string Repository, string Revision, string Filename, long Bytes, string Sha256)
{
    /// <summary>Gets the immutable Hugging Face resolve URL for this model artifact.</summary>
    public Uri DownloadUrl => new($"https://huggingface.co/{Repository}/resolve/{Revision}/{Filename}");

    /// <summary>Reads the pinned manifest bundled with the app, selecting one ASR slot.</summary>
    public static LiveModelManifest Bundled(LiveModelSlot slot = LiveModelSlot.English) => LiveModelManifests.Bundled()[slot];

    /// <summary>Expected bytes for a slot, or null when the bundled manifest cannot be read.</summary>
    public static long? BundledBytes(LiveModelSlot slot)
    {
        try
        {
            return Bundled(slot).Bytes;
        }
        catch (LiveModelException)
        {
            // Only LiveModelException becomes null; any other failure from reading the bundled
            // manifest still propagates.
            return null;
        }
    }

    /// <summary>Parses a manifest from a stream, throwing only a safe state-based error.</summary>
    public static LiveModelManifest Parse(Stream json)
    {
        try
        {
            // The document is disposed once From returns, which holds because From copies every
            // value out as strings and a long.
            using var document = JsonDocument.Parse(json);
            return From(document.RootElement);
        }
        catch (JsonException)
        {
            throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
        }
    }

    /// <summary>Parses a manifest from a decoded JSON document, throwing only a safe state-based error.</summary>
    internal static LiveModelManifest From(JsonElement root)
    {
        try
        {
            // A missing property throws KeyNotFoundException, a wrong value kind
            // InvalidOperationException, and a number outside long FormatException; all become
            // ManifestUnavailable.
            return new LiveModelManifest(
                root.GetProperty("id").GetString()!,
                root.GetProperty("repository").GetString()!,
                root.GetProperty("revision").GetString()!,
                root.GetProperty("filename").GetString()!,
                root.GetProperty("bytes").GetInt64(),
                root.GetProperty("sha256").GetString()!);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or NullReferenceException)
        {
            throw new LiveModelException(LiveModelErrorKind.ManifestUnavailable);
        }
    }
}
