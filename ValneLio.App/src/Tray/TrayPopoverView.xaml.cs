/*
 * Renders a PopoverViewModel onto the tray popover's named controls and sends clicks, keys and
 * pointer presses back to it. Attach subscribes to the view model, its dropdown and its warm-up
 * row. Any view-model or warm-up change reruns Apply, which rewrites every section and ends with
 * ApplyDropdown. A dropdown change reruns only ApplyDropdown. The trigger list is made of buttons
 * built in code inside a separate popup, and composition implicit animations fade and scale it in
 * and out. Keys pass through the dropdown before an Escape reaches the hosting window, and every
 * press in the view is reported to an open dropdown.
 */
using System.ComponentModel;
using System.Numerics;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using DispatcherQueueTimer = Microsoft.UI.Dispatching.DispatcherQueueTimer;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using ValneLio.App.Account;
using ValneLio.App.Settings;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Models;
using ValneLio.Core.Platform;
using ValneLio.Live.Session;
using ValneLio.Windows;
using ValneLio.Windows.Live;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI.ViewManagement;

namespace ValneLio.App.Tray;

public sealed partial class TrayPopoverView : UserControl
{
    public const double Width320 = 320;
    /// <summary>
    /// Size handed to the notifications bell in the constructor, so it matches the appearance
    /// button.
    /// </summary>
    public const double AppearanceButtonSize = 22;

    /// <summary>
    /// Trigger row buttons in item order, without the section dividers, so position i here is item
    /// index i, the index the dropdown's Highlighted and Commit use.
    /// </summary>
    private readonly List<Button> _rowButtons = [];

    private PopoverViewModel? _vm;
    /// <summary>
    /// Re-entry guard for Apply: a change event raised while a pass is running is dropped rather
    /// than starting a nested pass.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// The item list the rows were last built from, compared by reference so rows are rebuilt only
    /// when the view model supplies a different list instance; set to null to force a rebuild.
    /// </summary>
    private IReadOnlyList<PopoverDropdownItem>? _builtRows;
    /// <summary>
    /// Last pointer position, in Root coordinates, that counted as travel over the list; null means
    /// the next move only records a baseline.
    /// </summary>
    private Point? _pointerBaseline;
    /// <summary>
    /// Created on first use by StartCountdownTimer and kept afterwards; Detach and a missing call
    /// prompt only stop it.
    /// </summary>
    private DispatcherQueueTimer? _countdownTimer;
    /// <summary>
    /// App whose icon was last requested for the call prompt, so the icon is reloaded only when a
    /// prompt names a different app (case-insensitive).
    /// </summary>
    private string? _callPromptIconApp;
    /// <summary>
    /// Reduce-motion value the list animations were last built for; null until the first build, so
    /// the first PrepareListAnimations call always builds them.
    /// </summary>
    private bool? _listAnimationsReduced;

    public TrayPopoverView()
    {
        InitializeComponent();
        // On a theme change the rows are dropped, so the next open rebuilds them with brushes for
        // the new theme, and Apply repaints the rest; nothing happens before a view model is
        // attached.
        ActualThemeChanged += (_, _) =>
        {
            if (_vm is null)
            {
                return;
            }

            _builtRows = null;
            Apply();
        };
        PreviewKeyDown += OnPreviewKeyDown;
        // The bell gets its size, background brush key, automation id and a click callback that
        // reads _vm at click time, so it follows whichever view model is attached.
        Bell.UseInPopover(AppearanceButtonSize, "SurfaceWindowBrush", "menuBarNotificationsButton", () => Run(_vm?.NotificationsCommand));
        // Keeps the floating list anchored to the trigger as the view resizes.
        Root.SizeChanged += (_, _) => PlaceList();
        // handledEventsToo makes presses that buttons already handled still reach
        // OnRootPointerPressed, so a click on any control is reported to the dropdown.
        Root.AddHandler(PointerPressedEvent, new PointerEventHandler(OnRootPointerPressed), handledEventsToo: true);
        // Runs before any view model exists, so the trigger items come from the default settings.
        UpdateMinHeight();
    }

