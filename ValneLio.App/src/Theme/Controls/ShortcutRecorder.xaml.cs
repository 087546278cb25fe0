using System;
using System.Collections.Generic;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ValneLio.Core.Models;
using VirtualKey = Windows.System.VirtualKey;
using CoreVirtualKeyStates = Windows.UI.Core.CoreVirtualKeyStates;

namespace ValneLio.App.Theme.Controls;

/// <summary>A shortcut field: shows the current binding as keycaps next to a button that starts capturing;
/// the next full combination replaces it.</summary>
public sealed partial class ShortcutRecorder : UserControl
{
    /// <summary>
    /// The callback runs on every change of the bound value, including ones from data binding. It
    /// keeps the AltGr note in step, and ShowWarningFor ignores it while a capture is running.
    /// </summary>
    public static readonly DependencyProperty HotKeyProperty = DependencyProperty.Register(
        nameof(HotKey), typeof(HotKey), typeof(ShortcutRecorder),
        new PropertyMetadata(null, (d, _) => ((ShortcutRecorder)d).ShowWarningFor(((ShortcutRecorder)d).HotKey)));

    public const string InvalidMessage = "Use at least one modifier and one letter or number.";
    public const string AltGrWarning = "Ctrl+Alt may act as AltGr on your keyboard layout.";

    private const string IdleHelp = "One modifier or more, plus a letter or number";
    private const string RecordingHelp = "Press the combination, or Esc to cancel";

    public ShortcutRecorder()
    {
        InitializeComponent();
        // The button's content switches between "Record" and "Press keys…", so a fixed automation
        // name gives screen readers one stable label.
        AutomationProperties.SetName(RecordButton, "Record shortcut");
        // A recorder abandoned mid-capture (page navigated away) must not stay in capture mode.
        Unloaded += (_, _) => Cancel();
    }

    /// <summary>Raised with <see langword="true"/> when capture begins and <see langword="false"/> when it ends
    /// (accepted, cancelled, or focus lost).</summary>
    public event EventHandler<bool>? RecordingChanged;

    /// <summary>Raised after a new, parseable combination has replaced the bound value.</summary>
    public event EventHandler<HotKey>? HotKeyChanged;

    public HotKey? HotKey
    {
        get => (HotKey?)GetValue(HotKeyProperty);
        set => SetValue(HotKeyProperty, value);
    }

    /// <summary>Whether the field is currently capturing a new combination.</summary>
    public bool IsRecording { get; private set; }

    /// <summary>Checks the value before it is bound: <see langword="null" /> plus a user-facing message when
    /// <see cref="HotKey.Parse"/> rejects it, otherwise the warning that applies to the parsed combination.</summary>
    public static ShortcutValidation Validate(string value)
    {
        HotKey hotKey;
        try { hotKey = HotKey.Parse(value); }
        catch (SettingsValidationException)
        {
            // A rejected value carries no HotKey and no warning, only the user-facing error.
            return new ShortcutValidation(null, InvalidMessage, null);
        }

        return new ShortcutValidation(hotKey, null, hotKey.IsAltGrProne ? AltGrWarning : null);
    }

    /// <summary>Renders a captured key combination in <see cref="HotKey"/> notation (modifiers in ctrl, alt, shift,
    /// win order), or <see langword="null" /> while only modifiers are held — the combination is incomplete until a
    /// non-modifier lands.</summary>
    public static string? Describe(VirtualKey key, bool ctrl, bool alt, bool shift, bool win)
    {
        if (IsModifier(key)) return null;

        // Capacity 5 covers the four possible modifiers plus the key itself.
        var parts = new List<string>(5);
        if (ctrl) parts.Add("ctrl");
        if (alt) parts.Add("alt");
        if (shift) parts.Add("shift");
        if (win) parts.Add("win");
        parts.Add(KeyText(key));
        return string.Join('+', parts);
    }

    /// <summary>Starts capturing; the next full combination is taken as the new binding and Esc cancels instead. A
    /// no-op while already capturing.</summary>
    public void Begin()
    {
        if (IsRecording) return;
        IsRecording = true;
        RecordButton.Content = "Press keys…";
        Helper.Text = RecordingHelp;
        Problem.Visibility = Visibility.Collapsed;
        // Keys are captured by the button's PreviewKeyDown, so the button must hold focus. Losing
        // that focus cancels the capture.
        RecordButton.Focus(FocusState.Programmatic);
        RecordingChanged?.Invoke(this, true);
    }

