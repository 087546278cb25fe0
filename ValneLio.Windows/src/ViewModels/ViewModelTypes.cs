using ValneLio.Windows.Tray;

namespace ValneLio.Windows.ViewModels;

/// <summary>The tray's commands as the popover reaches them: checked and performed as a menu click would.</summary>
public interface ITrayCommands
{
    bool CanPerform(TrayCommand command);
    void Perform(TrayCommand command);
}

/// <summary>The Settings card a notice points at.</summary>
public enum SettingsAttentionTarget { SignIn, AccountDashboard, Update }

/// <summary>Which panel the signed-out Account tab shows.</summary>
public enum SignedOutView { SignIn, Invite, SignupClosed }

/// <summary>Where the invite-code check stands.</summary>
public enum InviteCheckState { Idle, Checking, Valid, Invalid, RateLimited, Failed }

/// <summary>The colour of a status line.</summary>
public enum StatusTone { Neutral, Success, Error }

/// <summary>Where a profile field (name or handle) stands while it is edited, checked and saved.</summary>
public enum ProfileFieldKind
{
    Idle,
    Editing,
    Checking,
    Available,
    Taken,
    Reserved,
    InvalidFormat,
    Conflicted,
    Failed,
    Saving,
    Saved,
    Reverted,
}

/// <summary>The phone card's content for the pairing state.</summary>
public enum CompanionCardView { Restoring, CodeEntry, Connected, Error }

/// <summary>The phone card's status dot.</summary>
public enum CompanionDotStatus { Disconnected, Finishing, Connected }

/// <summary>What the Live card's button does when pressed.</summary>
public enum LiveCardButtonKind
{
    Start,
    Stop,
    End,
    Stopping,
    Download,
    Retry,
    Cancel,
    SettingUp,
    Unavailable,
    Switch,
    PickALanguage,
}

/// <summary>The question the profile asks before it rebuilds from the files.</summary>
public enum LiveProfileConfirmation { FilesChanged, Regenerate }

/// <summary>The keys the popover's dropdown handles.</summary>
public enum PopoverDropdownKey { Up, Down, Home, End, Enter, Space, Escape, Other }

/// <summary>How close the service is to being able to help.</summary>
public enum ReadinessState { NeedsAttention, Ready }

/// <summary>The readiness pill's mood.</summary>
public enum ReadinessPillMood { Ready, Paused, Attention }
