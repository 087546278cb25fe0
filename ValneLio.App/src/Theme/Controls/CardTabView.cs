/*
 * Panels that report to UI Automation as Group elements: a StackPanel, and a Grid that can switch
 * from row layout to vertical stacking. GroupGrid stacks when Spacing or MarkSize is set, when
 * LayoutOrder is MarkTitleStatus, or when children name rows but no rows are defined; otherwise it
 * uses normal Grid layout. In stacking mode, measure and arrange both use Ordered, which sorts
 * visible children by Grid.Row or, for cards, images first and buttons last, with ties kept in
 * child order. GroupPeer supplies the group role and reports the owner's type name.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using ValneLio.App.Settings;
using ValneLio.App.Theme.Controls;
using Thickness = Microsoft.UI.Xaml.Thickness;
using UI = Microsoft.UI.Colors;

namespace ValneLio.App.Theme.Controls;

// Panels that report themselves to automation as groups.
public sealed class GroupStackPanel : StackPanel
{
    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}

public sealed class GroupGrid : Grid
{
    /// <summary>
    /// NaN defaults mean unset; every change to these properties triggers a new measure through
    /// Register's callback.
    /// </summary>
    public static readonly DependencyProperty SpacingProperty = Register(nameof(Spacing), double.NaN);
    public static readonly DependencyProperty MarkSizeProperty = Register(nameof(MarkSize), double.NaN);
    public static readonly DependencyProperty LayoutOrderProperty = Register(nameof(LayoutOrder), GroupGridLayoutOrder.Grid);

    /// <summary>Set, the grid stacks its shown children top to bottom (by Grid.Row, then in
    /// order) this far apart instead of laying out rows.</summary>
    public double Spacing { get => (double)GetValue(SpacingProperty); set => SetValue(SpacingProperty, value); }

    /// <summary>Set, the grid is a card: its image (the mark) is this size, and children stack as
    /// the mark, the texts, then the buttons.</summary>
    public double MarkSize { get => (double)GetValue(MarkSizeProperty); set => SetValue(MarkSizeProperty, value); }

    public GroupGridLayoutOrder LayoutOrder { get => (GroupGridLayoutOrder)GetValue(LayoutOrderProperty); set => SetValue(LayoutOrderProperty, value); }

    private bool IsCard => !double.IsNaN(MarkSize) || LayoutOrder == GroupGridLayoutOrder.MarkTitleStatus;

    /// <summary>Stacking also applies when children name rows the grid never defined.</summary>
    private bool Stacks => !double.IsNaN(Spacing) || IsCard
        || (RowDefinitions.Count == 0 && Children.OfType<FrameworkElement>().Any(c => GetRow(c) > 0));

    /// <summary>
    /// Spacing wins, then 6 for cards, otherwise the grid's RowSpacing.
    /// </summary>
    private double Gap => !double.IsNaN(Spacing) ? Spacing : IsCard ? 6 : RowSpacing;

    private List<FrameworkElement> Ordered()
    {
        var shown = Children.OfType<FrameworkElement>().Where(c => c.Visibility == Visibility.Visible).ToList();
        var card = IsCard;
        // In a card, children Button, TextBlock, Image come out as Image, TextBlock, Button.
        int Rank(FrameworkElement c) => !card ? GetRow(c) : c switch { Image => 0, Button => 2, _ => 1 };
        return shown.Select((c, i) => (c, i)).OrderBy(p => Rank(p.c)).ThenBy(p => p.i).Select(p => p.c).ToList();
    }

    protected override global::Windows.Foundation.Size MeasureOverride(global::Windows.Foundation.Size availableSize)
    {
        if (!Stacks) return base.MeasureOverride(availableSize);
        var gap = Gap;
        // Width is limited to the space inside the padding; height is unbounded so each child
        // reports its natural height.
        var inner = new global::Windows.Foundation.Size(Math.Max(0, availableSize.Width - Padding.Left - Padding.Right), double.PositiveInfinity);
        double width = 0, height = 0;
        var children = Ordered();
        foreach (var child in children)
        {
            // The image is sized only when MarkSize is set; a MarkTitleStatus card without it
            // keeps the image's own size.
            if (child is Image mark && !double.IsNaN(MarkSize)) { mark.Width = MarkSize; mark.Height = MarkSize; mark.HorizontalAlignment = HorizontalAlignment.Left; }
            child.Measure(inner);
            width = Math.Max(width, child.DesiredSize.Width);
            height += child.DesiredSize.Height;
        }
        // Gaps go only between children: three children 20 high with a gap of 6 give 72, plus
        // padding.
        height += gap * Math.Max(0, children.Count - 1);
        return new global::Windows.Foundation.Size(width + Padding.Left + Padding.Right, height + Padding.Top + Padding.Bottom);
    }

    protected override global::Windows.Foundation.Size ArrangeOverride(global::Windows.Foundation.Size finalSize)
    {
        if (!Stacks) return base.ArrangeOverride(finalSize);
        var gap = Gap;
        var width = Math.Max(0, finalSize.Width - Padding.Left - Padding.Right);
        var y = Padding.Top;
        foreach (var child in Ordered())
        {
            // Each child gets the full inner width and its measured height, placed one below the
            // other.
            child.Arrange(new global::Windows.Foundation.Rect(Padding.Left, y, width, child.DesiredSize.Height));
            y += child.DesiredSize.Height + gap;
        }
        return finalSize;
    }

    private static DependencyProperty Register<T>(string name, T fallback) => DependencyProperty.Register(name, typeof(T), typeof(GroupGrid),
        new PropertyMetadata(fallback, (d, _) => ((GroupGrid)d).InvalidateMeasure()));

    protected override AutomationPeer OnCreateAutomationPeer() => new GroupPeer(this);
}

/// <summary>How a <see cref="GroupGrid"/> card orders its children.</summary>
public enum GroupGridLayoutOrder
{
    /// <summary>Plain grid rows.</summary>
    Grid,
    /// <summary>The mark, then the title and status texts, then the buttons.</summary>
    MarkTitleStatus,
}

internal sealed class GroupPeer : FrameworkElementAutomationPeer
{
    public GroupPeer(FrameworkElement owner) : base(owner) { }

    protected override AutomationControlType GetAutomationControlTypeCore()
        => AutomationControlType.Group;

    /// <summary>
    /// Reports the runtime type name, such as GroupGrid or GroupStackPanel.
    /// </summary>
    protected override string GetClassNameCore() => Owner.GetType().Name;

    /// <summary>
    /// Marking it a control element keeps the group in the automation control view.
    /// </summary>
    protected override bool IsControlElementCore() => true;
}
