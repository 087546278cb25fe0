/*
 * Builds and refreshes two kinds of card in the live settings pane: attachment file cards and mode
 * cards. FileCardView.Update rewrites a card's text and automation data on every call. It
 * reassigns the glyph and brushes only when the theme flips or the attachment's kind or extension
 * differs from the cached _kind and _ext. ModeCard builds its visual tree once in its constructor
 * and keeps selection and hover flags. ApplyColors repaints from those flags and IsEnabled, and is
 * called from Show, from the pointer handlers and through SettingsControls.FollowTheme.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Presentation;
using ValneLio.Live.Profile;
using ValneLio.Windows.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

public sealed partial class LivePane : UserControl
{
    private sealed partial class FileCardView
    {
        /// <summary>Refreshes one attachment's card: its name, meta line and automation text, and — on a theme
        /// flip or a change of kind or extension — its glyph and brushes.</summary>
        public void Update(LivePane pane, LiveProfileAttachment file, int index, bool preparing, bool themeChanged, bool hovered)
        {
            // A Role attachment is the screen case. The help text names a move to the other kind:
            // Role gets the AboutMe title, and any other kind gets the Role title.
            var screen = file.Kind == ContextFileKind.Role;
            // The index suffix keeps each card's id distinct; index 2 gives "liveModeFileCard_2"
            // and "liveModeFileRemove_2".
            AutomationProperties.SetAutomationId(Root, "liveModeFileCard_" + index);
            AutomationProperties.SetName(Root, LivePaneLogic.FileCardName(file.Name, file.Extension, file.Size));
            AutomationProperties.SetHelpText(Root,
                LiveSettingsViewModel.MoveTitle(screen ? ContextFileKind.AboutMe : ContextFileKind.Role));
            AutomationProperties.SetAutomationId(_remove, "liveModeFileRemove_" + index);
            AutomationProperties.SetName(_remove, "Remove " + file.Name);
            ToolTipService.SetToolTip(_remove, "Remove " + file.Name);
            // Removal is blocked while preparing is true.
            _remove.IsEnabled = !preparing;
            // The shown name is capped at 34 characters by MiddleTruncated, so the tooltip carries
            // the full name.
            _name.Text = MiddleTruncated(file.Name, 34);
            ToolTipService.SetToolTip(_name, file.Name);
            _meta.Text = LivePaneLogic.FileKind(file.Extension) + " · " + LivePaneLogic.FileSize(file.Size);

            // Hover opacity is set before the early return, so it still updates when the brushes
            // are left alone.
            Hot.Opacity = hovered ? 1 : 0;
            // The cached kind and extension let repeat calls skip reassigning seven brushes and
            // the glyph when nothing that drives them has changed.
            if (!themeChanged && _kind == file.Kind && _ext == file.Extension) return;
            _kind = file.Kind;
            _ext = file.Extension;
            // Role cards use one fixed glyph whatever the extension; other kinds take their glyph
            // from the extension.
            _glyph.Glyph = screen ? "\uE821" : LivePaneLogic.FileGlyph(file.Extension);
            _glyph.Foreground = ThemeBrushes.Get(pane, Tint(file.Kind));
            _tile.Background = ThemeBrushes.Get(pane, TileFill(file.Kind));
            _base.Background = ThemeBrushes.Get(pane, "SurfaceCardBrush");
            _base.BorderBrush = ThemeBrushes.Get(pane, AreaBorder(file.Kind));
            Hot.Background = ThemeBrushes.Get(pane, "SurfaceControlHoverBrush");
            Hot.BorderBrush = ThemeBrushes.Get(pane, Tint(file.Kind));
            _name.Foreground = ThemeBrushes.Get(pane, "TextPrimaryBrush");
            _meta.Foreground = ThemeBrushes.Get(pane, "TextTertiaryBrush");
            _removeGlyph.Foreground = ThemeBrushes.Get(pane, "TextTertiaryBrush");
        }
    }

    /// <summary>A mode card: an icon, the mode's name and a line of what it does, the pick reading as a drawn-in
    /// ring. The whole card is the button.</summary>
    private sealed class ModeCard : ValneLio.App.Theme.Controls.AutomationValueButton
    {
        private readonly Border _frame;
        private readonly FontIcon _icon;
        private readonly Ellipse _ring;
        private readonly Ellipse _dot;
        private readonly TextBlock _title;
        private readonly TextBlock _detail;
        /// <summary>
        /// These flags are read only by ApplyColors, so each change to them is followed by a
        /// repaint.
        /// </summary>
        private bool _selected, _hovered;

        public ModeCard(string title, string detail, string glyph)
        {
            _frame = new Border
            {
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1.5),
                Padding = new Thickness(16),
                MinHeight = 132,
            };
            // The ring and dot share one 18×18 grid; the dot is collapsed unless the card is
            // selected.
            _ring = new Ellipse { Width = 18, Height = 18, StrokeThickness = 1.5 };
            _dot = new Ellipse { Width = 9, Height = 9 };
            _title = SettingsControls.Text(15, FontWeights.SemiBold);
            _detail = SettingsControls.Text(12.5, secondary: true);
            // Stretched both ways so the painted fill covers its whole box.
            HorizontalAlignment = HorizontalAlignment.Stretch;
            VerticalAlignment = VerticalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            VerticalContentAlignment = VerticalAlignment.Stretch;
            Background = SettingsControls.Clear;
            Padding = new Thickness(0);
            _icon = SettingsControls.Glyph(glyph, 18, false);
            _icon.HorizontalAlignment = HorizontalAlignment.Left;
            var mark = new Grid { Width = 18, Height = 18, HorizontalAlignment = HorizontalAlignment.Right };
            mark.Children.Add(_ring);
            mark.Children.Add(_dot);
            // The mark is hidden from the control view, because selection is exposed through Value
            // and ItemStatus instead.
            AutomationProperties.SetAccessibilityView(mark, AccessibilityView.Raw);
            // The single-cell grid overlays the icon, aligned left, and the mark, aligned right,
            // on one row.
            var head = new Grid();
            head.Children.Add(_icon);
            head.Children.Add(mark);
            _title.Text = title;
            _detail.Text = detail;
            var body = new StackPanel { Spacing = 8 };
            body.Children.Add(head);
            body.Children.Add(_title);
            body.Children.Add(_detail);
            _frame.Child = body;
            Content = _frame;
            AutomationProperties.SetName(this, title);
            AutomationProperties.SetHelpText(this, detail);
            // Each pointer edge flips _hovered and repaints at once.
            PointerEntered += (_, _) => { _hovered = true; ApplyColors(); };
            PointerExited += (_, _) => { _hovered = false; ApplyColors(); };
            SettingsControls.FollowTheme(this, ApplyColors);
        }

        public void Show(bool selected, bool enabled, string help)
        {
            _selected = selected;
            // IsEnabled must be set before ApplyColors runs, because the repaint reads it for the
            // icon, title and hover border.
            IsEnabled = enabled;
            // The selection value is mirrored into ItemStatus so assistive tools can read the
            // pick.
            Value = SettingsControlsText.SelectionValue(selected);
            AutomationProperties.SetItemStatus(this, Value);
            ToolTipService.SetToolTip(this, help);
            ApplyColors();
        }

        private void ApplyColors()
        {
            var on = IsEnabled;
            _frame.Background = ThemeBrushes.Get(this, _selected ? "SelectFillBrush" : "SurfaceCardBrush");
            // Border precedence: selected gives full accent; hovered and enabled gives accent at
            // 0.55 alpha; anything else gives the plain card border. So an unselected, disabled
            // card under the pointer keeps the plain border.
            _frame.BorderBrush = _selected ? ThemeBrushes.Get(this, "AccentFillBrush")
                : _hovered && on ? OverlayBrushes.WithAlpha(ThemeBrushes.Get(this, "AccentFillBrush"), 0.55)
                : ThemeBrushes.Get(this, "SurfaceCardBorderBrush");
            // A disabled card dims its icon and title to the tertiary brush, while the detail line
            // stays secondary.
            _icon.Foreground = ThemeBrushes.Get(this, on ? "AccentFillBrush" : "TextTertiaryBrush");
            _ring.Stroke = ThemeBrushes.Get(this, _selected ? "AccentFillBrush" : "TextTertiaryBrush");
            _dot.Fill = ThemeBrushes.Get(this, "AccentFillBrush");
            _dot.Visibility = _selected ? Visibility.Visible : Visibility.Collapsed;
            _title.Foreground = ThemeBrushes.Get(this, on ? "TextPrimaryBrush" : "TextTertiaryBrush");
            _detail.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
        }
    }
}
