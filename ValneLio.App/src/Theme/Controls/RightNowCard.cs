/*
 * Renders a "Right now" tag beside a sentence built from RightNowPart runs. Show swaps in a new
 * sentence and decides whether to replay a typing effect or briefly flash the text. Three
 * TextBlocks share one grid cell: an invisible _reserve holding the full sentence, so the card's
 * size stays fixed while typing; _shown, holding the typed prefix plus a caret; and _flash, an
 * overlay that colors only Important parts. The typing timer advances _typed through Step, and the
 * hold timer fades the overlay back out. Redraw rebuilds all three blocks from _parts and _typed,
 * and Finish, run on Unloaded, stops the timers and any animation.
 */
using System;
using System.Collections.Generic;
using ValneLio.Live.Presentation;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.UI.Text;

namespace ValneLio.App.Theme.Controls;


public sealed class RightNowCard
{
    /// <summary>
    /// Exposed through Root; Show writes the spoken sentence to its ValueText and to its automation
    /// help text.
    /// </summary>
    private readonly ValueGrid _root = new();
    private readonly Border _card = new() { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), Padding = new Thickness(18, 14, 18, 14) };
    private readonly Border _tag = new() { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1), Padding = new Thickness(6, 1, 6, 1) };
    private readonly TextBlock _tagText = SettingsControls.Text(11, FontWeights.SemiBold, false);
    private readonly TextBlock _reserve = SentenceBlock();
    private readonly TextBlock _shown = SentenceBlock();
    private readonly TextBlock _flash = SentenceBlock();
    private readonly DispatcherTimer _typing = new() { Interval = LivePaneLogic.TypingInterval };
    private readonly DispatcherTimer _hold = new() { Interval = LivePaneLogic.FlashHold };
    private IReadOnlyList<RightNowPart> _parts = Array.Empty<RightNowPart>();
    private string? _typingKey;
    private string? _flashKey;
    /// <summary>
    /// int.MaxValue means not typing: any value at or above the parts' length makes Redraw show the
    /// full sentence.
    /// </summary>
    private int _typed = int.MaxValue;
    /// <summary>
    /// The storyboard currently fading _flash; Completed handlers compare against it to ignore
    /// boards that have been replaced.
    /// </summary>
    private Storyboard? _flashBoard;

    public RightNowCard(string automationId)
    {
        AutomationProperties.SetAutomationId(_root, automationId);
        AutomationProperties.SetName(_root, "Right now");
        _root.HorizontalAlignment = HorizontalAlignment.Stretch;
        _tagText.Text = "Right now";
        _tag.Child = _tagText;
        _tag.VerticalAlignment = VerticalAlignment.Top;
        _tag.Margin = new Thickness(0, 2, 0, 0);
        _reserve.Opacity = 0;
        _flash.Opacity = 0;
        _flash.IsHitTestVisible = false;
        var stack = new Grid();
        stack.Children.Add(_reserve);
        stack.Children.Add(_shown);
        stack.Children.Add(_flash);
        var body = new Grid { ColumnSpacing = 14 };
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(stack, 1);
        body.Children.Add(_tag);
        body.Children.Add(stack);
        _card.Child = body;
        _root.Children.Add(_card);
        _typing.Tick += (_, _) => Step();
        // When the hold ends, the overlay fades from whatever opacity it has back to 0.
        _hold.Tick += (_, _) => { _hold.Stop(); FadeFlash(0, LivePaneLogic.FlashFade); };
        _root.Unloaded += (_, _) => Finish();
        SettingsControls.FollowTheme(_root, Redraw);
    }

    public FrameworkElement Root => _root;

    /// <summary>
    /// On the first call nothing animates. A changed typingKey restarts typing if the card is
    /// loaded and motion is allowed, and otherwise shows the full sentence. An unchanged typingKey
    /// with a changed flashKey flashes. For example, Show(p, "a", "x") shows the text, Show(q, "b",
    /// "x") types q from 0, and Show(q, "b", "y") flashes.
    /// </summary>
    public void Show(IReadOnlyList<RightNowPart> parts, string? typingKey, string? flashKey, string spoken)
    {
        var first = _typingKey is null;
        var restart = !first && typingKey != _typingKey;
        // A restart never flashes as well, because flashed requires restart to be false.
        var flashed = !first && !restart && flashKey != _flashKey;
        _parts = parts;
        _typingKey = typingKey;
        _flashKey = flashKey;
        _root.ValueText = spoken;
        AutomationProperties.SetHelpText(_root, spoken);
        var typeIt = _root.IsLoaded && !ValneLioTheme.ReduceMotion;
        if (restart && typeIt)
        {
            _typed = 0;
            _typing.Start();
        }
        else if (restart || first)
        {
            _typing.Stop();
            _typed = int.MaxValue;
        }
        if (flashed) Flash();
        Redraw();
    }

    public bool IsTyping => _typing.IsEnabled;

    private static TextBlock SentenceBlock()
    {
        var text = SettingsControls.Text(15, FontWeights.Medium);
        AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
        return text;
    }

    private void Step()
    {
        _typed++;
        // Once _typed reaches the length LivePaneLogic reports for _parts, the timer stops and
        // _typed goes back to the int.MaxValue sentinel.
        if (_typed >= LivePaneLogic.Length(_parts))
        {
            _typing.Stop();
            _typed = int.MaxValue;
        }
        Redraw();
    }

    private void Flash()
    {
        _hold.Stop();
        // Without animation the overlay jumps straight to full opacity; the hold timer still ends
        // the flash, and FadeFlash then sets it directly to 0.
        if (!_root.IsLoaded || ValneLioTheme.ReduceMotion)
        {
            StopFlashBoard();
            _flash.Opacity = 1;
            _hold.Start();
            return;
        }
        FadeFlash(1, LivePaneLogic.FlashIn);
        _hold.Start();
    }

    private void FadeFlash(double to, TimeSpan duration)
    {
        StopFlashBoard();
        if (ValneLioTheme.ReduceMotion || !_root.IsLoaded)
        {
            _flash.Opacity = to;
            return;
        }
        var from = _flash.Opacity;
        var fade = new DoubleAnimation { From = from, To = to, Duration = new Duration(duration), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(fade, _flash);
        Storyboard.SetTargetProperty(fade, "Opacity");
        var board = new Storyboard();
        board.Children.Add(fade);
        board.Completed += (_, _) =>
        {
            // Ignores completion of a board that a newer fade has already replaced.
            if (!ReferenceEquals(_flashBoard, board)) return;
            // Stopping a storyboard reverts the animated property, so the end value is written
            // explicitly afterward.
            board.Stop();
            _flashBoard = null;
            _flash.Opacity = to;
        };
        _flashBoard = board;
        board.Begin();
    }

    private void StopFlashBoard()
    {
        if (_flashBoard is null) return;
        // Captures the mid-animation opacity before Stop reverts it, so an interrupted fade leaves
        // the overlay where it was and the next fade starts from there.
        var held = _flash.Opacity;
        _flashBoard.Stop();
        _flashBoard = null;
        _flash.Opacity = held;
    }

    private void Finish()
    {
        _typing.Stop();
        _hold.Stop();
        StopFlashBoard();
        _typed = int.MaxValue;
        _flash.Opacity = 0;
    }

    private void Redraw()
    {
        // The int.MaxValue sentinel always makes this false.
        var typing = _typed < LivePaneLogic.Length(_parts);
        var current = typing ? LivePaneLogic.Typed(_parts, _typed) : _parts;
        // _reserve always holds the full sentence, which fixes the layout size.
        Fill(_reserve, _parts, false, false);
        Fill(_shown, current, typing, false);
        // The overlay follows the same prefix as _shown, so the highlighted parts line up with the
        // visible text.
        Fill(_flash, current, false, true);
        _card.Background = ThemeBrushes.Get(_root, "SurfaceCardBrush");
        _card.BorderBrush = ThemeBrushes.Get(_root, "SurfaceCardBorderBrush");
        _tag.BorderBrush = ThemeBrushes.Get(_root, "InformBorderBrush");
        _tagText.Foreground = ThemeBrushes.Get(_root, "InformTextBrush");
    }

    private void Fill(TextBlock block, IReadOnlyList<RightNowPart> parts, bool caret, bool timeOnly)
    {
        block.Inlines.Clear();
        var body = ThemeBrushes.Get(_root, "TextPrimaryBrush");
        var inform = ThemeBrushes.Get(_root, "InformTextBrush");
        var accent = ThemeBrushes.Get(_root, "AccentFillBrush");
        foreach (var part in parts)
        {
            // Empty parts add no run.
            if (part.Text.Length == 0) continue;
            var emph = part.Kind != RightNowKind.Plain;
            block.Inlines.Add(new Run
            {
                Text = part.Text,
                FontWeight = emph ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = timeOnly ? (part.Kind == RightNowKind.Important ? accent : SettingsControls.Clear)
                                      : (emph ? inform : body)
            });
        }
        // The caret is appended only to _shown, and only while typing.
        if (caret) block.Inlines.Add(new Run { Text = "▏", Foreground = inform });
    }
}
