namespace ValneLio.Live.Presentation;

/// <summary>What a key press recorded for a Live hotkey turned out to be.</summary>
public enum LiveRecordedKeyKind
{
    Combo,
    ModifiersOnly,
    Cancel,
    Unsupported,
}

/// <summary>The one-click fix a Live error offers.</summary>
public enum LiveFixIt
{
    TryAgain,
    OpenMicrophoneSettings,
    OpenSystemSettings,
}

/// <summary>Where a fix-it button sends the user.</summary>
public enum LiveFixDestination
{
    Live,
    Account,
}

/// <summary>What the Live toggle does when pressed.</summary>
public enum LiveToggleAction
{
    None,
    Toggle,
    OpenSetup,
    FixIt,
}

/// <summary>The colour family of the Live status line.</summary>
public enum LiveStatusTone
{
    Idle,
    Working,
    Active,
    Attention,
}

/// <summary>The dot on the Live strip.</summary>
public enum LiveStripDot
{
    Off,
    On,
    Warning,
}

/// <summary>The Live settings areas, in sidebar order.</summary>
public enum LiveSubTab
{
    Audio,
    Responses,
    PersonalContext,
    Analyse,
    Output,
}

/// <summary>The sidebar groups the areas fall under.</summary>
public enum LiveSubTabGroup
{
    LiveMode,
    ScreenAnalysis,
}

/// <summary>The pages opened from inside an area.</summary>
public enum LiveSubPage
{
    AnswersAdvanced,
    TeleprompterHotkeys,
    ScreenAdvanced,
    PersonalContext,
    JobDescription,
    PreparedAnswers,
}

/// <summary>What the Live card's sign-in slot shows.</summary>
public enum LiveCardSignInSlot
{
    Loading,
    Logos,
    SigningIn,
    Retry,
    CheckAgain,
}

/// <summary>How a "right now" part is styled.</summary>
public enum RightNowKind
{
    Plain,
    Important,
    Keys,
    Place,
    Corner,
    Time,
}

/// <summary>Where answers show.</summary>
public enum ShowAnswersIn
{
    Teleprompter,
    Panel,
    Both,
    Hidden,
}

/// <summary>What Escape does in the language picker.</summary>
public enum LanguageEscapeAction
{
    ClearSearch,
    Close,
}
