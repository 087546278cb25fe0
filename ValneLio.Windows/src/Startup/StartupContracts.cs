namespace ValneLio.Windows.Startup;

/// <summary>Why the startup sequence ends the process before any window, or <see cref="None"/> for a normal launch.</summary>
public enum EarlyExit
{
    None,
    ResetSettings,
    UnregisteredLoginItem,
    Forwarded,
}

/// <summary>The Settings window's tabs. Analyse and Output are the Live tab's sub-pages.</summary>
public enum SettingsTab
{
    General,
    Live,
    Account,
    Analyse,
    Output,
}

/// <summary>The single-instance claim a normal launch owns until it quits.</summary>
public interface IInstanceLease : IDisposable
{
    /// <summary>The argument lists later launches forwarded to this one.</summary>
    event Action<string[]>? ArgsReceived;

    /// <summary>Gives the claim up; true when it was held.</summary>
    bool Release();
}

/// <summary>The process-level actions the startup sequence orders.</summary>
public interface IStartupHost
{
    IInstanceLease? TryAcquire();
    bool Forward(string[] argv);
    void ResetUserData();
    void DisableLaunchAtLogin();
    bool WaitForExit(int pid, TimeSpan timeout);
}

/// <summary>The windows a launch or a forwarded launch can bring forward.</summary>
public interface IWindowCoordinator
{
    void OpenOnboarding();
    void OpenSettings(SettingsTab? tab = null, string? banner = null);
    void BringSettingsForward();
    void OpenUpdatedTerms();
    void OpenNotifications();
}