    private void UpdateMinHeight()
    {
        // Minimum height is the popover height needed for the trigger list, rounded up to whole
        // pixels, from the attached view model's items or the defaults.
        var height = Math.Ceiling(PopoverDropdown.MinimumPopoverHeight(PopoverDropdown.ListHeight(_vm?.TriggerItems ?? PopoverDropdown.TriggerItems(AppSettings.Defaults))));
        // Writes only on a change of at least one pixel, so an unchanged height does not trigger a
        // new layout pass.
        if (Math.Abs(Stack.MinHeight - height) >= 1)
        {
            Stack.MinHeight = height;
        }
    }

    /// <summary>Escape, after the dropdown has taken its turn at it.</summary>
    public event Action? EscapePressed;

    /// <summary>The element the hosting window measures.</summary>
    public FrameworkElement Measured => Stack;

    /// <summary>The first focus stop when the popup opens: the call prompt's start button
    /// while a prompt shows, else the Live pill when it is shown and enabled, else the trigger.</summary>
    public Control? FirstFocus => CallPromptCard.Visibility == Visibility.Visible
        ? CallPromptStart
        : LiveToggle.Visibility == Visibility.Visible && LiveToggle.IsEnabled
            ? LiveToggle
            : TriggerButton;

    /// <summary>
    /// Attaching the same view model again is a no-op; a different one first goes through Detach,
    /// so the old model can no longer drive this view, and the closing Apply draws the whole new
    /// state at once.
    /// </summary>
    public void Attach(PopoverViewModel vm)
    {
        if (ReferenceEquals(_vm, vm))
        {
            return;
        }

        Detach();
        _vm = vm;
        vm.PropertyChanged += OnChanged;
        vm.Dropdown.PropertyChanged += OnDropdownChanged;
        vm.WarmUpRow.PropertyChanged += OnChanged;
        WarmUpRow.Attach(vm.WarmUpRow);
        Bell.Attach(vm.Notifications);
        Apply();
    }

    /// <summary>
    /// Undoes Attach in full: unhooks the three change handlers, releases the child controls and
    /// clears _vm, after which every click handler becomes a no-op.
    /// </summary>
    public void Detach()
    {
        if (_vm is null)
        {
            return;
        }

        _vm.PropertyChanged -= OnChanged;
        _vm.Dropdown.PropertyChanged -= OnDropdownChanged;
        _vm.WarmUpRow.PropertyChanged -= OnChanged;
        WarmUpRow.Detach();
        Bell.Detach();
        // Close the trigger list with the view model it belonged to.
        TriggerList.Visibility = Visibility.Collapsed;
        TriggerPopup.IsOpen = false;
        // The timer object is kept; only its ticks stop.
        _countdownTimer?.Stop();
        _vm = null;
    }

    private void OnChanged(object? sender, PropertyChangedEventArgs e) => Apply();

    private void OnDropdownChanged(object? sender, PropertyChangedEventArgs e) => ApplyDropdown();

    // One symbol per choice, the selected one lit in the accent.
    private void BuildOutputSegments(PopoverViewModel vm)
    {
        OutputSegments.Children.Clear();
        // Fixed chip geometry: 64 by 26 pixels with a 14-pixel icon.
        const double size = 64, height = 26, icon = 14;
        foreach (var segment in vm.OutputSegments)
        {
            var chip = new Button
            {
                Width = size,
                Height = height,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(7),
                BorderThickness = new Thickness(1),
                Style = (Style)Application.Current.Resources["ValneLioBareButtonStyle"],
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                // Unlit sits in the recessed track fill; lit takes the select fill.
                Background = ThemeBrushes.Get(this, segment.IsSelected ? "SelectFillBrush" : "SurfaceSegmentIdleBrush"),
                BorderBrush = ThemeBrushes.Get(this, segment.IsSelected ? "AccentStatusBorderBrush" : "SurfaceControlBorderBrush"),
                Content = new FontIcon
                {
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = icon,
                    Glyph = segment.Glyph,
                    Foreground = ThemeBrushes.Get(this, segment.IsSelected ? "SelectValueTextBrush" : "TextTertiaryBrush"),
                },
            };
            // Automation id and name come from the segment, and the lit segment also reports
            // Selected as its item status.
            AutomationProperties.SetAutomationId(chip, segment.AutomationId);
            AutomationProperties.SetName(chip, segment.Name);
            if (segment.IsSelected)
            {
                AutomationProperties.SetItemStatus(chip, "Selected");
            }
            ToolTipService.SetToolTip(chip, segment.Name);
            var target = segment.Target;
            // Each handler captures its own segment's target; the returned task is not awaited
            // here.
            chip.Click += (_, _) => _vm?.SelectOutputAsync(target);
            OutputSegments.Children.Add(chip);
        }
    }

