// Overlay host for inline confirmation cards.
//
// One instance lives at the end of each page's panel, centred over the whole
// panel, so the scrim covers the header and tab strip.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using DispatcherQueuePriority = Microsoft.UI.Dispatching.DispatcherQueuePriority;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.Core.Settings;
using Windows.System;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// Each Show returns a task that completes once: true on confirm, false on cancel, on replacement
/// by another card, or when the host unloads.
/// </summary>
public sealed class ConfirmationCardHost : Grid
{
    /// <summary>
    /// Weak references to the loaded hosts, so a host can be found by its
    /// XamlRoot when it is not a direct child of the root panel.
    /// </summary>
    private static readonly List<WeakReference<ConfirmationCardHost>> s_hosts = new();

    private readonly Border _backdrop;
    private readonly Border _card;
    private readonly GroupStackPanel _content;
    private readonly TextBlock _title, _message;
    private readonly Button _cancel, _confirmDestructive, _confirmPrimary;
    private readonly ScaleTransform _scale = new() { ScaleX = 1, ScaleY = 1 };

    private ConfirmationRequest? _request;
    private TaskCompletionSource<bool>? _answer;
    private Storyboard? _running;
    private UIElement? _focusBefore;

    public ConfirmationCardHost()
    {
        Visibility = Visibility.Collapsed;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // Draws above the other children of the page panel it is placed in.
        Canvas.SetZIndex(this, 100);

        // The scrim is black at 38% opacity: 255 × 0.38 = 96.9, which rounds to alpha 97.
        _backdrop = new Border { Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb((byte)Math.Round(255 * 0.38), 0, 0, 0)) };
        _backdrop.Tapped += (_, e) => { e.Handled = true; Answer(ConfirmationInput.ScrimClick); };
        // The scrim is a sibling of the card, not part of it; keep it out of
        // the UIA tree so it is not announced between the title and the message.
        AutomationProperties.SetAccessibilityView(_backdrop, AccessibilityView.Raw);

        _title = SettingsControls.Text(15, weight: Microsoft.UI.Text.FontWeights.SemiBold, secondary: true);
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        _message = SettingsControls.Text(13, secondary: true);
        StackPanel texts = new() { Spacing = 6 };
        texts.Children.Add(_title);
        texts.Children.Add(_message);

        _cancel = StyledButton("ValneLioSecondaryButtonStyle");
        _cancel.Click += (_, _) => Finish(false);
        _confirmDestructive = StyledButton("ValneLioDestructiveButtonStyle");
        _confirmDestructive.Click += (_, _) => Finish(true);
        _confirmPrimary = StyledButton("ValneLioPrimaryButtonStyle");
        _confirmPrimary.Click += (_, _) => Finish(true);

        StackPanel buttons = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        buttons.Children.Add(_cancel);
        buttons.Children.Add(_confirmDestructive);
        buttons.Children.Add(_confirmPrimary);

        // Cycle keeps Tab inside the card, so focus cannot reach the covered page.
        _content = new GroupStackPanel { Spacing = 18, TabFocusNavigation = KeyboardNavigationMode.Cycle };
        _content.Children.Add(texts);
        _content.Children.Add(buttons);
        AutomationProperties.SetAutomationId(_content, "confirmationCard");

        _card = new Border
        {
            Width = 380,
            Padding = new Thickness(22),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new global::Windows.Foundation.Point(0.5, 0.5),
            RenderTransform = _scale,
            Child = _content,
        };
        // Taps on the card are consumed there.
        _card.Tapped += (_, e) => e.Handled = true;

        Children.Add(_backdrop);
        Children.Add(_card);

