namespace ValneLio.Core.Models;

/// <summary>How a screen analysis is triggered.</summary>
public enum ActivationMode
{
    HotCorner,
    Hotkey,
}

public enum AnalysisMode
{
    HyperAccurate,
}

/// <summary>Where a result goes; Clipboard alone is legacy and migrates to Both.</summary>
public enum DeliveryMode
{
    Overlay,
    Clipboard,
    Both,
}

/// <summary>The device that shows answers: this computer or the paired phone.</summary>
public enum OutputTarget
{
    Mac,
    IPhone,
}

public enum OverlayBackgroundStyle
{
    Paper,
}

public enum OverlayPosition
{
    TopLeft,
    TopCenter,
    TopRight,
    MiddleLeft,
    MiddleCenter,
    MiddleRight,
    BottomLeft,
    BottomCenter,
    BottomRight,
}

public enum OverlayTextColor
{
    Automatic,
}

public enum OverlayTextSize
{
    Small,
    Medium,
    Large,
}

public enum Preset
{
    Leetcode,
}

public enum ResultKind
{
    Text,
    McAnswer,
    McPicture,
    Leetcode,
}

public enum ScreenCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}

public enum LeetCodeAnswerStatus
{
    MemoryValidated,
    LiveUnvalidated,
    LocallyChecked,
    BruteForce,
    Optimised,
}