    // One button per trigger, grouped under optional section captions, the selected one checked.
    private void BuildRows(IReadOnlyList<PopoverDropdownItem> items)
    {
        // Both collections are cleared together so row indices in _rowButtons stay aligned with
        // item indices.
        TriggerRows.Children.Clear();
        _rowButtons.Clear();
        // The list lives in its own popup, so it is given the view's current theme explicitly.
        TriggerList.RequestedTheme = ActualTheme;
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // A labelled divider: uppercase caption at 9.5px, semibold, 1.3px tracking.
            if (item.SectionHeader is { } header)
            {
                var caption = new TextBlock
                {
                    Text = header.ToUpperInvariant(),
                    Margin = new Thickness(10, 0, 10, 0),
                    FontSize = 9.5,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    CharacterSpacing = 130,
                    VerticalAlignment = VerticalAlignment.Center,
                    TextWrapping = TextWrapping.NoWrap,
                    Style = (Style)Application.Current.Resources["ValneLioCodeTextStyle"],
                    // Always the static foreground, never accent: accent stays on the rows.
                    Foreground = ThemeBrushes.Get(this, "TextTertiaryBrush"),
                };
                // Marks each caption as a heading so screen readers can jump between sections.
                AutomationProperties.SetHeadingLevel(caption, AutomationHeadingLevel.Level2);
                // Dividers go into the panel only, never into _rowButtons, so a header does not
                // shift any row index.
                var divider = new Grid { Height = 20, Children = { caption } };
                TriggerRows.Children.Add(divider);
            }
            var label = new Grid { ColumnSpacing = 6, Padding = new Thickness(10, 0, 10, 0) };
            label.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            label.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            label.Children.Add(new TextBlock
            {
                Text = item.Title,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Style = (Style)Application.Current.Resources["ValneLioBaseTextStyle"],
                Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush"),
            });
            if (item.IsSelected)
            {
                // Check glyph in the accent. Decorative: screen readers read the row's
                // AutomationProperties.Name below, and Raw keeps the glyph out of the tree.
                var check = new FontIcon
                {
                    Glyph = "\uE73E",
                    FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                    FontSize = 9,
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = ThemeBrushes.Get(this, "AccentFillBrush"),
                };
                AutomationProperties.SetAccessibilityView(check, AccessibilityView.Raw);
                Grid.SetColumn(check, 1);
                label.Children.Add(check);
            }

            // Rows take no focus on click and are skipped by Tab, so keyboard focus does not move
            // into the list and arrow keys keep reaching OnPreviewKeyDown.
            var row = new Button
            {
                Height = 26,
                Style = (Style)Application.Current.Resources["ValneLioBareButtonStyle"],
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Content = label,
                AllowFocusOnInteraction = false,
                IsTabStop = false,
            };
            AutomationProperties.SetAutomationId(row, item.Id);
            AutomationProperties.SetName(row, item.SpokenTitle);
            if (item.IsSelected)
            {
                AutomationProperties.SetItemStatus(row, "Selected");
            }
            // The loop variable is shared across iterations of a for loop, so without this copy
            // every row's handlers would see items.Count once the loop ends.
            var index = i;
            // Commit receives the item index; the dropdown decides what committing does.
            row.Click += (_, _) => _vm?.Dropdown.Commit(index);
            // Move is the hover signal, so a pointer resting over a newly shown list
            // still highlights its row once it travels.
            row.PointerMoved += (_, e) => OnRowPointerMoved(index, e);
            _rowButtons.Add(row);
            TriggerRows.Children.Add(row);
        }

