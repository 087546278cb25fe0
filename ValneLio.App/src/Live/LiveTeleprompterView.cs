/*
 * Shows a teleprompter panel that mirrors several observable models: the teleprompter window of
 * phrases, a transcript feed, a context hint, a line-keys hint, a coding indicator and a
 * translation. Each model's PropertyChanged handler queues an Apply method onto the view's
 * dispatcher, and each Apply method reads the model's current state and restyles a fixed element
 * tree built once in the constructor. Reading lines are TextBlocks cached by card and line index,
 * so when the window advances, the same block animates from its old transform to its new offset
 * instead of being rebuilt. Theme changes re-run every Apply method, and Detach unsubscribes from
 * the models.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Windows.Foundation;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using ValneLio.App.Theme;
using ValneLio.Live;
using ValneLio.Live.Audio;
using ValneLio.Live.Presentation;
using ValneLio.Live.Teleprompter;
using ValneLio.Windows.Overlay;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace ValneLio.App.Live;

/// <summary>The Live teleprompter panel top to bottom: question strip, reading area, translation and
/// caption, with a top-right cluster (line keys hint, context hint, coding mark, Paused) and the
/// next-question chip. Lines are slots keyed by card and line index, so moving lines glide together
/// in a 120ms ease-out. The panel itself stays out of the tab order.</summary>
public sealed class LiveTeleprompterView : UserControl
{
    // Line size, dimmed-line opacity, plate opacity and plate corner radius.
    public const double FontSize27 = 27, DimOpacity = 0.62, PlateOpacity = 0.94, CornerRadiusValue = 14;

    // Translation type sizes, rounded to whole pixels.
    public static double TranslationTextSize => Math.Round(12.96, MidpointRounding.AwayFromZero); // 13
    public static double TranslationLabelSize => Math.Round(9.99, MidpointRounding.AwayFromZero); // 10
    public const double MinimumLineScale = 0.6;

    /// <summary>
    /// The models are kept for the view's lifetime and only read here; the view never writes back
    /// to them.
    /// </summary>
    private readonly TeleprompterModel _tp;
    private readonly LiveTranscriptFeed _transcript;
    private readonly LiveContextHint _hint;
    private readonly LiveTranslationSlot _translationSlot;
    private readonly Border _plate;
    private readonly Grid _reading;
    /// <summary>
    /// Hosts one TextBlock per visible line. Every block sits at the canvas's vertical middle, and
    /// its render transform moves it to its slot.
    /// </summary>
    private readonly Canvas _lines;
    private readonly TextBlock _status, _question, _caption;
    private readonly LiveCaptionText _captionText;
    private readonly TextBlock _sectionLabel, _paused;
    private readonly Border _hintCapsule;
    private readonly TextBlock _hintText;
    /// <summary>
    /// The hint text last animated in, or null while hidden; lets ApplyHint skip repeat events and
    /// only refresh brushes.
    /// </summary>
    private string? _hintShown;
    private readonly LiveLineKeysHint? _lineKeys;
    private readonly Border _lineKeysCapsule;
    private readonly TextBlock _lineKeysText;
    /// <summary>
    /// Same role as _hintShown, for the line-keys chip.
    /// </summary>
    private string? _lineKeysShown;
    private readonly LiveCodingIndicator _coding;
    private readonly Grid _codingMark;
    // 16px container: a quarter arc with 1.5px round caps on an accent/0.25 ring, the glyph in accent.
    private readonly Ellipse _codingRing;
    private readonly Path _codingArc, _codingGlyph;
    /// <summary>
    /// Whether the coding mark was last faded in; compared with the indicator so repeated events do
    /// not restart the fade or the spin.
    /// </summary>
    private bool _codingShown;
    /// <summary>
    /// The running spin storyboard, or null when the arc is still.
    /// </summary>
    private Storyboard? _codingSpin;
    private readonly TextBlock _next;
    /// <summary>
    /// Rows start at zero height; ApplyTranscript sizes them from the transcript and translation
    /// state.
    /// </summary>
    private readonly RowDefinition _questionRow, _captionRow, _translationRow, _chipRow;
    private readonly Grid _translationBlock;
    private readonly Border _translationRule;
    private readonly StackPanel _translationContent;
    private readonly TextBlock _translationLabel, _translationCutOff, _translationText;
    /// <summary>
    /// Decides, from generation, card and section part, when a section-name cue should pulse.
    /// </summary>
    private readonly SectionCueTracker _cues = new();
    /// <summary>
    /// Counts cue requests, so an awaiting ShowSectionCue can tell it has been superseded.
    /// </summary>
    private int _cueRun;
    private readonly Dictionary<string, TextBlock> _slots = new();
    /// <summary>
    /// Window index and card from the previous ApplyLines, used to tell a step within one card from
    /// a jump or card change.
    /// </summary>
    private int _lastIndex = -1;
    private int? _lastCard;
    /// <summary>
    /// Turns pointer drags on the whole panel into pixel deltas for the Dragged and DragEnded
    /// events.
    /// </summary>
    private readonly LivePointerDrag _drag;
    /// <summary>
    /// Duration of the line glide in Animate; the easing is quadratic ease-out.
    /// </summary>
    public static readonly TimeSpan LineTravel = TimeSpan.FromSeconds(0.12);

    public LiveTeleprompterView(TeleprompterModel tp, LiveTranscriptFeed transcript,
        LiveContextHint hint, LiveTranslationSlot translationSlot, LiveCodingIndicator coding,
        LiveLineKeysHint? lineKeys = null)
    {
        // The optional line-keys hint stays null when not supplied; every use below checks for
        // that.
        _tp = tp; _transcript = transcript; _hint = hint;
        _translationSlot = translationSlot; _coding = coding;
        _lineKeys = lineKeys;
        IsTabStop = false;
        // Automation ids on the panel and its parts give UI automation a stable handle on each
        // element.
        AutomationProperties.SetAutomationId(this, "liveTeleprompter");
        AutomationProperties.SetName(this, "Teleprompter");

        _plate = new Border { CornerRadius = new CornerRadius(CornerRadiusValue), BorderThickness = new Thickness(1.5) };
        _reading = new Grid();
        // The 18px side margins match the 36px that LayoutLines subtracts from the reading width.
        _lines = new Canvas { Margin = new Thickness(18, 0, 18, 0) };
        _status = new TextBlock { TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(18, 0, 18, 0) };
        // The status text shares the reading cell and is shown only when there is no current
        // phrase.
        _reading.Children.Add(_lines); _reading.Children.Add(_status);
        _reading.SizeChanged += (_, _) => { _reading.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(0, 0, _reading.ActualWidth, _reading.ActualHeight) }; LayoutLines(animate: false); }; // the reading area clips its lines; redone on resize

        _question = new TextBlock {
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(70, 4, 70, 0) };
        AutomationProperties.SetAutomationId(_question, "liveTeleprompterQuestion");
        _caption = new TextBlock {
            FontSize = 13,
            Margin = new Thickness(14, 0, 130, 0),
            VerticalAlignment = VerticalAlignment.Center };
        AutomationProperties.SetAutomationId(_caption, "liveTeleprompterCaption");
        // Caption rendering goes through LiveCaptionText; the 1 and 18 are its own settings and
        // are passed through unchanged.
        _captionText = new LiveCaptionText(_caption, 1, 18);
        _sectionLabel = new TextBlock { FontSize = 11,
            Margin = new Thickness(12, 7, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false, Opacity = 0 };
        _paused = new TextBlock { FontSize = 11, Text = "Paused" };
        _hintCapsule = new Border {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 3, 8, 3),
            MaxWidth = 280, BorderThickness = new Thickness(1),
            RenderTransform = new TranslateTransform(), Visibility = Visibility.Collapsed, Opacity = 0 };
        AutomationProperties.SetAutomationId(_hintCapsule, "teleprompterContextHint");
        _hintText = new TextBlock { FontSize = 11, FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis };
        _lineKeysCapsule = new Border {
            CornerRadius = new CornerRadius(10), Padding = new Thickness(8, 3, 8, 3),
            BorderThickness = new Thickness(1),
            RenderTransform = new TranslateTransform(), IsHitTestVisible = false,
            Visibility = Visibility.Collapsed, Opacity = 0 };
        _lineKeysText = new TextBlock { FontSize = 11, FontWeight = FontWeights.Medium };
        _codingMark = new Grid { Width = 16, Height = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed, Opacity = 0, Background = new SolidColorBrush(Colors.Transparent) };
        _codingRing = new Ellipse { StrokeThickness = 1.5 };
        _codingArc = new Path { StrokeThickness = 1.5, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            RenderTransform = new RotateTransform { CenterX = 8, CenterY = 8 } };
        _codingGlyph = new Path { StrokeThickness = 1.5,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };
        // The ring, arc and glyph must exist before BuildCodingMark runs, because it gives them
        // geometry and adds them to the mark.
        BuildCodingMark();
        _next = new TextBlock { FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 12, 6), HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom, IsHitTestVisible = false };
        // Rows: question strip | reading area | translation | caption | chip spacer.
        _questionRow = new RowDefinition { Height = new GridLength(0) };
        _captionRow = new RowDefinition { Height = new GridLength(0) };
        _translationRow = new RowDefinition { Height = new GridLength(0) };
        _chipRow = new RowDefinition { Height = new GridLength(0) };
        _translationBlock = new Grid { Margin = new Thickness(18, 0, 18, 0),
            IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        _translationRule = new Border { Height = 1, VerticalAlignment = VerticalAlignment.Top }; // the fixed divider
        _translationContent = new StackPanel { Spacing = 3,
            Margin = new Thickness(0, 7, 0, 0) };
        _translationLabel = new TextBlock { FontSize = TranslationLabelSize, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        _translationCutOff = new TextBlock { FontSize = TranslationLabelSize, Text = "· Translation cut off" };
        // Wraps to at most three lines with an ellipsis; at size 13 the line height is 17.5px.
        _translationText = new TextBlock { FontSize = TranslationTextSize, TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis, MaxLines = 3,
            LineHeight = TranslationTextSize + 4.5,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight };
        var translationLabelRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        translationLabelRow.Children.Add(_translationLabel); translationLabelRow.Children.Add(_translationCutOff);
        AutomationProperties.SetAutomationId(_translationCutOff, "teleprompterTranslationCutOff");
        _translationContent.Children.Add(translationLabelRow); _translationContent.Children.Add(_translationText);
        AutomationProperties.SetAutomationId(_translationContent, "teleprompterTranslation");
        // Raw view keeps the divider out of the automation tree, which then holds only the
        // translation text.
        AutomationProperties.SetAccessibilityView(_translationRule, AccessibilityView.Raw);
        _translationBlock.Children.Add(_translationRule); _translationBlock.Children.Add(_translationContent);
        // Five rows: question, star-sized reading area, translation, caption, and a spacer under
        // the next-question chip.
        var root = new Grid();
        root.RowDefinitions.Add(_questionRow);
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(_translationRow);
        root.RowDefinitions.Add(_captionRow);
        root.RowDefinitions.Add(_chipRow);
        Grid.SetRow(_reading, 1); Grid.SetRow(_translationBlock, 2); Grid.SetRow(_caption, 3);
        root.Children.Add(_question); root.Children.Add(_reading);
        root.Children.Add(_translationBlock); root.Children.Add(_caption);
        _hintCapsule.Child = _hintText;
        _lineKeysCapsule.Child = _lineKeysText;
        AutomationProperties.SetAutomationId(_lineKeysCapsule, "teleprompterLineKeysHint");
        // Top-right cluster: line keys hint, context hint, coding mark, Paused.
        var indicators = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 7, 12, 0) };
        indicators.Children.Add(_lineKeysCapsule);
        indicators.Children.Add(_hintCapsule);
        indicators.Children.Add(_codingMark);
        indicators.Children.Add(_paused);
        // Layer order decides the drawing order: plate behind, content above it, then the section
        // label, indicators and chip on top.
        var grid = new Grid(); grid.Children.Add(_plate); grid.Children.Add(root); grid.Children.Add(_sectionLabel);
        grid.Children.Add(indicators); grid.Children.Add(_next);
        Content = grid;
        // Drag handling is attached to the outer grid, so it covers the plate and everything on
        // it.
        _drag = new LivePointerDrag(grid);

        _tp.PropertyChanged += OnModelChanged;
        _transcript.PropertyChanged += OnTranscriptChanged;
        _hint.PropertyChanged += OnHintChanged;
        // The line-keys hint is optional, so it is subscribed only when supplied.
        if (_lineKeys != null) _lineKeys.PropertyChanged += OnLineKeysChanged;
        _coding.PropertyChanged += OnCodingChanged;
        _tp.Translation.PropertyChanged += OnTranslationChanged;
        _translationSlot.PropertyChanged += OnTranslationSlotChanged;
        // Theme brushes are looked up each time they are applied, so a theme change re-runs every
        // Apply method to pick up the new colors.
        ActualThemeChanged += (_, _) => ApplyAll();
        Unloaded += (_, _) => Detach();
        // An initial full pass, so the panel shows the models' current state before any change
        // arrives.
        ApplyAll();
    }

    /// <summary>Account switch / sign-out: stop observing the invalidated account-scoped feeds.</summary>
    public void Detach()
    {
        // Removes each handler added in the constructor, so invalidated feeds stop calling into
        // this view.
        _tp.PropertyChanged -= OnModelChanged;
        _transcript.PropertyChanged -= OnTranscriptChanged;
        _hint.PropertyChanged -= OnHintChanged;
        if (_lineKeys != null) _lineKeys.PropertyChanged -= OnLineKeysChanged;
        _coding.PropertyChanged -= OnCodingChanged;
        _tp.Translation.PropertyChanged -= OnTranslationChanged;
        _translationSlot.PropertyChanged -= OnTranslationSlotChanged;
        // Stops the infinite spin storyboard and resets the arc angle.
        StopCodingSpin();
    }

    /// <summary>Panel drag for the window host: pixel deltas while dragging, then the end of the drag.</summary>
    public event Action<int, int>? Dragged { add => _drag.Moved += value; remove => _drag.Moved -= value; }
    public event Action? DragEnded { add => _drag.Ended += value; remove => _drag.Ended -= value; }

    // ------------------------------------------------------------------ window state

    private void OnModelChanged(object? sender, PropertyChangedEventArgs e) => DispatcherQueue.TryEnqueue(() =>
    {
        // Events are handled on the view's dispatcher queue, so elements are touched on their own
        // thread whatever thread raised the event. The switch reads e.PropertyName inside the
        // queued callback.
        switch (e.PropertyName)
        {
            // Changes to the window, index, card, spoken word or generation rebuild the lines;
            // ApplyLines also ends with ApplyChrome.
            case nameof(TeleprompterModel.Window) or nameof(TeleprompterModel.Index) or nameof(TeleprompterModel.CardId)
                or nameof(TeleprompterModel.CurrentWord) or nameof(TeleprompterModel.Generation):
                ApplyLines();
                break;
            // Any other property changes only the chrome: plate, paused tag, chip, status and line
            // opacity.
            default: ApplyChrome(); break;
        }
    });

    private void OnTranscriptChanged(object? sender, PropertyChangedEventArgs e) =>
        DispatcherQueue.TryEnqueue(ApplyTranscript);
    private void OnHintChanged(object? sender, PropertyChangedEventArgs e) => DispatcherQueue.TryEnqueue(ApplyHint);
    private void OnLineKeysChanged(object? sender, PropertyChangedEventArgs e) => DispatcherQueue.TryEnqueue(ApplyLineKeysHint);
    private void OnCodingChanged(object? sender, PropertyChangedEventArgs e) => DispatcherQueue.TryEnqueue(ApplyCodingMark);
    private void OnTranslationChanged(object? sender, PropertyChangedEventArgs e) => DispatcherQueue.TryEnqueue(ApplyTranslation);
    private void OnTranslationSlotChanged(object? sender, PropertyChangedEventArgs e) =>
        DispatcherQueue.TryEnqueue(() => { ApplyTranscript(); ApplyTranslation(); }); // Reserved drives the reading-area margins and reservation rows

    private void ApplyAll()
    {
        // ApplyLines runs before ApplyChrome; both read the same CurrentPhrase, so the plate
        // border matches the current line.
        ApplyTranscript();
        ApplyTranslation();
        ApplyHint();
        ApplyLineKeysHint();
        ApplyCodingMark();
        ApplyLines();
        ApplyChrome();
    }

    private void ApplyChrome()
    {
        _plate.Background = Brush("SurfaceWindowBrush", PlateOpacity);
        var phrase = CurrentPhrase();
        // With no current phrase, the plate uses the neutral panel border. Otherwise it is tinted
        // by the phrase's section: Summary gets the lead brush, anything else the details brush.
        _plate.BorderBrush = phrase == null ? Brush("OverlayPanelBorderBrush") : SectionBrush(phrase.Part);
        _plate.BorderThickness = new Thickness(phrase == null ? 1 : 1.5); // the section-colored border is heavier while a phrase is current
        _paused.Visibility = _tp.Paused ? Visibility.Visible : Visibility.Collapsed;
        _paused.Foreground = Brush("TextTertiaryBrush");
        // An empty string keeps the block from showing stale text. Visibility is set from null,
        // not from emptiness.
        _next.Text = _tp.NextChip ?? "";
        _next.Foreground = Brush("TextTertiaryBrush");
        _next.Visibility = _tp.NextChip == null ? Visibility.Collapsed : Visibility.Visible;
        // The status line stands in for the reading lines whenever the window index falls outside
        // its lines.
        _status.Visibility = phrase == null ? Visibility.Visible : Visibility.Collapsed;
        _status.Text = _tp.StatusLine ?? "Waiting for a question…";
        // The waiting placeholder is smaller and tertiary; a real status line is 18px and
        // secondary.
        _status.FontSize = _tp.StatusLine == null ? 15 : 18;
        _status.Foreground = Brush(_tp.StatusLine == null ? "TextTertiaryBrush" : "TextSecondaryBrush");
        // Inactive teleprompters dim all lines to half. CrossFadeLines fades to the same value so
        // the two agree.
        _lines.Opacity = _tp.IsActive ? 1 : 0.5;
    }

    private void ApplyTranscript()
    {
        var showTranscript = _transcript.Enabled;
        var showTranslation = _translationSlot.Reserved;
        // Question and caption rows open together, 18px and 22px, when the transcript is enabled;
        // the translation row is 74px while reserved.
        _questionRow.Height = new GridLength(showTranscript ? 18 : 0);
        _captionRow.Height = new GridLength(showTranscript ? 22 : 0);
        _translationRow.Height = new GridLength(showTranslation ? 74 : 0);
        // The chip spacer is 20px only when the translation is reserved and the transcript is off,
        // the one case with no caption row below the translation.
        _chipRow.Height = new GridLength((showTranslation && !showTranscript) ? 20 : 0);
        _translationBlock.Visibility = showTranslation ? Visibility.Visible : Visibility.Collapsed;
        // LivePanelGeometry supplies the top and bottom margins that keep the reading area's
        // centre in place as rows open and close.
        var (top, bottom) = LivePanelGeometry.ReadingMargins(showTranscript, showTranslation);
        _reading.Margin = new Thickness(0, top, 0, bottom);
        // Pattern match on a non-null question adds the "Q: " prefix; null clears the strip.
        _question.Text = _transcript.TeleprompterQuestion is { } q ? "Q: " + q : "";
        _question.Foreground = Brush("TextSecondaryBrush");
        var active = _transcript.Caption;
        _captionText.Show(active?.SpeakerLabel,
            active == null ? null : Brush(active.Source == SourceId.You ? "LiveRoleYouBrush" : "LiveRoleThemBrush"),
            active?.Text, Brush("TextSecondaryBrush"));
        _captionText.SetVisible(_transcript.CaptionVisible);
    }

    private void ApplyTranslation()
    {
        // Brushes are applied before the null check, so a theme change restyles the block even
        // with no translation.
        _translationRule.Background = Brush("OverlayPanelBorderBrush");
        var fill = Brush("OverlayCardMutedBrush");
        _translationLabel.Foreground = fill; _translationCutOff.Foreground = fill; _translationText.Foreground = fill;
        var t = _tp.Translation.Current;
        _translationContent.Visibility = t == null ? Visibility.Collapsed : Visibility.Visible;
        // No current translation hides the content but keeps the rule and the reserved row.
        if (t == null) return;
        // The translation's own locale wins; the slot's locale is the fallback when that is null.
        var label = LiveAnswerCardText.TranslationLabel(t.Locale ?? _translationSlot.Locale);
        _translationLabel.Text = label;
        _translationCutOff.Visibility = t.CutOff ? Visibility.Visible : Visibility.Collapsed;
        _translationText.Inlines.Clear();
        // Newlines are flattened to spaces before the markdown parse, so the text flows as one
        // paragraph and the three-line limit applies to wrapped lines.
        foreach (var span in InlineMarkdown.Parse(t.Text.Replace("\n", " ", StringComparison.Ordinal)))
        {
            _translationText.Inlines.Add(span.Style switch
            {
                InlineStyle.Bold => new Run { Text = span.Text, FontWeight = FontWeights.SemiBold },
                InlineStyle.Code => new Run { Text = span.Text, FontFamily = new FontFamily("Cascadia Mono, Consolas") },
                _ => new Run { Text = span.Text },
            });
        }
        // Empty text hides the body, leaving just the label and any cut-off note.
        _translationText.Visibility = t.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The automation name drops the bold and code markers, so a screen reader gets the plain
        // words. E.g. "**Hi** `x`" reads "label: Hi x".
        var name = t.Text.Replace("**", "", StringComparison.Ordinal).Replace("`", "", StringComparison.Ordinal);
        AutomationProperties.SetName(_translationContent,
            label + (t.CutOff ? ", Translation cut off" : "") + (name.Length == 0 ? "" : ": " + name));
    }

    private void ApplyHint()
    {
        // Motion settings come from the reduce-motion preference: a duration and whether the chip
        // may slide.
        var m = ContextHintMotion.For(ValneLioTheme.ReduceMotion);
        _hintText.Foreground = Brush("TextSecondaryBrush");
        _hintCapsule.Background = Brush("SurfaceWindowBrush");
        _hintCapsule.BorderBrush = Brush("OverlayPanelBorderBrush");
        var text = _hint.Text;
        // Brushes above are always refreshed; the fade runs only when the text really changed.
        if (text == _hintShown) return;
        var st = (TranslateTransform)_hintCapsule.RenderTransform;
        var sb = new Storyboard();
        if (text is { } shown)
        {
            _hintText.Text = shown; AutomationProperties.SetName(_hintCapsule, shown);
            _hintCapsule.Visibility = Visibility.Visible;
            // Showing always fades from 0 and slides down from -4px when allowed.
            Fade(sb, _hintCapsule, "Opacity", 0, 1, m.Duration);
            if (m.Slides) Fade(sb, st, "Y", -4, 0, m.Duration);
        }
        else
        {
            // A From of null starts the fade-out from the current opacity, so cutting a fade-in
            // short does not jump.
            Fade(sb, _hintCapsule, "Opacity", null, 0, m.Duration);
            if (m.Slides) Fade(sb, st, "Y", null, -4, m.Duration);
            // Collapses only if the hint is still empty when the fade ends, so a hint that returns
            // during the fade-out stays visible.
            sb.Completed += (_, _) => { if (_hint.Text == null) _hintCapsule.Visibility = Visibility.Collapsed; };
        }
        _hintShown = text;
        sb.Begin();
    }

    // The line keys chip: a text change while shown swaps directly; showing and hiding fade,
    // and slide where motion allows.
    private void ApplyLineKeysHint()
    {
        var m = ContextHintMotion.For(ValneLioTheme.ReduceMotion);
        _lineKeysText.Foreground = Brush("TextSecondaryBrush");
        _lineKeysCapsule.Background = Brush("SurfaceWindowBrush");
        _lineKeysCapsule.BorderBrush = Brush("OverlayPanelBorderBrush");
        var text = _lineKeys?.Text;
        if (text == _lineKeysShown) return;
        // New text is written before any animation decision, so a swap while shown just replaces
        // the words.
        if (text is { } shown) { _lineKeysText.Text = shown; AutomationProperties.SetName(_lineKeysCapsule, shown); }
        // Text replaced by other text while visible: record it and skip the fade, since the chip
        // is already on screen.
        if (text != null && _lineKeysShown != null)
        {
            _lineKeysShown = text;
            return;
        }
        var st = (TranslateTransform)_lineKeysCapsule.RenderTransform;
        var sb = new Storyboard();
        if (text != null)
        {
            _lineKeysCapsule.Visibility = Visibility.Visible;
            Fade(sb, _lineKeysCapsule, "Opacity", 0, 1, m.Duration);
            if (m.Slides) Fade(sb, st, "Y", -4, 0, m.Duration);
        }
        else
        {
            Fade(sb, _lineKeysCapsule, "Opacity", null, 0, m.Duration);
            if (m.Slides) Fade(sb, st, "Y", null, -4, m.Duration);
            // As with the context hint, collapse only if the line keys are still absent when the
            // fade ends.
            sb.Completed += (_, _) => { if (_lineKeys?.Text == null) _lineKeysCapsule.Visibility = Visibility.Collapsed; };
        }
        _lineKeysShown = text;
        sb.Begin();
    }

    // ------------------------------------------------------------------ coding mark

    /// <summary>Builds the coding mark: the ring, a quarter arc from 12 o'clock to 3 o'clock that
    /// spins, and the glyph scaled into the 16px container. Only the container is exposed to
    /// automation.</summary>
    private void BuildCodingMark()
    {
        // A radius of 7.25 leaves 0.75px, half the 1.5px stroke, on each side of the 16px box. The
        // arc runs from (8, 0.75) at the top to (15.25, 8) at the right.
        const double radius = 7.25, cx = 8;
        var arc = new PathFigure { StartPoint = new Point(cx, cx - radius), IsClosed = false, IsFilled = false };
        arc.Segments.Add(new ArcSegment { Point = new Point(cx + radius, cx), Size = new Size(radius, radius), SweepDirection = SweepDirection.Clockwise });
        _codingArc.Data = new PathGeometry { Figures = { arc } };

        // The glyph is defined on a 24-unit grid and is mapped into 14.5px, offset by 0.75 to
        // match the ring inset; a point (24, 24) lands at (15.25, 15.25).
        const double scale = 14.5 / 24;
        var icon = new PathGeometry();
        // Each stroke is a list of (x, y) points drawn as one open, unfilled polyline from its
        // first point.
        foreach (var stroke in LiveCodingIndicator.Glyph)
        {
            static Point P((double x, double y) p, double s) => new(0.75 + p.x * s, 0.75 + p.y * s);
            var figure = new PathFigure { StartPoint = P(stroke[0], scale), IsClosed = false, IsFilled = false };
            foreach (var p in stroke.Skip(1)) figure.Segments.Add(new LineSegment { Point = P(p, scale) });
            icon.Figures.Add(figure);
        }
        _codingGlyph.Data = icon;

        _codingMark.Children.Add(_codingRing);
        _codingMark.Children.Add(_codingArc);
        _codingMark.Children.Add(_codingGlyph);
        AutomationProperties.SetAutomationId(_codingMark, "teleprompterCodingIndicator");
        AutomationProperties.SetName(_codingMark, "Writing code");
        AutomationProperties.SetHelpText(_codingMark, "Writing code for this question. It will open in a coding card.");
        // The tooltip and the automation help text hold the same sentence, so pointer and
        // screen-reader users get the same explanation.
        ToolTipService.SetToolTip(_codingMark, "Writing code for this question. It will open in a coding card.");
        foreach (var part in new FrameworkElement[] { _codingRing, _codingArc, _codingGlyph })
            AutomationProperties.SetAccessibilityView(part, AccessibilityView.Raw); // the container carries the automation name
    }

    /// <summary>Fades the coding mark in while the coding indicator is visible and out when it is not;
    /// the arc spins unless the indicator gives no spin period.</summary>
    private void ApplyCodingMark()
    {
        var accent = Brush("OverlayCardAccentTextBrush");
        // The ring takes the accent at 25% opacity as a track; the arc and glyph take the full
        // accent.
        _codingRing.Stroke = Brush("OverlayCardAccentTextBrush", 0.25); _codingArc.Stroke = accent; _codingGlyph.Stroke = accent;
        var shown = _coding.Visible;
        // Repeat notifications with the same visibility only refresh the brushes above.
        if (shown == _codingShown) return;
        _codingShown = shown;
        var m = ContextHintMotion.For(ValneLioTheme.ReduceMotion);
        var sb = new Storyboard();
        if (shown)
        {
            _codingMark.Visibility = Visibility.Visible;
            // The spin starts before the fade-in, so the arc already turns as it appears.
            StartCodingSpin();
            Fade(sb, _codingMark, "Opacity", 0, 1, m.Duration);
        }
        else
        {
            Fade(sb, _codingMark, "Opacity", null, 0, m.Duration);
            // Checks _codingShown so a mark shown again during the fade-out is neither collapsed
            // nor stopped.
            sb.Completed += (_, _) => { if (_codingShown) return; _codingMark.Visibility = Visibility.Collapsed; StopCodingSpin(); };
        }
        sb.Begin();
    }

    private void StartCodingSpin()
    {
        // Stops any spin already running first, so repeated calls never leave two storyboards on
        // the arc.
        StopCodingSpin();
        var rotate = (RotateTransform)_codingArc.RenderTransform;
        rotate.Angle = 0;
        // Spin returns no period when motion is reduced or spinning is off; the arc then stays
        // still at angle 0.
        if (LiveCodingIndicator.Spin(ValneLioTheme.ReduceMotion) is not { } period) return;
        var spin = new DoubleAnimation { From = 0, To = 360, Duration = period, RepeatBehavior = RepeatBehavior.Forever };
        Storyboard.SetTarget(spin, rotate); Storyboard.SetTargetProperty(spin, "Angle");
        _codingSpin = new Storyboard(); _codingSpin.Children.Add(spin); _codingSpin.Begin();
    }

    private void StopCodingSpin()
    {
        // Resetting the angle leaves the still arc in its 12-to-3 o'clock position.
        _codingSpin?.Stop(); _codingSpin = null; ((RotateTransform)_codingArc.RenderTransform).Angle = 0;
    }

    private static void Fade(Storyboard sb, DependencyObject target, string property, double? from, double to, TimeSpan duration)
    {
        // EnableDependentAnimation lets the storyboard animate properties that run on the UI
        // thread, such as TranslateTransform.Y. A null From starts the animation from the current
        // value.
        var anim = new DoubleAnimation { From = from, To = to, Duration = duration, EnableDependentAnimation = true,
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        Storyboard.SetTarget(anim, target); Storyboard.SetTargetProperty(anim, property); sb.Children.Add(anim);
    }

    private Phrase? CurrentPhrase()
    {
        var w = _tp.Window;
        // Index is absolute, while Lines starts at Lo; e.g. Lo 4 and Index 6 give position 2. Out
        // of range returns null.
        var i = w.Index - w.Lo;
        return i >= 0 && i < w.Lines.Count ? w.Lines[i] : null;
    }

    private void ApplyLines()
    {
        var win = _tp.Window;
        // A null card maps to -1 in the slot keys.
        var card = _tp.CardId ?? -1;
        var keep = new HashSet<string>();
        for (var i = 0; i < win.Lines.Count; i++)
        {
            var key = $"{card}-{win.Lo + i}"; keep.Add(key);
            // An existing block for the same card and line is reused, so its transform carries its
            // last position into the next glide.
            if (!_slots.TryGetValue(key, out var block))
            {
                block = new TextBlock { FontSize = FontSize27, FontWeight = FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
                    Height = 36,
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new CompositeTransform() };
                _slots[key] = block;
                _lines.Children.Add(block);
            }
            // Position relative to the current line: 0 is current, negatives above, positives
            // below. Only the current line gets the spoken-word index.
            var rel = win.Lo + i - win.Index;
            Fill(block, win.Lines[i], rel == 0 ? _tp.CurrentWord : null);
            // Tag carries the relative position to LayoutLines, which lays out every cached block.
            block.Tag = rel;
        }
        // Blocks whose keys left the window are removed from the canvas and the cache; ToArray
        // lets the dictionary change during the loop.
        foreach (var key in _slots.Keys.Where(k => !keep.Contains(k)).ToArray()) { _lines.Children.Remove(_slots[key]); _slots.Remove(key); }
        // Only an index change within the same card animates; a card change or a regenerated
        // window at the same index snaps into place.
        var step = _lastIndex != win.Index && _lastCard == _tp.CardId;
        _lastIndex = win.Index; _lastCard = _tp.CardId;
        LayoutLines(animate: step && !ValneLioTheme.ReduceMotion);
        // With reduced motion the lines snap to place and the whole canvas fades in once.
        if (step && ValneLioTheme.ReduceMotion) CrossFadeLines(); // reduced motion: one cross-fade replaces the slide
        ShowSectionCue();
        ApplyChrome();
    }

    private async void ShowSectionCue()
    {
        var phrase = CurrentPhrase();
        if (_cues.Observe(_tp.Generation, _tp.CardId, phrase?.Part) is not { } cue) return;
        // Each cue takes a new run number; unchecked lets the counter wrap instead of overflowing.
        var run = unchecked(++_cueRun);
        // A label still visible from an earlier cue is faded out first, so the new name does not
        // replace the old one while it shows.
        if (_sectionLabel.Opacity > 0.01)
        {
            var hide = new Storyboard(); Fade(hide, _sectionLabel, "Opacity", null, 0, TimeSpan.FromSeconds(0.3)); hide.Begin();
            await Task.Delay(TimeSpan.FromSeconds(MinimumLineScale));
            // Several awaiting cues can overlap; only the latest one goes on.
            if (run != _cueRun) return; // a newer, different section arrived and owns the label now
        }
        _sectionLabel.Text = TeleprompterStyle.SectionName(cue);
        _sectionLabel.Foreground = SectionBrush(cue, 0.8);
        var sb = new Storyboard();
        // The label fades in over 0.3s, holds to 1.8s and fades out by 2.4s, then stays hidden
        // until the next cue.
        var pulse = new DoubleAnimationUsingKeyFrames();
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 0 });
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(0.3), Value = 1 });
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(1.8), Value = 1 });
        pulse.KeyFrames.Add(new LinearDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(2.4), Value = 0 });
        Storyboard.SetTarget(pulse, _sectionLabel); Storyboard.SetTargetProperty(pulse, "Opacity");
        sb.Children.Add(pulse); sb.Begin();
    }

    private Brush SectionBrush(PhrasePart part, double opacity = 1) =>
        Brush(part == PhrasePart.Summary ? "LiveSectionLeadBrush" : "LiveSectionDetailsBrush", opacity);

    private Brush Brush(string key, double opacity = 1)
    {
        var b = ThemeBrushes.Get(this, key);
        // Full opacity, or a brush that is not a solid color, returns the theme brush as is.
        // Otherwise a new solid brush gets the opacity, so the shared theme brush is never
        // altered.
        return opacity >= 1 || b is not SolidColorBrush s ? b : new SolidColorBrush(s.Color) { Opacity = opacity };
    }

    public static double Offset(int rel)
    {
        if (rel == 0) return 0;
        const double line = 25.92;
        double step = line + 4, half = line / 2.0;
        var d = 22 + half + (Math.Abs(rel) - 1) * step;
        return rel < 0 ? -d : d;
    }

    private void LayoutLines(bool animate)
    {
        // The 36px are the canvas's 18px side margins; a reading area narrower than that gives a
        // zero width.
        var width = Math.Max(0, _reading.ActualWidth - 36);
        var mid = _reading.ActualHeight / 2;
        // Lines within ContextLines of the current one stay dimmed and visible; those further out
        // get opacity 0 but stay cached.
        var context = _tp.Settings.ContextLines;
        var sb = animate ? new Storyboard() : null;
        foreach (var block in _slots.Values)
        {
            var rel = block.Tag is int i ? i : 0;
            block.Width = width; FitLine(block, width);
            // Every block is placed at the middle minus half of its 36px height, so a TranslateY
            // of 0 centres it vertically.
            Canvas.SetLeft(block, 0); Canvas.SetTop(block, mid - 18);
            var t = (CompositeTransform)block.RenderTransform;
            // Lines other than the current one shrink to 72% around their centre, since the
            // transform origin is (0.5, 0.5).
            var scale = rel == 0 ? 1 : 0.72;
            var opacity = rel == 0 ? 1 : Math.Abs(rel) <= context ? DimOpacity : 0;
            var y = Offset(rel);
            // Without a storyboard the values are set directly; this is the path for resize, card
            // changes and reduced motion.
            if (sb == null) { t.TranslateY = y; t.ScaleX = t.ScaleY = scale; block.Opacity = opacity; }
            else { Animate(sb, t, "TranslateY", y); Animate(sb, t, "ScaleX", scale); Animate(sb, t, "ScaleY", scale); Animate(sb, block, "Opacity", opacity); }
        }
        // All glides start together in one storyboard, so the lines move as a group.
        sb?.Begin();
    }

    private static void FitLine(TextBlock block, double width)
    {
        // A line wider than the lane shrinks in 0.1px steps, never below 16.2px.
        block.FontSize = FontSize27;
        // The font size is reset before measuring, so a block shrunk earlier grows back when the
        // lane widens.
        if (width <= 0) return;
        // Infinite width measures the natural single-line width at 27px.
        block.Measure(new Size(double.PositiveInfinity, 36));
        var unscaled = block.DesiredSize.Width;
        // The size scales by width over natural width and is floored to 0.1px. E.g. 400 of 500
        // gives 21.6, while 400 of 1000 would give 10.8 and is raised to 16.2.
        if (unscaled > width)
            block.FontSize = Math.Max(16.2, Math.Floor(FontSize27 * width / unscaled * 10) / 10);
    }

    private void CrossFadeLines()
    {
        var sb = new Storyboard();
        // FillBehavior.Stop hands the opacity back to the value ApplyChrome set; the end value is
        // chosen to match it, so nothing jumps when the fade ends.
        var fade = new DoubleAnimation { From = 0, To = _tp.IsActive ? 1 : 0.5,
            Duration = ValneLioTheme.ReducedCrossFade, FillBehavior = FillBehavior.Stop };
        Storyboard.SetTarget(fade, _lines); Storyboard.SetTargetProperty(fade, "Opacity");
        sb.Children.Add(fade); sb.Begin();
    }

    private static void Animate(Storyboard sb, DependencyObject target, string property, double to)
    {
        // No From: each glide starts from the current value, so a step that interrupts a glide
        // continues from where the line is.
        var anim = new DoubleAnimation { To = to, Duration = LineTravel, EnableDependentAnimation = true,
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        Storyboard.SetTarget(anim, target); Storyboard.SetTargetProperty(anim, property); sb.Children.Add(anim);
    }

    // Section colors go to the panel border, never to the line text.
    private void Fill(TextBlock block, Phrase phrase, int? currentWord)
    {
        // Inlines and highlighters are cleared first, because cached blocks are refilled on every
        // update.
        block.Inlines.Clear();
        block.TextHighlighters.Clear();
        // The spoken range is marked with a highlighter over the plain line text.
        var (text, spoken) = TeleprompterStyle.Highlighted(phrase.Words, currentWord);
        block.Inlines.Add(new Run { Text = text, Foreground = Brush("TextPrimaryBrush") });
        // Lines ending a sentence get a dimmed ellipsis run after the text.
        if (phrase.EndsSentence) block.Inlines.Add(new Run { Text = " …", Foreground = Brush("TextPrimaryBrush", DimOpacity) });
        if (spoken is { } range)
        {
            var h = new TextHighlighter
            {
                Background = Brush("LiveSpokenWordBackgroundBrush"),
                Foreground = Brush("LiveSpokenWordBrush")
            };
            // The range indexes into the text run; the ellipsis run comes after it, so the
            // highlight never reaches it.
            h.Ranges.Add(new TextRange(range.Item1, range.Item2));
            block.TextHighlighters.Add(h);
        }
    }
}
