using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;
using ValneLio.Core.Text;
using ValneLio.Windows.Overlay;

namespace ValneLio.App.Overlay.Panels;

/// <summary>
/// The Code Card body: one step of a coding answer at a time (the idea, its complexity, or a code
/// block with its own Copy button), stepped with the header's arrows or the keys, over
/// <see cref="CodingCardModel"/>.
/// </summary>
public sealed class CodingCard : UserControl, IOverlayPanelBody
{
    /// <summary>
    /// Base sizes at scale 1; SetTextScale multiplies them, so scale 1.2 gives a body size of 15.6.
    /// </summary>
    private const double TitleSize = 14, BodySize = 13, CodeSize = 12.5, NoteSize = 11.5;

    /// <summary>
    /// Horizontal scrolling is off, so long code lines wrap inside the 420 height cap.
    /// </summary>
    private readonly ScrollViewer _scroll = new() { MaxHeight = 420, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    private readonly TextBlock _title = new() { FontSize = TitleSize, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock _body = new() { FontSize = BodySize, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true };
    private readonly TextBlock _complexity = new() { FontSize = NoteSize, TextWrapping = TextWrapping.Wrap };
    private readonly Border _codeBox = new() { CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8, 10, 8) };
    private readonly TextBlock _code = new() { FontSize = CodeSize, IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap };
    private readonly Button _copy = new() { Content = CodingCardCopy.Copy, Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Right };
    private readonly TextBlock _foot = new() { FontSize = NoteSize, TextWrapping = TextWrapping.Wrap };
    private readonly Button _previous = Arrow("\uE76B", "codingCardPrevious", "Previous step");
    private readonly Button _next = Arrow("\uE76C", "codingCardNext", "Next step");
    /// <summary>
    /// Keyed by the code block's index in the answer, not the step index. Entries are never
    /// cleared, so a label comes back when its step is shown again.
    /// </summary>
    private readonly Dictionary<int, string> _copyLabels = [];
    private CodingCardModel? _model;
    private OverlayChrome? _chrome;
    private bool _dark;
    private double _scale = 1;
    private int? _codeIndex;

    public CodingCard()
    {
        _code.FontFamily = SettingsControls.CodeFont;
        _codeBox.Child = new StackPanel { Spacing = 6, Children = { _copy, _code } };
        _scroll.Content = new StackPanel { Spacing = 8, Padding = new Thickness(14, 10, 14, 12), Children = { _title, _body, _complexity, _codeBox, _foot } };
        Content = _scroll;
        AutomationProperties.SetAutomationId(_copy, "codingCardCopy");
        AutomationProperties.SetLiveSetting(_title, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
        // The handler passes the code block index, not the step index.
        _copy.Click += (_, _) => { if (_codeIndex is { } index) CodeCopyClicked?.Invoke(index); };
        _previous.Click += (_, _) => _model?.Previous();
        _next.Click += (_, _) => _model?.Next();
        // Unloading unsubscribes from the model so later changes are not rendered into a removed
        // card.
        Unloaded += (_, _) => Detach();
    }

    /// <summary>A code block's Copy button, with the code block's index in the answer.</summary>
    public event Action<int>? CodeCopyClicked;

    public FrameworkElement LiveRegion => _title;

    public FrameworkElement ScrollStrip => _scroll;

    public void Configure(OverlayPanelModel model, Brush text, Brush secondary, bool lightControls)
    {
        ArgumentNullException.ThrowIfNull(model);
        // Unsubscribing first means a second Configure neither leaves handlers on the old model
        // nor adds a second pair to the same one.
        Detach();
        _dark = model.Dark;
        _title.Foreground = text;
        _body.Foreground = OverlayBrushes.Card(_dark, "OverlayCardBodyText");
        _complexity.Foreground = secondary;
        _foot.Foreground = secondary;
        _code.Foreground = OverlayBrushes.Card(_dark, "OverlayCodeDefault");
        _codeBox.Background = OverlayBrushes.Card(_dark, "OverlayCardInset");
        _model = model.Coding;
        if (_model is { } coding)
        {
            coding.PropertyChanged += OnChanged;
            coding.ScrollRequested += OnScroll;
        }
        SetTextScale(model.TextScale);
        Render();
    }

    /// <summary>The chrome shows the answer's title, the step's label and the step arrows.</summary>
    public void Attach(OverlayChrome chrome)
    {
        _chrome = chrome;
        // This replaces any accessory the chrome held before. Rendering again fills the header
        // from the current step.
        chrome.HeaderAccessory = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Children = { _previous, _next } };
        foreach (var arrow in new[] { _previous, _next }) arrow.Foreground = chrome.SecondaryBrush;
        Render();
    }

    public void SetCodeCopyLabel(int index, string label)
    {
        _copyLabels[index] = label;
        // Only the visible Copy button changes now; other blocks pick up their label when their
        // step is rendered.
        if (_codeIndex == index) _copy.Content = label;
    }

    public void SetStatusText(string text, bool announce)
    {
        _foot.Text = text;
        _foot.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Announce is reached through the interface because the card declares no Announce of its
        // own. The foot text stays only until the next Render, which sets it again.
        if (announce) ((IOverlayPanelBody)this).Announce(text, false);
    }

    public void SetTextScale(double scale)
    {
        _scale = scale;
        _title.FontSize = TitleSize * scale;
        _body.FontSize = BodySize * scale;
        _code.FontSize = CodeSize * scale;
        _complexity.FontSize = _foot.FontSize = NoteSize * scale;
    }

    public IEnumerable<FrameworkElement> InteractiveElements() => [_previous, _next, _copy, _scroll];

    /// <summary>
    /// Render is queued on the card's dispatcher, so it runs on the UI thread whatever thread
    /// raised the change.
    /// </summary>
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => DispatcherQueue.TryEnqueue(Render);

    /// <summary>
    /// The offset is scaled with the text, so a request of 40 at scale 1.5 moves the view by 60.
    /// </summary>
    private void OnScroll(double by) => DispatcherQueue.TryEnqueue(() => _scroll.ChangeView(null, _scroll.VerticalOffset + by * _scale, null));

    private void Render()
    {
        if (_model is not { } model) return;
        var index = model.CurrentIndex;
        _chrome?.SetHeader(model.Title, model.CurrentLabel);
        _previous.IsEnabled = model.CanGoPrevious;
        _next.IsEnabled = model.CanGoNext;
        // Reset on every render, so a page without code hides the box and the Copy button does
        // nothing.
        _codeIndex = null;
        switch (model.PageAt(index))
        {
            case CodingCardPage.Step { Value: var step }:
                _title.Text = step.Title;
                _body.Text = step.Body;
                _complexity.Text = step.ShowsComplexity ? Complexity(step) : "";
                // A code step whose code is empty shows no code box.
                if (step.Kind == CodingStepKind.Code && step.Code.Length > 0)
                {
                    _codeIndex = model.CodeIndexOfStepAt(index);
                    _code.Text = step.Code;
                    // A block with no label set shows the default Copy text.
                    _copy.Content = _copyLabels.GetValueOrDefault(_codeIndex.Value, CodingCardCopy.Copy);
                }
                break;
            case CodingCardPage.Fallback { Text: var text }:
                _title.Text = CodingCardCopy.AnswerLabel;
                _body.Text = text;
                _complexity.Text = "";
                break;
            default:
                _title.Text = CodingCardCopy.NotWrittenYet;
                _body.Text = "";
                _complexity.Text = "";
                break;
        }
        _body.Visibility = Shown(_body.Text.Length > 0);
        _complexity.Visibility = Shown(_complexity.Text.Length > 0);
        _codeBox.Visibility = Shown(_codeIndex is not null);
        var foot = model.FootStrip switch
        {
            CodingFootStrip.CutOff => CodingCardCopy.CutOff,
            CodingFootStrip.StepHint => CodingCardCopy.StepHint,
            _ => "",
        };
        // The hint is reported only when the foot text changes to it, so re-renders while it shows
        // do not report it again.
        if (model.FootStrip == CodingFootStrip.StepHint && _foot.Text != foot) model.StepHintAppeared();
        _foot.Text = foot;
        _foot.Visibility = Shown(foot.Length > 0);
        AutomationProperties.SetName(_title, model.StepAnnouncement(index));
    }

    private static string Complexity(CodingStep step)
    {
        var parts = new List<string>();
        // Time and space each take one line, and each note follows its value after the separator.
        // With neither present the text is empty and the line collapses.
        if (step.Time is { } time) parts.Add("Time " + time + (step.TimeNote is { } tn ? CodingSteps.ComplexityNoteSeparator + tn : ""));
        if (step.Space is { } space) parts.Add("Space " + space + (step.SpaceNote is { } sn ? CodingSteps.ComplexityNoteSeparator + sn : ""));
        return string.Join("\n", parts);
    }

    private void Detach()
    {
        // Returns early, so repeated calls such as Unloaded after a Configure do nothing.
        if (_model is null) return;
        _model.PropertyChanged -= OnChanged;
        _model.ScrollRequested -= OnScroll;
        _model = null;
    }

    private static Button Arrow(string glyph, string id, string name)
    {
        // Zero minimum sizes keep the arrows at 24 by 24 instead of the button's default minimum.
        var button = new Button { Content = new FontIcon { Glyph = glyph, FontSize = 10 }, Width = 24, Height = 24, Padding = new Thickness(0), MinWidth = 0, MinHeight = 0, Background = SettingsControls.Clear, BorderThickness = new Thickness(0) };
        AutomationProperties.SetAutomationId(button, id);
        AutomationProperties.SetName(button, name);
        return button;
    }

    private static Visibility Shown(bool on) => on ? Visibility.Visible : Visibility.Collapsed;
}
