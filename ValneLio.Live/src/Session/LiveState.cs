
namespace ValneLio.Live.Session;

/// <summary>
/// The button's truth (V2 spec A2.1).
/// </summary>
public enum LiveStateKind
{
    Off,        // not listening
    Preparing,  // downloading OR warming → lit (spec: lit both)
    Listening,  // running
    Stopping,
    Error,      // error visible on surface.live
}

/// <summary>
/// What a stopped live capture tells the server, so the monthly
/// brief says *why* capture ended rather than lumping a real
/// end with an error. Ended by the user → 'manual'; a call the
/// floating offer isn't yet watching for ended → 'call-ended'.
/// Each call app gets its own value — when Zoom's offer
/// appears, LIVE-API.md already reserves a 'zoom' end-reason
/// value, so attribution lands without a contract change.
/// Defaults to 'manual'. Absent the origin record →
/// 'app-start' (worker crash, auto-restart exhausted).
/// </summary>
public sealed record LiveSessionOrigin(
    string? CallApp = null, bool Prompted = false)
{
    /// <summary>
    /// This uses the same values as the constructor defaults, so new() equals Manual under record
    /// value equality.
    /// </summary>
    public static LiveSessionOrigin Manual { get; } =
        new(CallApp: null);

    /// <summary>
    /// This depends on CallApp alone. Prompted does not change it, so a call-triggered origin may
    /// or may not have shown a prompt.
    /// </summary>
    public bool IsCallTriggered => CallApp is not null;
}

/// <summary>
/// Why go-live is refused right now (LIVE-CAPTURE-SPEC.md
/// §Resource ownership). Callers that prompt for consent
/// (window titlebar, chat mic) MUST show the prompt only
/// when this is Ok — never prompt-then-fail. Background
/// call-detection starts use IsOk as a boolean and stay silent.
/// </summary>
public enum LiveCallGateKind
{
    Ok,
    MicrophoneDenied,   // consent denied
    Busy,               // capture gated off (V2: wording
                        // reconciliation for A3 meeting-record conflict)
    Blocked,            // refused, with a reason
}

/// <summary>
/// Only Blocked carries a Reason. The shared Ok, MicrophoneDenied and Busy instances keep it null.
/// </summary>
public sealed record LiveCallGate(
    LiveCallGateKind Kind, string? Reason = null)
{
    public static LiveCallGate Ok { get; } = new(LiveCallGateKind.Ok);

    public static LiveCallGate MicrophoneDenied { get; } =
        new(LiveCallGateKind.MicrophoneDenied);

    public static LiveCallGate Busy { get; } =
        new(LiveCallGateKind.Busy);

    public static LiveCallGate Blocked(string reason) =>
        new(LiveCallGateKind.Blocked, reason);
}

public sealed record LiveState(LiveStateKind Kind,
    LiveError? Error = null)
{
    public static LiveState Off { get; } = new(LiveStateKind.Off);

    public static LiveState Preparing { get; } =
        new(LiveStateKind.Preparing);

    public static LiveState Listening { get; } =
        new(LiveStateKind.Listening);

    public static LiveState Stopping { get; } =
        new(LiveStateKind.Stopping);

    /// <summary>
    /// This is the only factory that sets Error, so an Error-kind state built through these members
    /// always names its cause.
    /// </summary>
    public static LiveState Failed(LiveError error) =>
        new(LiveStateKind.Error, error);

    /// <summary>
    /// Stopping and Error count as inactive. Preparing counts as active, so the button stays lit
    /// while downloading or warming.
    /// </summary>
    public bool IsActive => Kind is LiveStateKind.Preparing
        or LiveStateKind.Listening;
}
