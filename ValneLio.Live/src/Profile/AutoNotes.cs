using System.Text.Json;
using ValneLio.Live.Answer;

namespace ValneLio.Live.Profile;

/// <summary>Compressed coaching notes produced by an AI scan of the answer instructions and
/// reference documents.</summary>
/// <param name="Text">The notes as injected into a session's context.</param>
/// <param name="Truncated">Whether the notes were cut short.</param>
public sealed record AutoNotes(
    string Text, DateTimeOffset GeneratedAt, bool Cached,
    int? InputTokens, int? OutputTokens, string CacheFileName, bool Truncated = false,
    AnswerMode? SuggestedMode = null)
{
    /// <summary>The individual parts of <see cref="Text"/> for the Notes popover's per-part ×.</summary>
    public IReadOnlyList<string> Parts => Text.Split("; ", StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// Replaces the generated record ToString, which would print Text and every other member. Only
    /// the length and two flags appear.
    /// </summary>
    public override string ToString() => $"AutoNotes {{ Chars = {Text.Length}, Cached = {Cached}, Truncated = {Truncated} }}";
}

/// <summary>A failed Auto-Notes scan; the message names the failure.</summary>
public sealed class NotesGenerationException(string message) : Exception(message);
