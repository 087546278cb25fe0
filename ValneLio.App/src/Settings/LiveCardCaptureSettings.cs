/*
 * Builds the live card's capture popover, where the user picks a hot corner or a keyboard shortcut
 * to trigger capture, and passes each edit to the owner's TriggerViewModel. The constructor builds
 * the control tree once. Apply then copies the view model's state back into the controls, and the
 * shared _applying flag stops those writes from being sent back as user edits. The corner picker
 * and wait slider sit in _cornerPart, which shows only in hot-corner mode; the key cards and
 * Record button show only in hotkey mode. The shortcut recorder reports problems through
 * ShowProblem and refreshes the popover through Apply(animate: false).
 */
using System;
using System.Collections.Generic;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Models;
using ValneLio.Live.Presentation;
using ValneLio.Windows.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;

namespace ValneLio.App.Settings;

internal sealed class LiveCardCaptureSettings
{
	private const string ShortcutIdleHelp = "One modifier or more, plus a letter or number";

	private const string ShortcutRecordingHelp = "Press the combination, or Esc to cancel";

	private readonly SettingsLiveCard _owner;

	private readonly Segmented _mode;

	private readonly CornerPicker _corner;

	private readonly StackPanel _cornerPart;

	private readonly ShortcutKeyCardsPanel _keyCards;

	private readonly TextBlock _shortcutProblem;

	private readonly Slider _dwell;

	private readonly TextBlock _dwellValue;

	private readonly CaptureShortcutRecorder _recorder;

	/// <summary>
	/// Mode that the last Apply rendered. It stays null until the first Apply, so that call never
	/// animates.
	/// </summary>
	private ActivationMode? _shownMode;

	/// <summary>
	/// Set while Apply writes to controls. Every change handler checks it and skips writing back to
	/// the view model.
	/// </summary>
	private bool _applying;

	public GroupStackPanel Root { get; }

