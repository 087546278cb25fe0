/*
 * Drives the microphone-test page from a MicrophoneTestModel. Attach subscribes to the model's
 * PropertyChanged, and each change is moved onto the UI thread and routed through Apply, which
 * refreshes only what depends on the named property, or everything when the name is null, empty or
 * unmatched. The constructor sets the fixed text and builds the live waveform bars, the recorded
 * bars and the report rows in code, so later updates only change heights, widths and brushes.
 * ApplyPhase picks the visible stage, ApplyBars and ApplyRings draw the listening view,
 * ApplyResult and MeterRow paint the report, and ApplyRecorded shows playback. Click handlers
 * forward to the model, which holds the test state; the page keeps only its generated elements and
 * the ring clock.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Audio;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Windows.UI;

namespace ValneLio.App.Onboarding;

/// <summary>
/// The setup page that asks the user to speak and reports how well the microphone hears them: the large
/// round mic button, a live level bar and pulse while it listens, then a quality report with playback.
///
/// The page owns the transient moment (the listening view and its animation); the ViewModel owns what
/// is reported.
/// </summary>
public sealed partial class MicrophoneTestPage : UserControl
{
    /// <summary>
    /// Null until Attach and again after Detach; Apply and every click handler return early or do
    /// nothing while it is null.
    /// </summary>
    private MicrophoneTestModel? _vm;

    // Segoe MDL2 glyph codes.
    private const string MicGlyphCode       = "\uE720";
    private const string PlayGlyphCode      = "\uE768";
    private const string PauseGlyphCode     = "\uE769";
    private const string CheckGlyph         = "\uE73E";
    private const string ExclamationGlyph   = "\uE171";
    private const string CrossGlyph         = "\uE711";

    /// <summary>
    /// Pixel gap between zones in a report meter; MeterRow subtracts it from MeterWidth before
    /// sizing the zones.
    /// </summary>
    private const double ZoneGap = 2d;
    private const double MeterWidth = 150d;

    /// <summary>
    /// Live waveform bars, filled by ApplyBars from the model's Bars; bars past the end of that
    /// array sit at the 4px base height.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Shapes.Rectangle[] _bars = new Microsoft.UI.Xaml.Shapes.Rectangle[32];
    /// <summary>
    /// Recorded-waveform bars, sized and coloured by ApplyRecorded from RecordedBars and
    /// PlayProgress.
    /// </summary>
    private readonly Microsoft.UI.Xaml.Shapes.Rectangle[] _recorded = new Microsoft.UI.Xaml.Shapes.Rectangle[56];
    /// <summary>
    /// One row per report meter; ApplyResult fills only as many rows as the result has meters.
    /// </summary>
    private readonly MeterRow[] _meters = new MeterRow[3];
    /// <summary>
    /// Thin lines placed between meter rows, so three rows get two; they are recoloured only on a
    /// full Apply.
    /// </summary>
    private readonly List<Border> _dividers = new();
    /// <summary>
    /// Clock for the pulse rings, started with the page; ApplyRings reads its elapsed time so both
    /// rings stay in phase across updates.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _rings = System.Diagnostics.Stopwatch.StartNew();

    public MicrophoneTestPage()
    {
        // Must run first: it creates the named XAML elements that every following line sets.
        InitializeComponent();

        PageTitle.Text = "Test your microphone";
        PageSubtitle.Text = "Live listens through your microphone. Speak for 5 seconds and ValneLio checks how well it hears you.";

        DeviceLabel.Text = "Microphone";
        ChangeButton.Content = "Change";
        ToolTipService.SetToolTip(ChangeButton, "Choose the input in Sound settings");
        AutomationProperties.SetHelpText(ChangeButton, "Choose the input in Sound settings");
        MicButton.Style = SettingsControls.PlainButtonStyle;
        PlayButton.Style = SettingsControls.PlainButtonStyle;

        LevelLabel.Text = "Level";
        AutomationProperties.SetName(LevelMeter, "Input level");
        Prompt.Text = "Read aloud: “I’m testing my microphone for ValneLio Live.”";
        IdleNote.Text = "Nothing is sent anywhere. The test runs on this computer.";

        DeniedTitle.Text = "ValneLio can’t hear your microphone";
        DeniedText.Text = "Allow microphone access in Windows Settings, then come back. You can also finish setup now and test it later in Live.";
        OpenSettingsButton.Content = "Open Microphone settings";

        FailedTitle.Text = "ValneLio couldn’t open your microphone";
        FailedText.Text = "Check that a microphone is connected and chosen in Sound settings, then try again.";
        TryAgainButton.Content = "Try again";

        AutomationProperties.SetName(RatingPill, "Rating");

        PlaybackCaption.Text = "Hear what ValneLio heard. The recording stays in memory and is deleted when you leave this step.";
        AgainText.Text = "Test again";
        AutomationProperties.SetName(AgainButton, "Test again");

        AutomationProperties.SetName(DeniedStage, "ValneLio can’t hear your microphone");
        AutomationProperties.SetName(FailedStage, "ValneLio couldn’t open your microphone");
        AutomationProperties.SetName(Root, "Test your microphone");

        // Bars start at the 4px base height and take their real height and fill from ApplyBars.
        for (var i = 0; i < _bars.Length; i++)
        {
            _bars[i] = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 4,
                Height = 4,
                RadiusX = 2,
                RadiusY = 2,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Waveform.Children.Add(_bars[i]);
        }

        for (var i = 0; i < _recorded.Length; i++)
        {
            _recorded[i] = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Width = 3,
                Height = 3,
                RadiusX = 1.5,
                RadiusY = 1.5,
                VerticalAlignment = VerticalAlignment.Center,
            };
            RecordedWave.Children.Add(_recorded[i]);
        }

        for (var i = 0; i < _meters.Length; i++)
        {
            // A divider goes before every row except the first, so the Meters panel alternates
            // row, divider, row, divider, row.
            if (i > 0)
            {
                var divider = new Border { Height = 1 };
                _dividers.Add(divider);
                Meters.Children.Add(divider);
            }

            _meters[i] = new MeterRow();
            Meters.Children.Add(_meters[i].Root);
        }

        // Hands ApplyAll to SettingsControls.FollowTheme; ApplyAll is the path that reapplies
        // every key-looked-up brush, including the dividers.
        SettingsControls.FollowTheme(this, ApplyAll);
    }

    public void Attach(MicrophoneTestModel vm)
    {
        // Attaching the same model twice is a no-op; a different model is detached first, so the
        // page never holds two PropertyChanged subscriptions.
        if (ReferenceEquals(_vm, vm)) return;
        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        // Renders the model's current state at once instead of waiting for its next change.
        ApplyAll();
    }

    public void Detach()
    {
        if (_vm is null) return;
        _vm.PropertyChanged -= OnChanged;
        _vm = null;
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The model may raise on a worker thread; apply on the UI thread.
        if (DispatcherQueue.HasThreadAccess)
        {
            Apply(e.PropertyName);
        }
        else
        {
            // The lambda captures the event args, so the property name raised on the worker thread
            // is the one applied.
            DispatcherQueue.TryEnqueue(() => Apply(e.PropertyName));
        }
    }

    private void ApplyAll() => Apply(null);

    private bool Dark => ActualTheme == ElementTheme.Dark;

    private Brush B(string key) => ThemeBrushes.Get(this, key);

    private static Visibility Show(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void Apply(string? property)
    {
        // Nothing is applied while there is no running Application.
        if (Microsoft.UI.Xaml.Application.Current is null) return;
        // A null or empty name means a full refresh; the dividers depend only on the theme, so
        // they are recoloured even before a model is attached.
        if (string.IsNullOrEmpty(property))
        {
            var divider = B("SurfaceCardBorderBrush");
            foreach (var d in _dividers) d.Background = divider;
        }

        if (_vm is not { } vm) return;

        switch (property)
        {
            // Bars updates also advance the rings: the pulse has no timer of its own and moves
            // only as often as the model raises Bars.
            case nameof(MicrophoneTestModel.Bars):
                ApplyBars(vm);
                ApplyRings(vm);
                return;

            case nameof(MicrophoneTestModel.Level):
                ApplyLevel(vm);
                return;

            case nameof(MicrophoneTestModel.Elapsed):
            case nameof(MicrophoneTestModel.TimerText):
                Timer.Text = vm.TimerText;
                return;

            case nameof(MicrophoneTestModel.PlayProgress):
            case nameof(MicrophoneTestModel.PlayTimeText):
                ApplyRecorded(vm);
                return;

            // Null, empty and any other property name land here and redraw the whole page, so a
            // change with no case above is still shown.
            default:
                DeviceName.Text = vm.DeviceName;
                // The input cannot be changed while a test is listening.
                ChangeButton.IsEnabled = !vm.IsListening;
                ApplyPhase(vm);
                ApplyBars(vm);
                ApplyRings(vm);
                ApplyLevel(vm);
                Timer.Text = vm.TimerText;
                ApplyResult(vm);
                ApplyRecorded(vm);
                return;
        }
    }

    private void ApplyPhase(MicrophoneTestModel vm)
    {
        var phase = vm.Phase;
        var listening = vm.IsListening;

        // Stage visibility follows the phase; a phase other than the six named here collapses all
        // four stages.
        MicStage.Visibility = Show(phase is MicrophoneTestPhase.Starting or MicrophoneTestPhase.Listening or MicrophoneTestPhase.Measuring);
        ResultStage.Visibility = Show(phase == MicrophoneTestPhase.Result);
        DeniedStage.Visibility = Show(phase == MicrophoneTestPhase.Denied);
        FailedStage.Visibility = Show(phase == MicrophoneTestPhase.Failed);

        Status.Text = vm.StatusText;
        Status.Foreground = B(listening ? "AccentStatusTextBrush" : "TextPrimaryBrush");

        LevelMeter.Visibility = Show(listening);
        PromptBox.Visibility = Show(listening);
        IdleNote.Visibility = Show(!listening);

        MicFill.Fill = B(listening ? "AccentStatusBackgroundBrush" : "SurfaceInsetBrush");
        MicStroke.Stroke = B(listening ? "AccentFillBrush" : "SurfaceControlBorderBrush");
        MicGlyph.Foreground = B(listening ? "AccentFillBrush" : "TextSecondaryBrush");

        // While measuring, the spinner replaces the mic glyph and the button is disabled, so the
        // test cannot be restarted or stopped during analysis.
        var measuring = phase == MicrophoneTestPhase.Measuring;
        MicGlyph.Glyph = MicGlyphCode;
        MicGlyph.Visibility = Show(!measuring);
        MicSpinner.Visibility = Show(measuring);
        MicSpinner.IsActive = measuring;
        MicButton.IsEnabled = !measuring;
        AutomationProperties.SetName(MicButton, vm.StartButtonName);

        // The glow is a radial fade from the accent colour to transparent; listening raises its
        // centre alpha from 0.05 (byte 13) to 0.16 (byte 41).
        var accent = ThemeBrushes.GetColor(Dark, "AccentFillBrush");
        Glow.Fill = new RadialGradientBrush
        {
            GradientStops =
            {
                new GradientStop { Color = WithAlpha(accent, listening ? 0.16 : 0.05), Offset = 0 },
                new GradientStop { Color = WithAlpha(accent, 0), Offset = 1 },
            },
        };

        var ring = B("AccentFillBrush");
        Ring1.Stroke = ring;
        Ring2.Stroke = ring;
    }

    /// <summary>
    /// Alpha is a 0 to 1 fraction scaled to a byte and rounded: 0.16 × 255 = 40.8 gives 41.
    /// </summary>
    private static Color WithAlpha(Color c, double alpha)
        => Color.FromArgb((byte)Math.Round(alpha * 255), c.R, c.G, c.B);

    private void ApplyBars(MicrophoneTestModel vm)
    {
        var listening = vm.IsListening;
        var fill = B(listening ? "AccentFillBrush" : "SurfaceControlBorderBrush");
        var source = vm.Bars;

        for (var i = 0; i < _bars.Length; i++)
        {
            _bars[i].Fill = fill;
            // Each model bar value scales a 52px span above the 4px base, so 0.5 gives 30px and 1
            // gives 56px; when not listening all bars drop to the base.
            _bars[i].Height = 4 + (listening && i < source.Length ? source[i] : 0) * 52;
        }
    }

    // The pulse is a looping scale-and-fade on both rings, shown only while listening and with motion allowed.
    private void ApplyRings(MicrophoneTestModel vm)
    {
        if (!vm.IsListening || ValneLioTheme.ReduceMotion)
        {
            Ring1.Opacity = 0;
            Ring2.Opacity = 0;
            return;
        }

        // Both rings share a 1.6 s cycle; Ring2 starts 0.55 s ahead. At 2.0 s Ring1 is at 0.25 of
        // its cycle and Ring2 at about 0.59.
        var now = _rings.Elapsed.TotalSeconds;
        SetRing(Ring1, Ring1Scale, (now / 1.6) % 1.0);
        SetRing(Ring2, Ring2Scale, (now + 0.55) / 1.6 % 1.0);
    }

    private static void SetRing(Microsoft.UI.Xaml.Shapes.Ellipse ring, ScaleTransform scale, double progress)
    {
        // Over one cycle a ring grows from 1× to 1.9× while fading from 0.45 opacity to 0; at
        // progress 0.25 that is 1.225× and about 0.34.
        ring.Opacity = 0.45 * (1 - progress);
        scale.ScaleX = scale.ScaleY = 1 + 0.9 * progress;
    }

    private void ApplyLevel(MicrophoneTestModel vm)
    {
        // The fill is clamped to the 160px track, while the spoken value truncates the raw level
        // to whole percent, so 0.456 reads as 45 percent.
        LevelFill.Width = 160 * Math.Clamp(vm.Level, 0, 1);
        LevelMeter.Value = $"{(int)(vm.Level * 100)} percent";
    }

    private void ApplyResult(MicrophoneTestModel vm)
    {
        var result = vm.Result;
        // Without a result the report keeps whatever it last showed.
        if (result is null) return;

        var (text, fill, border) = RatingBrushes(result.Overall);
        ResultCircle.Fill = fill;
        ResultCircle.Stroke = border;
        ResultGlyph.Foreground = text;
        // Good gets the check, Okay the exclamation, and every other rating the cross.
        ResultGlyph.Glyph = result.Overall switch
        {
            MicrophoneTestRating.Good => CheckGlyph,
            MicrophoneTestRating.Okay => ExclamationGlyph,
            _ => CrossGlyph,
        };

        ResultTitle.Text = result.Title;

        RatingWord.Text = MicrophoneTestRatings.Word(result.Overall);
        RatingWord.Foreground = text;
        RatingPillBorder.Background = fill;
        RatingPillBorder.BorderBrush = border;
        RatingPill.Value = MicrophoneTestRatings.Word(result.Overall);

        ResultAdvice.Text = result.Advice;

        // Stops at the shorter of the rows and the result's meters; rows without a matching meter
        // are left as they were.
        for (var i = 0; i < _meters.Length && i < result.Meters.Count; i++)
        {
            _meters[i].Apply(result.Meters[i], this);
        }
    }

    private void ApplyRecorded(MicrophoneTestModel vm)
    {
        var source = vm.RecordedBars;
        var played = B("AccentFillBrush");
        var remaining = B("SurfaceControlBorderBrush");
        // At least 1, so an empty recording does not divide by zero.
        var count = Math.Max(source.Count, 1);

        for (var i = 0; i < _recorded.Length; i++)
        {
            var level = i < source.Count ? source[i] : 0;
            // A bar counts as played when its start fraction is below PlayProgress: with 56
            // samples and progress 0.5, bars 0 to 27 are played and bar 28 (exactly 0.5) is not.
            var progress = (double)i / count;
            // Levels scale a 22px span over a 3px base; bars past the recording's length stay at
            // 3px.
            _recorded[i].Height = 3 + level * 22;
            _recorded[i].Fill = progress < vm.PlayProgress ? played : remaining;
        }

        PlayGlyph.Glyph = vm.IsPlaying ? PauseGlyphCode : PlayGlyphCode;
        AutomationProperties.SetName(PlayButton, vm.PlayButtonName);
        PlayTime.Text = vm.PlayTimeText;
    }

    /// <summary>
    /// Maps a rating to text, fill and border brushes: Good uses the accent status set, Okay the
    /// warning set, and every other rating the destructive set. The result circle, pill and meter
    /// rows share it, so one rating reads the same everywhere.
    /// </summary>
    private (Brush Text, Brush Fill, Brush Border) RatingBrushes(MicrophoneTestRating rating) => rating switch
    {
        MicrophoneTestRating.Good => (B("AccentStatusTextBrush"), B("AccentStatusBackgroundBrush"), B("AccentStatusBorderBrush")),
        MicrophoneTestRating.Okay => (B("WarningBrush"), B("WarningBackgroundBrush"), B("WarningBorderBrush")),
        _ => (B("DestructiveTextBrush"), B("DestructiveBackgroundBrush"), B("DestructiveBorderBrush")),
    };

    private void OnMicClick(object sender, RoutedEventArgs e)
    {
        if (_vm is not { } vm) return;
        // The same button starts a test or, while listening, stops it early.
        if (vm.IsListening) vm.StopEarly(); else vm.Start();
    }

    private void OnChangeClick(object sender, RoutedEventArgs e) => _vm?.OpenSoundSettings();

    private void OnOpenSettingsClick(object sender, RoutedEventArgs e) => _vm?.OpenMicrophoneSettings();

    private void OnTestAgainClick(object sender, RoutedEventArgs e) => _vm?.TestAgain();

    private void OnPlayClick(object sender, RoutedEventArgs e) => _vm?.TogglePlayback();

    /// <summary>One row of the quality report: a rating-keyed meter and its word and number.</summary>
    private sealed class MeterRow
    {
        /// <summary>
        /// A row holds a label, a three-zone meter and a value, wrapped in a ValueStackPanel that
        /// carries the row's accessible name and value.
        /// </summary>
        private readonly TextBlock _label = SettingsControls.Text(12.5);
        private readonly TextBlock _value = SettingsControls.Text(12.5, FontWeights.SemiBold);
        private readonly Grid[] _zones = new Grid[3];
        private readonly Border[] _zoneBacks = new Border[3];
        private readonly Border[] _zoneLit = new Border[3];
        private readonly ValueStackPanel _root = new();

        public MeterRow()
        {
            // Three columns: the label takes the leftover width, the meter its fixed width, and
            // the value a 66px right-aligned column.
            var body = new Grid { Height = 32, ColumnSpacing = 14 };
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(66) });

            _label.VerticalAlignment = VerticalAlignment.Center;
            body.Children.Add(_label);

            var meter = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = ZoneGap,
                Height = 6,
                Width = MeterWidth,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // The drawn zones are hidden from assistive technology; the row announces itself
            // through _root instead.
            AutomationProperties.SetAccessibilityView(meter, AccessibilityView.Raw);
            for (var i = 0; i < _zones.Length; i++)
            {
                _zoneBacks[i] = new Border { CornerRadius = new CornerRadius(3) };
                _zoneLit[i] = new Border { CornerRadius = new CornerRadius(3), HorizontalAlignment = HorizontalAlignment.Left };
                // Each zone stacks a full-width background and a left-aligned lit bar in one Grid
                // cell, so the lit bar's width shows how far the reading reaches into that zone.
                _zones[i] = new Grid { Children = { _zoneBacks[i], _zoneLit[i] } };
                meter.Children.Add(_zones[i]);
            }

            Grid.SetColumn(meter, 1);
            body.Children.Add(meter);

            _value.HorizontalAlignment = HorizontalAlignment.Right;
            _value.TextAlignment = TextAlignment.Right;
            _value.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_value, 2);
            body.Children.Add(_value);

            // Speech speaks the row once ("Frequency content, good"), not three times.
            AutomationProperties.SetAccessibilityView(_label, AccessibilityView.Raw);
            AutomationProperties.SetAccessibilityView(_value, AccessibilityView.Raw);

            _root.Children.Add(body);
        }

        public FrameworkElement Root => _root;

        public void Apply(MicrophoneMeter meter, MicrophoneTestPage page)
        {
            _label.Text = meter.Label;
            _label.Foreground = page.B("TextSecondaryBrush");

            var (text, _, _) = page.RatingBrushes(meter.Rating);
            _value.Text = meter.Value;
            _value.Foreground = text;

            AutomationProperties.SetName(_root, meter.Label);
            // The spoken value joins the reading and the lowercased rating word, such as a value
            // followed by "good".
            _root.Value = $"{meter.Value}, {MicrophoneTestRatings.Word(meter.Rating).ToLowerInvariant()}";

            // Two 2px gaps sit between three zones, so scale to what remains.
            var width = Math.Max(0, MeterWidth - ZoneGap * (meter.Zones.Count - 1));
            for (var i = 0; i < _zones.Length; i++)
            {
                // Zones past the meter's zone count are collapsed instead of drawn empty.
                if (i >= meter.Zones.Count)
                {
                    _zones[i].Visibility = Visibility.Collapsed;
                    continue;
                }

                var zone = meter.Zones[i];
                var (zoneText, zoneFill, _) = page.RatingBrushes(zone.Rating);

                // A zone from 0 to 0.5 gets 73px; with Position 0.25 the ratio is 0.5, which
                // lights 36.5px if Clamp leaves it unchanged.
                var spanWidth = width * (zone.To - zone.From);
                // The 0.0001 floor keeps a zero-width zone from dividing by zero; the ratio goes
                // through MicrophoneTestAnalysis.Clamp before it scales the lit width.
                var span = MicrophoneTestAnalysis.Clamp((meter.Position - zone.From) / Math.Max(zone.To - zone.From, 0.0001));

                _zones[i].Visibility = Visibility.Visible;
                _zones[i].Width = spanWidth;
                _zoneBacks[i].Background = zoneFill;
                // The lit part uses the rating's text brush over the zone's fill brush, so it
                // stands out against its own background.
                _zoneLit[i].Background = zoneText;
                _zoneLit[i].Width = spanWidth * span;
            }
        }
    }
}
