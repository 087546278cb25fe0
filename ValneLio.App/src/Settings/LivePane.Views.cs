/*
 * Builds the Live Mode settings pane's code-side views and keeps them in step with the pane's
 * lifetime. The constructor wires three events: unloading cancels recorders, flushes notes and
 * hides the sheet; a theme change clears cached state and calls Apply; collapsing cancels
 * recorders and drops the sub-page. HotkeyRowView shows one action's combo as key caps with a
 * button that starts or cancels recording through the view model. While recording, it turns key
 * presses into a key through LiveKeyRecorder. FileCardView builds a file card's visual tree: a
 * base border and a hover border beneath a grid holding an icon tile, two text lines and a remove
 * button.
 */
using System;
using ValneLio.Live.Profile;
using ValneLio.Live.Session;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme.Controls;
using ValneLio.Windows.ViewModels;
using Windows.System;
using Windows.UI.Core;

namespace ValneLio.App.Settings;

/// <summary>
/// The settings pane that hosts the Live Mode options.
/// </summary>
public sealed partial class LivePane : UserControl
{
    public LivePane()
    {
        InitializeComponent();
        // Recorders are cancelled first, so no recording stays armed after the pane leaves the
        // tree; _vm and _sheet may be null here.
        Unloaded += (_, _) =>
        {
            CancelRecorders();
            _vm?.FlushNotes();
            _sheet?.Hide();
        };
        // A theme change restyles every card, so every build key is dropped and the pane rebuilt.
        ActualThemeChanged += (_, _) =>
        {
            _tilesKey = "";
            _notesKey = "";
            _preparedKey = "";
            _jobKey = "";
            // The cached area theme is cleared along with the keys, so Apply starts from nothing.
            _areaTheme = null;
            Apply();
        };
        // Once the pane is hidden, any armed recorder is cancelled and the open sub-page dropped.
        RegisterPropertyChangedCallback(VisibilityProperty, (_, _) =>
        {
            // Only the change to Collapsed does anything; becoming Visible returns early and
            // leaves the rest to the next Apply.
            if (Visibility != Visibility.Collapsed)
            {
                return;
            }
            CancelRecorders();
            _subPage = null;
            Apply();
        });
    }

    /// <summary>
    /// Each pair maps a WinUI AccentButton resource key (first) to an app brush key (second); the
    /// pressed states reuse the hover brush.
    /// </summary>
    private static readonly (string, string)[] AccentButtonPalette =
    {
        ("AccentButtonBackground", "AccentFillBrush"),
        ("AccentButtonBackgroundPointerOver", "AccentFillHoverBrush"),
        ("AccentButtonBackgroundPressed", "AccentFillHoverBrush"),
        ("AccentButtonForeground", "AccentOnFillBrush"),
        ("AccentButtonForegroundPointerOver", "AccentOnFillBrush"),
        ("AccentButtonForegroundPressed", "AccentOnFillBrush"),
        ("AccentButtonBorderBrush", "AccentFillBrush"),
        ("AccentButtonBorderBrushPointerOver", "AccentFillHoverBrush"),
        ("AccentButtonBorderBrushPressed", "AccentFillHoverBrush"),
    };

    /// <summary>
    /// One hotkey row: the current combo as key caps plus a button that arms the recorder.
    /// </summary>
    private sealed class HotkeyRowView
    {
        private readonly LiveHotkeyAction _action;
        private readonly LivePane _pane;
        private readonly Button _button;
        private readonly LiveSettingRow _row;
        /// <summary>
        /// Mirrors row.IsRecording from the last Show, not from clicks, so the view model stays the
        /// source of truth; it gates key capture, the Click toggle and the cancel on focus loss.
        /// </summary>
        private bool _recording;
        private readonly KeyCaps _caps = new() { VerticalAlignment = VerticalAlignment.Center, Compact = true };
        /// <summary>
        /// Holds the last problem text announced, or "" when none is showing.
        /// </summary>
        private string _problemAnnounced = "";

