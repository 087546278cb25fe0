/*
 * Builds and refreshes the microphone card and the answer-output pages of the Live settings pane.
 * BuildMicrophoneCard and BuildOutput create the layout once and keep their rows in fields;
 * ApplyListening later fills those same fields from a LiveSettingsViewModel, so the card has to be
 * built before any apply. User changes go back the other way, through event handlers that set
 * view-model properties or call the settings' async setters without awaiting them. Motion is kept
 * small: FadeIn and RevealCallApps run only when the audio source switches while the Audio page is
 * the one showing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Models;
using ValneLio.Live;
using ValneLio.Live.Presentation;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;
using Microsoft.UI.Xaml.Media.Animation;

namespace ValneLio.App.Settings;

public sealed partial class LivePane : UserControl
{
    /// <summary>
    /// Lays out the card and wires its events but reads no view-model state; every value shown
    /// here, including the echo options and the selection, comes from a later ApplyListening.
    /// </summary>
    private GroupStackPanel BuildMicrophoneCard()
    {
        var card = new GroupStackPanel { Margin = new Thickness(0, 28, 0, 0) };
        AutomationProperties.SetAutomationId(card, "liveModeMicrophoneCard");
        AutomationProperties.SetName(card, "Your microphone");
        var frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(PointerWidth, 18, PointerWidth, 6),
        };
        var body = new StackPanel();
        body.Children.Add(new SectionHeading(15)
        {
            Title = "Your microphone",
            Subtitle = "How Live hears you, and how it keeps the other person’s voice out of your mic.",
            Margin = new Thickness(0, 0, 0, 12),
        });
        // The row and its text block are both kept because ShowHeadphones in ApplyListening needs
        // the pair to update the advice.
        _headphonesRow = HeadphonesRow("liveModeHeadphonesRow", 13, out var headphonesText);
        _headphonesRowText = headphonesText;
        _headphonesRow.Margin = new Thickness(0, 0, 0, 12);
        body.Children.Add(_headphonesRow);
        _echoRow.Description = "Removes sound your mic picks up from your speakers. Software + Windows adds a short delay.";
        // Turns the chosen id back into a position in EchoModeIds; an id not in that list becomes
        // -1.
        _echoRow.Chosen += (_, id) => { if (_vm is { } v) v.EchoModeIndex = IndexOf(LiveSettingsViewModel.EchoModeIds, id); };
        body.Children.Add(_echoRow);

        var speech = new GroupStackPanel();
        AutomationProperties.SetAutomationId(speech, "liveSpeechEngineGroup");
        AutomationProperties.SetName(speech, "Speech engine");
        var speechBody = new StackPanel { Spacing = 6 };
        speechBody.Children.Add(_speechLabel);
        _speechWarningRow = WarningRow("liveSpeechEngineWarning", out var speechWarningText, size: 12);
        _speechWarning = speechWarningText;
        speechBody.Children.Add(_speechWarningRow);
        _speechRow.Body = speechBody;
        speech.Children.Add(_speechRow);
        _graphicsCardRow.Description = "Faster speech recognition, with less load on the processor";
        // While _applying is set, a Toggled event is not written back to the view model, so only
        // user flips change UseGraphicsCard.
        _graphicsCardRow.Toggled += (_, on) => { if (!_applying && _vm is { } v) v.UseGraphicsCard = on; };
        speech.Children.Add(_graphicsCardRow);
        body.Children.Add(speech);

        _lockedNote.Text = "End Live to change the source, meeting apps or echo protection.";
        AutomationProperties.SetAutomationId(_lockedNote, "liveModeAudioLockedNote");
        _lockedRow.Body = _lockedNote;
        body.Children.Add(_lockedRow);
        frame.Child = body;
        card.Children.Add(frame);
        // The brushes are looked up inside the callback rather than once, so the frame picks up
        // new colours whenever the theme changes.
        SettingsControls.FollowTheme(card, () =>
        {
            frame.Background = ThemeBrushes.Get(card, "SurfaceCardBrush");
            frame.BorderBrush = ThemeBrushes.Get(card, "SurfaceCardBorderBrush");
        });
        return card;
    }

    /// <summary>
    /// Pairs ids and titles by position, so ids ["a","b"] with titles ["A","B"] give options (a, A)
    /// and (b, B); titles needs at least as many entries as ids or titles[i] throws.
    /// </summary>
    private static List<AppDropdownOption> Options(IReadOnlyList<string> ids, IReadOnlyList<string> titles)
    {
        var options = new List<AppDropdownOption>();
        options.AddRange(ids.Select((id, i) => new AppDropdownOption(id, titles[i])));
        return options;
    }

    /// <summary>
    /// Copies the list and searches it in order; an absent id returns -1.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> ids, string id) => ids.ToList().IndexOf(id);

    /// <summary>
    /// Out-of-range indexes, including -1 from IndexOf, return "" instead of throwing; index 3 in a
    /// three-item list gives "".
    /// </summary>
    private static string IdAt(IReadOnlyList<string> ids, int index)
    {
        if (index < 0 || index >= ids.Count) return "";
        return ids[index];
    }

    /// <summary>
    /// Pushes the whole microphone state from the view model onto the controls; it can run
    /// repeatedly, and each step either overwrites a value or skips work that has not changed.
    /// </summary>
    private void ApplyListening(LiveSettingsViewModel vm)
    {
        var locked = vm.IsLocked;
        var lockHelp = locked ? "End Live to change the source, meeting apps or echo protection." : null;
        // The mode whose index equals AudioSourceIndex is shown as selected, and while locked
        // every mode is disabled and carries the same help text.
        for (var i = 0; i < _modes.Length; i++)
            _modes[i].Show(vm.AudioSourceIndex == i, !locked, lockHelp);

        var shownSource = vm.ShowsMeetingApps ? LiveAudioSourceShown.Meeting : LiveAudioSourceShown.Practice;
        // On the first call _shownSource is still null, so sourceChanged is false and the initial
        // apply shows the panels without animating.
        var sourceChanged = _shownSource is { } was && was != shownSource;
        _shownSource = shownSource;

        _callApps.Visibility = Shown(vm.ShowsMeetingApps);
        _practiceNote.Visibility = Shown(!vm.ShowsMeetingApps);

        // The row rises in *with* the panel when the source changes from the
        // dropdown, rather than appearing static beneath animating controls.
        if (sourceChanged && IsLoaded && _pageKey == PageKey(LiveSubTab.Audio))
        {
            if (vm.ShowsMeetingApps)
                RevealCallApps();
            else
                FadeIn(_practiceNote, 0);
        }
        // Tiles are only rebuilt while meeting apps are shown; BuildTiles itself returns early
        // when nothing about them has changed.
        if (vm.ShowsMeetingApps)
            BuildTiles(vm, locked);

        if (vm.ActivationNote is { } note)
        {
            _noteRow.Visibility = Visibility.Visible;
            // Caveat notes and plain notes get different icons; the text comes straight from the
            // note.
            _noteIcon.Glyph = note.IsCaveat ? "\uE774" : "\uE946";
            _noteText.Text = note.Text;
        }
        else
            _noteRow.Visibility = Visibility.Collapsed;

        _callStartRow.Visibility = Shown(vm.ShowsCallStartRow);
        // The dropdown options are filled only on the first apply, when the list is still empty;
        // the selection is reset on every call.
        if (_callStartRow.Options.Count == 0) _callStartRow.Options = Options(LiveSettingsViewModel.OnCallStartIds, vm.OnCallStartOptions);
        _callStartRow.SelectedId = IdAt(LiveSettingsViewModel.OnCallStartIds, vm.OnCallStartIndex);

        ShowHeadphones(_headphonesRow, _headphonesRowText, vm.HeadphonesAdvice);
        if (_echoRow.Options.Count == 0) _echoRow.Options = Options(LiveSettingsViewModel.EchoModeIds, vm.EchoModeOptions);
        _echoRow.SelectedId = IdAt(LiveSettingsViewModel.EchoModeIds, vm.EchoModeIndex);
        _echoRow.IsMenuEnabled = !locked;
        _echoRow.Help = lockHelp;

        var engine = vm.SpeechEngine;
        _speechLabel.Description = engine.Status;
        // With no warning the row is hidden and its text cleared to "", so stale text never shows
        // when it reappears.
        _speechWarningRow.Visibility = Shown(engine.Warning is not null);
        _speechWarning.Text = engine.Warning ?? "";
        _graphicsCardRow.Visibility = Shown(engine.ShowsToggle);
        _graphicsCardRow.IsOn = engine.UseGraphicsCard;
        _graphicsCardRow.RowEnabled = !locked;
        // The toggle stays visible but disabled while locked, with help text saying why.
        _graphicsCardRow.Help = locked ? "End Live to change the speech engine" : null;
        _lockedRow.Visibility = Shown(locked);
    }

    /// <summary>Fades the meetings card in with a small settle, then sends a
    /// glow out from its frame.</summary>
    private void RevealCallApps()
    {
        // Under Reduce Motion the drop is 0, so the card only fades.
        FadeIn(_callApps, ValneLioTheme.ReduceMotion ? 0 : 8);

        // One bright glow around the frame, which is the confirmation that the
        // control took. Two properties only — opacity and a scale — and nothing
        // at all under Reduce Motion, where the card simply appears.
        if (ValneLioTheme.ReduceMotion || _callApps.ActualWidth <= 0 || _callApps.ActualHeight <= 0)
            return;

        // The glow's RenderTransform must already be a ScaleTransform; any other transform makes
        // this cast throw.
        var scale = (ScaleTransform)_callAppsGlow.RenderTransform;

        var board = new Storyboard();
        // It is a reveal: it waits for the card to be in, and then makes its mark.
        var delay = System.TimeSpan.FromMilliseconds(150);
        var duration = new Duration(System.TimeSpan.FromMilliseconds(1100));
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // If the frame has not been measured yet, the card's own height stands in, which keeps the
        // division below from using zero.
        var height = _callAppsFrame.ActualHeight > 0 ? _callAppsFrame.ActualHeight : _callApps.ActualHeight;

        void Add(DependencyObject target, string property, double from, double to)
        {
            // Every animation shares the same 150 ms delay, 1100 ms duration and ease-out, so the
            // glow fades and grows together.
            var a = new DoubleAnimation { From = from, To = to, Duration = duration, EasingFunction = ease, BeginTime = delay };
            Storyboard.SetTarget(a, target);
            Storyboard.SetTargetProperty(a, property);
            board.Children.Add(a);
        }

        Add(_callAppsGlow, "Opacity", 0.45, 0);
        // The target scale makes the glow 16 pixels wider than the card: a 400-pixel card scales
        // to 416/400 = 1.04.
        Add(scale, "ScaleX", 1, (_callApps.ActualWidth + 16) / _callApps.ActualWidth);
        Add(scale, "ScaleY", 1, (height + 16) / height);

        // Stopping the storyboard when it completes drops the animated values, so the glow returns
        // to its base opacity and scale.
        board.Completed += (_, _) => board.Stop();
        board.Begin();
    }

    /// <summary>
    /// Fades the element in, dropping it into place when a distance is given;
    /// the timeline is discarded afterwards and does not linger.
    /// </summary>
    private static void FadeIn(UIElement element, double drop)
    {
        // Used both for the practice note (no drop) and the meetings card (an 8-pixel drop).
        var board = new Storyboard();
        var fade = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(System.TimeSpan.FromMilliseconds(280)) };
        Storyboard.SetTarget(fade, element);
        Storyboard.SetTargetProperty(fade, "Opacity");
        board.Children.Add(fade);

        if (drop > 0)
        {
            var move = new TranslateTransform();
            // Any RenderTransform already on the element is replaced here, and the completion
            // handler later sets it to null.
            element.RenderTransform = move;
            var settle = new DoubleAnimation
            {
                From = -drop,
                To = 0,
                Duration = new Duration(System.TimeSpan.FromMilliseconds(280)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            Storyboard.SetTarget(settle, move);
            Storyboard.SetTargetProperty(settle, "Y");
            board.Children.Add(settle);
        }

        // Once the motion has landed the timeline has nothing left to do.
        board.Completed += (_, _) =>
        {
            board.Stop();
            // Stop returns Opacity to its base value, so it is set to 1 here to leave the element
            // fully visible.
            element.Opacity = 1;
            element.RenderTransform = null;
        };
        board.Begin();
    }

    // --- meeting apps ----------------------------------------------------

    private void BuildTiles(LiveSettingsViewModel vm, bool locked)
    {
        var shown = vm.Tiles;
        // The key joins each tile's image name, install state and path, then the lock state and
        // theme; an unchanged key means the tiles on screen already match and nothing is rebuilt.
        var key = string.Join(";", shown.Select(t => $"{t.ImageName}|{t.IsInstalled}|{t.Path}")) + locked + ActualTheme;
        if (key == _tilesKey) return;
        _tilesKey = key;

        _tiles.Children.Clear();
        foreach (var tile in shown)
        {
            var image = tile.ImageName;
            // The image name is copied into a local so each remove action targets its own tile;
            // locked tiles get no remove action.
            _tiles.Children.Add(LiveMeetingAppTiles.Tile(this, tile, locked ? null : () => vm.RemoveMeetingAppAsync(image)));
        }
        // The add tile always sits after the app tiles; the sheet's task is started without being
        // awaited.
        _tiles.Children.Add(LiveMeetingAppTiles.AddTile(this, locked, () => _ = ShowMeetingAppsSheetAsync(vm)));
        ToolTipService.SetToolTip(_tiles, locked ? "End Live to change meeting apps" : null);
    }

    // --- Answer output ------------------------------------------------------

    /// <summary>A full-width slider for the output settings, without a thumb tooltip.</summary>
    private static Slider OutputSlider(double minimum, double maximum, double step, double large) => new()
    {
        Minimum = minimum,
        Maximum = maximum,
        StepFrequency = step,
        SmallChange = step,
        LargeChange = large,
        IsThumbToolTipEnabled = false,
        HorizontalAlignment = HorizontalAlignment.Stretch,
        Margin = new Thickness(0, -6, 0, -6),
    };

    /// <summary>The number beside a slider, in the code font.</summary>
    private static TextBlock OutputValue(string automationId)
    {
        // A code-font number, bottom-aligned so it lines up with the slider next to it.
        var value = SettingsControls.Text(12.5, FontWeights.Medium, wrap: false);
        value.FontFamily = SettingsControls.CodeFont;
        value.VerticalAlignment = VerticalAlignment.Bottom;
        AutomationProperties.SetAutomationId(value, automationId);
        return value;
    }

    private void BuildOutput()
    {
        // Creates the Output page, then later adds the ScreenAdvanced subpage reached from it.
        var panel = AddPage(PageKey(LiveSubTab.Output), "outputPane", LiveSubTabs.AreaTitle(LiveSubTab.Output));

        panel.Children.Add(Header(
            LiveSubTabs.AreaTitle(LiveSubTab.Output),
            "screenAnalysisOutputTitle",
            "After a capture, the answer appears in a small card. Choose where it shows, then how it behaves."));

        // What the next answer will look like, whichever screen it appears on.
        _outputNow.Root.Margin = new Thickness(0, 26, 0, 0);
        panel.Children.Add(_outputNow.Root);

        _outputError.Margin = new Thickness(0, 12, 0, 0);
        _outputError.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(_outputError, "outputError");
        // An assertive live setting makes screen readers announce the error as soon as its text
        // changes.
        AutomationProperties.SetLiveSetting(_outputError, AutomationLiveSetting.Assertive);
        panel.Children.Add(_outputError);

        _deviceHeadingHost.Margin = new Thickness(0, 26, 0, 0);
        _deviceHeadingHost.Children.Add(_deviceHeading);
        panel.Children.Add(_deviceHeadingHost);

        _outputTargets.Add(
            "Mac",
            "outputTarget_mac",
            "On this computer",
            "A small card appears on the screen you captured, then closes by itself.",
            "\uE7F8",
            OnThisComputer());
        // Only the phone card is kept, so other code can reach it after the targets are built.
        _phoneCard = _outputTargets.Add(
            "IPhone",
            "outputTarget_iphone",
            "On your phone",
            "Answers go to the ValneLio phone app. Nothing shows on this computer.",
            "\uE8EA",
            OnYourPhone());
        _outputTargets.SelectionChanged += (_, id) =>
        {
            if (_settings is not { } s) return;
            // Any id other than "IPhone" is treated as the computer target.
            var wanted = id == "IPhone" ? OutputTarget.IPhone : OutputTarget.Mac;
            // A target that is not offered is not a choice.
            if (_shownTargets.Contains(wanted)) _ = s.OutputDevice.SelectAsync(wanted);
        };
        _outputTargets.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(_outputTargets);

        _screenAdvancedRow.Margin = new Thickness(0, 18, 0, 0);
        // Opening the advanced subpage replaces the visible page rather than expanding inline.
        _screenAdvancedRow.Invoked += (_, _) => Open(LiveSubPage.ScreenAdvanced);
        panel.Children.Add(_screenAdvancedRow);

        var advanced = AddPage(PageKey(LiveSubPage.ScreenAdvanced), "screenAnalysisAdvancedPage", LiveSubPages.Title(LiveSubPage.ScreenAdvanced));
        advanced.Children.Add(Header(LiveSubPages.Title(LiveSubPage.ScreenAdvanced), LiveSubPages.TitleAutomationId(LiveSubPage.ScreenAdvanced),
            null, LiveSubPages.BackTitle(LiveSubPage.ScreenAdvanced)));

        var behaviour = new GroupStackPanel { Margin = new Thickness(0, 26, 0, 0) };
        AutomationProperties.SetAutomationId(behaviour, "outputBehaviorCard");
        AutomationProperties.SetName(behaviour, "Behaviour");
        // Each behaviour toggle calls its async setter only when settings exist and no apply is
        // under way; the tasks are not awaited.
        _copyRow.Toggled += (_, on) => { if (!_applying) _ = _settings?.Analyse.Advanced.SetCopiesToClipboardAsync(on); };
        _escapeRow.Toggled += (_, on) => { if (!_applying) _ = _settings?.Analyse.Advanced.SetDismissWithEscapeAsync(on); };
        _clickThroughRow.Toggled += (_, on) => { if (!_applying) _ = _settings?.Analyse.Advanced.SetClickThroughAsync(on); };
        behaviour.Children.Add(_copyRow);
        behaviour.Children.Add(_escapeRow);
        behaviour.Children.Add(_clickThroughRow);
        advanced.Children.Add(behaviour);

        _advancedError.Margin = new Thickness(0, 12, 0, 0);
        AutomationProperties.SetAutomationId(_advancedError, "advancedError");
        AutomationProperties.SetLiveSetting(_advancedError, AutomationLiveSetting.Assertive);
        advanced.Children.Add(_advancedError);
    }
}
