namespace ValneLio.Live.Detection;

/// <summary>Whether a spoken line asks for code or follows up on it.</summary>
public enum CodingIntent
{
    Request,
    FollowUp,
}

/// <summary>What recognised a coding request.</summary>
public enum CodingRequestOrigin
{
    Rule,
    Offer,
    OfferConfirmation,
    UnsureBridge,
    Model,
}

/// <summary>Why the detector withdrew a trigger.</summary>
public enum DetectorCancelReason
{
    DecoderTail,
    TurnResumed,
    TextChanged,
    FinalDiffers,
    NotQuestion,
    EchoReplaced,
    Replaced,
    Superseded,
    Sealed,
    HotkeyOverride,
}

/// <summary>How the other side's voice, heard again through the microphone, is kept from triggering answers.</summary>
public enum EchoMode
{
    Off,
    Software,
    SoftwareAec,
}

/// <summary>Why a fire was dropped before answering.</summary>
public enum FireDropReason
{
    Echo,
    Reading,
}

/// <summary>How a question's text changed since it was last seen.</summary>
public enum QuestionGrowth
{
    Same,
    Grew,
    Fixed,
    Changed,
}

/// <summary>What set a trigger off.</summary>
public enum TriggerKind
{
    Speculative,
    SpeculativeSubmit,
    Confirmed,
    Turn,
    Hotkey,
}

/// <summary>Whether a question is about work.</summary>
public enum WorkRelevance
{
    Unclear,
    Work,
    Personal,
    NoWork,
}
