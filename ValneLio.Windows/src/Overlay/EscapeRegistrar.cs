using ValneLio.Core.Platform;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// Esc is a <em>global</em> shortcut, not a window accelerator.
///
/// A foreground <c>KeyBinding</c> fires on a <c>WM_KEYDOWN</c> that reaches the
/// focused window, so it stops working the moment the user clicks the capture
/// window underneath.
///
/// It is registered while at least one window is showing. Any number of
/// overlay windows bind <em>this</em> one registration, and it is released
/// only when the last of them lets go.
/// </summary>
public sealed class EscapeRegistrar
{
    private readonly IHotKeyRegistrar _registrar;
    private readonly Action _onEscape;
    private readonly ILogSink? _log;
    private readonly HashSet<object> _owners = new();
    private IDisposable? _registration;

    public EscapeRegistrar(IHotKeyRegistrar registrar, Action onEscape, ILogSink? log = null)
    {
        _registrar = registrar;
        _onEscape = onEscape;
        _log = log;
    }

    /// <summary>True while the Esc shortcut is registered.</summary>
    public bool IsHeld => _registration is not null;

    /// <summary>
    /// Takes a hold for <paramref name="owner"/> - a window that is showing -
    /// registering Esc on the first one. The owner set makes the hold
    /// idempotent per window.
    /// </summary>
    /// <returns><see cref="IsHeld"/> afterwards.</returns>
    public bool Acquire(object owner)
    {
        ArgumentNullException.ThrowIfNull(owner);

        // A repeated owner, or a new owner while Esc is already registered, never registers twice.
        // After a failed registration, the next new owner tries again, because the registration is
        // still null.
        if (!_owners.Add(owner) || _registration is not null)
        {
            return IsHeld;
        }

        try
        {
            // On a conflict the registration stays null, but the owner remains in the set, so it
            // still needs a Release.
            _registration = _registrar.RegisterEscape(_onEscape);
        }
        catch (HotKeyConflictException)
        {
            // A window that loses the global Esc still shows - "no Esc" is the
            // weaker outcome than hiding the window the user meant to see.
            _log?.Log(LogCategory.System, LogLevel.Warning, "Could not register the overlay Esc shortcut; it is in use");
        }

        return IsHeld;
    }

    /// <summary>
    /// Releases <paramref name="owner"/>'s hold, unregistering Esc only when
    /// the last registered window stops holding one - a window that never
    /// acquired, or already released, is a no-op.
    /// </summary>
    public void Release(object owner)
    {
        // Esc is only unregistered when this call removes the last owner. Unknown owners and
        // owners that remain change nothing.
        if (!_owners.Remove(owner) || _owners.Count > 0)
        {
            return;
        }

        // The field is cleared before Dispose, so IsHeld already reads false if Dispose throws.
        var registration = _registration;
        _registration = null;
        registration?.Dispose();
    }
}
