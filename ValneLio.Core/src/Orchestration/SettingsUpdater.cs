using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;

namespace ValneLio.Core.Orchestration;

/// <summary>
/// Carries out a settings change across the three things that can absorb one, the triggers,
/// login-startup registration, and the saved settings, without ever leaving them disagreeing
/// about which changes are in force.
/// </summary>
internal sealed class SettingsUpdater
{
    private readonly ITriggerSource triggers;
    private readonly ILaunchAtLogin launchAtLogin;
    private readonly ISettingsStore store;
    private readonly ILogSink log;

    /// <summary>
    /// The message that accompanies a <see cref="SettingsUpdateException"/> when the chosen
    /// shortcut is already registered elsewhere. Shown in place, per the settings spec.
    /// </summary>
    public const string HotKeyConflictMessage =
        "That keyboard shortcut is already used by Windows or another app.";

    /// <summary>
    /// Named here, where the decision to show it is made, so the view model raises the same text
    /// instead of spelling one of its own.
    /// </summary>
    public const string LaunchAtLoginEnableFailedMessage =
        "ValneLio couldn’t set itself to open when you sign in. Try again.";

    /// <inheritdoc cref="LaunchAtLoginEnableFailedMessage"/>
    public const string LaunchAtLoginDisableFailedMessage =
        "ValneLio couldn’t stop opening when you sign in. Try again.";

    /// <inheritdoc cref="LaunchAtLoginEnableFailedMessage"/>
    public const string TriggerFailedMessage =
        "ValneLio couldn’t set up how you start a capture. Try again.";

    /// <inheritdoc cref="LaunchAtLoginEnableFailedMessage"/>
    public const string SaveFailedMessage =
        "ValneLio couldn’t save your settings. Try again.";

    /// <summary>
    /// Creates the applier.
    /// </summary>
    public SettingsUpdater(ITriggerSource triggers, ILaunchAtLogin launchAtLogin,
        ISettingsStore store, ILogSink log)
    {
        this.triggers = triggers;
        this.launchAtLogin = launchAtLogin;
        this.store = store;
        this.log = log;
    }

    /// <summary>The capture controls an <see cref="AppSettings"/> stands for.</summary>
    public static TriggerConfiguration TriggerConfiguration(AppSettings s) =>
        new(s.ActivationMode, s.Corner, s.CornerSize, s.DwellSeconds, s.PollSeconds, s.HotKey);

    /// <summary>
    /// Whether the triggers should be running for the given settings. Changing the shortcut
    /// while paused, or during a learning session, must not switch anything on.
    /// </summary>
    public static bool TriggersLive(AppSettings s) => s.Configured && !s.Paused;

