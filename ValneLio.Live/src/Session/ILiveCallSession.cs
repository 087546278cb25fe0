namespace ValneLio.Live.Session;

/// The call-interception seam (spec §6.1): the surface a call-intercepting live session owns.
public interface ILiveCallSession
{
    /// Live's own lifecycle state — the single source of truth for is-it-on (§6.1).
    LiveState State { get; }
    LiveSessionOrigin SessionOrigin { get; }

    /// What a meeting-app launch should do (spec §7.2/§7.7).
    LiveCallGate CallStartGate(IReadOnlyList<string> runningMeetingApps);

    IReadOnlyList<string> RunningMeetingApps();

    /// Begins constructing the shared backend off-thread; returns immediately. The origin
    /// decides whether the session greets the user (spec §3.3, see <see cref="LiveSessionOrigin"/>).
    void Activate(LiveSessionOrigin? origin = null);

    /// Tears everything down synchronously (spec §3.3).
    void Deactivate();

    /// May a meeting-app launch declined as `LiveSessionOrigin.FromTestLive` escalate it to a
    /// meeting — the Test Live shadow hands its mic capture to a call-owned session and becomes
    /// the meeting itself. False keeps the default contract (decline stops the whole session),
    /// which the macOS and in-process seams need.
    public bool SwitchesToMeetingOnCall => false;

    /// Whether the session is currently switching to a meeting; false by default.
    public bool IsSwitchingToMeeting => false;
}

/// What a call found (spec §7.7). Holds the display data for the call prompt.
public sealed record LiveCallPrompt(
    string App, string AppName, LiveCallPromptKind Kind, bool SwitchesFromTestLive = false)
{
    /// The secondary action — one constant, matched by the prompt view's cancel input;
    /// the kind decides what it means, for the message below and for the client's click.
    public const string DismissTitle = "Dismiss";

    /// <summary>
    /// Uses AppName, not App.
    /// </summary>
    public string Title => $"Call detected in {AppName}";

    /// <summary>
    /// MicDenied is matched first, so it wins even when SwitchesFromTestLive is set.
    /// </summary>
    public string Message => Kind switch
    {
        LiveCallPromptKind.MicDenied => LiveErrors.Message(LiveError.MicDenied),
        _ when SwitchesFromTestLive => $"Switch Live to this meeting?",
        _ => "Start Live for this meeting?",
    };

    /// <summary>
    /// Must match Message case for case: MicDenied pairs with "Open settings", a Test Live switch
    /// with "Switch".
    /// </summary>
    public string PrimaryTitle => Kind switch
    {
        LiveCallPromptKind.MicDenied => "Open settings",
        _ when SwitchesFromTestLive => $"Switch",
        _ => $"Start Live",
    };
}
