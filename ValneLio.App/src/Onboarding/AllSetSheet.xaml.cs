/*
 * Shows the last onboarding sheet: the host attaches a view model, then calls Opened to show its
 * try-it text, play the badge and focus Done, whose click calls the view model's Done.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Onboarding;

public sealed partial class AllSetSheet : UserControl
{
    private OnboardingViewModel? _vm;

    public AllSetSheet()
    {
        InitializeComponent();
        AllSetTitle.Text = "You’re all set";
        DoneButton.Content = "Done";
    }

    public Button DefaultButton => DoneButton;

    public void Attach(OnboardingViewModel vm) => _vm = vm;

    public void Detach() => _vm = null;

    public void Opened()
    {
        // With no view model attached, the text is empty and Done clicks do nothing.
        TryIt.Text = _vm?.TryIt ?? "";
        Badge.Play();
        DoneButton.Focus(FocusState.Programmatic);
    }

    private void OnDoneClick(object sender, RoutedEventArgs e) => _vm?.Done();
}
