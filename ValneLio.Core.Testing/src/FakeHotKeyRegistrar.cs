using ValneLio.Core.Models;
using ValneLio.Core.Overlay;
using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>
/// A fake <see cref="IHotKeyRegistrar"/> that simulates both registration
/// conflicts and activation (TS-007): tests can fire a registered chord,
/// overlay key or Escape directly instead of synthesizing Win32 key input,
/// and see which overlay keys are held and how often they were registered.
/// </summary>
public sealed class FakeHotKeyRegistrar : IHotKeyRegistrar
{
    private readonly Dictionary<HotKey, Action> _handlers = [];
    private readonly Dictionary<OverlayStepKey, Action> _overlayKeys = [];
    private Action? _escape;

    /// <summary>Chords that should be rejected as already in use.</summary>
    public HashSet<HotKey> Conflicts { get; } = [];

    /// <summary>Overlay keys that should be rejected as already in use.</summary>
    public HashSet<OverlayStepKey> OverlayKeyConflicts { get; } = [];

    /// <summary>Overlay key chords currently held (<see cref="CaptureOverlayController"/>).</summary>
    public IReadOnlyCollection<OverlayStepKey> OverlayKeys => _overlayKeys.Keys;

    /// <summary>How many times overlay keys were registered, for
    /// release-on-close assertions (<see cref="CaptureOverlayController"/>).</summary>
    public int OverlayKeyRegistrations { get; private set; }

    public IDisposable Register(HotKey key, Action onPressed)
    {
        if (Conflicts.Contains(key))
            throw new HotKeyConflictException($"{key.DisplayValue} is already in use.");
        // The indexer overwrites, so registering the same chord twice keeps only the newer
        // handler, unlike overlay keys.
        _handlers[key] = onPressed;
        // Removal is by key, so disposing an older registration also drops a newer handler for the
        // same chord.
        return new Registration(() => _handlers.Remove(key));
    }

    public IDisposable RegisterEscape(Action onPressed)
    {
        // Only one Escape handler is held. A new registration replaces the old one, and disposing
        // either registration clears whichever is current.
        _escape = onPressed;
        return new Registration(() => _escape = null);
    }

    public IDisposable RegisterOverlayKey(OverlayStepKey key, Action onPressed)
    {
        if (OverlayKeyConflicts.Contains(key))
            throw new HotKeyConflictException($"{key} is already in use.");
        // A key still held cannot be registered again. A controller that re-registers without
        // releasing fails here.
        if (_overlayKeys.ContainsKey(key))
            throw new HotKeyConflictException($"{key} is already registered.");
        _overlayKeys[key] = onPressed;
        // Counted only after both checks pass, so rejected attempts never raise
        // OverlayKeyRegistrations.
        OverlayKeyRegistrations++;
        return new Registration(() => _overlayKeys.Remove(key));
    }

    /// <summary>Simulates the user pressing a chord.</summary>
    public void Press(HotKey key)
    {
        // A chord with no handler is ignored without error.
        if (_handlers.TryGetValue(key, out var handler))
            handler();
    }

    /// <summary>Simulates the user pressing Escape.</summary>
    public void PressEscape() => _escape?.Invoke();

    /// <summary>Simulates the user pressing an overlay key.</summary>
    public void PressOverlayKey(OverlayStepKey key)
    {
        if (_overlayKeys.TryGetValue(key, out var handler))
            handler();
    }

    private sealed class Registration(Action onDispose) : IDisposable
    {
        private Action? _onDispose = onDispose;
        public void Dispose()
        {
            // Cleared after the first call, so disposing again does nothing.
            _onDispose?.Invoke();
            _onDispose = null;
        }
    }
}
