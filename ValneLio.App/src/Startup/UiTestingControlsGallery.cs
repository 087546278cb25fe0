/*
 * Builds a standalone window that shows the app's themed controls with fixed sample data, so UI
 * tests can find each one by automation id and drive it. Show builds everything in one pass: a
 * sidebar rail, a scrolling content pane and a confirmation host layered over both. Every
 * interactive control writes a short tag to a single shared text block, which tests read to
 * confirm what fired. The optional flags are applied only after the root has loaded, by work
 * queued at low priority, because scrolling and pressing need a laid-out tree. GlowFace builds the
 * two command buttons that carry their own hover glow.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ValneLio.Core.Auth;
using ValneLio.Core.Models;
using ValneLio.Core.Settings;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Presentation;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.System;
using Windows.Foundation;
using Windows.Graphics;
using Colors = Microsoft.UI.Colors;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation.Peers;

namespace ValneLio.App.Startup;

/// <summary>An isolated preview of the app's controls, in a window of its own, for UI testing.</summary>
/// <remarks>The optional flags scroll to the second section, press the info target, and summon
/// the confirmation card.</remarks>
internal static class UiTestingControlsGallery
{
    /// <summary>
    /// Used as the window's title when the window is created.
    /// </summary>
    public const string Title = "ValneLio controls (UI testing)";
    /// <summary>
    /// Holds the most recent window returned by Show; each call replaces it.
    /// </summary>
    static Microsoft.UI.Xaml.Window? s_window;

    /// <param name="openDropdown">Expand the dwell-time menu as the gallery opens, so the list can be
    /// scored without clicking.</param>
    /// <param name="showSecondSection">Scroll the content pane so the buttons section is in view.</param>
    /// <param name="openConfirmation">Summon the sign-out confirmation card.</param>
    /// <param name="pinInfo">Press the help (?) target, so its popup can be scored without hovering.</param>
    public static Microsoft.UI.Xaml.Window Show(bool dark, bool openDropdown, bool showSecondSection = false, bool openConfirmation = false, bool pinInfo = false)
    {
        // The one readout that every handler below overwrites with a tag such as "area=Answers" or
        // "toggle=off"; it stays "none" until something fires.
        TextBlock lastEvent = new TextBlock { Text = "none", FontSize = 12, Margin = new Thickness(0, 24, 0, 0) };
        AutomationProperties.SetAutomationId(lastEvent, "galleryLastEvent");
        // These locals start null, but all are assigned before Show returns, so the handlers and
        // the deferred RevealSecondSection never see them unset.
        List<SettingsSidebarItem>? items = null;
        SliderRow? slider = null;
        Grid? root = null;
        MenuRow? dwell = null;
        LiveSectionLabel? second = null;
        StackPanel? page = null;
        ScrollViewer? scroll = null;
        InfoButton? info = null;
        // The four Live areas; selecting one only changes the look.
        (string id, string Names, string Status, string Glyph)[] areas =
        [
            ("Listening", "Listening", "3 apps", LiveSubTabs.AreaGlyph(LiveSubTab.Audio)),
            ("Answers", "Answers", "Technical · Teleprompter", LiveSubTabs.AreaGlyph(LiveSubTab.Responses)),
            ("AboutYou", "About you", "2 files", LiveSubTabs.AreaGlyph(LiveSubTab.PersonalContext)),
            ("ScreenAnalysis", "Screen analysis", "Hot corner", LiveSubTabs.AreaGlyph(LiveSubTab.Analyse)),
        ];

        var sidebar = new GroupStackPanel { Spacing = 2, Padding = new Thickness(12, 8, 12, 18) };
        AutomationProperties.SetAutomationId(sidebar, "galleryAreas");
        AutomationProperties.SetName(sidebar, "Gallery areas");

        // The list is filled before any click can happen, so each item's handler sees all four
        // items.
        items = [];
        foreach (var (id, name, status, glyph) in areas)
        {
            var item = new SettingsSidebarItem { Title = name, Status = status, Glyph = glyph, IsSelected = id == "Listening" };
            AutomationProperties.SetAutomationId(item, $"galleryArea_{id}");
            // Clicking an item selects only that item: if "Answers" is clicked, its IsSelected
            // becomes true, the other three become false, and the readout shows "area=Answers".
            item.Click += (_, _) => { foreach (var i in items) i.IsSelected = ReferenceEquals(i, item); lastEvent.Text = $"area={id}"; };
            items.Add(item);
            sidebar.Children.Add(item);
        }

        // The help target with its label.
        var infoRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(12, 18, 0, 0) };
        var infoLabel = new TextBlock { Text = "What Live keeps", FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        // The popup text is the privacy bullets, one per line, each with a bullet prefix.
        info = new InfoButton { OpensOnHover = true, Text = string.Join("\n", LivePaneLogic.PrivacyBullets.Select(b => $"• {b}")), TextAutomationId = "galleryInfoHoverText" };
        AutomationProperties.SetAutomationId(info, "galleryInfoHover");
        AutomationProperties.SetName(info, "What Live keeps");
        infoRow.Children.Add(infoLabel);
        infoRow.Children.Add(info);
        sidebar.Children.Add(infoRow);

        // The two buttons that summon a confirmation card.
        var signOut = new Button { Content = "Sign out…", Margin = new Thickness(12, 12, 0, 0) };
        // If the style key isn't in the app resources, the button keeps its default style; the
        // same lookup is repeated for every styled button below.
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var ss)) signOut.Style = (Microsoft.UI.Xaml.Style)ss;
        AutomationProperties.SetAutomationId(signOut, "galleryConfirmSignOut");
        // Overrides the hover glow kind for this button to Neutral.
        HoverGlowLayer.SetKindOverride(signOut, HoverGlowKind.Neutral);
        var save = new Button { Content = "Save name…", Margin = new Thickness(12, 8, 0, 0) };
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ValneLioPrimaryButtonStyle", out var sp)) save.Style = (Microsoft.UI.Xaml.Style)sp;
        AutomationProperties.SetAutomationId(save, "galleryConfirmSave");
        sidebar.Children.Add(signOut);
        sidebar.Children.Add(save);

        page = new StackPanel { Padding = new Thickness(32, 18, 32, 32) };

        var back = new Button { Content = "Restore" };
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var bs)) back.Style = (Microsoft.UI.Xaml.Style)bs;
        AutomationProperties.SetAutomationId(back, "galleryHeaderTrailing");

        // The Restore button sits in the header's Trailing slot; a back request only writes "back"
        // to the readout.
        var header = new LivePageHeader { Title = "Advanced", TitleAutomationId = "galleryTitle", Subtitle = "How answers sound and where they show", BackTitle = "Answers", Trailing = back };
        header.BackRequested += delegate { lastEvent.Text = "back"; };
        page.Children.Add(header);

        var picker = new MenuRow
        {
            Label = "Mode",
            Identifier = "galleryModePicker",
            Options =
            [
                new AppDropdownOption("meeting", "Meeting"),
                new AppDropdownOption("microphone", "Microphone only"),
                new AppDropdownOption("auto", "Automatic"),
            ],
            SelectedId = "meeting",
        };
        // The handler gets the option id, not its label, so picking "Automatic" shows
        // "galleryModePicker=auto".
        picker.Chosen += (_, id) => lastEvent.Text = $"galleryModePicker={id}";
        page.Children.Add(picker);

        // Dwell times from 0.0 to 2.0 seconds in tenths.
        var dwellOptions = Enumerable.Range(0, 21)
            .Select(i => new AppDropdownOption((i / 10.0).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture),
                i == 0 ? "Instant" : (i / 10.0).ToString("0.0 s", System.Globalization.CultureInfo.InvariantCulture)))
            .ToList();
        // The options use ids "0.0" to "2.0" in tenths; i = 15 gives the id "1.5" with label "1.5
        // s", which is the preselected entry, and i = 0 gives "0.0" labelled "Instant". SelectedId
        // must match one of these id strings exactly, and the invariant culture keeps the decimal
        // point a dot on every locale.
        dwell = new MenuRow
        {
            Label = "Activation time",
            Description = "How long the pointer rests in the corner",
            Identifier = "galleryDwellPicker",
            Options = dwellOptions,
            SelectedId = "1.5",
        };
        dwell.Chosen += (_, id) => lastEvent.Text = $"galleryDwellPicker={id}";
        page.Children.Add(dwell);

        // A disabled picker that says why through its help text.
        var disabled = new MenuRow
        {
            Label = "Echo protection",
            Identifier = "galleryDisabledPicker",
            Options = [new AppDropdownOption("on", "On"), new AppDropdownOption("off", "Off")],
            SelectedId = "on",
            IsMenuEnabled = false,
            Help = "Not while Live is on",
        };
        page.Children.Add(disabled);

        page.Children.Add(new LiveSectionLabel { Text = "Responding" });
        var drill = new DrillInRow { Label = "Advanced", Summary = "Auto-respond on · Follow my speech", Identifier = "galleryDrillInRow" };
        drill.Invoked += (_, _) => lastEvent.Text = "drill";
        page.Children.Add(drill);
        var toggle = new SwitchRow { Label = "Auto-respond", Description = "Answer each question as soon as it is asked", SwitchId = "galleryAutoRespondToggle", IsOn = true };
        toggle.Toggled += (_, on) => lastEvent.Text = $"toggle={(on ? "on" : "off")}";
        page.Children.Add(toggle);

        var record = new Button { Content = "Record" };
        if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var rs)) record.Style = (Microsoft.UI.Xaml.Style)rs;
        AutomationProperties.SetAutomationId(record, "galleryRecordButton");
        page.Children.Add(new LiveSettingRow { Label = "Respond now", Description = "Ctrl+Shift+Space", Identifier = "gallerySettingRow", Trailing = record });

        slider = new SliderRow { Label = "Stay visible for", ValueText = "6 s", SliderAutomationId = "gallerySecondsSlider", ValueAutomationId = "gallerySecondsValue" };
        // Minimum and Maximum are set before Value, so 6 falls inside the 1 to 20 range when it is
        // applied.
        slider.Slider.Minimum = 1; slider.Slider.Maximum = 20; slider.Slider.StepFrequency = 1; slider.Slider.Value = 6;
        // The handler is attached after the initial value is set, so the starting text comes from
        // ValueText above; afterwards each change is shown rounded to whole seconds, for example
        // 12 becomes "12 s".
        slider.Slider.ValueChanged += (_, e) => slider.ValueText = $"{e.NewValue:0} s";
        page.Children.Add(slider);

        page.Children.Add(new LiveSectionLabel { Text = "Skills", Accent = true });
        var chips = new WrappingPanel();
        foreach (var s in new[] { "Swift", "C#", "Distributed systems", "SQL", "Kubernetes", "Product sense", "Mentoring", "Rust" })
            chips.Children.Add(new LiveChip { Text = s });
        page.Children.Add(chips);

        page.Children.Add(new LiveSectionLabel { Text = "Requirements" });
        var body = new StackPanel { Spacing = 6 };
        foreach (var line in new[] { "Five years of backend work", "Experience with queues", "Clear writing" })
            body.Children.Add(new TextBlock { Text = line, FontSize = 14, TextWrapping = TextWrapping.Wrap });
        // Count is given as 3 to match the three lines in the body panel.
        var collapsible = new CollapsibleListRow { Title = "What they want", Count = 3, Identifier = "galleryCollapsible", Body = body };
        collapsible.IsOpenChanged += (_, open) => lastEvent.Text = $"collapsible={(open ? "open" : "closed")}";
        page.Children.Add(collapsible);

        // The readout goes just above the Buttons section, so scrolling to that section also
        // brings it into view.
        page.Children.Add(lastEvent);
        second = new LiveSectionLabel { Text = "Buttons", TextAutomationId = "galleryButtonsLabel" };
        page.Children.Add(second);
        var row = new WrappingPanel();
        // Each tuple gives the automation id, label, style key and enabled state; the last button
        // reuses the primary style but is disabled.
        foreach (var (id, text, style, enabled) in new[]
        {
            ("galleryPrimaryButton", "Start Live", "ValneLioPrimaryButtonStyle", true),
            ("gallerySecondaryButton", "Check now", "ValneLioSecondaryButtonStyle", true),
            ("galleryDestructiveButton", "Disconnect", "ValneLioDestructiveButtonStyle", true),
            ("galleryDisabledButton", "Disabled", "ValneLioPrimaryButtonStyle", false),
        })
        {
            var button = new Button { Content = text, IsEnabled = enabled };
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(style, out var bst)) button.Style = (Microsoft.UI.Xaml.Style)bst;
            AutomationProperties.SetAutomationId(button, id);
            button.Click += (_, _) => lastEvent.Text = $"button={id}";
            row.Children.Add(button);
        }
        // Command faces that carry their own hover glow.
        row.Children.Add(GlowFace("galleryDashboardButton", "Account dashboard", "AccentStatusTextBrush", "AccentStatusBackgroundBrush", "AccentStatusBorderBrush", HoverGlowKind.Dashboard, dark));
        row.Children.Add(GlowFace("gallerySignOutButton", "Sign out", "DestructiveTextBrush", "DestructiveBackgroundBrush", null, HoverGlowKind.SignOut, dark));
        page.Children.Add(row);

        page.Children.Add(new LiveSectionLabel { Text = "How ValneLio fires" });
        // The corner picker and the shortcut panel are not added to the page directly; each one
        // becomes the content of a choice card below.
        var corner = new CornerPicker { Corner = ScreenCorner.TopLeft };
        corner.CornerChosen += (_, chosen) => lastEvent.Text = $"corner={chosen}";

        var shortcut = new ShortcutKeyCardsPanel { Helper = "One modifier or more, plus a letter or number" };
        shortcut.KeyCards.Caps = ["Ctrl", "Alt", "E"];
        var recordShortcut = new Button { Content = "Record" };
        if (Application.Current.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var shortcutStyle)) recordShortcut.Style = (Style)shortcutStyle;
        AutomationProperties.SetAutomationId(recordShortcut, "recordShortcut");
        recordShortcut.Click += (_, _) => lastEvent.Text = "record";
        shortcut.Trailing = recordShortcut;

        var activation = new ChoiceCardGroup { Identifier = "activationMode", AccessibleName = "How ValneLio fires" };
        activation.Add("corner", "activationMode_corner", "Hot corner", "Rest the pointer in a corner of the screen", "\uE962", corner);
        activation.Add("hotkey", "activationMode_hotkey", "Shortcut", "Press the keys together; nothing fires by accident", "\uE765", shortcut);
        // The initial choice is set before the SelectionChanged handler is attached, so this
        // handler doesn't report it.
        activation.SelectedId = "corner";
        activation.SelectionChanged += (_, id) => lastEvent.Text = $"activationMode={id}";
        page.Children.Add(activation);

        root = new Grid { RequestedTheme = ValneLioTheme.ElementThemeFor(dark) };
        // Three columns: a 216-pixel rail, a 1-pixel divider, and the pane, which takes the rest
        // of the width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(216) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The content pane scrolls on its own.
        scroll = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        AutomationProperties.SetAutomationId(scroll, "galleryContentPane");

        // The sidebar has no column set, so it stays in column 0.
        var divider = new SettingsSidebarRule();
        Grid.SetColumn(divider, 1);
        Grid.SetColumn(scroll, 2);
        root.Children.Add(sidebar);
        root.Children.Add(divider);
        root.Children.Add(scroll);

        // Added last and spanning all columns, so the card sits over both the rail and the pane.
        var host = new ConfirmationCardHost();
        // Grid draws later children above earlier ones, so adding the host last and spanning all
        // three columns puts the card over the rail and the pane.
        Grid.SetColumnSpan(host, 3);
        root.Children.Add(host);

        // Awaits the card and then writes its result, for example "confirm=SignOut:false" when the
        // card returns false. Both buttons and the openConfirmation flag go through this function.
        async void Confirm(string name, ConfirmationRequest request)
        {
            var ok = await ConfirmationCardHost.ShowAsync(root, request);
            lastEvent.Text = $"confirm={name}:{(ok ? "true" : "false")}";
        }
        signOut.Click += (_, _) => Confirm("SignOut", ConfirmationCopy.SignOut());
        save.Click += (_, _) => Confirm("SaveName", ConfirmationCopy.SaveProfile(new PassEditChange(null, "Ada")));

        // Brushes are looked up per theme by key, because these elements are built in code, not in
        // markup.
        root.Background = ThemeBrushes.Get(dark, "SurfaceWindowBrush");
        lastEvent.Foreground = ThemeBrushes.Get(dark, "TextTertiaryBrush");
        infoLabel.Foreground = ThemeBrushes.Get(dark, "TextSecondaryBrush");
        foreach (var text in body.Children.OfType<TextBlock>())
            text.Foreground = ThemeBrushes.Get(dark, "TextSecondaryBrush");

        var window = new Microsoft.UI.Xaml.Window { Title = Title, Content = root };
        // The theme is applied to the window after its content is set.
        ValneLioTheme.Apply(window, dark);

        // 880 x 649 DIPs, scaled to the window's DPI.
        var scale = Dpi.ScaleOfWindow(WinRT.Interop.WindowNative.GetWindowHandle(window));
        window.AppWindow.Resize(new SizeInt32((int)Math.Round(880 * scale), (int)Math.Round(649 * scale)));
        window.Activate();
        // Opening waits for Loaded and then queues at low priority, so the dropdown opens after
        // pending layout has run.
        if (openDropdown) root.Loaded += (_, _) => root.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, dwell.Dropdown.Open);
        // A single deferred pass handles all three flags, so the scroll, the press and the card
        // happen in a fixed order.
        if (showSecondSection || openConfirmation || pinInfo)
            root.Loaded += (_, _) => root.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, RevealSecondSection);

        // Runs once the pane has laid out: scroll to the second section, press the help target,
        // then summon the card.
        void RevealSecondSection()
        {
            if (showSecondSection)
            {
                // Page is the scroll viewer's content, so the top of the Buttons label in page
                // coordinates is the vertical offset to pass to ChangeView.
                var inPage = ((UIElement)second).TransformToVisual(page);
                Point at = default;
                var y = inPage.TransformPoint(at).Y;
                scroll.ChangeView(null, y, null, disableAnimation: true);
            }
            // Focus is set first so the pressed help target also holds keyboard focus.
            if (pinInfo) info.Focus(FocusState.Programmatic);
            if (pinInfo)
                (FrameworkElementAutomationPeer.CreatePeerForElement(info) as IInvokeProvider)?.Invoke();
            // The card is summoned last, after any scroll and press.
            if (openConfirmation) Confirm("SignOut", ConfirmationCopy.SignOut());
        }

        s_window = window;
        return window;
    }

    /// <summary>A command face with a hover glow layer over its label, on a padded themed surface.</summary>
    static Button GlowFace(string id, string text, string foreground, string background, string? border, HoverGlowKind kind, bool dark)
    {
        // The vertical margin pads the face around the label. If the foreground key is missing
        // from the theme, the label gets whatever ThemeBrushes.Get returns.
        var label = new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = ThemeBrushes.Get(dark, foreground), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 9, 0, 9) };
        // A null border key means no border brush and a thickness of 0; otherwise the border is 1
        // pixel. The radius of 9 is repeated on the glow layer and the button so all three share
        // the same corners.
        var grid = new Grid { MinWidth = 160, CornerRadius = new CornerRadius(9), Background = ThemeBrushes.Get(dark, background), BorderBrush = border is null ? null : ThemeBrushes.Get(dark, border), BorderThickness = new Thickness(border is null ? 0 : 1) };
        grid.Children.Add(label);
        // The glow layer is added after the label, so it draws over it.
        grid.Children.Add(HoverGlowLayer.Create(kind, 9));
        var face = new AutomationValueButton { Content = grid, CornerRadius = new CornerRadius(9) };
        AutomationProperties.SetAutomationId(face, id);
        // The automation name repeats the visible text, because the button's content is a grid and
        // not a plain string.
        AutomationProperties.SetName(face, text);
        return face;
    }
}
