namespace ValneLio.Live.Transcript;

using ValneLio.Live.Audio;

/// <summary>
/// Stable identity for one utterance across partial updates (per-source uttId,
/// allocated by the single owning worker thread — so per-source is unique).
/// </summary>
public readonly record struct UtteranceKey(SourceId Source, int Id);
