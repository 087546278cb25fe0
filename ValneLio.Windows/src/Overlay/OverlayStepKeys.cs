using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Windows.Overlay;

/// <summary>
/// Holds the coding card's step hotkeys while a card wants them. The keys are registered through the platform's
/// hotkey registrar and released by disposing their handles.
/// </summary>
/// <remarks>
/// <para>A repeated <see cref="Register"/> while any key is held does nothing. Release forgets the hold before it
/// disposes the handles, so a repeated release finds nothing left to do and never releases a handle twice.</para>
/// </remarks>
public sealed class OverlayStepKeys
{
    private ILogSink? _log;
    private readonly IHotKeyRegistrar _registrar;
    private readonly Action<OverlayStepAction> _onAction;
    private readonly Dictionary<OverlayStepKey, IDisposable> _held;

    public OverlayStepKeys(IHotKeyRegistrar registrar, Action<OverlayStepAction> onAction, ILogSink? log = null)
    {
        _log = log;
        _registrar = registrar ?? throw new ArgumentNullException(nameof(registrar));
        _onAction = onAction ?? throw new ArgumentNullException(nameof(onAction));
        _held = [];
    }

    /// <summary>True while any step key is registered.</summary>
    public bool IsHolding => _held.Count > 0;

    /// <summary>
    /// True while every direction key is held.
    /// </summary>
    public bool HoldsArrowKeys => OverlayStepKeyMap.DirectionKeys.All(_held.ContainsKey);

    /// <summary>
    /// Registers the step keys — a no-op while any of them is already held. A conflicting key is skipped and
    /// counted, and the count is reported at the warning level. Any other registration failure releases what was
    /// already taken and rethrows.
    /// </summary>
    public void Register()
    {
        // Once some key is held, Register never retries the keys that were refused. It retries
        // only when every key was refused and nothing is held.
        if (_held.Count > 0)
        {
            return;
        }

        var refused = 0;
        foreach (var key in OverlayStepKeyMap.All)
        {
            // Looked up once per key outside the lambda, so each handler raises its own key's
            // action.
            var action = OverlayStepKeyMap.Action(key);
            try
            {
                _held[key] = _registrar.RegisterOverlayKey(key, () => _onAction(action));
            }
            catch (HotKeyConflictException)
            {
                // A conflict is not fatal. The card runs with fewer keys, and HoldsArrowKeys
                // reports whether every direction key got through.
                refused++;
            }
            catch
            {
                // Releases the keys already taken before rethrowing, so a failed Register leaves
                // nothing held and a later Register starts over.
                Unregister();
                throw;
            }
        }

        if (refused > 0)
        {
            _log?.Log(LogCategory.Overlay, LogLevel.Warning,
                $"Some coding card step keys could not be registered; refused={refused}");
        }

        _log?.Log(LogCategory.Overlay, LogLevel.Debug, $"Coding card step keys held; count={_held.Count}");
    }

    /// <summary>
    /// Releases every held key. A failed release is logged and the rest still go. The hold is forgotten before the
    /// releases run, so a repeated release finds nothing left to do and never releases a handle twice.
    /// </summary>
    public void Unregister()
    {
        if (_held.Count == 0)
        {
            return;
        }

        // The handles are copied and the map cleared first, so a Dispose that calls back into
        // Unregister finds nothing to release.
        var handles = _held.Values.ToList();
        _held.Clear();
        foreach (var handle in handles)
        {
            try
            {
                handle.Dispose();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                _log?.Log(LogCategory.Overlay, LogLevel.Warning,
                    "Releasing a coding card step key failed (" + exception.GetType().Name + ")");
            }
        }

        _log?.Log(LogCategory.Overlay, LogLevel.Debug, "Coding card step keys released");
    }
}
