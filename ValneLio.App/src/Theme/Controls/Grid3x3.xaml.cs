/*
 * Builds nine radio buttons in a 3x3 grid, one per OverlayPosition value by index, and keeps their
 * checked state, tab stop and brushes in step with the Selected dependency property. Clicks and
 * arrow keys both go through Select, which sets Selected. The property's change callback then
 * calls Refresh, and SelectionChanged is raised only when the value actually changes. Refresh also
 * runs on load and on theme changes so the cell brushes follow the current theme.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using global::Windows.System;
using ValneLio.Core.Models;

namespace ValneLio.App.Theme.Controls;

/// <summary>
/// A 3x3 radio pad of nine RadioButtons, each with its own automation name and position, so Tab reaches
/// the selected cell and the four arrows move focus between cells.
/// </summary>
public sealed partial class Grid3x3 : UserControl
{
  public static readonly DependencyProperty SelectedProperty =
    DependencyProperty.Register(nameof(Selected), typeof(OverlayPosition), typeof(Grid3x3),
      new PropertyMetadata(OverlayPosition.BottomRight, (d, _) => ((Grid3x3)d).Refresh()));

  /// <summary>Row-major, matching OverlayPosition: index 4 is the centre.</summary>
  private static readonly string[] Names =
    { "Top left", "Top center", "Top right", "Middle left", "Center", "Middle right",
      "Bottom left", "Bottom center", "Bottom right" };

  private readonly Border[] _cells = new Border[9];
  private readonly RadioButton[] _buttons = new RadioButton[9];
  /// <summary>
  /// A per-instance group name keeps two pads on the same page from unchecking each other's
  /// buttons.
  /// </summary>
  private readonly string _groupName = $"Grid3x3{Guid.NewGuid():N}";

  public Grid3x3()
  {
    InitializeComponent();

    AutomationProperties.SetName(this, "Position");

    for (var i = 0; i < 9; i++)
    {
      var position = (OverlayPosition)i;

      var cell = new Border { CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1.5) };

      var button = new RadioButton
      {
        Content = cell,
        GroupName = _groupName,
        Style = (Style)global::Microsoft.UI.Xaml.Application.Current
          .Resources["ValneLioBareRadioButtonStyle"],
      };
      // Each button follows the pad's own AllowFocusOnInteraction, so a host sets it once for all
      // nine.
      button.SetBinding(FrameworkElement.AllowFocusOnInteractionProperty,
        new Microsoft.UI.Xaml.Data.Binding { Source = this, Path = new PropertyPath(nameof(AllowFocusOnInteraction)) });
      AutomationProperties.SetName(button, Names[i]);
      button.Click += (_, _) => Select(position);
      button.PreviewKeyDown += OnCellKeyDown;

      // PositionInSet is 1-based, so cell 0 is reported as 1 of 9.
      AutomationProperties.SetPositionInSet(button, i + 1);
      AutomationProperties.SetSizeOfSet(button, 9);
      // Row-major placement: index 5 gives row 1, column 2.
      Grid.SetRow(button, i / 3);
      Grid.SetColumn(button, i % 3);
      Cells.Children.Add(button);

      _cells[i] = cell;
      _buttons[i] = button;
    }

    ActualThemeChanged += (_, _) => Refresh();
    Loaded += (_, _) => Refresh();
  }

  public event EventHandler<OverlayPosition>? SelectionChanged;

  public OverlayPosition Selected
  {
    get => (OverlayPosition)GetValue(SelectedProperty);
    set => SetValue(SelectedProperty, value);
  }

  private void Select(OverlayPosition position)
  {
    // Re-selecting the current cell raises no event, and the property callback only runs on a
    // change, so Refresh is called directly to restore the cell's state.
    if (position == Selected) { Refresh(); return; }
    Selected = position;
    SelectionChanged?.Invoke(this, position);
  }

  /// <summary>
  /// Arrows move between cells and clamp at the edges instead of wrapping.
  /// </summary>
  public static int Move(int index, VirtualKey key)
  {
    // Example: index 3 with Up gives row 0, column 0, returning 0; index 2 with Right stays at
    // column 2 and returns 2. Any other key returns the index unchanged.
    var row = index / 3;
    var column = index % 3;
    switch (key)
    {
      case VirtualKey.Left: column = Math.Max(0, column - 1); break;
      case VirtualKey.Right: column = Math.Min(2, column + 1); break;
      case VirtualKey.Up: row = Math.Max(0, row - 1); break;
      case VirtualKey.Down: row = Math.Min(2, row + 1); break;
    }
    return (row * 3) + column;
  }

  private void OnCellKeyDown(object sender, Microsoft.UI.Xaml.Input.KeyRoutedEventArgs e)
  {
    if (e.Key is not (VirtualKey.Left or VirtualKey.Right or VirtualKey.Up or VirtualKey.Down)) return;
    e.Handled = true;

    var from = Array.IndexOf(_buttons, (RadioButton)sender);
    var to = Move(from, e.Key);
    // At an edge the clamped move lands on the same cell, so nothing is selected or refocused,
    // though the key is still handled.
    if (to == from) return;

    Select((OverlayPosition)to);
    // Selection follows focus, so arrowing both checks and focuses the new cell.
    _buttons[to].Focus(FocusState.Keyboard);
  }

  private void Refresh()
  {
    var selected = (int)Selected;
    for (var i = 0; i < 9; i++)
    {
      var on = i == selected;
      _cells[i].Background = ThemeBrushes.Get(this, on ? "SelectCellBrush" : "SurfaceActivationCellIdleBrush");
      _cells[i].BorderBrush = ThemeBrushes.Get(this, on ? "SelectLineBrush" : "SurfaceActivationCellIdleBrush");
      _buttons[i].IsChecked = on;
      // Only the selected cell is a tab stop, so Tab enters the pad at the selected cell.
      _buttons[i].IsTabStop = on;
    }
  }
}
