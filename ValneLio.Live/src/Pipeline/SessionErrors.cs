using ValneLio.Live.Model;
using ValneLio.Live.Transcript;

namespace ValneLio.Live.Pipeline;

/// <summary>
/// Typed errors for a live session, and how a pipeline’s own stable error code maps onto one.
///
/// Two consequences are contractual for the seventh surface:
/// <list type="bullet">
///   <item>Only the kinds whose <see cref="LiveSessionException.Code"/> the bridge itself emits are
///   producible here. Add a kind, and a start path for it, when the bridge grows one.</item>
///   <item>The codes with <b>no</b> kind are the model lifecycle’s, passed through unchanged so the
///   desktop can give them exactly the treatment the shell gives today: <c>model_changing</c>,
///   <c>model_download_cancelled</c>, <c>sha256_mismatch</c>, <c>source_failed</c>,
///   <c>source_unavailable</c>, <c>network_error</c>.</item>
/// </list>
/// </summary>
public static class SessionErrors
{
    /// Maps a pipeline’s own start-refusal code onto a kind. Shared by
    /// <see cref="ValneLioSession"/> and the bridge so both take a code’s meaning from one place.
    /// <see langword="null"/> means the code names no kind — it must still be reported, as itself.
    public static SessionErrorKind? StartRefusal(string code) => code switch
    {
        "unsupported_language" or "invalid_language" => SessionErrorKind.UnsupportedLanguage,
        "invalid_speech_contexts" => SessionErrorKind.InvalidSpeechContexts,
        _ => null,
    };
}

/// <summary>A session failure carrying its stable kind and code.</summary>
public sealed class LiveSessionException : Exception
{
    /// <summary>Without a code, the kind's snake_case name is the code ("load_failed").</summary>
    public LiveSessionException(SessionErrorKind kind, string? code = null) : base(kind.ToString())
        => (Kind, Code) = (kind, code ?? SessionCoordinator.Snake(kind.ToString()));

    /// <summary>
    /// React by Kind, but report by Code: a code StartRefusal maps to no kind, such as any of the
    /// model lifecycle's, carries its meaning only in Code.
    /// </summary>
    public SessionErrorKind Kind { get; }

    /// The stable code. For the model lifecycle this is one of
    /// <see cref="LiveModelException.Code"/>’s values, unchanged.
    public string Code { get; }
}