	public LiveCardCaptureSettings(SettingsLiveCard owner)
	{
		_owner = owner;
		_mode = new Segmented
		{
			OptionWidth = 140.0,
			HorizontalAlignment = HorizontalAlignment.Left
		};
		_corner = new CornerPicker
		{
			IdentifierPrefix = "liveCardCorner_",
			CaptionIdentifier = "liveCardCornerCaption",
			ShowsHint = false
		};
		_cornerPart = new StackPanel
		{
			Spacing = 14.0
		};
		_keyCards = new ShortcutKeyCardsPanel
		{
			Helper = ShortcutIdleHelp
		};
		_shortcutProblem = SettingsControls.Text(12.0, null, wrap: true);
		// The wait runs from 0 to 2 seconds in 0.1 s steps. Arrow keys move it 0.1 and page keys
		// move it 0.5.
		Slider dwell = new Slider();
		dwell.Minimum = 0.0;
		dwell.Maximum = 2.0;
		dwell.StepFrequency = 0.1;
		dwell.SmallChange = 0.1;
		dwell.LargeChange = 0.5;
		dwell.IsThumbToolTipEnabled = false;
		dwell.HorizontalAlignment = HorizontalAlignment.Stretch;
		dwell.Margin = new Thickness(0.0, -6.0, 0.0, -6.0);
		_dwell = dwell;
		_dwellValue = SettingsControls.Text(12.5, FontWeights.Medium, wrap: false);
		Root = new GroupStackPanel
		{
			Spacing = 14.0,
			Padding = new Thickness(16.0),
			Width = 330.0
		};
		AutomationProperties.SetAutomationId(Root, "liveCardScreenCapturePopover");
		AutomationProperties.SetName(Root, "Code capture");
		TextBlock heading = SettingsControls.Text(13.5, FontWeights.SemiBold, wrap: false);
		heading.Text = "How do you want to ask?";
		AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
		TextBlock note = SettingsControls.Text(12.0, null, wrap: true);
		note.Text = "ValneLio reads the screen under your pointer.";
		StackPanel stackPanel = new StackPanel
		{
			Spacing = 3.0
		};
		stackPanel.Children.Add(heading);
		stackPanel.Children.Add(note);
		Root.Children.Add(stackPanel);
		_mode.OptionAutomationIds = ["liveCardTrigger_corner", "liveCardTrigger_hotkey"];
		_mode.Items = new List<string> { "Hot corner", "Keyboard shortcut" };
		// Index 1 is "Keyboard shortcut" and any other index maps to HotCorner. Leaving hotkey
		// mode cancels a recording in progress. _recorder is still null at this point in the
		// constructor, and the null-conditional call covers that.
		_mode.SelectionChanged += delegate(object _, int index)
		{
			if (_applying)
			{
				return;
			}
			TriggerViewModel vm = _owner.Trigger;
			if (vm != null)
			{
				if (index != 1)
				{
					_recorder?.Cancel();
				}
				_ = vm.SetModeAsync(index == 1 ? ActivationMode.Hotkey : ActivationMode.HotCorner);
			}
		};
		Root.Children.Add(_mode);
		_corner.CornerChosen += delegate(object _, ScreenCorner corner)
		{
			if (!_applying)
			{
				_ = _owner.Trigger?.SetCornerAsync(corner);
			}
		};
		_cornerPart.Children.Add(_corner);
		_cornerPart.Children.Add(WaitRow());
		Root.Children.Add(_cornerPart);
		Button recordButton = new Button
		{
			Content = "Record",
			VerticalAlignment = VerticalAlignment.Center,
			AllowFocusOnInteraction = true
		};
		// Uses the shared secondary style only when the application resources define it. Otherwise
		// the button keeps its default style.
		if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue("ValneLioSecondaryButtonStyle", out var value))
		{
			recordButton.Style = (Style)value;
		}
		AutomationProperties.SetAutomationId(recordButton, "liveCardRecordShortcut");
		AutomationProperties.SetName(recordButton, "Record shortcut");
		// The recorder reads Trigger through a delegate, so it always sees the owner's current
		// view model. It sends problem text to ShowProblem and refreshes the popover through a
		// non-animated Apply.
		_recorder = new CaptureShortcutRecorder(recordButton, () => _owner.Trigger, _keyCards, ShowProblem, delegate
		{
			Apply(animate: false);
		});
		_keyCards.Trailing = recordButton;
		_shortcutProblem.Visibility = Visibility.Collapsed;
		AutomationProperties.SetLiveSetting(_shortcutProblem, AutomationLiveSetting.Polite);
		_keyCards.Children.Add(_shortcutProblem);
		Root.Children.Add(_keyCards);
		Rectangle rule = new Rectangle
		{
			Height = 1.0,
			HorizontalAlignment = HorizontalAlignment.Stretch
		};
		AutomationProperties.SetAccessibilityView(rule, AccessibilityView.Raw);
		Root.Children.Add(rule);
		TextBlock linkText = SettingsControls.Text(12.5, FontWeights.Medium, wrap: false);
		linkText.Text = "All Code Capture settings ›";
		Button allSettingsButton = new Button
		{
			Style = LiveCardButton.CardButtonStyle,
			Content = linkText,
			HorizontalAlignment = HorizontalAlignment.Right
		};
		AutomationProperties.SetName(allSettingsButton, "All Code Capture settings");
		AutomationProperties.SetAutomationId(allSettingsButton, "liveCardAllScreenCaptureSettings");
		allSettingsButton.Click += delegate
		{
			_owner.OpenScreenCapturePage();
		};
		Root.Children.Add(allSettingsButton);
		// Brushes are resolved inside this callback rather than set once, so FollowTheme can
		// resolve them again for the current theme.
		SettingsControls.FollowTheme(Root, delegate
		{
			heading.Foreground = ThemeBrushes.Get(Root, "TextPrimaryBrush");
			note.Foreground = ThemeBrushes.Get(Root, "TextSecondaryBrush");
			rule.Fill = ThemeBrushes.Get(Root, "SurfaceCardBorderBrush");
			linkText.Foreground = ThemeBrushes.Get(Root, "AccentFillBrush");
			_dwellValue.Foreground = ThemeBrushes.Get(Root, "AccentFillBrush");
			_shortcutProblem.Foreground = ThemeBrushes.Get(Root, "WarningBrush");
		});
	}

	/// <summary>
	/// Builds the wait row: a header with the label and the live value, above the slider. Each drag
	/// step sends only PreviewDwell. The value is committed once, when SliderGesture reports that
	/// the gesture has ended.
	/// </summary>
	private StackPanel WaitRow()
	{
		TextBlock label = SettingsControls.Text(13.0, null, wrap: false);
		label.Text = "Wait before capturing";
		// The label is hidden from the automation tree because the slider carries the same name
		// through SetName below.
		AutomationProperties.SetAccessibilityView(label, AccessibilityView.Raw);
		_dwellValue.FontFamily = SettingsControls.CodeFont;
		AutomationProperties.SetAutomationId(_dwellValue, "liveCardDwellValue");
		Grid header = new Grid
		{
			ColumnSpacing = 8.0
		};
		header.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = new GridLength(1.0, GridUnitType.Star)
		});
		header.ColumnDefinitions.Add(new ColumnDefinition
		{
			Width = GridLength.Auto
		});
		Grid.SetColumn(_dwellValue, 1);
		header.Children.Add(label);
		header.Children.Add(_dwellValue);
		AutomationProperties.SetAutomationId(_dwell, "liveCardDwellSlider");
		AutomationProperties.SetName(_dwell, "Wait before capturing");
		_dwell.ValueChanged += delegate(object _, RangeBaseValueChangedEventArgs e)
		{
			if (!_applying)
			{
				_owner.Trigger?.PreviewDwell(e.NewValue);
			}
		};
		SliderGesture.OnEnd(_dwell, () => _owner.Trigger?.CommitDwellAsync());
		StackPanel stackPanel = new StackPanel
		{
			Spacing = 7.0
		};
		stackPanel.Children.Add(header);
		stackPanel.Children.Add(_dwell);
		SettingsControls.FollowTheme(stackPanel, delegate
		{
			label.Foreground = ThemeBrushes.Get(stackPanel, "TextPrimaryBrush");
		});
		return stackPanel;
	}

	/// <summary>
	/// Copies the view model's state into every control, and returns with nothing changed when
	/// Trigger is null. For example, Mode Hotkey selects index 1, shows the key cards and collapses
	/// the corner part.
	/// </summary>
	public void Apply(bool animate)
	{
		TriggerViewModel vm = _owner.Trigger;
		if (vm == null)
		{
			return;
		}
		_applying = true;
		try
		{
			ActivationMode mode = vm.Mode;
			_mode.SelectedIndex = ((mode == ActivationMode.Hotkey) ? 1 : 0);
			_corner.Corner = vm.Corner;
			double dwellSeconds = vm.DwellSeconds;
			// The slider is reassigned only when the values differ by more than 0.001. A value
			// such as 0.30000000000000004 against 0.3 therefore leaves the slider where it is.
			if (Math.Abs(_dwell.Value - dwellSeconds) > 0.001)
			{
				_dwell.Value = dwellSeconds;
			}
			_dwellValue.Text = LivePaneLogic.DwellLabel(dwellSeconds);
			AutomationProperties.SetItemStatus(_dwell, LivePaneLogic.DwellLabel(dwellSeconds));
			// While recording, the key cards are left to the recorder and are not overwritten with
			// the saved hotkey.
			if (!_recorder.IsRecording)
			{
				_keyCards.KeyCards.HotKey = vm.HotKey;
			}
			_keyCards.Helper = (_recorder.IsRecording ? ShortcutRecordingHelp : ShortcutIdleHelp);
			_cornerPart.Visibility = ((mode == ActivationMode.HotCorner) ? Visibility.Visible : Visibility.Collapsed);
			_keyCards.Visibility = ((mode == ActivationMode.Hotkey) ? Visibility.Visible : Visibility.Collapsed);
			// Animates only on a real mode switch after an earlier Apply, and only when the caller
			// asked for it and Root is loaded. The first Apply and same-mode refreshes only set
			// visibility.
			if (_shownMode.HasValue && _shownMode.Value != mode && animate && Root.IsLoaded)
			{
				Disclose((mode == ActivationMode.HotCorner) ? (FrameworkElement)_cornerPart : _keyCards);
			}
			_shownMode = mode;
		}
		finally
		{
			// Clearing the flag in finally keeps the change handlers from staying muted if a
			// setter throws.
			_applying = false;
		}
	}

	/// <summary>
	/// Fades the part from opacity 0 to 1 over 0.22 s. When ReduceMotion is off, it also replaces
	/// the part's RenderTransform and eases it from 6 px above into place over the same time.
	/// </summary>
	private static void Disclose(FrameworkElement part)
	{
		Storyboard storyboard = new Storyboard();
		DoubleAnimation fade = new DoubleAnimation
		{
			From = 0.0,
			To = 1.0,
			Duration = TimeSpan.FromSeconds(0.22)
		};
		Storyboard.SetTarget(fade, part);
		Storyboard.SetTargetProperty(fade, "Opacity");
		storyboard.Children.Add(fade);
		if (!ValneLioTheme.ReduceMotion)
		{
			TranslateTransform shift = new TranslateTransform();
			part.RenderTransform = shift;
			DoubleAnimation slide = new DoubleAnimation
			{
				From = -6.0,
				To = 0.0,
				Duration = TimeSpan.FromSeconds(0.22)
			};
			CubicEase ease = new CubicEase();
			ease.EasingMode = EasingMode.EaseOut;
			slide.EasingFunction = ease;
			Storyboard.SetTarget(slide, shift);
			Storyboard.SetTargetProperty(slide, "Y");
			storyboard.Children.Add(slide);
		}
		storyboard.Begin();
	}

	/// <summary>
	/// Stops any shortcut recording in progress by delegating to the recorder.
	/// </summary>
	public void Cancel()
	{
		_recorder.Cancel();
	}

	/// <summary>
	/// A null message hides the problem line. Any other message shows it and raises an automation
	/// notification, creating a peer if none exists yet. MostRecent lets a newer message replace
	/// one still queued.
	/// </summary>
	private void ShowProblem(string message)
	{
		_shortcutProblem.Text = message ?? "";
		_shortcutProblem.Visibility = ((message == null) ? Visibility.Collapsed : Visibility.Visible);
		if (message != null)
		{
			(FrameworkElementAutomationPeer.FromElement(_shortcutProblem) ?? FrameworkElementAutomationPeer.CreatePeerForElement(_shortcutProblem))?.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.MostRecent, message, "ShortcutRecorderProblem");
		}
	}
}