    /// <summary>
    /// Applies <paramref name="next"/> to the host and to disk.
    /// </summary>
    /// <param name="previous">What the settings were before the change.</param>
    /// <param name="next">What they are being changed to.</param>
    /// <param name="triggersSuspended">
    /// True while a multi-screen run has released the default controls for the child run to
    /// register its own; neither reconfigured nor restored during that window.
    /// </param>
    /// <exception cref="SettingsUpdateException">
    /// A change to the triggers, to launch-at-sign-in, or to the saved settings could not be
    /// carried out. The message names which, and says nothing of the value involved.
    /// </exception>
    /// <remarks>
    /// Three things can be changed and two of them land outside the saved settings, so the order
    /// is fixed to make partial application impossible to leave behind: triggers first, since
    /// registering a second listener can still fail, then launch at sign-in, and the settings
    /// file only once both have succeeded. Each failure restores the previous state before the
    /// exception leaves here, so the host and the file can never disagree afterwards.
    /// </remarks>
    public void Apply(AppSettings previous, AppSettings next, bool triggersSuspended)
    {
        // Triggers are configured only when they should be live afterwards and either were not
        // live before or had a different configuration. Unpausing with an unchanged shortcut still
        // configures, because the previous state was not live.
        var reconfigureTriggers = !triggersSuspended && TriggersLive(next) &&
            (!TriggersLive(previous) || TriggerConfiguration(previous) != TriggerConfiguration(next));
        // Going from live to paused or unconfigured only stops; nothing is configured.
        var stopTriggers = !triggersSuspended && TriggersLive(previous) && !TriggersLive(next);

        if (reconfigureTriggers)
        {
            try
            {
                triggers.Configure(TriggerConfiguration(next));
            }
            catch (Exception ex)
            {
                // Nothing else has been touched, so the refused change and the previous state
                // are the same thing again before anyone is told.
                Restore(previous);
                // A conflict keeps the exception's own message when it has one, falling back to
                // the fixed wording only when that message is blank.
                if (ex is HotKeyConflictException)
                {
                    log.Log(LogCategory.Settings, LogLevel.Error,
                        "Settings change refused; the shortcut is already registered elsewhere");
                    throw new SettingsUpdateException(
                        string.IsNullOrWhiteSpace(ex.Message) ? HotKeyConflictMessage : ex.Message, ex);
                }

                // Only the exception type is logged, never its message, in line with keeping
                // setting values out of the log.
                log.Log(LogCategory.Settings, LogLevel.Error,
                    "Settings change refused; trigger configuration failed; errorType=" + ex.GetType().Name);
                throw new SettingsUpdateException(TriggerFailedMessage, ex);
            }
        }
        else if (stopTriggers)
        {
            triggers.Stop();
        }

        // Needed on the first save too, to register a file recorded before a previous uninstall.
        var changeLaunchAtLogin = !previous.Configured && next.Configured ||
            previous.LaunchAtLogin != next.LaunchAtLogin;
        // && binds before ||, so this covers the first configuration or any change to the sign-in
        // flag.
        if (changeLaunchAtLogin)
        {
            try
            {
                launchAtLogin.SetEnabled(next.LaunchAtLogin);
            }
            catch (Exception ex)
            {
                log.Log(LogCategory.Settings, LogLevel.Error,
                    "Launch at sign-in change failed; errorType=" + ex.GetType().Name);
                // Triggers are restored only if this call touched them. While suspended, they were
                // left alone and stay that way.
                if (reconfigureTriggers || stopTriggers) Restore(previous);
                throw new SettingsUpdateException(
                    next.LaunchAtLogin ? LaunchAtLoginEnableFailedMessage : LaunchAtLoginDisableFailedMessage, ex);
            }
        }

        // Saving comes last, so the file only ever records a change that the triggers and the
        // sign-in registration both accepted.
        try
        {
            store.Save(next);
        }
        catch (Exception ex)
        {
            log.Log(LogCategory.Settings, LogLevel.Error,
                "Saving settings failed; errorType=" + ex.GetType().Name);
            if (reconfigureTriggers || stopTriggers) Restore(previous);
            // Both rollbacks swallow their own failures, so the save error is the one that reaches
            // the caller.
            if (changeLaunchAtLogin) RestoreLaunchAtLogin(previous);
            throw new SettingsUpdateException(SaveFailedMessage, ex);
        }

        log.Log(LogCategory.Settings, LogLevel.Notice, "Applied settings change");
    }

    /// <summary>
    /// Same rule as Restore: it logs and swallows, because the original failure is already on its
    /// way to the caller.
    /// </summary>
    private void RestoreLaunchAtLogin(AppSettings previous)
    {
        try
        {
            launchAtLogin.SetEnabled(previous.LaunchAtLogin);
        }
        catch (Exception ex)
        {
            log.Log(LogCategory.Settings, LogLevel.Error,
                "Restoring launch at sign-in failed; errorType=" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Best effort, with no exception out of it: this runs while something more useful is
    /// already on its way up, and it recovers no further back than the settings received did.
    /// </summary>
    private void Restore(AppSettings previous)
    {
        try
        {
            // Puts back what the previous settings imply: configured if they were live, otherwise
            // stopped.
            if (TriggersLive(previous)) triggers.Configure(TriggerConfiguration(previous));
            else triggers.Stop();
        }
        catch (Exception ex)
        {
            log.Log(LogCategory.Trigger, LogLevel.Error,
                "Restoring the previous triggers failed; errorType=" + ex.GetType().Name);
        }
    }
}

/// <summary>
/// A settings change could not be carried out as a whole, so it was not committed.
/// </summary>
/// <remarks>
/// Names the part that failed and no value of the setting it was reaching for: every value the
/// operator typed is private, and this crosses the log.
/// </remarks>
public sealed class SettingsUpdateException : Exception
{
    /// <summary>
    /// Creates the exception.
    /// </summary>
    public SettingsUpdateException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
