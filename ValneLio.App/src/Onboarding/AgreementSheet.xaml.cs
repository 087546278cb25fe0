/*
 * Builds the consent sheet's wording in code, then mirrors an attached OnboardingViewModel. The
 * constructor fills the texts and adds one grid row for each PrivacyRows entry. Attach subscribes
 * to the view model's PropertyChanged, and every change re-runs Apply, which refreshes the details
 * toggle and shows or hides Details. The links, the toggle and both buttons forward to the view
 * model and do nothing while none is attached. Opened resets the sheet each time it is presented.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Onboarding;

public sealed partial class AgreementSheet : UserControl
{
    /// <summary>
    /// Null until Attach and again after Detach, and every click handler checks it first.
    /// </summary>
    private OnboardingViewModel? _vm;
    /// <summary>
    /// Last visibility applied to Details. It starts false, so a first Apply with details hidden
    /// leaves Details alone and plays no fade.
    /// </summary>
    private bool _detailsShown;

    public AgreementSheet()
    {
        InitializeComponent();

        SheetTitle.Text = "Agree to continue";

        Sentence.Inlines.Add(new Run { Text = "By continuing you agree to the " });
        // The lambda reads _vm when the link is clicked, not when it is built, so the link acts on
        // whichever view model is attached at that moment.
        Sentence.Inlines.Add(Link("Terms of use", () => _vm?.OpenTerms()));
        Sentence.Inlines.Add(new Run { Text = " and the " });
        Sentence.Inlines.Add(Link("Privacy policy", () => _vm?.OpenPrivacy()));
        Sentence.Inlines.Add(new Run { Text = "." });
        // The sentence is split into runs and hyperlinks, so its accessible name is given as one
        // plain string and must be edited along with the runs above.
        AutomationProperties.SetName(Sentence, "By continuing you agree to the Terms of use and the Privacy policy.");

        Pledge.Text = "Use ValneLio only for preparation and practice, never "
            + "in a real interview, exam or assessment where outside help "
            + "isn’t allowed.";

        Summary.Text = "Only the display under your pointer is read, and only "
            + "when you trigger ValneLio. Each trigger sends that one still "
            + "frame, plus the text read from it on this computer, for "
            + "analysis. Neither is ever written to disk.";

        PracticeLine.Text = "For practice and mock interviews. Don’t use "
            + "ValneLio during a real test or assessment, including on "
            + "coding platforms like HackerRank or CodeChef. Each trigger "
            + "sends the screenshot and the text read on this computer.";

        // Each subject and detail pair becomes a two-column grid: the subject takes the star
        // column and wraps, and the detail takes only the width it needs.
        foreach ((string subject, string detail) in OnboardingViewModel.PrivacyRows)
        {
            var position = new Grid { ColumnSpacing = 12 };
            position.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            position.ColumnDefinitions.Add(
                new ColumnDefinition { Width = GridLength.Auto });

            var subjectText = new TextBlock
            {
                Text = subject,
                Style = (Style)Application.Current.Resources["SettingsRowHelperStyle"],
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
            };
            var detailText = new TextBlock
            {
                Text = detail,
                Style = (Style)Application.Current.Resources["ValneLioValueTextStyle"],
            };
            // Only the detail is placed explicitly; the subject stays in the default column 0.
            Grid.SetColumn(detailText, 1);

            position.Children.Add(subjectText);
            position.Children.Add(detailText);
            Rows.Children.Add(position);
        }

        Caption.Text = "Capture only content you are authorised to send.";

        NoPermission.Text = "Windows asks for no permission to read the screen. "
            + "ValneLio takes single still frames, only when you trigger it, "
            + "and never records.";

        CancelButton.Content = "Cancel";
        AgreeButton.Content = "Agree";

        // Runs now and again on every theme switch, so the link colour follows the current theme.
        ActualThemeChanged += (_, _) => ApplyLinkColours();
        ApplyLinkColours();
    }

    public Button DefaultButton => AgreeButton;

    public double SheetMaxHeight
    {
        // Values below 240 are raised to 240, so 180 gives 240 and 500 stays 500.
        set => Sheet.MaxHeight = Math.Max(240, value);
    }

    public void Attach(OnboardingViewModel vm)
    {
        // Attaching the same instance again returns early, so OnChanged is never subscribed twice
        // to one view model.
        if (ReferenceEquals(_vm, vm))
            return;
        // Unsubscribes the previous view model first, so it no longer drives this sheet.
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        // Syncs at once without a fade, so the sheet shows the view model's current state as soon
        // as it is attached.
        Apply(animate: false);
    }

    public void Detach()
    {
        if (_vm is null)
            return;
        _vm.PropertyChanged -= OnChanged;
        _vm = null;
    }

    /// <summary>Agreement presented: the details are collapsed again and the
    /// body scrolls back to the top.</summary>
    public void Opened()
    {
        // The expanded state lives in the view model, so it is reset there rather than on Details
        // directly.
        if (_vm is not null)
            _vm.PrivacyDetailsShown = false;
        // Only the vertical offset is given, and it is 0, so the body jumps to the top with no
        // scroll animation.
        Body.ChangeView(null, 0, null, disableAnimation: true);
        // Focus the consenting action itself: Enter alone must mean
        // "I agree".
        AgreeButton.Focus(FocusState.Programmatic);
    }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Every property change re-runs Apply, whatever its name. Apply stops after the toggle
        // refresh unless the shown flag has flipped.
        Apply(animate: true);
    }

    private void Apply(bool animate)
    {
        OnboardingViewModel? vm = _vm;
        if (vm is null)
            return;

        // The toggle's label, help text and expanded or collapsed status are refreshed on every
        // call, even when visibility stays the same.
        DetailsToggle.Content = vm.PrivacyToggleText;
        AutomationProperties.SetHelpText(DetailsToggle, vm.PrivacyToggleHint);
        AutomationProperties.SetItemStatus(
            DetailsToggle, vm.PrivacyDetailsShown ? "Expanded" : "Collapsed");

        bool showing = vm.PrivacyDetailsShown;
        // Visibility, and the fade, only change when the flag differs from what was last applied.
        if (showing == _detailsShown)
            return;
        _detailsShown = showing;

        Details.Visibility = showing ? Visibility.Visible : Visibility.Collapsed;

        // Short content fade, no height animation.
        if (!showing || !animate || !IsLoaded)
            return;
        // The fade plays only when opening, animating and loaded, so hiding is instant and
        // Attach's first sync never fades. It lasts 160 ms with reduced motion and 220 ms
        // otherwise.
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = new Duration(TimeSpan.FromMilliseconds(ValneLioTheme.ReduceMotion ? 160 : 220)),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
        };
        var storyboard = new Storyboard();
        Storyboard.SetTarget(animation, Details);
        Storyboard.SetTargetProperty(animation, "Opacity");
        storyboard.Children.Add(animation);
        storyboard.Begin();
    }

    /// <summary>Inline links carry explicit colour, set again on each
    /// theme change.</summary>
    private void ApplyLinkColours()
    {
        // Without a current Application, the brush lookup is skipped.
        if (Application.Current is null)
            return;
        Brush accent = ThemeBrushes.Get(this, "AccentStatusTextBrush")!;
        // Only Hyperlink inlines are recoloured; the plain runs keep the sentence's own
        // foreground.
        foreach (Inline inline in Sentence.Inlines)
        {
            if (inline is Hyperlink link)
                link.Foreground = accent;
        }
    }

    private static Hyperlink Link(string text, Action click)
    {
        // Builds an underlined hyperlink holding one run of text, and each click calls the given
        // action.
        var link = new Hyperlink { UnderlineStyle = UnderlineStyle.Single };
        link.Inlines.Add(new Run { Text = text });
        link.Click += (_, _) => click();
        return link;
    }

    private void OnDetailsClick(object sender, RoutedEventArgs e)
    {
        // Flips only the view model flag; Details changes when the view model's change
        // notification reaches Apply.
        if (_vm is not null)
            _vm.PrivacyDetailsShown = !_vm.PrivacyDetailsShown;
    }

    /// <summary>
    /// Cancel and Agree forward to the view model and are ignored while it is detached.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e) => _vm?.CancelAgreement();

    private void OnAgreeClick(object sender, RoutedEventArgs e) => _vm?.Agree();
}
