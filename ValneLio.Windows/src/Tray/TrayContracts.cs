using ValneLio.Core.Platform;

namespace ValneLio.Windows.Tray;

/// <summary>The tray menu's commands.</summary>
public enum TrayCommand
{
    AnalyzeCurrentDisplay,
    TogglePause,
    ToggleLive,
    Settings,
    ShowTestOverlay,
    CopyLastResult,
    ShowLastResultAgain,
    RunDiagnostics,
    Updates,
    Quit,
}

/// <summary>The screen edge the taskbar sits on.</summary>
public enum TaskbarEdge { Bottom, Top, Left, Right }

/// <summary>Shows the tray's context menu and answers the chosen command, or null when none was chosen.</summary>
public interface ITrayMenu
{
    TrayCommand? Show(IReadOnlyList<TrayMenuItem> items);
}

/// <summary>The native notification-area icon.</summary>
public interface ITrayIconHost : IDisposable
{
    event Action? LeftClicked;
    event Action? RightClicked;
    bool IsCreated { get; }
    void Create(TrayFrame frame, string toolTip);
    void Remove();
    void SetFrame(TrayFrame frame);
    void SetToolTip(string toolTip);
    RectI? IconRect();
}