        public HotkeyRowView(LiveHotkeyAction action, LivePane pane)
        {
            _action = action;
            _pane = pane;
            // Answer-now gets a fixed label and fixed automation ids; other actions build theirs
            // from Label and WireName.
            var isAnswer = action == LiveHotkeyAction.AnswerNow;
            var label = isAnswer ? "Answer now" : LiveHotkeyActions.Label(action);
            _row = new LiveSettingRow { Label = label };
            if (isAnswer)
            {
                _row.Identifier = "liveModeAnswerHotkeyRow";
            }
            AutomationProperties.SetAutomationId(_caps, isAnswer
                ? "liveModeAnswerHotkeyCaps"
                : "liveModeTeleprompterHotkeyCaps_" + LiveHotkeySettings.WireName(action));
            _button = Secondary("Record",
                isAnswer ? "liveModeAnswerHotkeyRecord" : "liveModeTeleprompterHotkeyChange_" + LiveHotkeySettings.WireName(action),
                isAnswer ? "Record the respond-now hotkey" : "Change " + label);
            // The button must hold focus to receive PreviewKeyDown while recording, so it is
            // allowed to take focus on click.
            _button.AllowFocusOnInteraction = true;
            _button.Click += OnClick;
            _button.PreviewKeyDown += OnPreviewKeyDown;
            // Moving focus away mid-recording cancels it, so no recorder is left armed without a
            // button to receive keys.
            _button.LostFocus += (_, _) =>
            {
                if (_recording)
                {
                    _pane._vm?.CancelRecording();
                }
            };
            var trailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            trailing.Children.Add(_caps);
            trailing.Children.Add(_button);
            _row.Trailing = trailing;
        }

        public FrameworkElement Root => _row;

        public void Show(LiveSettingsViewModel vm, LiveHotkeyRow row)
        {
            _recording = row.IsRecording;
            _caps.ShowCombo(vm.ComboFor(_action));
            _button.Content = row.IsRecording ? "Press keys…" : _action == LiveHotkeyAction.AnswerNow ? "Record" : "Change";
            string? problem;
            if (_action != LiveHotkeyAction.AnswerNow)
            {
                var refusal = vm.TeleprompterRefusal;
                // A teleprompter row shows the shared refusal only when its own Problem matches
                // it: with refusal "X", a row whose Problem is "X" gets "X", and a row whose
                // Problem is null gets null.
                problem = refusal != null && row.Problem == refusal ? refusal : null;
            }
            else
            {
                problem = vm.AnswerNowRefusal;
            }
            if (_action == LiveHotkeyAction.AnswerNow)
            {
                // Only the answer-now row shows helper text, and that text turns into a warning
                // while a refusal exists.
                _row.Description = vm.AnswerNowHelper;
                _row.DescriptionIsWarning = problem != null;
            }
            // A problem is announced once, when it first appears or changes.
            if (problem != null && problem != _problemAnnounced)
            {
                // If the button has no automation peer yet, one is created so the notification can
                // still be raised.
                var peer = FrameworkElementAutomationPeer.FromElement(_button)
                           ?? FrameworkElementAutomationPeer.CreatePeerForElement(_button);
                peer?.RaiseNotificationEvent(AutomationNotificationKind.Other,
                    AutomationNotificationProcessing.MostRecent, problem, "LiveHotkeyProblem");
            }
            // Clearing to "" when the problem goes away means the same text is announced again if
            // it comes back later.
            _problemAnnounced = problem ?? "";
        }

        /// <summary>
        /// Click toggles the recording. While recording it cancels; otherwise it starts recording
        /// and moves focus to the button so the next keys reach it.
        /// </summary>
        private void OnClick(object sender, RoutedEventArgs e)
        {
            if (_pane._vm is not { } vm)
            {
                return;
            }
            if (_recording)
            {
                vm.CancelRecording();
                return;
            }
            vm.BeginRecording(_action);
            _button.Focus(FocusState.Programmatic);
        }

