using ValneLio.Live.Session;

namespace ValneLio.Windows.ViewModels;

/// <summary>One row of the "Listen for a meeting app" list.</summary>
/// <remarks>Equality is record-structural; <see cref="IsInstalled"/> is a computed expression,
/// not a stored parameter.</remarks>
public sealed record LiveMeetingApp(
    string ImageName,
    string Name,
    bool Running,
    string ShortName = "",
    bool IsBrowser = false,
    string? Path = null,
    bool Selected = false)
{
    /// <summary>Whether the app is currently running or has an install path.</summary>
    public bool IsInstalled => Running || Path is not null;
}

/// <summary>One row of the Keyboard shortcuts card. <paramref name="Keys"/> holds the combo's
/// display string; a non-null <paramref name="Problem"/> describes what is wrong with the
/// binding.</summary>
public sealed record LiveHotkeyRow(
    LiveHotkeyAction Action,
    string Label,
    string Keys,
    string? Problem,
    bool IsRecording = false);

/// <summary>One row driving the speech-engine section: its status text, whether the
/// graphics-card toggle shows, the toggle's value, and an optional warning.</summary>
public sealed record LiveSpeechEngineRow(
    string Status,
    bool ShowsToggle,
    bool UseGraphicsCard,
    string? Warning = null);
