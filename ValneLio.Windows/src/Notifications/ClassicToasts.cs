/*
 * Registers an app user model ID under the current user's classes key and shows toast
 * notifications under that ID. ToastNotifier wraps both steps behind INotifier. It runs the
 * registration under a lock and repeats it until one attempt succeeds, then shows each toast.
 * Failures are logged rather than thrown, and both steps can be swapped through the second
 * constructor.
 */
using System.Security;
using Microsoft.Win32;
using ValneLio.Core.Platform;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace ValneLio.Windows.Notifications;

/// <summary>The classic HKCU registration for an unpackaged desktop application. No process, service, network activity, watcher, or screen capture participates.</summary>
public static class ClassicToasts
{
    public const string AppUserModelId = "ValneLio.App";
    public const string RegistryPath = @"Software\Classes\AppUserModelId\" + AppUserModelId;

    /// <summary>Writes the display name and, when the file exists, the icon under which notifications are shown.</summary>
    public static void Register(string displayName, string? iconPath)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true)
            ?? throw new InvalidOperationException("The notification registration key could not be created.");
        key.SetValue("DisplayName", displayName, RegistryValueKind.String);
        if (iconPath is not null && File.Exists(iconPath))
        {
            // ExpandString lets the stored path contain environment variables, which Windows
            // expands when the value is read.
            key.SetValue("IconUri", iconPath, RegistryValueKind.ExpandString);
        }
        else
        {
            // Clears an icon left by an earlier registration when no icon file exists now; a value
            // that is already absent is not an error.
            key.DeleteValue("IconUri", throwOnMissingValue: false);
        }
    }

    public static void Show(string title, string body)
    {
        var xml = new XmlDocument();
        xml.LoadXml(Xml(title, body));
        // The notifier uses the same ID that Register wrote, which is how the toast gets its
        // display name and icon.
        ToastNotificationManager.CreateToastNotifier(AppUserModelId).Show(new ToastNotification(xml));
    }

    /// <summary>
    /// Escape turns characters such as &amp; and &lt; into entities, so a title of A &amp; B
    /// becomes A &amp;amp; B and no text can alter the XML structure.
    /// </summary>
    public static string Xml(string title, string body) =>
        "<toast><visual><binding template=\"ToastGeneric\">" +
        $"<text>{SecurityElement.Escape(title)}</text><text>{SecurityElement.Escape(body)}</text>" +
        "</binding></visual></toast>";
}

/// <summary>Sends at most one notification per call; the registration is written once, on first use.</summary>
public sealed class ToastNotifier : INotifier
{
    private readonly ILogSink _log;
    private readonly Action _register;
    private readonly Action<string, string> _show;
    private readonly object _gate = new();
    private bool _registered;

    public ToastNotifier(ILogSink log)
        : this(log, () => ClassicToasts.Register(
            "ValneLio",
            Path.Combine(AppContext.BaseDirectory, "Assets", "ValneLio.ico")), ClassicToasts.Show)
    {
    }

    public ToastNotifier(ILogSink log, Action register, Action<string, string> show)
    {
        _log = log ?? throw new ArgumentNullException(nameof(log));
        _register = register ?? throw new ArgumentNullException(nameof(register));
        _show = show ?? throw new ArgumentNullException(nameof(show));
    }

    public bool IsRegistered
    {
        get { lock (_gate) { return _registered; } }
    }

    /// <summary>
    /// Runs synchronously and always returns a completed task; cancellation is dropped silently,
    /// and any other failure is logged with a fixed message and never rethrown.
    /// </summary>
    public Task NotifyAsync(string title, string body, CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            EnsureRegistered();
            _show(title, body);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            _log.Log(LogCategory.Lifecycle, LogLevel.Error, "notification_failed");
        }
        return Task.CompletedTask;
    }

    public void Register()
    {
        try
        {
            EnsureRegistered();
        }
        catch (Exception ex)
        {
            _log.Log(LogCategory.Lifecycle, LogLevel.Error,
                $"Notification registration failed; errorType={ex.GetType().Name}");
        }
    }

    /// <summary>Forgets the registration so the next notification registers again; the registry values are left in place.</summary>
    public void Unregister()
    {
        lock (_gate)
        {
            _registered = false;
        }
    }

    private void EnsureRegistered()
    {
        lock (_gate)
        {
            if (_registered)
            {
                return;
            }
            // The flag is set only after the registration returns, so a registration that throws
            // is retried on the next call.
            _register();
            _registered = true;
        }
    }
}