        private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (!_recording || _pane._vm is not { } vm)
            {
                return;
            }
            // The key is consumed for recording instead of being routed on, so keys such as Enter
            // or Tab are captured rather than acted on.
            e.Handled = true;
            // Modifier states are read at the moment of the press; the Windows key counts if
            // either the left or the right key is down.
            var key = LiveKeyRecorder.Interpret((int)e.Key,
                Down(VirtualKey.Control),
                Down(VirtualKey.Menu),
                Down(VirtualKey.Shift),
                Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows));
            // The call is not awaited; its outcome reaches this row through the view model and the
            // next Show.
            vm.RecordKeyAsync(key);
        }

        private static bool Down(VirtualKey key)
            => InputKeyboardSource.GetKeyStateForCurrentThread(key).HasFlag(CoreVirtualKeyStates.Down);
    }

    /// <summary>
    /// Groups the elements that make up one file area: the drop ground, the header and its parts,
    /// and the add button and its parts.
    /// </summary>
    private sealed record AreaParts(
        GroupGrid Ground,
        Grid Header,
        Border HeaderTile,
        FontIcon HeaderGlyph,
        Button Add,
        Rectangle AddBorder,
        TextBlock AddLabel,
        FontIcon AddPlus,
        TextBlock AddHint,
        TextBlock HeaderTitle,
        TextBlock HeaderHelper);

    private sealed partial class FileCardView
    {
        public readonly FileCardGrid Root;
        /// <summary>
        /// Hot starts fully transparent, and its opacity changes fade over 150 ms.
        /// </summary>
        public readonly Border Hot;
        private readonly Border _base;
        private readonly Border _tile;
        private readonly FontIcon _glyph;
        private readonly TextBlock _name;
        private readonly TextBlock _meta;
        private readonly Button _remove;
        private readonly FontIcon _removeGlyph;
        private ContextFileKind? _kind;
        private string _ext = "";

        public FileCardView(string id, LivePane pane)
        {
            Root = new FileCardGrid();
            // The card's id is captured, so a move request from the card goes to FileAreas for
            // this file.
            Root.MoveInvoked = () => pane.FileAreas.RequestMove(id);
            // Neither border takes hit testing, so pointer input reaches the content and Root
            // instead of these overlays.
            _base = new Border { CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1), IsHitTestVisible = false };
            Hot = new Border { CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1.5), Opacity = 0, IsHitTestVisible = false };
            Hot.OpacityTransition = new ScalarTransition { Duration = TimeSpan.FromMilliseconds(150) };
            Root.Children.Add(_base);
            // Hot is added after _base, so it draws on top of it.
            Root.Children.Add(Hot);

            // PointerHeight sets both the padding and the gap between the columns.
            var content = new Grid { Padding = new Thickness(PointerHeight), ColumnSpacing = PointerHeight };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The tile and the remove button take their natural width; the text column takes the
            // rest, and the text trims with an ellipsis.
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _glyph = new FontIcon { FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _tile = new Border { Width = 32, Height = 32, CornerRadius = new CornerRadius(7), Child = _glyph };
            // A raw accessibility view keeps the decorative tile out of the control and content
            // trees, so screen readers skip it.
            AutomationProperties.SetAccessibilityView(_tile, AccessibilityView.Raw);
            content.Children.Add(_tile);

            var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            _name = new TextBlock { FontSize = 12.5, FontWeight = FontWeights.Medium, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
            _meta = new TextBlock { FontSize = 11.5, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis };
            text.Children.Add(_name);
            text.Children.Add(_meta);
            // The text panel and both of its lines are hidden the same way.
            foreach (var element in new UIElement[] { text, _name, _meta })
            {
                AutomationProperties.SetAccessibilityView(element, AccessibilityView.Raw);
            }
            Grid.SetColumn(text, 1);
            content.Children.Add(text);

            _removeGlyph = new FontIcon { Glyph = "\uEB90", FontSize = 14 };
            _remove = new Button
            {
                Width = 24,
                Height = 24,
                MinWidth = 0,
                MinHeight = 0,
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Style = (Style)Application.Current.Resources["ValneLioBareButtonStyle"],
                Content = _removeGlyph,
            };
            // Removal goes to the view model by id and does nothing when no view model is set.
            _remove.Click += (_, _) => pane._vm?.RemoveFile(id);
            Grid.SetColumn(_remove, 2);
            content.Children.Add(_remove);
            // The content grid is added last, so it lies above both borders.
            Root.Children.Add(content);
        }
    }
}
