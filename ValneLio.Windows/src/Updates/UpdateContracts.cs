using System.Diagnostics;

namespace ValneLio.Windows.Updates;

/// <summary>Which state the update dialog is showing.</summary>
public enum UpdateDialogKind
{
    Checking,
    UpToDate,
    Available,
    Downloading,
    ReadyToInstall,
    Unavailable,
    Error,
}

/// <summary>How the user left the update dialog.</summary>
public enum UpdateDialogResponse { Primary, Secondary, Closed }

/// <summary>The window the update dialog's state is shown in; the app supplies it.</summary>
public interface IUpdateDialogHost
{
    void Show(UpdateDialogModel dialog);
    void Hide();
    void Close();
}

/// <summary>Starts the installer helper process.</summary>
public interface IInstallerLauncher
{
    void Start(ProcessStartInfo startInfo);
}

/// <summary>The version this build carries.</summary>
public static class AppConstants
{
    public const string Version = "7.3.0";
    public const int BuildNumber = 1;
}
