/*
 * Builds the pane's listening page and the file-areas grid, then keeps the grid in step with the
 * view model. BuildListening creates the page once: two mode cards, the call-apps card from
 * BuildCallAppsCard, a Practice note and the microphone card. Its theme callback recolours the
 * fields that BuildCallAppsCard filled. BuildAreas can run repeatedly: it reuses card views stored
 * in _cardViews by file id, recolours only after a theme change, and places the hint row built by
 * BuildHint. Click handlers read _vm when clicked, so they do nothing while it is null.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Live.Presentation;
using ValneLio.Windows.ViewModels;

namespace ValneLio.App.Settings;

public sealed partial class LivePane : UserControl
{
    private void BuildHint()
    {
        // The hint starts collapsed and stays that way until BuildAreas finds both a hint file and
        // hint text on the view model.
        var hint = _hint = new GroupGrid
        {
            ColumnSpacing = 8,
            Visibility = Visibility.Collapsed,
        };
        AutomationProperties.SetAutomationId(hint, "liveModeKindHint");

        // The text column takes the leftover width and wraps, while the move and dismiss buttons
        // size to their content. Children are added as text, move, then dismiss, and BuildAreas
        // finds the dismiss button at Children[2], so this order must stay.
        hint.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hint.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hint.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _hintText = new TextBlock
        {
            FontSize = 11.5,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
        };
        hint.Children.Add(_hintText);

        _hintMove = new Button
        {
            Style = (Style)Application.Current.Resources["ValneLioBareButtonStyle"],
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new TextBlock { FontSize = 11.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium },
        };
        AutomationProperties.SetAutomationId(_hintMove, "liveModeKindHintMove");
        // The hinted file is read before KindHintMove runs, so FileAreas starts the move on that
        // file's id. With no hinted file, only the view-model call happens.
        _hintMove.Click += (_, _) =>
        {
            var kind = _vm?.KindHintFile;
            if (kind is not null)
            {
                FileAreas.BeginMove(kind.Id);
            }
            _vm?.KindHintMove();
        };
        Grid.SetColumn(_hintMove, 1);
        hint.Children.Add(_hintMove);

        // The button is a square PointerWidth wide, with minimum sizes set to zero so the style
        // cannot make it larger.
        var dismiss = new Button
        {
            Width = PointerWidth,
            Height = PointerWidth,
            MinWidth = 0,
            MinHeight = 0,
            Padding = new Thickness(0),
            VerticalAlignment = VerticalAlignment.Center,
            Style = (Style)Application.Current.Resources["ValneLioBareButtonStyle"],
            Content = new FontIcon { Glyph = "\uE711", FontSize = 9 },
        };
        AutomationProperties.SetAutomationId(dismiss, "liveModeKindHintDismiss");
        AutomationProperties.SetName(dismiss, "Dismiss");
        ToolTipService.SetToolTip(dismiss, "Dismiss");
        dismiss.Click += (_, _) => _vm?.DismissKindHint();
        Grid.SetColumn(dismiss, 2);
        hint.Children.Add(dismiss);
    }

    private void BuildAreas(LiveSettingsViewModel vm)
    {
        FileAreas.Visibility = Shown(vm.HasProfile);

        // Area and header brushes are set again only when ActualTheme differs from the theme of
        // the last pass. The enabled tone of the Add button depends on CanAddFiles and _picking,
        // so it is set on every pass.
        bool recolor = _areaTheme != ActualTheme;
        _areaTheme = ActualTheme;

        var attached = vm.Attachments;
        foreach (var (kind, p) in _areas)
        {
            bool allowed = vm.CanAddFiles && !_picking;
            if (recolor)
            {
                p.Ground.Background = ThemeBrushes.Get(this, AreaFill(kind));
                p.Ground.BorderBrush = ThemeBrushes.Get(this, AreaBorder(kind));
                p.HeaderTile.Background = ThemeBrushes.Get(this, TileFill(kind));
                p.HeaderGlyph.Foreground = ThemeBrushes.Get(this, Tint(kind));
                p.HeaderTitle.Foreground = ThemeBrushes.Get(this, "TextPrimaryBrush");
                p.HeaderHelper.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
                p.AddBorder.Stroke = ThemeBrushes.Get(this, AreaBorder(kind));
                p.AddHint.Foreground = ThemeBrushes.Get(this, "TextTertiaryBrush");
            }
            p.Add.IsEnabled = allowed;
            var tone = ThemeBrushes.Get(this, allowed ? "TextPrimaryBrush" : "TextTertiaryBrush");
            p.AddLabel.Foreground = tone;
            p.AddPlus.Foreground = tone;
            ToolTipService.SetToolTip(p.Add, vm.AddFilesTooltip);
        }

        // The file grid: one card per attached file, in its area's column —
        // built once, then updated in place.
        var live = new HashSet<string>();
        // Each card's slot takes its area's column and its index in Attachments, so cards in a
        // column follow attachment order. Removing the second of three files gives the third file
        // index 1 on the next pass.
        for (int i = 0; i < attached.Count; i++)
        {
            var f = attached[i];
            live.Add(f.Id);
            // A view is created and added to the panel only for a file id not seen before. A known
            // id just gets its slot moved, so its visual tree is kept.
            if (!_cardViews.TryGetValue(f.Id, out var view))
            {
                view = _cardViews[f.Id] = new FileCardView(f.Id, this);
                FileAreas.Add(view.Root, new FileAreasPanel.Slot(ColumnOf(f.Kind), false, i, f.Id));
            }
            else
            {
                FileAreas.SetSlot(view.Root, new FileAreasPanel.Slot(ColumnOf(f.Kind), false, i, f.Id));
            }
            view.Update(this, f, i, vm.IsPreparingNotes, recolor, FileAreas.HoveredFileId == f.Id);
        }
        // The ids are copied with ToList before the loop, because removing entries from _cardViews
        // while enumerating its keys would throw.
        foreach (var id in _cardViews.Keys.Where(id => !live.Contains(id)).ToList())
        {
            FileAreas.Remove(_cardViews[id].Root);
            _cardViews.Remove(id);
        }

        // The panel also gets each file's id paired with its move name, in attachment order.
        FileAreas.SetFiles(attached.Select(f => (f.Id, LiveSettingsViewModel.MoveName(f))).ToList());

        // The hint follows the same kind→column rule as the cards and sorts
        // past every card in its column.
        if (vm.KindHintFile is { } anchor && vm.KindHint is { } hintText && _hint is { } hint)
        {
            hint.Visibility = Visibility.Visible;
            // The hint uses OrderHint as its order and no file id, in the column of the file it
            // refers to.
            FileAreas.SetSlot(hint, new FileAreasPanel.Slot(ColumnOf(anchor.Kind), false, OrderHint, null));
            _hintText!.Text = hintText;
            _hintText.Foreground = ThemeBrushes.Get(this, "TextSecondaryBrush");
            // These casts depend on the content types set in BuildHint: a TextBlock in the move
            // button and a FontIcon in the dismiss button.
            var move = (TextBlock)_hintMove!.Content;
            move.Text = vm.KindHintMoveTitle ?? "";
            move.Foreground = ThemeBrushes.Get(this, "AccentStatusTextBrush");
            AutomationProperties.SetName(_hintMove!, vm.KindHintMoveTitle ?? "");
            ((FontIcon)((Button)hint.Children[2]).Content).Foreground =
                ThemeBrushes.Get(this, "TextTertiaryBrush");
            AutomationProperties.SetName(hint, hintText);
            // Returning here skips the collapse step below, which runs only when there is no hint
            // to show.
            return;
        }
        // The panel is remeasured only when the hint was visible, so repeated passes with no hint
        // do no layout work.
        if (_hint is { } h && h.Visibility != Visibility.Collapsed)
        {
            // The panel re-arranges when the hint goes, so its departure is a
            // change of size, not paint.
            h.Visibility = Visibility.Collapsed;
            FileAreas.InvalidateMeasure();
        }
    }

    private void BuildListening()
    {
        var page = AddPage(PageKey(LiveSubTab.Audio), "liveModeAudioGroup", LiveSubTabs.AreaTitle(LiveSubTab.Audio));

        _listeningHeader = Header(LiveSubTabs.AreaTitle(LiveSubTab.Audio), "liveListeningTitle",
            "Choose who Live listens to, then check your microphone.", null, null);
        page.Children.Add(_listeningHeader);

        AutomationProperties.SetAutomationId(_modeCards, "liveModeSourcePicker");
        AutomationProperties.SetName(_modeCards, "Mode");
        _modeCards.Margin = new Thickness(0, 26, 0, 0);
        _modeCards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _modeCards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The titles, details and glyphs are parallel arrays. Index i is also the card's position
        // in AudioSourceIds and the value written to AudioSourceIndex.
        string[] titles =
        {
            "Meeting",
            "Practice",
        };
        string[] detail =
        {
            "A real call. Live hears you through your mic and the other person through your call app.",
            "Just you. Live hears only your mic, so you can rehearse your answers on your own.",
        };
        string[] glyphs = { "\uE716", "\uE720" };

        for (int i = 0; i < 2; i++)
        {
            // The loop variable is copied, because every handler would otherwise share one i,
            // which ends at 2.
            int index = i;
            var card = _modes[i] = new ModeCard(titles[i], detail[i], glyphs[i]);
            AutomationProperties.SetAutomationId(card, "liveModeSourcePicker_" + LiveSettingsViewModel.AudioSourceIds[i]);
            // A card click only sets AudioSourceIndex on the view model. It does not change the
            // cards' look here.
            card.Click += (_, _) =>
            {
                if (_vm is { } vm)
                {
                    vm.AudioSourceIndex = index;
                }
            };
            Grid.SetColumn(card, i);
            _modeCards.Children.Add(card);
        }
        page.Children.Add(_modeCards);

        BuildCallAppsCard();
        page.Children.Add(_callApps);

        _practiceNote = new InfoLine(
            ["Call apps aren’t used in Practice. Switch to Meeting to choose the apps Live listens to."],
            13,
            "TextSecondaryBrush",
            true)
        { Margin = new Thickness(0, 14, 0, 0) };
        AutomationProperties.SetAutomationId(_practiceNote, "liveModePracticeAppsNote");
        page.Children.Add(_practiceNote);

        page.Children.Add(BuildMicrophoneCard());

        // The callback sets brushes on the note, locked-note, frame, glow and pointer fields. If
        // one of them is moved to another page, its recolouring has to move with it.
        SettingsControls.FollowTheme(page, () =>
        {
            _noteIcon.Foreground = ThemeBrushes.Get(page, "TextTertiaryBrush");
            _noteText.Foreground = ThemeBrushes.Get(page, "TextTertiaryBrush");
            _lockedNote.Foreground = ThemeBrushes.Get(page, "TextTertiaryBrush");
            _callAppsFrame.Background = ThemeBrushes.Get(page, "SurfaceCardBrush");
            _callAppsFrame.BorderBrush = ThemeBrushes.Get(page, "AccentFillBrush");
            _callAppsGlow.BorderBrush = ThemeBrushes.Get(page, "AccentFillBrush");
            _pointerFill.Fill = ThemeBrushes.Get(page, "SurfaceCardBrush");
            _pointerCover.Fill = ThemeBrushes.Get(page, "SurfaceCardBrush");
            _pointerEdge.Stroke = ThemeBrushes.Get(page, "AccentFillBrush");
        });
    }

    /// <summary>The Meeting-only call-apps card with its teardrop pointer.</summary>
    private void BuildCallAppsCard()
    {
        AutomationProperties.SetAutomationId(_callApps, "liveModeCallAppsCard");
        AutomationProperties.SetName(_callApps, "Your call apps");
        _callApps.Margin = new Thickness(0, 22, 0, 0);

        var content = new StackPanel();
        var callApps = new SectionHeading(15)
        {
            Title = "Your call apps",
            Subtitle = "Live hears the other person only through these apps. Add the app you take calls in: "
                       + "Zoom, Teams, or your browser for Google Meet.",
        };
        // The title block is taken out of the heading and put in a horizontal row next to the
        // Meeting-only tag. NoWrap keeps the title on one line beside the tag. Inserting the row
        // at index 0 keeps it above the subtitle.
        var heading = callApps.TitleBlock;
        callApps.Children.Remove(heading);
        var titleLine = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        heading.TextWrapping = TextWrapping.NoWrap;
        titleLine.Children.Add(heading);
        titleLine.Children.Add(new InformTag("Meeting only"));
        callApps.Children.Insert(0, titleLine);
        content.Children.Add(callApps);

        var apps = new GroupStackPanel { Margin = new Thickness(0, 16, 0, 0) };
        apps.Children.Add(_tiles);
        AutomationProperties.SetAutomationId(apps, "liveModeMeetingAppTiles");
        AutomationProperties.SetName(apps, "Meeting apps");
        content.Children.Add(apps);

        _noteRow.Margin = new Thickness(0, 12, 0, 0);
        _noteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _noteRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _noteIcon.VerticalAlignment = VerticalAlignment.Top;
        _noteIcon.Margin = new Thickness(0, 3, 0, 0);
        Grid.SetColumn(_noteText, 1);
        _noteRow.Children.Add(_noteIcon);
        _noteRow.Children.Add(_noteText);
        AutomationProperties.SetAutomationId(_noteRow, "liveModeMeetingAppsNote");
        content.Children.Add(_noteRow);

        _callStartRow.Margin = new Thickness(0, 14, 0, -6);
        // The chosen id is turned back into its position in OnCallStartIds, which is the index the
        // view model stores.
        _callStartRow.Chosen += (_, id) =>
        {
            if (_vm is { } vm)
            {
                vm.OnCallStartIndex = IndexOf(LiveSettingsViewModel.OnCallStartIds, id);
            }
        };
        content.Children.Add(_callStartRow);

        _callAppsFrame.Child = content;
        _callApps.Children.Add(_callAppsFrame);

        // The glow gets its own ScaleTransform, centred by the 0.5, 0.5 origin, so scaling it
        // grows it evenly from the middle.
        _callAppsGlow.RenderTransform = new ScaleTransform();
        _callAppsGlow.RenderTransformOrigin = new global::Windows.Foundation.Point(0.5, 0.5);
        _callApps.Children.Add(_callAppsGlow);

        // Fill and edge use the same three points: base corners at (0, PointerHeight) and
        // (PointerWidth, PointerHeight), with the apex at (PointerHeight, 0). So the apex sits
        // PointerHeight from the pointer's left edge.
        _pointerFill.Points = new PointCollection
        {
            new global::Windows.Foundation.Point(0, PointerHeight),
            new global::Windows.Foundation.Point(PointerHeight, 0),
            new global::Windows.Foundation.Point(PointerWidth, PointerHeight),
        };
        _pointerEdge.Points = new PointCollection
        {
            new global::Windows.Foundation.Point(0, PointerHeight),
            new global::Windows.Foundation.Point(PointerHeight, 0),
            new global::Windows.Foundation.Point(PointerWidth, PointerHeight),
        };
        // The cover uses the card fill, is 17 wide, starts 1.5 in from the left, and sits 1 above
        // the base. It is added after the fill and edge, so it draws over the lower part of the
        // outline.
        _pointerCover.Width = 17;
        Canvas.SetLeft(_pointerCover, 1.5);
        Canvas.SetTop(_pointerCover, PointerHeight - 1);

        _pointer.Children.Add(_pointerFill);
        _pointer.Children.Add(_pointerEdge);
        _pointer.Children.Add(_pointerCover);
        _pointer.HorizontalAlignment = HorizontalAlignment.Left;
        _pointer.VerticalAlignment = VerticalAlignment.Top;
        // The pointer is marked Raw, so assistive tools skip it as decoration.
        AutomationProperties.SetAccessibilityView(_pointer, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        _callApps.Children.Add(_pointer);

        // The left margin puts the apex at a quarter of the card's width minus 12. For a width of
        // 812 that is 200: the margin becomes 200 − PointerHeight, and the apex is PointerHeight
        // further in. Meeting is the first of two equal mode columns, and the −9.25 top margin
        // lifts the pointer above the card's top edge.
        _callApps.SizeChanged += (_, e) =>
            _pointer.Margin = new Thickness(
                (e.NewSize.Width - 12) / 4 - PointerHeight, -9.25, 0, 0);
    }
}
