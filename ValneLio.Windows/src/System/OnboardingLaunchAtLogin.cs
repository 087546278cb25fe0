/*
 * Picks whether the launch-at-login toggle starts on: it reads the Run-value state and, only when
 * that is not confirmed present, the installer's choice, logging and ignoring failures from
 * either.
 */
namespace ValneLio.Windows.System;

/// <summary>
/// Chooses the onboarding toggle's first presentation. An existing Run value turns it on;
/// otherwise the installer's explicit per-user choice leads, and absence/failure falls back to on.
/// </summary>
public static class OnboardingLaunchAtLogin
{
    /// <summary>
    /// Examples: (true, false) gives true; (false, false) gives false; (null, null) gives true.
    /// </summary>
    public static bool Initial(bool? runValuePresent, bool? installerChoice) =>
        runValuePresent == true || (installerChoice ?? true);

    public static bool Initial(
        Core.Platform.ILaunchAtLogin launchAtLogin,
        Func<bool?> installerChoice,
        Core.Platform.ILogSink? log = null)
    {
        ArgumentNullException.ThrowIfNull(launchAtLogin);
        ArgumentNullException.ThrowIfNull(installerChoice);

        bool? present = null;
        try
        {
            present = launchAtLogin.IsEnabled;
        }
        catch (Exception ex)
        {
            log?.Log(
                Core.Platform.LogCategory.State,
                Core.Platform.LogLevel.Error,
                $"Launch at sign-in state unreadable; errorType={ex.GetType().Name}");
        }
        bool? choice = null;
        // When the Run value is present the answer is already true, so the installer value is
        // never read.
        if (present != true)
        {
            try
            {
                choice = installerChoice();
            }
            catch (Exception ex)
            {
                log?.Log(
                    Core.Platform.LogCategory.State,
                    Core.Platform.LogLevel.Error,
                    $"Installer launch choice unreadable; errorType={ex.GetType().Name}");
            }
        }
        // A failed read leaves its value null, which falls through to the installer choice or the
        // default of on.
        return Initial(present, choice);
    }
}
