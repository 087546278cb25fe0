using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace ValneLio.App.Settings;

/// <summary>
/// A pointer press on blank page parks keyboard focus on a standby control.
/// The standby control is no tab stop and draws no focus visual, so keystrokes
/// have a target while nothing visible lights up. A press that lands on an
/// enabled tab-stop control is left to that control.
/// </summary>
internal static class BlankClickFocus
{
    public static void Attach(FrameworkElement content, Control target)
    {
        Register(target);

        // Presses that a control has already handled never reach this handler.
        content.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            if (e.Handled || IsOnControl(e.OriginalSource as DependencyObject, content))
            {
                return;
            }

            // Marked handled so outer pointer handlers do not act on it too.
            e.Handled = true;
            Park(target);
        }), false);
    }

    /// <summary>
    /// Make a standby control invisible to focus, and put it back there once
    /// focus has left.
    /// </summary>
    public static void Register(Control target)
    {
        target.IsTabStop = false;
        target.UseSystemFocusVisuals = false;

        // The target is a tab stop only while it holds focus, so Tab never lands on it.
        target.LostFocus += (_, _) => target.IsTabStop = false;

        // Dead references are pruned on each registration, and a target is listed only once.
        s_targets.RemoveAll(w => !w.TryGetTarget(out _));
        if (!s_targets.Any(w => w.TryGetTarget(out var t) && t == target))
        {
            s_targets.Add(new WeakReference<Microsoft.UI.Xaml.Controls.Control>(target));
        }
    }

    /// <summary>
    /// Let this pane's blank page take a click, then the keyboard, using the
    /// standby control registered for the same XamlRoot.
    /// </summary>
    public static void Attach(FrameworkElement content)
    {
        // The target is looked up on each press, so the pane's standby control may be registered
        // after this call.
        content.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            if (e.Handled || IsOnControl(e.OriginalSource as DependencyObject, content))
            {
                return;
            }

            var target = TargetFor(content);
            if (target is null)
            {
                return;
            }

            e.Handled = true;
            Park(target);
        }), false);
    }

    /// <summary>
    /// Stage the standby control for whichever pane an element belongs to.
    /// The lookup is by XamlRoot.
    /// </summary>
    public static void ParkFor(UIElement element)
    {
        if (TargetFor(element) is { } target)
        {
            Park(target);
        }
    }

    static Control? TargetFor(UIElement element)
    {
        var root = element.XamlRoot;
        if (root is null)
        {
            return null;
        }

        foreach (var weak in s_targets)
        {
            // With several targets on one root, the earliest registered wins.
            if (weak.TryGetTarget(out var t) && t.XamlRoot == root)
            {
                return t;
            }
        }

        return null;
    }

    /// <summary>
    /// Give the target focus unless it already has it. It becomes a tab stop
    /// for as long as it holds focus; if focusing fails, it is reset at once.
    /// </summary>
    public static void Park(Control target)
    {
        var root = target.XamlRoot;
        if (root is null || FocusManager.GetFocusedElement(root) == target)
        {
            return;
        }

        // A control that is not a tab stop cannot take focus, so the flag must be set before
        // Focus.
        target.IsTabStop = true;
        if (!target.Focus(FocusState.Programmatic))
        {
            target.IsTabStop = false;
        }
    }

    static bool IsOnControl(DependencyObject? source, DependencyObject stop)
    {
        for (var o = source; o is not null && o != stop; o = VisualTreeHelper.GetParent(o))
        {
            // Disabled controls and ones that are not tab stops, such as a standby control, count
            // as blank page.
            if (o is Control c && c.IsTabStop && c.IsEnabled)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Registered standby controls. Weak-referenced, so a torn-down pane's
    /// standby control is not kept alive.
    /// </summary>
    static readonly List<WeakReference<Microsoft.UI.Xaml.Controls.Control>> s_targets = new();
}