        // Recorded for the reference checks in Apply and ApplyDropdown.
        _builtRows = items;
        ApplyHighlight();
    }

    // Move fires without the pointer travelling, for instance when a list appears under a
    // resting pointer. Only real travel of 3px or more highlights.
    private void OnRowPointerMoved(int index, PointerRoutedEventArgs e)
    {
        // Measured against Root, so the baseline stays comparable as the pointer crosses from one
        // row to another.
        var position = e.GetCurrentPoint(Root).Position;
        // The first move after the list opens only sets the baseline.
        if (_pointerBaseline is not { } baseline)
        {
            _pointerBaseline = position;
            return;
        }

        // Travel is the sum of the X and Y distances: from a baseline of (100, 50), a move to
        // (101, 51) totals 2 and is ignored, while (102, 51) totals 3 and highlights. Ignored
        // moves keep the old baseline, so slow drift still adds up.
        if (Math.Abs(position.X - baseline.X) + Math.Abs(position.Y - baseline.Y) < 3)
        {
            return;
        }

        _pointerBaseline = position;
        // The highlight goes through the view model; the row backgrounds are repainted by
        // ApplyHighlight.
        _vm?.Dropdown.Highlight(index);
    }

    // The dropdown changes the trigger in one press, with no nested page and no focus move.
    private void ApplyDropdown()
    {
        // Shows or hides the trigger list from Dropdown.IsOpen, and keeps the trigger's expanded
        // state and chevron in step.
        var vm = _vm;
        if (vm is null)
        {
            return;
        }

        var open = vm.Dropdown.IsOpen;
        // The baseline is reset only on the closed-to-open transition, not on every change while
        // the list is open.
        if (open && TriggerList.Visibility != Visibility.Visible)
        {
            _pointerBaseline = null;  // baseline the next traversal, never judge on arrival
        }

        // Runs before the visibility change, so the implicit animation that fires matches the
        // current reduce-motion setting.
        PrepareListAnimations();
        if (open)
        {
            // Skips the rebuild when the rows already match this item list.
            if (!ReferenceEquals(_builtRows, vm.TriggerItems))
            {
                BuildRows(vm.TriggerItems);
            }

            ApplyHighlight();
            // Positions the popup before it opens, so the list appears at its anchored spot.
            PlaceList();
            // The list floats over the window in its own popup and enters through its
            // implicit show animation.
            TriggerPopup.IsOpen = true;
            TriggerList.Visibility = Visibility.Visible;
        }
        else if (TriggerList.Visibility == Visibility.Visible)
        {
            // Dismiss: leaves through the implicit hide animation.
            TriggerList.Visibility = Visibility.Collapsed;
        }
        // The popup itself is left open on dismiss; only the list's visibility changes here, and
        // Detach is the only place in this class that closes the popup.
        TriggerButton.IsExpanded = open;
        // The chevron turns 180 degrees while the list is open.
        ChevronRotation.Angle = open ? 180 : 0;
    }

    // Entrance and leave as one composition group each: opacity and a scale from the list's
    // top edge. Reduced motion is read on every pass and swaps in a plain ease with no scale.
    private struct ListAnimations
    {
        /// <summary>
        /// Compositor of the list's visual, used to create every animation in the group.
        /// </summary>
        public Compositor compositor;
        public CubicBezierEasingFunction easing;
        public TimeSpan duration;
        /// <summary>
        /// Scale at the closed end of both animations: 0.94 normally, 1 under reduced motion so
        /// that only opacity moves.
        /// </summary>
        public float closed;
    }

    /// <summary>
    /// Rebuilds the show and hide animations only when the reduce-motion value differs from the one
    /// they were built for.
    /// </summary>
    private void PrepareListAnimations()
    {
        var reduced = ValneLioTheme.ReduceMotion;
        if (_listAnimationsReduced == reduced)
        {
            return;
        }

        _listAnimationsReduced = reduced;
        // The list's composition visual supplies the compositor and carries the scale center
        // point.
        var visual = ElementCompositionPreview.GetElementVisual(TriggerList);
        var a = new ListAnimations
        {
            compositor = visual.Compositor,
            duration = reduced ? PopoverDropdown.ReducedMotionDuration : PopoverDropdown.MotionDuration,
            // Reduced motion: a plain ease-in-out dissolve.
            easing = reduced
                ? visual.Compositor.CreateCubicBezierEasingFunction(new Vector2(0.42F, 0F), new Vector2(0.58F, 1F))
                : visual.Compositor.CreateCubicBezierEasingFunction(
                    new Vector2((float)CubicBezierEasing.House.X1, (float)CubicBezierEasing.House.Y1),
                    new Vector2((float)CubicBezierEasing.House.X2, (float)CubicBezierEasing.House.Y2)),
            closed = reduced ? 1 : 0.94F,
        };
        // Scale about the list's top edge, at x = 172.
        visual.CenterPoint = new System.Numerics.Vector3(172, 0, 0);
        // The show and hide groups are built from the same settings, so they mirror each other.
        ElementCompositionPreview.SetImplicitShowAnimation(TriggerList, BuildGroup(show: true, ref a));
        ElementCompositionPreview.SetImplicitHideAnimation(TriggerList, BuildGroup(show: false, ref a));
    }

    /// <summary>
    /// For a show with closed = 0.94, opacity goes from 0 to 1 and scale from (0.94, 0.94, 1) to
    /// (1, 1, 1); a hide reverses both. Z scale stays at 1 throughout.
    /// </summary>
    private static CompositionAnimationGroup BuildGroup(bool show, ref ListAnimations a)
    {
        var group = a.compositor.CreateAnimationGroup();
        var opacity = a.compositor.CreateScalarKeyFrameAnimation();
        opacity.Target = "Opacity";
        opacity.InsertKeyFrame(0, show ? 0F : 1F);
        // The easing sits on the final keyframe, so it shapes the whole move from start to end.
        opacity.InsertKeyFrame(1, show ? 1F : 0F, a.easing);
        opacity.Duration = a.duration;
        group.Add(opacity);

        var scale = a.compositor.CreateVector3KeyFrameAnimation();
        scale.Target = "Scale";
        scale.InsertKeyFrame(0, show ? new System.Numerics.Vector3(a.closed, a.closed, 1) : System.Numerics.Vector3.One);
        scale.InsertKeyFrame(1, show ? System.Numerics.Vector3.One : new System.Numerics.Vector3(a.closed, a.closed, 1), a.easing);
        scale.Duration = a.duration;
        group.Add(scale);

        return group;
    }

    // Every press in the view, handled or not, tells the open dropdown whether it landed
    // in the list or on the trigger. The popup is a separate visual tree, so the list is
    // checked on its own.
    private void OnRootPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        // Presses are ignored while the dropdown is closed or no view model is attached.
        var vm = _vm;
        if (vm is null || !vm.Dropdown.IsOpen)
        {
            return;
        }

        // A source that is not a DependencyObject becomes null, which IsWithin reports as outside
        // both the list and the trigger.
        DependencyObject? origin = e.OriginalSource as DependencyObject;
        // Passes two flags, in the list and on the trigger; the dropdown decides what either
        // means.
        vm.Dropdown.PressedInPopover(IsWithin(origin, TriggerList), IsWithin(origin, TriggerButton));
    }

    /// <summary>
    /// Walks up visual parents from the element, which itself counts as within; a null element
    /// returns false.
    /// </summary>
    private static bool IsWithin(DependencyObject? element, DependencyObject ancestor)
    {
        for (var current = element; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Paints the row whose index equals Dropdown.Highlighted and clears the rest; a Highlighted
    /// value that matches no row leaves every row transparent.
    /// </summary>
    private void ApplyHighlight()
    {
        var vm = _vm;
        if (vm is null)
        {
            return;
        }

        for (var i = 0; i < _rowButtons.Count; i++)
        {
            // The hover fill reuses the idle segment brush.
            const string hover = "SurfaceSegmentIdleBrush";
            _rowButtons[i].Background = i == vm.Dropdown.Highlighted
                ? ThemeBrushes.Get(this, hover)
                : new SolidColorBrush(Colors.Transparent);
        }
    }

    // Places the list from the trigger's bottom-right corner within the view. Runs on open
    // and on every resize.
    private void PlaceList()
    {
        // Skips until the trigger and the root have been laid out, since zero sizes would place
        // the list wrongly; the SizeChanged handler runs it again later.
        var vm = _vm;
        if (vm is null || TriggerButton.ActualWidth <= 0 || Root.ActualHeight <= 0)
        {
            return;
        }

        // The trigger's bounds in Root coordinates, whose bottom-right corner anchors the list.
        var origin = TriggerButton.TransformToVisual(Root).TransformBounds(
            new Rect(0, 0, TriggerButton.ActualWidth, TriggerButton.ActualHeight));
        // Place takes the trigger's corner, the view size and the list height, and returns the
        // popup offsets.
        var (left, top) = PopoverDropdown.Place(origin.Right, origin.Bottom, Root.ActualWidth, Root.ActualHeight, PopoverDropdown.ListHeight(vm.TriggerItems));
        TriggerPopup.HorizontalOffset = left;
        TriggerPopup.VerticalOffset = top;
    }

    /// <summary>
    /// Writes every section from the view model in one pass.
    /// </summary>
    private void Apply()
    {
        var vm = _vm;
        if (vm is null || _applying)
        {
            return;
        }

        // Reset in finally, so an exception during a pass does not leave Apply blocked from
        // running again.
        _applying = true;
        try
        {
            AppearanceGlyph.Glyph = vm.IsDark ? "\uE706" : "\uE708";
            // The name and tooltip describe what a click does, which is the opposite of the
            // current appearance.
            var appearanceName = vm.IsDark ? "Switch to light appearance" : "Switch to dark appearance";
            AutomationProperties.SetName(AppearanceButton, appearanceName);
            ToolTipService.SetToolTip(AppearanceButton, appearanceName);
            TriggerSummary.Text = vm.TriggerSummary;
            // Value is the spoken form of the trigger summary.
            TriggerButton.Value = vm.TriggerSpokenValue;
            if (vm.Dropdown.IsOpen && !ReferenceEquals(_builtRows, vm.TriggerItems))
            {
                // The trigger choices changed while the list is open.
                BuildRows(vm.TriggerItems);
            }

            // The output row's chips are removed when the row is hidden and rebuilt whenever it is
            // shown.
            OutputSection.Visibility = vm.OutputRowVisible ? Visibility.Visible : Visibility.Collapsed;
            if (vm.OutputRowVisible)
            {
                BuildOutputSegments(vm);
            }
            else
            {
                OutputSegments.Children.Clear();
            }

            WarmUpSection.Visibility = vm.WarmUpRow.IsVisible
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Fixed text, written on every pass.
            OcrUnavailableText.Text = "Text reading unavailable — Restart ValneLio";
            OcrUnavailableSection.Visibility = vm.OcrUnavailable ? Visibility.Visible : Visibility.Collapsed;

            // A null error hides the text; an empty string still shows it.
            ErrorText.Text = vm.ErrorText ?? "";
            ErrorText.Visibility = vm.ErrorText is null ? Visibility.Collapsed : Visibility.Visible;

            if (vm.LastResult is { } card)
            {
                LastResultSection.Visibility = Visibility.Visible;
                LastResultEyebrow.Text = card.Eyebrow;
                // The eyebrow's spoken name adds the result's age to the visible eyebrow text.
                AutomationProperties.SetName(LastResultEyebrow, $"Last result, {card.Age}");
                LastResultText.Text = card.Text;
                AutomationProperties.SetName(LastResultText, "Last answer");
                // Disabled rather than hidden when unavailable.
                CopyButton.IsEnabled = vm.CopyCommand.CanExecute(null);
                ShowAgainButton.IsEnabled = vm.ShowAgainCommand.CanExecute(null);
            }
            else
            {
                LastResultSection.Visibility = Visibility.Collapsed;
            }

            // Update, maintenance and Live sections follow, each from its own view-model state.
            ApplyUpdate(vm.Update);

            MaintenanceBanner.Visibility = vm.UnderMaintenance ? Visibility.Visible : Visibility.Collapsed;
            MaintenanceBanner.SetMessage(vm.MaintenanceMessage);

            ApplyLive(vm);

            PauseButton.Content = vm.PauseResumeText;

            // Last, so the dropdown and list placement reflect the same pass.
            ApplyDropdown();
        }
        finally
        {
            _applying = false;
        }
    }

    // The hero card offers a ready update; the failure card offers a retry.
    private void ApplyUpdate(UpdateNoticeContent? update)
    {
        // The hero card needs a non-null HeroTitle and the failure card needs IsFailure. The two
        // checks are independent, so content with both shows both cards, and null content hides
        // both.
        var hero = update is
        {
            HeroTitle: not null,
        } ? update : null;
        UpdateHeroCard.Visibility = hero is null ? Visibility.Collapsed : Visibility.Visible;
        UpdateFailureCard.Visibility = update is
        {
            IsFailure: true,
        } ? Visibility.Visible : Visibility.Collapsed;
        if (hero is not null)
        {
            AutomationProperties.SetName(UpdateHeroCard, hero.AccessibilityLabel);
            // The brand mark is chosen for the current theme on every pass.
            UpdateHeroMark.Source = BrandMark.For(ActualTheme);
            UpdateHeroTitle.Text = hero.HeroTitle;
            UpdateHeroVersion.Text = hero.HeroVersionLine ?? "";
            UpdateHeroVersion.Visibility = hero.HeroVersionLine is null ? Visibility.Collapsed : Visibility.Visible;
            // The spoken version uses VersionLine, while the visible text uses HeroVersionLine.
            AutomationProperties.SetName(UpdateHeroVersion, hero.VersionLine ?? "");
            UpdateHeroInstall.Content = hero.PrimaryTitle;
            UpdateHeroLater.Content = hero.SecondaryTitle;
            AutomationProperties.SetName(UpdateHeroLater, "Remind me later");
            UpdateHeroText.Text = hero.HeroFootnote;
        }
        if (update is { IsFailure: true })
        {
            var failure = update;
            AutomationProperties.SetName(UpdateFailureCard, failure.AccessibilityLabel);
            UpdateFailureTitle.Text = failure.Title;
            UpdateFailureText.Text = failure.Message;
            RetryButton.Content = failure.PrimaryTitle;
            DismissButton.Content = failure.SecondaryTitle;
        }
    }

    // The Live pill, the call prompt with its countdown, and the autostart failure notice.
    // The dot marks a live pill.
    private void ApplyLive(PopoverViewModel vm)
    {
        // The pill shows only when the view model has pill content and marks it visible; it stays
        // visible but disabled when its command cannot run, and FirstFocus then skips it.
        if (vm.LiveToggle is { } pill && vm.LiveToggleVisible)
        {
            LiveToggle.Visibility = Visibility.Visible;
            LiveToggle.IsEnabled = vm.LiveToggleCommand.CanExecute(null);
            LiveToggleTitle.Text = pill.Title;
            LiveToggleTrailing.Text = pill.Trailing ?? "";
            LiveToggleTrailing.Visibility = pill.Trailing is null ? Visibility.Collapsed : Visibility.Visible;
            LiveDot.Visibility = pill.ShowsLiveDot ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(LiveToggle, pill.Title);
            AutomationProperties.SetHelpText(LiveToggle, pill.Trailing ?? "");
            ToolTipService.SetToolTip(LiveToggle, pill.Help);
        }
        else
        {
            LiveToggle.Visibility = Visibility.Collapsed;
        }

        if (vm.CallPrompt is { } prompt)
        {
            CallPromptCard.Visibility = Visibility.Visible;
            CallPromptTitle.Text = prompt.Title;
            CallPromptMessage.Text = prompt.Message;
            // A concurrent-call prompt draws its message in the warning brush.
            CallPromptMessage.Foreground = ThemeBrushes.Get(this,
                prompt.Kind == LiveCallPromptKind.Concurrent ? "WarningBrush" : "TextSecondaryBrush");
            CallPromptStart.Content = prompt.PrimaryTitle;
            AutomationProperties.SetName(CallPromptStart, prompt.PrimaryTitle);
            AutomationProperties.SetName(CallPromptCard, prompt.Title);
            // The remembered app is not cleared when a prompt goes away, so a later prompt for the
            // same app keeps the icon already loaded.
            if (!string.Equals(_callPromptIconApp, prompt.App, StringComparison.OrdinalIgnoreCase))
            {
                _callPromptIconApp = prompt.App;
                // The load is not awaited; it is given the app path and the image control to fill.
                LiveMeetingAppTiles.LoadIconAsync(WindowsLive.AppPath(prompt.App), CallPromptIcon);
            }
            // The bar is drawn at once, and the timer keeps refreshing it while a countdown
            // exists.
            ApplyCountdown();
            if (vm.CallCountdown is not null)
            {
                StartCountdownTimer();
            }
        }
        else
        {
            CallPromptCard.Visibility = Visibility.Collapsed;
            // With no prompt shown, the bar stops refreshing.
            _countdownTimer?.Stop();
        }

        // A null failure hides the row.
        AutoStartFailureText.Text = vm.AutoStartFailure ?? "";
        AutoStartFailureRow.Visibility = vm.AutoStartFailure is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Hides the bar when there is no countdown; otherwise a smooth fraction is used when system
    /// animations are on and a stepped fraction when they are off.
    /// </summary>
    private void ApplyCountdown()
    {
        var countdown = _vm?.CallCountdown;
        if (countdown is null)
        {
            CallPromptCountdown.Visibility = Visibility.Collapsed;
            return;
        }
        CallPromptCountdown.Visibility = Visibility.Visible;
        var settings = new UISettings();
        CallPromptCountdown.Value = settings.AnimationsEnabled ? countdown.PreciseFraction : countdown.SteppedFraction;
    }

    /// <summary>
    /// Creating the timer lazily and starting it only when it is idle means repeated Apply passes
    /// do not stack timers or restart the tick.
    /// </summary>
    private void StartCountdownTimer()
    {
        // A 50 ms tick drives the bar.
        if (_countdownTimer is null)
        {
            _countdownTimer = DispatcherQueue.CreateTimer();
            _countdownTimer.Interval = TimeSpan.FromMilliseconds(50);
            _countdownTimer.Tick += (_, _) => ApplyCountdown();
        }
        if (!_countdownTimer.IsRunning)
        {
            _countdownTimer.Start();
        }
    }

    /// <summary>
    /// A preview handler, so it sees keys before the focused control handles them.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // The dropdown gets first go at each key; an Escape it leaves goes to the window.
        if (_vm?.Dropdown.HandleKey(Map(e.Key)) == true)
        {
            // A key the dropdown takes stops here, Escape included.
            e.Handled = true;
            return;
        }
        // A null view model makes the check above false, so Escape still reaches the window.
        if (e.Key == VirtualKey.Escape)
        {
            e.Handled = true;
            EscapePressed?.Invoke();
        }
    }

    /// <summary>
    /// Keys the dropdown does not know become Other, and the dropdown decides whether to take them.
    /// </summary>
    private static PopoverDropdownKey Map(VirtualKey key) => key switch
    {
        VirtualKey.Escape => PopoverDropdownKey.Escape,
        VirtualKey.Up => PopoverDropdownKey.Up,
        VirtualKey.Down => PopoverDropdownKey.Down,
        VirtualKey.Home => PopoverDropdownKey.Home,
        VirtualKey.End => PopoverDropdownKey.End,
        VirtualKey.Enter => PopoverDropdownKey.Enter,
        VirtualKey.Space => PopoverDropdownKey.Space,
        _ => PopoverDropdownKey.Other,
    };

    /// <summary>
    /// Runs the command only when it exists and can execute; otherwise the click does nothing.
    /// </summary>
    private static void Run(ICommand? command)
    {
        if (command is not null && command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    private void OnAppearanceClick(object sender, RoutedEventArgs e) => Run(_vm?.ToggleAppearanceCommand);
    /// <summary>
    /// The trigger opens and closes the dropdown through a direct view-model call, not through a
    /// command.
    /// </summary>
    private void OnTriggerClick(object sender, RoutedEventArgs e) => _vm?.ToggleTriggerDropdown();
    private void OnCopyClick(object sender, RoutedEventArgs e) => Run(_vm?.CopyCommand);
    private void OnShowAgainClick(object sender, RoutedEventArgs e) => Run(_vm?.ShowAgainCommand);
    private void OnInstallClick(object sender, RoutedEventArgs e) => Run(_vm?.InstallUpdateCommand);
    private void OnRetryClick(object sender, RoutedEventArgs e) => Run(_vm?.RetryUpdateCommand);
    private void OnDismissClick(object sender, RoutedEventArgs e) => Run(_vm?.DismissUpdateCommand);
    private void OnSettingsClick(object sender, RoutedEventArgs e) => Run(_vm?.SettingsCommand);
    private void OnPauseClick(object sender, RoutedEventArgs e) => Run(_vm?.PauseResumeCommand);
    private void OnQuitClick(object sender, RoutedEventArgs e) => Run(_vm?.QuitCommand);
    private void OnLiveToggleClick(object sender, RoutedEventArgs e) => Run(_vm?.LiveToggleCommand);
    /// <summary>
    /// The start button answers the call prompt with primary true, the dismiss button with false.
    /// </summary>
    private void OnCallPromptStartClick(object sender, RoutedEventArgs e) => _vm?.RespondToCallPrompt(primary: true);
    private void OnCallPromptDismissClick(object sender, RoutedEventArgs e) => _vm?.RespondToCallPrompt(primary: false);
    /// <summary>
    /// Hover enter and exit are reported so the view model knows when the pointer is over the
    /// prompt card.
    /// </summary>
    private void OnCallPromptPointerEntered(object sender, PointerRoutedEventArgs e) => _vm?.SetCallPromptHovered(true);
    private void OnCallPromptPointerExited(object sender, PointerRoutedEventArgs e) => _vm?.SetCallPromptHovered(false);
}