        // Also for handled keys, so an inner control seeing the key first
        // does not starve the card.
        AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnPreviewKeyDown), true);
        // Register the application's one card only once it is safely on screen;
        // the constructor also runs for throwaway hosts, which would otherwise
        // leave permanent entries here.
        Loaded += (_, _) =>
        {
            // Loaded can fire again for the same instance, so its own entry is removed before it
            // is re-added, keeping one entry per host. Dead references are pruned in the same
            // pass.
            s_hosts.RemoveAll(w => !w.TryGetTarget(out ConfirmationCardHost? h) || h == this);
            s_hosts.Add(new WeakReference<ConfirmationCardHost>(this));
        };
        Unloaded += (_, _) =>
        {
            s_hosts.RemoveAll(w => !w.TryGetTarget(out ConfirmationCardHost? h) || h == this);
            // A pending caller gets false. Nothing is left on screen to animate, and focus is not
            // restored.
            Finish(false, animate: false);
        };
        SettingsControls.FollowTheme(this, ApplyColors);
    }

    /// <summary>
    /// This turns false as soon as Finish runs, even while the fade-out is still playing.
    /// </summary>
    public bool IsOpen => _answer is not null;
    public ConfirmationRequest? Request => _request;

    /// <summary>
    /// Show on the host this element's XamlRoot owns. If there is none the
    /// request answers false.
    /// </summary>
    public static Task<bool> ShowAsync(UIElement element, ConfirmationRequest request)
    {
        ArgumentNullException.ThrowIfNull(element);
        ConfirmationCardHost? host = For(element);
        // With no host, the caller gets an already completed false rather than a task that never
        // ends.
        return host is null ? Task.FromResult(false) : host.Show(request);
    }

    /// <summary>
    /// The card overlay an element's XamlRoot belongs to: first among the
    /// children of the root panel, then among the registered hosts.
    /// </summary>
    public static ConfirmationCardHost? For(UIElement element)
    {
        XamlRoot? root = element?.XamlRoot;
        if (root is null) return null;
        if (root.Content is Panel panel)
        {
            // If the root panel holds several hosts, only the first is used.
            ConfirmationCardHost? local = panel.Children.OfType<ConfirmationCardHost>().FirstOrDefault();
            if (local is not null) return local;
        }
        foreach (WeakReference<ConfirmationCardHost> reference in s_hosts)
        {
            if (reference.TryGetTarget(out ConfirmationCardHost? host) && host.XamlRoot == root)
                return host;
        }
        return null;
    }

    public Task<bool> Show(ConfirmationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // A card that is already open answers false before the new one
        // replaces it.
        Finish(false, animate: false);

        _request = request;
        // Continuations run asynchronously, so the caller's code never runs inline inside the
        // click or key handler that calls TrySetResult.
        TaskCompletionSource<bool> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        _answer = answer;

        _title.Text = request.Title;
        _message.Text = request.Message;
        AutomationProperties.SetName(_content, request.Title);

        _cancel.Content = request.CancelTitle ?? "";
        _cancel.Visibility = request.CancelTitle is null ? Visibility.Collapsed : Visibility.Visible;
        // The id is cleared while Cancel is hidden, so it is held only when the button is shown.
        AutomationProperties.SetAutomationId(_cancel, request.CancelTitle is null ? "" : request.CancelAutomationId);

        // The confirm button's style follows whether the action is destructive.
        Button shown = request.Destructive ? _confirmDestructive : _confirmPrimary;
        Button hidden = request.Destructive ? _confirmPrimary : _confirmDestructive;
        shown.Content = request.ConfirmTitle;
        shown.Visibility = Visibility.Visible;
        AutomationProperties.SetAutomationId(shown, request.ConfirmAutomationId);
        AutomationProperties.SetName(shown, request.ConfirmTitle);
        hidden.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(hidden, "");

        // This is the element that gets focus back after an animated close.
        _focusBefore = XamlRoot is { } root
            ? FocusManager.GetFocusedElement(root) as UIElement
            : null;
        // Finish turns hit testing off; it must be restored, or the card would ignore taps.
        IsHitTestVisible = true;
        Visibility = Visibility.Visible;
        Animate(appearing: true);

        // One dispatcher turn later, so the buttons are laid out.
        DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
        {
            // A later Show or Finish has replaced or closed this card, so its focus request is
            // dropped.
            if (_answer != answer) return;
            // Cancel is the safe default focus; it is the one action that
            // loses nothing.
            (request.CancelTitle is null ? shown : _cancel).Focus(FocusState.Programmatic);
        });
        return answer.Task;
    }

    public void Cancel() => Finish(false);

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Keys are ignored once the card has been answered, including during the fade-out.
        if (_request is null) return;
        ConfirmationInput input = e.Key switch
        {
            VirtualKey.Escape => ConfirmationInput.Escape,
            VirtualKey.Enter => ConfirmationInput.DefaultAction,
            // Tab moves focus within the card, Space activates the focused
            // button; neither is an answer to the question.
            _ => ConfirmationInput.None,
        };
        if (input == ConfirmationInput.None) return;
        // Only Escape and Enter are consumed; every other key still reaches the focused control.
        e.Handled = true;
        Answer(input);
    }

    private void Answer(ConfirmationInput input)
    {
        // ConfirmationCardLogic maps the input; any result other than Confirm or Cancel leaves the
        // card open.
        if (_request is not { } request) return;
        switch (ConfirmationCardLogic.Answer(input, request))
        {
            case ConfirmationAnswer.Confirm: Finish(true); break;
            case ConfirmationAnswer.Cancel: Finish(false); break;
        }
    }

    private void Finish(bool confirmed, bool animate = true)
    {
        TaskCompletionSource<bool>? answer = _answer;
        // Repeat calls do nothing, so the task is completed exactly once.
        if (answer is null) return;
        _answer = null;
        _request = null;
        // During the fade-out, taps pass through to the page.
        IsHitTestVisible = false;
        if (animate && IsLoaded)
            Animate(appearing: false);
        else
        {
            _running?.Stop();
            _running = null;
            Visibility = Visibility.Collapsed;
        }
        UIElement? back = _focusBefore;
        _focusBefore = null;
        // Focus is restored only on an animated close, and only if the element is still in a
        // visual tree.
        if (animate && back?.XamlRoot is not null)
            back.Focus(FocusState.Programmatic);
        answer.TrySetResult(confirmed);
    }

    /// <summary>
    /// A fade with a slight scale; reduce-motion drops the scale and uses the
    /// reduced fade duration.
    /// </summary>
    private void Animate(bool appearing)
    {
        // The Completed guard below ignores a stopped board, so a reversed animation never applies
        // stale end values.
        _running?.Stop();
        bool reduce = ValneLioTheme.ReduceMotion;
        Duration duration = new(reduce ? ConfirmationCardLogic.ReducedFadeDuration : ConfirmationCardLogic.FadeDuration);
        double from = appearing ? 0 : 1, to = appearing ? 1 : 0;
        // With reduce-motion the rest scale is 1, so there is no scale change. Otherwise opening
        // scales from 0.96 to 1 and closing from 1 to 0.96.
        double rest = reduce ? 1 : 0.96;
        double scaleFrom = appearing ? rest : 1, scaleTo = appearing ? 1 : rest;

        // End values are set as base values first; stopping a storyboard reverts to them, so they
        // must already be final.
        _backdrop.Opacity = to;
        _card.Opacity = to;
        _scale.ScaleX = _scale.ScaleY = scaleTo;
        // Not loaded: there is nothing to animate, so settle synchronously.
        if (!IsLoaded)
        {
            if (!appearing) Visibility = Visibility.Collapsed;
            return;
        }

        Storyboard board = new();
        void AddAnimation(DependencyObject target, string property, double a, double b)
        {
            DoubleAnimation d = new() { From = a, To = b, Duration = duration, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            Storyboard.SetTarget(d, target);
            Storyboard.SetTargetProperty(d, property);
            board.Children.Add(d);
        }
        AddAnimation(_backdrop, "Opacity", from, to);
        AddAnimation(_card, "Opacity", from, to);
        if (!reduce)
        {
            AddAnimation(_scale, "ScaleX", scaleFrom, scaleTo);
            AddAnimation(_scale, "ScaleY", scaleFrom, scaleTo);
        }
        board.Completed += (_, _) =>
        {
            if (_running != board) return;
            // Stop releases the animated values, and the assignments below pin the end state.
            board.Stop();
            _running = null;
            _backdrop.Opacity = to;
            _card.Opacity = to;
            _scale.ScaleX = _scale.ScaleY = scaleTo;
            // The card stays visible if a new card opened during the fade-out.
            if (!appearing && _answer is null) Visibility = Visibility.Collapsed;
        };
        _running = board;
        board.Begin();
    }

    private void ApplyColors()
    {
        _card.Background = ThemeBrushes.Get(this, "SurfaceCardBrush");
        _card.BorderBrush = ThemeBrushes.Get(this, "SurfaceCardBorderBrush");
        _title.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
        _message.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
    }

    private static Button StyledButton(string styleKey)
    {
        Button button = new();
        // If the style is missing, the button keeps its default style.
        if (Application.Current?.Resources.TryGetValue(styleKey, out object? style) == true)
            button.Style = (Style)style;
        return button;
    }
}
