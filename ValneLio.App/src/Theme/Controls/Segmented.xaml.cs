using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A segmented control: the shared raised capsule Track with an accent Indicator that
/// slides between the options on selection. Keyboard behaves like a native radiogroup —
/// the arrow keys move and select; Tab enters the group and leaves it.
/// </summary>
public sealed partial class Segmented : UserControl
{
    private static readonly TimeSpan SlideDuration = TimeSpan.FromMilliseconds(180);
    private const double OptionHeight = 26;

    private readonly List<RadioButton> _buttons = [];
    private readonly List<double> _widths = [];
    /// <summary>
    /// A per-instance group name keeps options of separate Segmented controls from unchecking each
    /// other.
    /// </summary>
    private readonly string _groupName = "Segmented" + Guid.NewGuid().ToString("N");
    private INotifyCollectionChanged? _observed;
    private double _optionWidth;
    private Storyboard? _running;

    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(IList), typeof(Segmented),
        new PropertyMetadata(null, OnItemsChanged));

    public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
        nameof(SelectedIndex), typeof(int), typeof(Segmented),
        new PropertyMetadata(0, (d, _) => ((Segmented)d).UpdateSelection(animate: true)));

    public static readonly DependencyProperty OptionWidthProperty = DependencyProperty.Register(
        nameof(OptionWidth), typeof(double), typeof(Segmented),
        new PropertyMetadata(0.0, (d, _) => ((Segmented)d).Rebuild()));

    public Segmented()
    {
        InitializeComponent();
        // Text brushes are looked up and assigned directly, so a theme change has to reapply them.
        ActualThemeChanged += (_, _) => UpdateSelection(animate: false);
        Loaded += (_, _) => { Observe(Items as INotifyCollectionChanged); UpdateSelection(animate: false); };
        Unloaded += (_, _) => Observe(null);
    }

    /// <summary>An <c>IList</c> of strings to render as the options.</summary>
    public IList? Items
    {
        get => (IList?)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    /// <summary>The selected option's index (0-based).</summary>
    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    /// <summary>Fixed width for each option; 0 sizes the group to fit its longest label.</summary>
    public double OptionWidth
    {
        get => (double)GetValue(OptionWidthProperty);
        set => SetValue(OptionWidthProperty, value);
    }

    private double _fittedPadding;

    /// <summary>
    /// When positive, each option sizes to exactly <c>its label's own text width + 2 × this
    /// padding</c>. Overrides <see cref="OptionWidth"/>. Zero keeps even-width options.
    /// </summary>
    public double FittedPadding
    {
        get => _fittedPadding;
        // FittedPadding is a plain property, so a full rebuild is needed to resize the options.
        set { _fittedPadding = value; Rebuild(); }
    }

    /// <summary>
    /// Accessibility IDs assigned to the segmented radio buttons, by option index, so UI
    /// Automation can find the control and select an option reliably.
    /// </summary>
    public IReadOnlyList<string>? OptionAutomationIds
    {
        get => _automationIds;
        set { _automationIds = value; ApplyOptionState(); }
    }

    private IReadOnlyList<string>? _automationIds;

    /// <summary>
    /// Enables or disables individual options by index (an unsupported mode greys out with an
    /// explanation rather than silently failing). <paramref name="disabledHint"/> is shown as
    /// the tooltip — and made an accessible description — of every disabled option.
    /// </summary>
    public void SetOptionsEnabled(IReadOnlyList<bool> enabled, string? disabledHint = null)
    {
        _enabled = enabled;
        _disabledHint = disabledHint;
        ApplyOptionState();
    }

    private IReadOnlyList<bool>? _enabled;
    private string? _disabledHint;

    /// <summary>
    /// A null list or an index past its end counts as enabled.
    /// </summary>
    private bool IsOptionEnabled(int index) => _enabled == null || index >= _enabled.Count || _enabled[index];

    private void ApplyOptionState()
    {
        for (var i = 0; i < _buttons.Count; i++)
        {
            var button = _buttons[i];
            if (_automationIds is not null && i < _automationIds.Count)
                AutomationProperties.SetAutomationId(button, _automationIds[i]);
            var enabled = IsOptionEnabled(i);
            button.IsEnabled = enabled;
            button.Opacity = enabled ? 1 : 0.38;
            var hint = enabled ? null : _disabledHint;
            ToolTipService.SetToolTip(button, hint);
            // An empty string clears a hint left from when the option was disabled.
            AutomationProperties.SetHelpText(button, hint ?? "");
        }
    }

    /// <summary>Raised when the selection changes by click or keyboard.</summary>
    public event EventHandler<int>? SelectionChanged;

    private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (Segmented)d;
        // Only a loaded control subscribes. Loaded and Unloaded manage the subscription otherwise,
        // so an unloaded control keeps no handler on the collection.
        self.Observe(self.IsLoaded ? e.NewValue as INotifyCollectionChanged : null);
        self.Rebuild();
    }

    private void Observe(INotifyCollectionChanged? items)
    {
        // The same collection is never subscribed twice. A repeat Loaded with unchanged Items
        // skips the rebuild.
        if (ReferenceEquals(_observed, items)) return;
        if (_observed != null) _observed.CollectionChanged -= OnCollectionChanged;
        _observed = items;
        if (_observed != null)
        {
            _observed.CollectionChanged += OnCollectionChanged;
            // Rebuilds on subscribe so changes made while unloaded are picked up.
            Rebuild();
        }
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        Options.Children.Clear();
        Options.ColumnDefinitions.Clear();
        _buttons.Clear();

        // Materialise first so a null IList can't throw and the cached option widths
        // can only describe the options that are actually rendered.
        var labels = Items?.Cast<object>().Select(i => i?.ToString() ?? "").ToList() ?? new List<string>();

        // For a widest label of 61.3, this gives 62 + 28 = 90 per option.
        _optionWidth = OptionWidth > 0 ? OptionWidth : FittedWidth(labels);
        _widths.Clear();
        foreach (var label in labels)
            _widths.Add(_fittedPadding > 0 ? Math.Ceiling(LabelWidth(label)) + 2 * _fittedPadding : _optionWidth);

        for (var i = 0; i < labels.Count; i++)
        {
            Options.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_widths[i]) });
            var index = i;

            var text = new TextBlock
            {
                Text = labels[i],
                FontSize = 12.5,
                FontWeight = FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            };
            var button = new RadioButton
            {
                Content = text,
                Height = OptionHeight,
                GroupName = _groupName,
                Style = (Style)Application.Current.Resources["ValneLioBareRadioButtonStyle"]
            };
            // Keeps each option's AllowFocusOnInteraction in step with the control's own.
            button.SetBinding(AllowFocusOnInteractionProperty, new Binding { Source = this, Path = new PropertyPath("AllowFocusOnInteraction") });
            AutomationProperties.SetName(button, labels[i]);
            button.Click += (_, _) => Select(index);
            button.PreviewKeyDown += OnOptionKeyDown;

            Grid.SetColumn(button, i);
            Options.Children.Add(button);
            _buttons.Add(button);
        }

        Indicator.Width = _optionWidth;
        Indicator.Height = OptionHeight;
        Indicator.Visibility = labels.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // With a single option, only the indicator is drawn, not the track.
        Track.Visibility = labels.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        ApplyOptionState();
        UpdateSelection(animate: false);
    }

    /// <summary>
    /// Width that fits the longest label at the options' own typography, so the group
    /// hugs its text instead of overflowing it.
    /// </summary>
    private static double FittedWidth(IEnumerable<string> labels)
    {
        var widest = 0.0;
        foreach (var label in labels) widest = Math.Max(widest, LabelWidth(label));
        return Math.Ceiling(widest) + 28;   // 14px text padding each side
    }

    private static double LabelWidth(string text)
    {
        var measure = new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.Medium };
        measure.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return measure.DesiredSize.Width;
    }

    private void Select(int index)
    {
        if (!IsOptionEnabled(index)) return;
        // Re-clicking the current option only re-syncs the visuals and raises no SelectionChanged.
        if (index == SelectedIndex)
        {
            UpdateSelection(animate: false);
            return;
        }
        // The property callback animates the indicator. SelectionChanged fires only for clicks and
        // keys, never for programmatic sets.
        SelectedIndex = index;
        SelectionChanged?.Invoke(this, index);
    }

    private void OnOptionKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var direction = e.Key switch
        {
            VirtualKey.Left or VirtualKey.Up => -1,
            VirtualKey.Right or VirtualKey.Down => 1,
            _ => 0
        };
        if (direction == 0 || _buttons.Count == 0) return;
        // Arrows are consumed even when nothing moves, so they never leave the group at either
        // end.
        e.Handled = true;
        var from = _buttons.IndexOf((RadioButton)sender);
        var to = from + direction;
        while (to >= 0 && to < _buttons.Count && !IsOptionEnabled(to)) to += direction;
        if (to < 0 || to >= _buttons.Count || to == from) return;
        Select(to);
        _buttons[to].Focus(FocusState.Keyboard);
    }

    private void UpdateSelection(bool animate)
    {
        if (Application.Current == null) return;

        var selected = SelectedIndex;
        for (var i = 0; i < _buttons.Count; i++)
        {
            if (_buttons[i].Content is TextBlock text)
                text.Foreground = ThemeBrushes.Get(this, i == selected ? "AccentFillBrush" : "TextSecondaryBrush");
            _buttons[i].IsChecked = i == selected;
            // Only one option is a tab stop, so Tab enters and leaves the group. When the
            // selection is out of range, the first option takes the tab stop so the group stays
            // reachable.
            _buttons[i].IsTabStop = i == selected || (selected < 0 || selected >= _buttons.Count) && i == 0;
            AutomationProperties.SetPositionInSet(_buttons[i], i + 1);
            AutomationProperties.SetSizeOfSet(_buttons[i], _buttons.Count);
        }

        var showIndicator = selected >= 0 && selected < _buttons.Count;
        Indicator.Opacity = showIndicator ? 1 : 0;
        if (!showIndicator) return;

        // The offset is the sum of the widths before the selected option; widths 57, 70, 64 with
        // index 2 give 127.
        var x = _widths.Take(selected).Sum();
        // Fitted options are readable at their own width, so the indicator follows them.
        Indicator.Width = _widths[selected];
        // Read before the running storyboard is stopped, since Stop returns X to its base value.
        var startX = IndicatorOffset.X;
        _running?.Stop();
        _running = null;
        // The final position is set up front so the indicator ends at x whether or not an
        // animation runs.
        IndicatorOffset.X = x;

        // No animation when the position is unchanged, including the reduced-motion fade.
        if (!animate || !IsLoaded || startX == x) return;
        var storyboard = new Storyboard();
        // With reduced motion the indicator jumps to x and fades in from 0 instead of sliding.
        if (ValneLioTheme.ReduceMotion)
        {
            var fade = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(TimeSpan.FromMilliseconds(160)) };
            Storyboard.SetTarget(fade, Indicator);
            Storyboard.SetTargetProperty(fade, "Opacity");
            storyboard.Children.Add(fade);
        }
        else
        {
            var slide = new DoubleAnimation
            {
                From = startX,
                To = x,
                Duration = new Duration(SlideDuration),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            Storyboard.SetTarget(slide, IndicatorOffset);
            Storyboard.SetTargetProperty(slide, "X");
            storyboard.Children.Add(slide);
        }
        storyboard.Completed += (_, _) =>
        {
            storyboard.Stop();
            // Clears the field only if no newer storyboard has replaced this one.
            if (ReferenceEquals(_running, storyboard)) _running = null;
        };
        _running = storyboard;
        storyboard.Begin();
    }
}
