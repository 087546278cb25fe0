using ValneLio.Core.Platform;

namespace ValneLio.Windows.Overlay;

/// <summary>Runs the overlay's timers and posted work on the UI thread.</summary>
public interface IOverlayScheduler
{
    /// <summary>Runs <paramref name="action"/> once after <paramref name="delay"/>; disposing cancels it.</summary>
    IDisposable After(TimeSpan delay, Action action);

    /// <summary>Runs <paramref name="tick"/> every <paramref name="interval"/> until disposed.</summary>
    IDisposable Every(TimeSpan interval, Action tick);

    /// <summary>Queues <paramref name="action"/> to run on the UI thread.</summary>
    void Post(Action action);
}

/// <summary>The result card's drag tab: a small window of its own beside the card.</summary>
public interface IOverlayCardTab
{
    event Action? DragBegan;
    event Action<int, int>? Dragged;
    event Action? DragEnded;
    event Action? ResetRequested;
    RectI Bounds { get; }
    bool IsDragging { get; }
    void Place(RectI bounds);
    void SlideTo(RectI bounds, TimeSpan duration);
    void SetVisible(bool visible);
    void Close();
}

/// <summary>A point in physical pixels.</summary>
public readonly record struct PointI(int X, int Y);

/// <summary>
/// Controls that appear as soon as the pointer arrives and stay for <see cref="Linger"/> after it
/// leaves, so a pointer crossing a gap does not make them flicker.
/// </summary>
public struct HoverReveal
{
    public static readonly TimeSpan Linger = TimeSpan.FromMilliseconds(400);

    private DateTimeOffset? _leftAt;

    public bool Visible { get; private set; }

    public void Update(bool over, DateTimeOffset now)
    {
        if (over)
        {
            Visible = true;
            _leftAt = null;
            return;
        }
        if (!Visible) return;
        _leftAt ??= now;
        if (now - _leftAt.Value >= Linger)
        {
            Visible = false;
            _leftAt = null;
        }
    }
}

/// <summary>Where a card takes the mouse.</summary>
public enum OverlayInteractivity
{
    /// <summary>Never: every click passes through.</summary>
    None,
    /// <summary>The whole plate takes the mouse.</summary>
    Plate,
    /// <summary>Click-through except the controls, which the hover reveals.</summary>
    ControlsOnly,
}

/// <summary>The keys a focused card reports.</summary>
public enum OverlayKey { Escape, Enter }

/// <summary>What the card's footer shows.</summary>
public enum OverlayFooter { None, OffersCopy, Copied }

/// <summary>The colour of a card's header label.</summary>
public enum CardLabelTone { Plain, Accent, Destructive }

/// <summary>The strip under a coding card's code.</summary>
public enum CodingFootStrip { StepHint, CutOff }

/// <summary>The style of one run of answer text.</summary>
public enum InlineStyle { Plain, Bold, Emphasis, Code }

/// <summary>The colour a code run is painted in.</summary>
public enum SyntaxColor { Default, Keyword, Builtin, Comment }
