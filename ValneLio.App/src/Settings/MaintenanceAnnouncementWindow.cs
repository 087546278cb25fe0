/*
 * Builds two pieces of WinUI interface in code. LiveSetupBanner creates its card once, wires its
 * language menu and buttons to the owning pane and that pane's view model, and on each Apply
 * re-reads a LiveSettingsViewModel to set text, visibility and progress; when the view model has a
 * setup line, that line takes precedence over the view model's defaults.
 * MaintenanceAnnouncementWindow shows one announcement at a time in a popover window. It builds
 * the view, sizes it and centres it on a monitor's work area, and shows it without activation
 * while keeping it topmost. It reports the close choice once through the callback, then fades the
 * view out and closes the window.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using ValneLio.App.Live;
using ValneLio.App.Overlay;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Notices;
using ValneLio.Core.Platform;
using ValneLio.Windows.Overlay;
using ValneLio.Windows.System;
using ValneLio.Windows.ViewModels;
using WinRT.Interop;
using Ellipse = Microsoft.UI.Xaml.Shapes.Ellipse;
using FontWeights = Microsoft.UI.Text.FontWeights;
using GridUnitType = Microsoft.UI.Xaml.GridUnitType;
using PointInt32 = Windows.Graphics.PointInt32;
using RectInt32 = Windows.Graphics.RectInt32;

namespace ValneLio.App.Settings;

/// <summary>The setup banner at the top of the Live pane: its own rounded card, visible in both themes and to assistive technology.</summary>
internal sealed class LiveSetupBanner
{
    private readonly FrameworkElement _host;
    /// <summary>
    /// When this is false, _languageRow and _language are never assigned, so Apply checks this flag
    /// before it touches either of them.
    /// </summary>
    private readonly bool _showsLanguage;
    private readonly TextBlock _title;
    private readonly ProgressRing _spinner;
    private readonly FontIcon _warning;
    private readonly TextBlock _text;
    private readonly ProgressBar _progress;
    private readonly TextBlock _detail;
    private readonly Grid _languageRow;
    private readonly LiveLanguageMenu _language;
    private readonly PrimaryButton _download;
    private readonly PrimaryButton _retry;
    private readonly Button _cancel;

    /// <summary>Builds the card.</summary>
    public LiveSetupBanner(LivePane pane, bool showsLanguage)
    {
        _host = pane;
        _showsLanguage = showsLanguage;
        var card = new Border { CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1) };
        // Root is a GroupStackPanel that holds only the bordered card, and it carries the
        // automation id and name, so assistive technology finds the whole card as one named group.
        Root = new GroupStackPanel();
        Root.Children.Add(card);
        AutomationProperties.SetAutomationId(Root, "liveSetupCard");
        AutomationProperties.SetName(Root, "Set up Live");

        var panel = new StackPanel { Padding = new Thickness(24), Spacing = 14 };
        card.Child = panel;

        // The readiness prompt: a filled circle with a microphone, then the title.
        var circle = new Ellipse();
        var mic = SettingsControls.Glyph("\uE8D6", 15, false); // Microphone
        mic.HorizontalAlignment = HorizontalAlignment.Center;
        var badge = new Grid { Width = 32, Height = 32 };
        badge.Children.Add(circle);
        badge.Children.Add(mic);
        // The badge is decorative, so it is moved to the raw accessibility view; a screen reader
        // then reaches the title text and not the icon.
        AutomationProperties.SetAccessibilityView(badge, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        _title = SettingsControls.Text(17, FontWeights.SemiBold);
        _title.Text = "Set up Live";
        _title.VerticalAlignment = VerticalAlignment.Center;
        var headline = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        headline.Children.Add(badge);
        headline.Children.Add(_title);
        panel.Children.Add(headline);

        // The spinner and the warning glyph share the auto-sized column 0, in the same cell. Apply
        // sets the visibility of each one separately from the setup line, and the status text sits
        // in the star column beside them.
        var status = new Grid { ColumnSpacing = 8 };
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        status.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _spinner = new ProgressRing { Width = 12, Height = 12, IsActive = false, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0) };
        _warning = SettingsControls.Glyph("\uE7BA", 11, false); // Warning
        _warning.VerticalAlignment = VerticalAlignment.Top;
        _warning.Margin = new Thickness(0, 3, 0, 0);
        status.Children.Add(_spinner);
        status.Children.Add(_warning);
        _text = SettingsControls.Text(13);
        Grid.SetColumn(_text, 1);
        AutomationProperties.SetAutomationId(_text, "liveSetupStatus");
        // A polite live region lets a screen reader announce each status change that Apply writes,
        // without interrupting what is being read.
        AutomationProperties.SetLiveSetting(_text, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        status.Children.Add(_text);
        // The range is 0 to 1, so progress values are fractions: a value of 0.25 fills a quarter
        // of the bar.
        _progress = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6 };
        _detail = SettingsControls.Text(12, null, false);
        _detail.FontFamily = SettingsControls.CodeFont;
        AutomationProperties.SetAutomationId(_detail, "liveModeDownloadDetail");
        AutomationProperties.SetAutomationId(_progress, "liveSetupProgress");
        AutomationProperties.SetName(_progress, "Live setup");
        var indicator = new StackPanel { Spacing = 8 };
        indicator.Children.Add(status);
        indicator.Children.Add(_progress);
        indicator.Children.Add(_detail);
        panel.Children.Add(indicator);

        // This stays null when the language row is not built; the theme callback below captures
        // it, which is why that callback checks it for null.
        TextBlock? languageLabel = null;
        if (showsLanguage)
        {
            _languageRow = new Grid { ColumnSpacing = 12 };
            AutomationProperties.SetAutomationId(_languageRow, "liveSetupLanguageRow");
            _languageRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            _languageRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            languageLabel = SettingsControls.Text(13.5, FontWeights.Medium, false);
            languageLabel.Text = "Language";
            languageLabel.VerticalAlignment = VerticalAlignment.Center;
            _language = new LiveLanguageMenu { VerticalAlignment = VerticalAlignment.Center, PickerAutomationId = "liveSetupLanguagePicker" };
            // Choices in the menu are forwarded to the pane. The banner keeps no language state of
            // its own, and Apply pushes the current values back into the menu.
            _language.LanguageChosen += language => pane.ChooseLanguage(language);
            _language.RegionChosen += locale => pane.ChooseRegion(locale);
            Grid.SetColumn(_language, 1);
            _languageRow.Children.Add(languageLabel);
            _languageRow.Children.Add(_language);
            panel.Children.Add(_languageRow);
        }

        _download = new PrimaryButton { Padding = new Thickness(18, 8, 18, 8) };
        _retry = new PrimaryButton { Content = "Try again", Padding = new Thickness(18, 8, 18, 8) };
        _cancel = new Button { Content = "Cancel" };
        AutomationProperties.SetAutomationId(_download, "liveModeDownloadButton");
        AutomationProperties.SetAutomationId(_retry, "liveModeRetryButton");
        AutomationProperties.SetAutomationId(_cancel, "liveModeCancelButton");
        // The secondary style is used only when the application resources define it; otherwise
        // Cancel keeps the default Button style.
        if (Application.Current.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var secondary))
            _cancel.Style = (Style)secondary;
        // Each click goes through pane.ViewModel?, so the buttons do nothing while the pane has no
        // view model.
        _download.Click += (_, _) => pane.ViewModel?.Download();
        _retry.Click += (_, _) => pane.ViewModel?.Retry();
        _cancel.Click += (_, _) => pane.ViewModel?.CancelDownload();
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        actions.Children.Add(_download);
        actions.Children.Add(_retry);
        actions.Children.Add(_cancel);
        panel.Children.Add(actions);

        var lockIcon = SettingsControls.Glyph("\uE72E", 11, false);
        var privacy = SettingsControls.Text(12);
        privacy.Text = "Speech is turned into text on this computer. ValneLio never saves your conversations.";
        AutomationProperties.SetAutomationId(privacy, "liveModeSetupPrivacyLine");
        var privacyLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        privacyLine.Children.Add(lockIcon);
        privacyLine.Children.Add(privacy);
        panel.Children.Add(privacyLine);

        // Every brush is looked up against the card inside the callback given to FollowTheme, so
        // no colour is fixed at construction.
        SettingsControls.FollowTheme(card, () =>
        {
            card.Background = ThemeBrushes.Get(card, "SurfaceCardBrush");
            card.BorderBrush = ThemeBrushes.Get(card, "SurfaceCardBorderBrush");
            circle.Fill = ThemeBrushes.Get(card, "AccentFillBrush");
            mic.Foreground = ThemeBrushes.Get(card, "AccentOnFillBrush");
            _title.Foreground = ThemeBrushes.Get(card, "TextPrimaryBrush");
            _spinner.Foreground = ThemeBrushes.Get(card, "TextSecondaryBrush");
            _warning.Foreground = ThemeBrushes.Get(card, "WarningBrush");
            _detail.Foreground = ThemeBrushes.Get(card, "TextSecondaryBrush");
            if (languageLabel != null) languageLabel.Foreground = ThemeBrushes.Get(card, "TextPrimaryBrush");
            lockIcon.Foreground = ThemeBrushes.Get(card, "TextTertiaryBrush");
            privacy.Foreground = ThemeBrushes.Get(card, "TextTertiaryBrush");
        });
    }

    /// <summary>Root panel of the card.</summary>
    public GroupStackPanel Root { get; }

    /// <summary>Shows the setup state: the status line with its spinner or warning, progress,
    /// detail, the language row and whichever of Download, Try again and Cancel applies.</summary>
    public void Apply(LiveSettingsViewModel vm)
    {
        // With no setup line, the status shows SetupIntro, the spinner and warning are hidden, and
        // the detail is empty and collapsed. The bar then appears only when progress is
        // indeterminate, Download is shown exactly when CanDownload is true, and Try again and
        // Cancel are hidden.
        _title.Text = vm.SetupTitleText;
        var line = vm.SetupLine;
        _text.Text = line?.Text ?? vm.SetupIntro;
        _spinner.IsActive = line?.IsWorking == true;
        _spinner.Visibility = Shown(line?.IsWorking == true);
        _warning.Visibility = Shown(line?.IsFailure == true);
        // The bar appears when the line carries a progress value or when progress is
        // indeterminate, and its value falls back to vm.SetupProgress when the line has none.
        _progress.Visibility = Shown(line?.Progress is not null || vm.SetupProgressIndeterminate);
        _progress.IsIndeterminate = vm.SetupProgressIndeterminate;
        _progress.Value = line?.Progress ?? vm.SetupProgress;
        _detail.Text = line?.Detail ?? "";
        _detail.Visibility = Shown(line?.Detail is not null);
        if (_showsLanguage)
        {
            _language.Apply(vm.SpeechLanguage, vm.SpeechLocale, vm.SpeechFlagLocale, vm.SpeechRegions, vm.LanguageLocked);
            // The language row is shown only while a download can be started.
            _languageRow.Visibility = Shown(vm.CanDownload);
        }
        _download.Content = vm.SetupButtonTitle;
        // When a setup line exists, its ShowsDownload flag decides on its own, even if CanDownload
        // says otherwise.
        _download.Visibility = Shown(line is null ? vm.CanDownload : line.ShowsDownload);
        _retry.Visibility = Shown(line?.ShowsRetry == true);
        _cancel.Visibility = Shown(line?.ShowsCancel == true);
    }

    /// <summary>
    /// Collapsed takes hidden parts out of layout, so the card shrinks to the rows that apply.
    /// </summary>
    private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>WinUI's <see cref="IMaintenanceAnnouncementPresenter"/>: a small, themed notification centred in the work area of the monitor
/// under the pointer, faded in.</summary>
/// <remarks>Shown without activation and kept topmost; whether it is excluded from screen capture follows the screenshot preference.</remarks>
public sealed class MaintenanceAnnouncementWindow : IMaintenanceAnnouncementPresenter
{
    public const string WindowTitle = "ValneLio maintenance";

    /// <summary>
    /// This is read once at each Present, so each notice takes the theme in force when it opens.
    /// </summary>
    private readonly Func<bool> _dark;
    private readonly IMonitorLocator _monitors;
    private readonly ILogSink _log;
    /// <summary>
    /// This is non-null from Present until the fade-out completes, and it is the only guard against
    /// a second notice.
    /// </summary>
    private Window? _window;

    /// <summary>Builds the presenter; <paramref name="dark"/> reports whether the notice should use the dark theme.</summary>
    public MaintenanceAnnouncementWindow(Func<bool> dark, IMonitorLocator monitors, ILogSink log)
    {
        _dark = dark;
        _monitors = monitors;
        _log = log;
    }

    /// <summary>Whether a notice is on screen.</summary>
    public bool IsShowing => _window != null;

    /// <inheritdoc />
    public void Present(MaintenanceAnnouncement announcement, MaintenanceAnnouncementContent content, Action<bool> closed)
    {
        // A call that arrives while a notice is showing is ignored, and its closed callback is
        // never invoked.
        if (_window != null) return;
        var dark = _dark();
        var view = new MaintenanceAnnouncementView(content) { RequestedTheme = ValneLioTheme.ElementThemeFor(dark) };
        // The popover receives the inverse of OverlaysVisibleInCaptureForScreenshots, so the
        // screenshot preference decides whether the notice is kept out of screen capture.
        var window = CaptureExcludedWindow.CreatePopover(!CaptureExcludedWindow.OverlaysVisibleInCaptureForScreenshots);
        window.Title = WindowTitle;
        window.Content = view;
        ValneLioTheme.Apply(window, dark);
        _window = window;
        var handle = WindowNative.GetWindowHandle(window);
        // CloseRequested may fire more than once. The done flag makes closed run once, with the
        // remind value of the first request, and starts only one fade-out.
        var done = false;
        view.CloseRequested += remind =>
        {
            if (done) return;
            done = true;
            closed(remind);
            view.FadeOut(() =>
            {
                // The slot is cleared only if it still refers to this window, and only after the
                // fade ends; from then on Present accepts a new notice.
                if (_window == window) _window = null;
                window.Close();
            });
        };
        // Each drag event adds its dx and dy offsets to the window's current position.
        new LivePointerDrag(view.DragSurface).Moved += (dx, dy) =>
        {
            var position = window.AppWindow.Position;
            window.AppWindow.Move(new PointInt32(position.X + dx, position.Y + dy));
        };
        // The window is placed before Show so that it first appears in position. It is placed
        // again on Loaded, when XamlRoot and the measured height reflect the real content.
        Place(window, view);
        window.AppWindow.Show(activateWindow: false);
        // Topmost is enforced through the native handle after the window is shown, because it was
        // shown without activation.
        OverlayWindowStyles.EnsureTopmost(handle);
        view.Loaded += (_, _) => { Place(window, view); view.FadeIn(); };
        // The log records the exclusion state read back from the handle, not the value that was
        // requested.
        _log.Log(LogCategory.System, LogLevel.Information, $"Maintenance announcement window shown; kind={announcement.Kind} excluded={(DisplayAffinity.IsExcluded(handle) ? "true" : "false")}");
    }

    private void Place(Window window, MaintenanceAnnouncementView view)
    {
        // When no monitor is found under the pointer, the primary monitor is used.
        var monitor = _monitors.MonitorUnderPointer() ?? _monitors.Primary();
        // The scale comes from the XAML root when it is available and positive, then from the
        // monitor's scale, then 1.0; before the view is loaded, XamlRoot may be null.
        var scale = view.XamlRoot?.RasterizationScale is { } rasterization && rasterization > 0
            ? rasterization
            : monitor.Scale > 0 ? monitor.Scale : 1.0;
        // The view is measured at a fixed width of 480 with unbounded height, and both sizes are
        // multiplied by the scale. At scale 1.5, the width becomes 720, and a desired height of
        // 201.3 gives Ceiling(301.95) = 302.
        view.Measure(new global::Windows.Foundation.Size(480, double.PositiveInfinity));
        var widthDip = (int)Math.Round(480 * scale);
        var heightDip = (int)Math.Ceiling(view.DesiredSize.Height * scale);
        var work = monitor.WorkArea;
        // Integer division centres the window. In a work area at (0,0) that is 1920 by 1040, the
        // 720 by 302 window above lands at x = 600 and y = 369. A window wider than the work area
        // gets an x that is left of work.X.
        var x = work.X + (work.Width - widthDip) / 2;
        var y = work.Y + (work.Height - heightDip) / 2;
        window.AppWindow.MoveAndResize(new RectInt32(x, y, widthDip, heightDip));
    }
}
