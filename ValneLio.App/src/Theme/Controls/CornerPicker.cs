/*
 * Shows a two-by-two grid of radio buttons for picking a screen corner, with a caption and
 * optional prompt beside it. A user click, a Checked change or an arrow key goes through Choose,
 * which updates Corner and raises CornerChosen. Setting Corner in code calls Refresh without
 * raising the event. Refresh re-checks the cells, rewrites the caption and the group's automation
 * Value, and moves the highlight. The _refreshing flag stops the Checked changes that SetChecks
 * makes itself from re-entering Choose.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.Core.Models;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// The hot-corner picker (design/components-windows.md §4.5): a 2x2 grid of real
/// <see cref="RadioButton"/>s in one group -- arrow keys move focus and selection within it -- with a
/// non-focusable selected-fill highlight that slides between cells on a spline glide. The visible
/// caption takes the selected corner's own name (see <see cref="TriggerViewModel.CaptionFor"/>)
/// and sits to the right of the grid, above an optional prompt.
/// The grid is two 40px segments high and two 56px segments wide, with a 6px line gap.
/// </summary>
public sealed class CornerPicker : Grid
{
    /// <summary>
    /// Raised only from Choose, after Corner has changed; setting Corner directly never raises it.
    /// </summary>
    public event EventHandler<ScreenCorner>? CornerChosen;

    /// <summary>
    /// Array index doubles as grid position: row is index / 2 and column is index % 2, so index 3
    /// is BottomRight, the bottom-right cell.
    /// </summary>
    private static readonly ScreenCorner[] Corners =
    [
        ScreenCorner.TopLeft, ScreenCorner.TopRight, ScreenCorner.BottomLeft, ScreenCorner.BottomRight,
    ];

    private readonly RadioButton[] _cells;
    private readonly Border[] _faces;
    private readonly Border _well;
    private readonly ValueStackPanel _group;
    private readonly Border _highlight;
    private readonly TranslateTransform _slide = new();
    private readonly TextBlock _caption;
    private readonly TextBlock _hint;
    private readonly string _groupName;
    private ScreenCorner _corner = ScreenCorner.BottomRight;
    /// <summary>
    /// The storyboard currently gliding the highlight; the Completed handler compares against it so
    /// a superseded storyboard does nothing when it ends.
    /// </summary>
    private Storyboard? _running;
    private bool _refreshing;
    private string _prefix = "corner_";

    public CornerPicker()
    {
        _cells = new RadioButton[4];
        _faces = new Border[4];
        // A fresh group name per instance keeps two pickers on one page from unchecking each
        // other's cells.
        _groupName = "CornerPicker" + Guid.NewGuid().ToString("N");

        ColumnSpacing = 22;
        HorizontalAlignment = HorizontalAlignment.Left;
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var grid = new Grid { RowSpacing = 6, ColumnSpacing = 6 };
        for (var i = 0; i < 2; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
        }

        for (var i = 0; i < Corners.Length; i++)
        {
            var corner = Corners[i];
            var face = new Border { CornerRadius = new CornerRadius(6) };
            var cell = new RadioButton { Content = face, GroupName = _groupName };
            // If the shared bare style resource isn't found, the cell keeps the default
            // RadioButton style.
            if (Application.Current?.Resources.TryGetValue("ValneLioBareRadioButtonStyle", out var style) is true)
                cell.Style = (Style)style;
            AutomationProperties.SetName(cell, TriggerViewModel.CaptionFor(corner));
            AutomationProperties.SetAutomationId(cell, "corner_" + corner);
            AutomationProperties.SetPositionInSet(cell, i + 1);
            AutomationProperties.SetSizeOfSet(cell, 4);
            // Click is handled as well as Checked because clicking an already checked cell raises
            // no Checked event.
            cell.Click += (_, _) => Choose(corner);
            // Skipped while SetChecks is setting IsChecked, so programmatic checks don't loop back
            // into Choose.
            cell.Checked += (_, _) => { if (!_refreshing) Choose(corner); };
            cell.PreviewKeyDown += OnCellKeyDown;
            Grid.SetRow(cell, i / 2);
            Grid.SetColumn(cell, i % 2);
            grid.Children.Add(cell);
            _cells[i] = cell;
            _faces[i] = face;
        }

        // The selected-fill highlight sits above the cells, fills one segment's frame, and is
        // excluded from hit-testing and the accessibility tree.
        _highlight = new Border
        {
            Width = 56,
            Height = 40,
            CornerRadius = new CornerRadius(6),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            RenderTransform = _slide,
        };
        // Raw view hides the decorative highlight from the accessibility tree so only the four
        // radio buttons are announced.
        AutomationProperties.SetAccessibilityView(_highlight, AccessibilityView.Raw);
        // Spanning the whole grid and aligning top-left makes the highlight's translate offset
        // measured from the top-left cell; with 56px cells and a 6px gap the right column starts
        // at x 62 and the bottom row at y 46.
        Grid.SetRowSpan(_highlight, 2);
        Grid.SetColumnSpan(_highlight, 2);
        grid.Children.Add(_highlight);

        _group = new ValueStackPanel();
        _group.Children.Add(grid);
        // The group's Value is set to the caption in Refresh so assistive tools can read the
        // chosen corner from the group.
        AutomationProperties.SetName(_group, "Hot corner");

        _well = new Border
        {
            Padding = new Thickness(5),
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = _group,
        };

        _caption = SettingsControls.Text(15, FontWeights.SemiBold);
        AutomationProperties.SetAutomationId(_caption, "cornerCaption");
        _hint = SettingsControls.Text(13);
        _hint.Text = "Click a corner to change it";
        var side = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        side.Children.Add(_caption);
        side.Children.Add(_hint);
        Grid.SetColumn(side, 1);

        Children.Add(_well);
        Children.Add(side);
        SettingsControls.FollowTheme(this, ApplyColors);
        // Places the highlight on the default BottomRight cell without animation, since the
        // control is not yet loaded.
        Refresh(false);
    }

    /// <summary>
    /// The prefix the cells' automation ids are built on (<c>"{prefix}{corner}"</c>).
    /// </summary>
    public string IdentifierPrefix
    {
        get => _prefix;
        set
        {
            // A null prefix falls back to the default, and every existing cell id is rewritten at
            // once.
            _prefix = value ?? "corner_";
            for (var i = 0; i < _cells.Length; i++)
                AutomationProperties.SetAutomationId(_cells[i], _prefix + Corners[i]);
        }
    }

    public string CaptionIdentifier
    {
        get => AutomationProperties.GetAutomationId(_caption);
        // A null identifier is stored as an empty string.
        set => AutomationProperties.SetAutomationId(_caption, value ?? "");
    }

    /// <summary>
    /// The "click a corner" prompt under the caption. Hiding it narrows the gap between the well
    /// and the caption and switches the caption to the inform colour.
    /// </summary>
    public bool ShowsHint
    {
        get => _hint.Visibility == Visibility.Visible;
        set
        {
            _hint.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            ColumnSpacing = value ? 22 : 14;
            // Recolours at once because ApplyColors picks the caption brush from ShowsHint.
            ApplyColors();
        }
    }

    public ScreenCorner Corner
    {
        get => _corner;
        set
        {
            if (_corner == value) return;
            _corner = value;
            // Animates only once the control is loaded; before that the highlight jumps straight
            // to the new cell.
            Refresh(IsLoaded);
        }
    }

    private void Choose(ScreenCorner corner)
    {
        // Re-selecting the current corner raises no event but re-runs SetChecks so the cell stays
        // checked and the tab stop stays on it.
        if (corner == _corner)
        {
            SetChecks();  // clicking the selected cell still leaves it checked
            return;
        }

        Corner = corner;
        CornerChosen?.Invoke(this, corner);
    }

    private void OnCellKeyDown(object sender, KeyRoutedEventArgs e)
    {
        var (dx, dy) = e.Key switch
        {
            global::Windows.System.VirtualKey.Left => (-1, 0),
            global::Windows.System.VirtualKey.Right => (1, 0),
            global::Windows.System.VirtualKey.Up => (0, -1),
            global::Windows.System.VirtualKey.Down => (0, 1),
            _ => (0, 0),
        };
        if (dx == 0 && dy == 0) return;
        // Every arrow key is marked handled, even when the move is refused at an edge, so the
        // radio button's own arrow handling doesn't also run.
        e.Handled = true;

        var index = Array.IndexOf(_cells, (RadioButton)sender);
        var next = CornerPickerLogic.Move(index, dx, dy);
        // A move that returns the same index leaves selection and focus unchanged.
        if (next == index) return;
        Choose(Corners[next]);
        // Focus follows the selection, with keyboard focus state so the focus visual shows.
        _cells[next].Focus(FocusState.Keyboard);
    }

    private int SetChecks()
    {
        var index = Array.IndexOf(Corners, _corner);
        // A corner not found in Corners falls back to index 3, the bottom-right cell.
        if (index < 0) index = 3;
        _refreshing = true;
        try
        {
            for (var i = 0; i < _cells.Length; i++)
            {
                _cells[i].IsChecked = i == index;
                // Only the checked cell is a tab stop, so Tab enters the group at the selected
                // corner and arrows move within it.
                _cells[i].IsTabStop = i == index;
            }
        }
        finally { _refreshing = false; }
        return index;
    }

    private void Refresh(bool animate)
    {
        var index = SetChecks();
        var caption = TriggerViewModel.CaptionFor(_corner);
        _caption.Text = caption;
        _group.Value = caption;
        MoveHighlight(index, animate);
    }

    private void MoveHighlight(int index, bool animate)
    {
        var (x, y) = CornerPickerLogic.CellOffset(index, 56, 40, 6);
        _running?.Stop();
        _running = null;
        // The start position is read before the transform is overwritten with the target.
        var (fromX, fromY) = (_slide.X, _slide.Y);
        // The target is written straight into the transform, so the position is already correct
        // when the storyboard ends or is never started.
        _slide.X = x;
        _slide.Y = y;
        _highlight.Opacity = 1;

        // No storyboard runs when animation is off or the highlight already sits at the target.
        if (!animate || (fromX == x && fromY == y)) return;

        var board = new Storyboard();
        if (ValneLioTheme.ReduceMotion)
        {
            // Reduce-motion: no travel, a brief cross-fade instead (design/motion-accessibility.md §4.8).
            var fade = new DoubleAnimation { From = 0, To = 1, Duration = new Duration(CornerPickerLogic.ReducedCrossFade) };
            // The cross-fade runs on the highlight already placed at the new cell, fading it from
            // 0 to 1 without moving it.
            Storyboard.SetTarget(fade, _highlight);
            Storyboard.SetTargetProperty(fade, "Opacity");
            board.Children.Add(fade);
        }
        else
        {
            void Slide(string property, double from, double to)
            {
                var animation = new DoubleAnimationUsingKeyFrames();
                // Begin from the displayed position even if a previous glide was interrupted mid-flight.
                animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = KeyTime.FromTimeSpan(TimeSpan.Zero), Value = from });
                // The spline key frame uses the Glide curve's two control points, reaching the
                // target at SlideDuration.
                animation.KeyFrames.Add(new SplineDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(CornerPickerLogic.SlideDuration),
                    Value = to,
                    KeySpline = new KeySpline { ControlPoint1 = new global::Windows.Foundation.Point(CubicBezierEasing.Glide.X1, CubicBezierEasing.Glide.Y1), ControlPoint2 = new global::Windows.Foundation.Point(CubicBezierEasing.Glide.X2, CubicBezierEasing.Glide.Y2) },
                });
                Storyboard.SetTarget(animation, _slide);
                Storyboard.SetTargetProperty(animation, property);
                board.Children.Add(animation);
            }

            Slide("X", fromX, x);
            Slide("Y", fromY, y);
        }

        // The storyboard holds its final value after it settles; release the hold once the glide
        // completes so the transform owns the position again.
        board.Completed += (_, _) =>
        {
            // A newer MoveHighlight has replaced this storyboard, so its completion must not stop
            // or reset anything.
            if (!ReferenceEquals(_running, board)) return;
            // Stopping releases the animated value; the next lines reassert the final position and
            // opacity in case the stop reverts them.
            board.Stop();
            _running = null;
            _slide.X = x;
            _slide.Y = y;
            _highlight.Opacity = 1;
        };
        _running = board;
        board.Begin();
    }

    private void ApplyColors()
    {
        // Every brush is looked up again on each call, so ApplyColors can run again whenever
        // FollowTheme calls it.
        _well.Background = ThemeBrushes.Get(this, "SurfaceWindowBrush");
        _well.BorderBrush = ThemeBrushes.Get(this, "SurfaceInsetBorderBrush");
        foreach (var face in _faces)
            face.Background = ThemeBrushes.Get(this, "SurfaceSegmentIdleBrush");
        _highlight.Background = ThemeBrushes.Get(this, "SelectFillBrush");
        _highlight.BorderBrush = ThemeBrushes.Get(this, "AccentFillBrush");
        // The caption takes the inform colour only while the prompt is hidden.
        _caption.Foreground = ThemeBrushes.Get(this, ShowsHint ? "TextPrimaryBrush" : "InformTextBrush");
        _hint.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
    }
}
