using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System.ComponentModel;
using ValneLio.App.Theme;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Account;

/// <summary>
/// The invite-code stage.
/// A single bordered field with the fixed "TE-" prefix drawn quietly inside it, the way a lock or the
/// currency sign would be. When the view model locks the field, the status line explains why and the
/// user does not type again.
/// The field is bound by hand rather than through XAML {Binding}: a text box that formats its own caret on
/// every change is the classic source of jumped cursors, so the value goes in programmatically and comes out of
/// one guarded event.
/// </summary>
public sealed partial class InviteView : UserControl
{
    private InviteViewModel? _vm;
    private bool _applying;

    public InviteView()
    {
        InitializeComponent();

        FieldLabel.Text = "Invite code";
        PrefixText.Text = "TE-";
        Field.PlaceholderText = "XXXX-XXXX";
        AutomationProperties.SetName(Field, "Invite code");
        AutomationProperties.SetName(ValidMark, "Code accepted");

        RetryButton.Content = "Try again";
        ChangeCodeButton.Content = "Use a different code";

        // Everything resolves Theme tokens, so a theme switch just re-reads them.
        ActualThemeChanged += (_, _) => Apply();
    }

    public void Attach(InviteViewModel vm)
    {
        // Attaching the same view model again does nothing, so the handler is never added twice.
        if (ReferenceEquals(_vm, vm)) return;
        // Drops the old view model's subscription first, so a replaced one no longer drives this
        // view.
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        Apply();
    }

    public void Detach()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= OnChanged;
        _vm = null;
    }

    /// <summary>Called by the screen when this stage appears, so typing can begin at once.</summary>
    public void FocusField() => DispatcherQueue.TryEnqueue(() => Field.Focus(FocusState.Programmatic));

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // PropertyChanged may be raised off the UI thread. Controls are only touched on it, so
        // Apply runs at once or is queued.
        if (DispatcherQueue.HasThreadAccess) Apply();
        else DispatcherQueue.TryEnqueue(Apply);
    }

    private void Apply()
    {
        var vm = _vm;
        if (vm is null) return;

        // Set before writing Field.Text so the TextChanged raised by that write is ignored.
        _applying = true;
        try
        {
            // Avoid re-pushing an unchanged value: resetting the text mid-edit sends the caret home.
            if (Field.Text != vm.Code)
            {
                Field.Text = vm.Code;
                Field.SelectionStart = Field.Text.Length;
            }
        }
        finally
        {
            _applying = false;
        }

        // Lock the field from the view model's state on every apply, so a programmatic retry unlocks it too.
        Field.IsReadOnly = vm.FieldLocked;
        Field.IsEnabled = !vm.FieldLocked;
        PrefixText.Opacity = vm.FieldLocked ? 0.85 : 1;

        // A null status shows an empty line and collapses it.
        Status.Text = vm.Status ?? "";
        Status.Visibility = vm.Status is null ? Visibility.Collapsed : Visibility.Visible;
        // Brushes are only looked up when an Application exists. Otherwise the status and border
        // keep their current brushes.
        if (Microsoft.UI.Xaml.Application.Current is not null)
        {
            Status.Foreground = ThemeBrushes.Get(this, vm.Tone switch
            {
                StatusTone.Success => "AccentStatusTextBrush",
                StatusTone.Error => "DestructiveTextBrush",
                _ => "TextSecondaryBrush",
            });
            Field.BorderBrush = ThemeBrushes.Get(this, vm.Tone switch
            {
                StatusTone.Success => "AccentStatusBorderBrush",
                StatusTone.Error => "DestructiveBorderBrush",
                _ => "SurfaceControlBorderBrush",
            });
        }

        Progress.Visibility = vm.ShowsProgress ? Visibility.Visible : Visibility.Collapsed;
        Progress.IsActive = vm.ShowsProgress;
        ValidMark.Visibility = vm.ShowsValidMark ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.Visibility = vm.ShowsRetry ? Visibility.Visible : Visibility.Collapsed;
        // This button follows the lock alone, so a locked field always offers another code.
        ChangeCodeButton.Visibility = vm.FieldLocked ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>The prefix is an overlay, so the typed text must start just after it. It sizes itself, so the padding tracks it.</summary>
    private void OnPrefixSizeChanged(object sender, SizeChangedEventArgs e)
    {
        var p = Field.Padding;
        // The 10 matches the prefix's left margin, so typed text starts just past the prefix. For
        // example, a prefix 24 wide gives a left padding of 34. Top, right and bottom padding keep
        // their current values.
        Field.Padding = new Thickness(10 + e.NewSize.Width, p.Top, p.Right, p.Bottom);
    }

    /// <summary>
    /// Pushes what the user typed back into the view model. While <c>_applying</c> is set, the VM is echoing
    /// its own value back and must not be written again.
    /// </summary>
    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        // Also returns when nothing is attached, so typing then changes no state.
        if (_applying || _vm is null) return;
        _vm.Code = Field.Text;
        // If the VM normalised the input (see Code setter), echo its version so the caret stays consistent.
        if (Field.Text != _vm.Code)
        {
            _applying = true;
            try { Field.Text = _vm.Code; Field.SelectionStart = Field.Text.Length; }
            finally { _applying = false; }
        }
    }

    private void OnRetry(object sender, RoutedEventArgs e) => _vm?.RetryCommand.Execute(null);

    private void OnChangeCode(object sender, RoutedEventArgs e)
    {
        _vm?.ChangeCodeCommand.Execute(null);
        FocusField();
    }
}