    /// <summary>Ends a capture without binding a new value. A no-op when not recording.</summary>
    public void Cancel()
    {
        if (!IsRecording) return;
        IsRecording = false;
        RecordButton.Content = "Record";
        Helper.Text = IdleHelp;
        ShowWarningFor(HotKey);
        RecordingChanged?.Invoke(this, false);
    }

    private void OnRecordClick(object sender, RoutedEventArgs e)
    {
        if (IsRecording) Cancel();
        else Begin();
    }

    // Losing focus mid-capture (tabbing away, clicking elsewhere) abandons the recording rather than stranding it.
    private void OnRecordLostFocus(object sender, RoutedEventArgs e) => Cancel();

    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (!IsRecording) return;
        e.Handled = true;  // Swallow every key even while only modifiers are held: no native button activation mid-capture.
        if (e.Key == VirtualKey.Escape)
        {
            Cancel();
            return;
        }

        // Modifier state is read from the current thread's keyboard, and either Windows key counts
        // as win. Ctrl+Shift+K gives "ctrl+shift+K".
        var text = Describe(e.Key, Down(VirtualKey.Control), Down(VirtualKey.Menu), Down(VirtualKey.Shift),
            Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows));
        if (text is null) return;  // Only modifiers yet: keep capturing.

        var validation = Validate(text);
        // An invalid combination shows the error but keeps capturing, so the user can try again at
        // once.
        if (validation.HotKey is not { } hotKey)
        {
            ShowProblem(validation.Error);
            return;
        }

        // HotKey is set while IsRecording is still true, so its callback skips the warning. Cancel
        // then shows it for the new value. RecordingChanged(false) is raised before HotKeyChanged.
        HotKey = hotKey;
        Cancel();
        HotKeyChanged?.Invoke(this, hotKey);
    }

    // The AltGr note is a standing fact about the binding, so it shows whenever the bound value changes
    // and clears when that value isn't AltGr-prone.
    private void ShowWarningFor(HotKey? hotKey)
    {
        // During capture the problem line belongs to capture errors; Begin has already collapsed
        // it.
        if (IsRecording) return;
        ShowProblem(hotKey is { IsAltGrProne: true } ? AltGrWarning : null);
    }

    private void ShowProblem(string? message)
    {
        Problem.Text = message ?? "";
        Problem.Visibility = message is null ? Visibility.Collapsed : Visibility.Visible;
        if (message is null) return;
        // No peer exists until an automation client has asked for one. Creating it here means the
        // announcement is still raised.
        var peer = FrameworkElementAutomationPeer.FromElement(Problem)
            ?? FrameworkElementAutomationPeer.CreatePeerForElement(Problem);
        peer?.RaiseNotificationEvent(
            AutomationNotificationKind.ActionCompleted, AutomationNotificationProcessing.ImportantMostRecent,
            message, "ShortcutRecorderProblem");
    }

    private static bool Down(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);

    private static bool IsModifier(VirtualKey key) => key is
        VirtualKey.Control or VirtualKey.LeftControl or VirtualKey.RightControl or
        VirtualKey.Menu or VirtualKey.LeftMenu or VirtualKey.RightMenu or
        VirtualKey.Shift or VirtualKey.LeftShift or VirtualKey.RightShift or
        VirtualKey.LeftWindows or VirtualKey.RightWindows;

    /// <summary>
    /// Virtual-key codes for A–Z and 0–9 equal their ASCII characters. Numpad digits map to the
    /// same digits, so NumberPad7 gives "7". Other keys use the lowercased enum name, such as "f5".
    /// </summary>
    private static string KeyText(VirtualKey key) => key switch
    {
        >= VirtualKey.A and <= VirtualKey.Z => ((char)key).ToString(),
        >= VirtualKey.Number0 and <= VirtualKey.Number9 => ((char)key).ToString(),
        >= VirtualKey.NumberPad0 and <= VirtualKey.NumberPad9 => ((char)('0' + (key - VirtualKey.NumberPad0))).ToString(),
        _ => key.ToString().ToLowerInvariant(),
    };
}
