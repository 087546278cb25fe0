/*
 * Turns a button into a shortcut recorder: a click toggles recording, and losing focus or pressing
 * Escape cancels it. While recording, key presses are described and validated through
 * ShortcutRecorder. A valid combination is shown on the key cards, recording ends, and the hot key
 * goes to whatever trigger the callback returns at that moment. Every start and stop calls the
 * changed callback.
 */
using System;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.ViewModels;
using VirtualKey = global::Windows.System.VirtualKey;

namespace ValneLio.App.Settings;

/// <summary>
/// The neutral capture-shortcut recorder. It carries no trigger kind; the trigger it
/// records for is supplied by the caller.
/// </summary>
internal sealed class CaptureShortcutRecorder
{
    private readonly Button _button;
    /// <summary>
    /// Called on each use, so the recorder follows the current trigger; a null result skips trigger
    /// calls but recording still toggles.
    /// </summary>
    private readonly Func<TriggerViewModel?> _trigger;
    private readonly ShortcutKeyCardsPanel _cards;
    private readonly Action<string?> _showProblem;
    private readonly Action _changed;

    public CaptureShortcutRecorder(
        Button button,
        Func<TriggerViewModel?> trigger,
        ShortcutKeyCardsPanel cards,
        Action<string?> showProblem,
        Action changed)
    {
        _button = button;
        _trigger = trigger;
        _cards = cards;
        _showProblem = showProblem;
        _changed = changed;

        button.Click += (_, _) =>
        {
            if (IsRecording) Cancel();
            else Begin();
        };
        // Begin takes focus, so moving focus elsewhere ends recording.
        button.LostFocus += (_, _) => Cancel();
        button.PreviewKeyDown += OnPreviewKeyDown;
    }

    public bool IsRecording { get; private set; }

    public void Begin()
    {
        if (IsRecording) return;

        IsRecording = true;
        _button.Content = "Press keys…";
        _showProblem(null);
        _button.Focus(FocusState.Programmatic);
        _trigger()?.SetRecording(true);
        _changed();
    }

    public void Cancel()
    {
        if (!IsRecording) return;

        IsRecording = false;
        _button.Content = "Record";
        var trigger = _trigger();
        if (trigger is not null)
        {
            trigger.SetRecording(false);
            // Stopping replaces any problem text with an AltGr warning for the trigger's current
            // hot key, or clears it.
            _showProblem(trigger.HotKey.IsAltGrProne
                ? "Ctrl+Alt may act as AltGr on your keyboard layout."
                : null);
        }
        _changed();
    }

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!IsRecording) return;

        e.Handled = true; // keep Space/Enter from activating the button
        if (e.Key == VirtualKey.Escape)
        {
            Cancel();
            return;
        }

        // Either Windows key counts as the fourth modifier passed to Describe.
        var power = Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows);
        var name = ShortcutRecorder.Describe(
            e.Key, Down(VirtualKey.Control), Down(VirtualKey.Menu), Down(VirtualKey.Shift), power);
        if (name is null) return; // a lone modifier: keep waiting

        var validated = ShortcutRecorder.Validate(name);
        if (validated.HotKey is not { } hotKey)
        {
            _showProblem(validated.Error);
            return;
        }

        _cards.KeyCards.HotKey = hotKey;
        // Cancel runs first and shows a message based on the trigger's old hot key, so the
        // validation warning must follow to overwrite it.
        Cancel();
        _showProblem(validated.Warning);

        var trigger = _trigger();
        // The task is discarded, so the handler does not wait for the hot key to be applied.
        if (trigger is not null) _ = trigger.SetHotKeyAsync(hotKey);
    }

    /// <summary>
    /// Reads live key state when the key goes down instead of taking modifiers from the event.
    /// </summary>
    private static bool Down(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(global::Windows.UI.Core.CoreVirtualKeyStates.Down);
}
