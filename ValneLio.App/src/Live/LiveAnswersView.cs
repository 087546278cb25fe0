/*
 * Shows a live panel of answer cards and context notices taken from an answers feed, with a
 * caption strip on top taken from a transcript feed. Each feed's PropertyChanged handler queues
 * work on the UI dispatcher. Any answers-feed change rebuilds the whole card list from the feed's
 * Entries, while a transcript change only refreshes the caption strip. Rebuild also reapplies
 * every theme brush and ends by calling ApplyTranscript, so it runs at construction and again on
 * every theme change. Detach removes both subscriptions and runs when the control unloads.
 */
namespace ValneLio.App.Live;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using ValneLio.Live.Answer;
using ValneLio.Live.Presentation;
using ValneLio.Windows.Overlay;

public sealed class LiveAnswersView : UserControl
{
    public const double SummarySize = 16;     // the answer — the one takeaway
    public const double DetailsSize = 14;     // the elaboration — body copy
    public const double QuestionSize = 13;    // the question being answered
    public const double LabelSize = 11;       // kind label, Summary, Details
    public const double TranslationSize = 12;
    public const double TranslationLabelSize = 10;
    /// <summary>
    /// Width of the coloured strip drawn at the left edge of each question sub-card; the question
    /// text padding starts 10 past it.
    /// </summary>
    public const double RoleBarWidth = 3;
    public const double CardSpacing = 16;      // between answer cards
    public const double InnerSpacing = 8;      // question <-> answer
    public const double CardPadding = 8;
    public const double CardRadius = 8;
    /// <summary>
    /// Used both for sub-card corners and for the role bar's left corners, so the bar follows the
    /// sub-card's rounded edge.
    /// </summary>
    public const double SubCardRadius = 7;
    /// <summary>
    /// Applied to the role bar of every answer card whose id is not the feed's LatestAnswerId.
    /// </summary>
    public const double OlderBarOpacity = 0.35;

    readonly LiveAnswersFeed _feed;
    readonly LiveTranscriptFeed _transcript;
    /// <summary>
    /// Its text and brush are set on each Rebuild from the feed's AnswerNowShortcut; ellipsis
    /// trimming keeps a long hint from widening the header.
    /// </summary>
    readonly TextBlock _hint = new() { FontSize = LabelSize,
        TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock _caption = new() { FontSize = TranslationSize, Margin = new Thickness(16, 6, 16, 6) };
    /// <summary>
    /// Wraps _caption and owns how caption text is laid out; it is created in the constructor
    /// because it needs _caption.
    /// </summary>
    readonly LiveCaptionText _captionText;
    readonly Image _mark = new() { Width = 16, Height = 16, VerticalAlignment = VerticalAlignment.Center };
    readonly Border _headerDivider = new() { Height = 1 };
    /// <summary>
    /// Header words whose Tag holds a theme brush key; Rebuild reads each Tag back so a theme
    /// change recolours them.
    /// </summary>
    readonly List<TextBlock> _headerTexts = [];
    readonly Border _captionDivider = new() { Height = 1 };
    readonly StackPanel _list = new() { Spacing = CardSpacing, Padding = new Thickness(14) };
    readonly ScrollViewer _scroll = new()
    {
        HorizontalScrollMode = ScrollMode.Disabled,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
    };
    /// <summary>
    /// Shares the body grid cell with _scroll; Rebuild makes exactly one of the two visible based
    /// on the entry count.
    /// </summary>
    readonly TextBlock _empty = new()
    {
        Text = "No answers yet.", FontSize = 13,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };
    /// <summary>
    /// Outer rounded frame; its background and border brushes are reassigned on every Rebuild.
    /// </summary>
    readonly Border _plate = new() { CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1) };

    public LiveAnswersView(LiveAnswersFeed feed, LiveTranscriptFeed transcript)
    {
        _feed = feed;
        _transcript = transcript;
        IsTabStop = false;
        AutomationProperties.SetAutomationId(this, "liveAnswersPanel");
        AutomationProperties.SetName(this, "Live answers");
        AutomationProperties.SetAutomationId(_caption, "liveAnswersCaption");
        // Caption text changes often, so it is not marked as a live region that screen readers
        // would announce on each update.
        AutomationProperties.SetLiveSetting(_caption, AutomationLiveSetting.Off);
        // Caption is held to two lines; line height is TranslationSize + 5, i.e. 17.
        _captionText = new LiveCaptionText(_caption, maxLines: 2,
            lineHeight: TranslationSize + 5);
        // Raw view hides the brand mark and divider from the control and content views of the
        // automation tree.
        AutomationProperties.SetAccessibilityView(_mark, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(_headerDivider, AccessibilityView.Raw);

        // Card header: a bright word, an accent word, then the shortcut hint.
        var liveWord = new TextBlock
        {
            Text = "Live", FontSize = TranslationSize, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            Tag = "OverlayCardTextBrush",
        };
        var listeningWord = new TextBlock
        {
            Text = "Listening", FontSize = TranslationSize, FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center, Tag = "OverlayCardAccentTextBrush",
        };
        // Only these two words are recoloured from their Tag; _hint and _mark are themed
        // separately in Rebuild.
        _headerTexts.AddRange([liveWord, listeningWord]);
        var header = new ValneLio.App.Overlay.CardHeaderPanel
        {
            Children = { _mark, liveWord, listeningWord, _hint },
        };
        var headerRow = new StackPanel
        {
            Children =
            {
                new Border { Height = 34, Padding = new Thickness(12, 0, 8, 0), Child = header },
                _headerDivider,
            },
        };

        _scroll.Content = _list;
        var body = new Grid();
        body.Children.Add(_scroll);
        body.Children.Add(_empty);

        // Rows: 0 header (headerRow stays in the default row), 1 caption, 2 caption divider, 3 the
        // scrolling body, which takes the remaining height.
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_caption, 1);
        Grid.SetRow(_captionDivider, 2);
        Grid.SetRow(body, 3);
        grid.Children.Add(headerRow);
        grid.Children.Add(_caption);
        grid.Children.Add(_captionDivider);
        grid.Children.Add(body);

        _plate.Child = grid;
        Content = _plate;

        // Handlers only queue work, so feed events raised off the UI thread never touch elements
        // directly.
        _feed.PropertyChanged += OnFeedChanged;
        _transcript.PropertyChanged += OnTranscriptChanged;
        // Brushes are resolved once when elements are created, so a theme switch needs a full
        // rebuild to pick up new colours.
        ActualThemeChanged += (_, _) => Rebuild();
        // Unsubscribing on unload stops the feeds from holding references to this view.
        Unloaded += (_, _) => Detach();
        // First build, so the panel shows current feed state before any change event arrives.
        Rebuild();
    }

    public void Detach()
    {
        _feed.PropertyChanged -= OnFeedChanged;
        _transcript.PropertyChanged -= OnTranscriptChanged;
    }

    void OnFeedChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each property change queues its own full rebuild; the TryEnqueue result is not checked.
        DispatcherQueue.TryEnqueue(Rebuild);
    }

    void OnTranscriptChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the caption strip is refreshed; answer cards are left untouched.
        DispatcherQueue.TryEnqueue(ApplyTranscript);
    }

    /// <summary>
    /// Reapplies theme brushes to the fixed chrome, then discards and recreates every card from the
    /// feed's current entries, and finally refreshes the caption strip.
    /// </summary>
    void Rebuild()
    {
        _plate.Background = Brush("OverlayCardBackgroundBrush");
        _plate.BorderBrush = Brush("OverlayCardBorderBrush");
        _hint.Text = _feed.AnswerNowShortcut + " answers the latest utterance";
        _hint.Foreground = Brush("OverlayCardMutedBrush");
        foreach (var tb in _headerTexts)
        {
            tb.Foreground = Brush((string)tb.Tag!);
        }
        _headerDivider.Background = Brush("OverlayCardDividerBrush");
        // The mark's SVG follows ActualTheme: Light uses the on-light asset, any other theme the
        // on-dark asset.
        _mark.Source = new SvgImageSource(new Uri(
            ActualTheme == ElementTheme.Light
                ? "ms-appx:///Assets/Brand/mark-colour-on-light.svg"
                : "ms-appx:///Assets/Brand/mark-colour-on-dark.svg"));
        _empty.Foreground = Brush("OverlayCardMutedBrush");

        var entries = _feed.Entries;
        _empty.Visibility = entries.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _scroll.Visibility = entries.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Compared with each card's id so only the newest answer gets a full-strength role bar.
        var latestId = _feed.LatestAnswerId;

        // Cards are never updated in place; the list is cleared and rebuilt in entry order.
        _list.Children.Clear();
        foreach (var entry in entries)
        {
            // Answers become answer cards, flagged latest and checked against the feed's
            // CardsWithCode set; captured-context entries become notice cards; any other entry
            // kind gets an empty Border.
            _list.Children.Add(entry switch
            {
                LiveAnswersEntry.Answer a => AnswerCard(a.Card, a.Card.Id == latestId, _feed.CardsWithCode.Contains(a.Card.Id)),
                LiveAnswersEntry.ContextCaptured c => ContextCard(c.Notice),
                _ => new Border(),
            });
        }

        // Called here so the caption's brushes also follow a theme change.
        ApplyTranscript();
    }

    void ApplyTranscript()
    {
        // The caption strip and its divider follow whether the transcript is enabled;
        // the caption text itself follows CaptionVisible.
        var present = _transcript.Enabled;
        _caption.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
        _captionDivider.Visibility = present ? Visibility.Visible : Visibility.Collapsed;
        _captionDivider.Background = Brush("OverlayCardDividerBrush");

        var caption = _transcript.Caption;
        // With no caption, null is passed for label, role brush and text alike.
        _captionText.Show(caption?.SpeakerLabel,
            caption is null ? null : RoleBrush(caption.Source), caption?.Text,
            Brush("TextSecondaryBrush"));
        // Text visibility is set separately from the strip visibility set above.
        _captionText.SetVisible(_transcript.CaptionVisible);
    }

    /// <summary>
    /// Stacks the question sub-card above the answer sub-card inside one bordered frame; every
    /// answer card shares the same automation id.
    /// </summary>
    UIElement AnswerCard(AnswerCard card, bool isLatest, bool hasCode)
    {
        var innerStack = new StackPanel { Spacing = InnerSpacing };
        innerStack.Children.Add(QuestionSubCard(card, isLatest));
        innerStack.Children.Add(AnswerSubCard(card, hasCode));
        var inner = new Border
        {
            Child = innerStack,
            Padding = new Thickness(CardPadding),
            CornerRadius = new CornerRadius(CardRadius),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("OverlayCardInsetBorderBrush"),
        };
        AutomationProperties.SetAutomationId(inner, "liveAnswerCard");
        return inner;
    }

    /// <summary>
    /// Builds the question block: a role icon and label, the question text, and a left role bar,
    /// exposed to automation as one named element.
    /// </summary>
    UIElement QuestionSubCard(AnswerCard card, bool isLatest)
    {
        var view = new LiveAnswerQuestionText(card);
        var roleBrush = RoleBrush(card.Source);
        var label = new TextBlock
        {
            FontSize = LabelSize, VerticalAlignment = VerticalAlignment.Center,
            Inlines = { new Run { Text = view.Label, FontWeight = FontWeights.SemiBold, Foreground = roleBrush } },
        };
        // Hotkey-triggered questions get a muted suffix after the label.
        if (view.IsHotkey)
        {
            label.Inlines.Add(new Run { Text = " · hotkey", Foreground = Brush("OverlayCardMutedBrush") });
        }

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Children =
            {
                new FontIcon
                {
                    // Icon is chosen by source: one glyph for You, another for every other source.
                    Glyph = card.Source == ValneLio.Live.Audio.SourceId.You ? "\uE77B" : "\uE716",
                    FontSize = TranslationLabelSize,
                    Foreground = roleBrush,
                    VerticalAlignment = VerticalAlignment.Center,
                },
                label,
            },
        };
        // Long questions stop at four lines with an ellipsis; placeholder questions use the muted
        // brush.
        var question = new TextBlock
        {
            Text = view.Question, FontSize = QuestionSize, TextWrapping = TextWrapping.Wrap,
            MaxLines = 4, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush(view.IsPlaceholder ? "OverlayCardMutedBrush" : "OverlayCardBodyTextBrush"),
        };
        // Left padding 13 = RoleBarWidth 3 + 10, so text clears the bar.
        var textStack = new StackPanel
        {
            Spacing = 4, Padding = new Thickness(13, 8, 10, 8),
            Children = { header, question },
        };
        // Role bar at the left edge; full strength only on the newest answer.
        var bar = new Border
        {
            Width = RoleBarWidth, HorizontalAlignment = HorizontalAlignment.Left,
            CornerRadius = new CornerRadius(SubCardRadius, 0, 0, SubCardRadius),
            Background = roleBrush,
            Opacity = isLatest ? 1 : OlderBarOpacity,
        };
        AutomationProperties.SetAccessibilityView(bar, AccessibilityView.Raw);
        // textStack and bar share the single grid cell; the bar is added last, so it draws over
        // the left edge.
        var sub = new Grid
        {
            CornerRadius = new CornerRadius(SubCardRadius),
            Background = Brush("OverlayCardInsetBrush"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("OverlayCardInsetBorderBrush"),
            Children = { textStack, bar },
        };
        // The sub-card carries the spoken label, and the inner text is hidden as raw so screen
        // readers do not read it twice.
        AutomationProperties.SetName(sub, view.AccessibilityLabel);
        AutomationProperties.SetAutomationId(sub, "liveAnswersQuestion");
        AutomationProperties.SetAccessibilityView(textStack, AccessibilityView.Raw);
        return sub;
    }

    /// <summary>
    /// Lays out, in order: an optional coding notice, the Summary section with its caption and
    /// translation, then either the Details section or a one-line reason why details are
    /// unavailable.
    /// </summary>
    UIElement AnswerSubCard(AnswerCard card, bool hasCode)
    {
        var answer = new LiveAnswerCardText(card);
        var body = new StackPanel
        {
            Spacing = InnerSpacing,
            Padding = new Thickness(TranslationSize),
        };
        if (LiveAnswerCardText.ShowsCodingNotice(card, hasCode))
        {
            body.Children.Add(CodingNotice());
        }

        var headerStack = new StackPanel { Spacing = 3 };
        headerStack.Children.Add(SectionLabel("Summary", "LiveSectionLeadBrush"));
        if (answer.ShowsSummaryText)
        {
            // An empty Express shows an ellipsis character instead of a blank line.
            headerStack.Children.Add(new TextBlock
            {
                Text = card.Express.Length == 0 ? "…" : card.Express, FontSize = SummarySize, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 21, Foreground = Brush("OverlayCardTextBrush"),
            });
        }
        if (answer.ExpressCaption is { } expressCaption)
        {
            headerStack.Children.Add(Caption(expressCaption, answer.ExpressIsError));
        }
        // A continuation's translation is carried by the original card; showing
        // it again under every part would repeat the same translation.
        if (card.ContinuesCardId is null && TranslationBlock(card, card.ExpressTranslation,
            cutOff: card.TranslationTruncated && !answer.ShowsCutOffUnderDetails) is { } expressTranslation)
        {
            headerStack.Children.Add(expressTranslation);
        }
        body.Children.Add(headerStack);

        if (answer.ShowsAdvancedBody)
        {
            var advancedStack = new StackPanel { Spacing = 3 };
            advancedStack.Children.Add(SectionLabel("Details", "LiveSectionDetailsBrush"));
            // With empty Advanced text, the Details label still shows, followed only by any
            // caption or translation.
            if (card.Advanced.Length > 0)
            {
                advancedStack.Children.Add(Details(card.Advanced));
            }
            if (answer.AdvancedCaption is { } advancedCaption)
            {
                advancedStack.Children.Add(Caption(advancedCaption, answer.AdvancedIsError));
            }
            if (TranslationBlock(card, card.AdvancedTranslation,
                answer.ShowsCutOffUnderDetails) is { } advancedTranslation)
            {
                advancedStack.Children.Add(advancedTranslation);
            }
            body.Children.Add(advancedStack);
        }
        else
        {
            // Shown instead of the Details section, prefixed with "Details: ".
            body.Children.Add(new TextBlock
            {
                Text = "Details: " + answer.AdvancedUnavailableReason,
                FontSize = TranslationSize, Foreground = Brush("OverlayCardMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }

        var sub = new Border
        {
            Child = body,
            CornerRadius = new CornerRadius(SubCardRadius),
            Background = Brush("OverlayCardInsetBrush"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("OverlayCardInsetBorderBrush"),
        };
        AutomationProperties.SetName(sub, "Answer");
        AutomationProperties.SetAutomationId(sub, "liveAnswersAnswer");
        return sub;
    }

    /// <summary>
    /// Returns null when there is no translated text and no cut-off marker; otherwise a block with
    /// the language label, the text if any, and the marker if cutOff.
    /// </summary>
    StackPanel? TranslationBlock(AnswerCard card, string translated, bool cutOff)
    {
        if (translated.Length == 0 && cutOff is false)
        {
            return null;
        }

        var block = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 0) };
        block.Children.Add(new TextBlock
        {
            Text = ValneLio.Live.Presentation.LiveAnswerCardText.TranslationLabel(card.TranslationLanguage),
            FontSize = TranslationLabelSize, FontWeight = FontWeights.SemiBold,
            Foreground = Brush("OverlayCardMutedBrush"),
        });
        if (translated.Length > 0)
        {
            block.Children.Add(Details(translated, TranslationSize, muted: true));
        }
        if (cutOff)
        {
            var marker = new TextBlock
            {
                Text = "Translation cut off", FontSize = 10,
                Foreground = Brush("OverlayCardMutedBrush"),
            };
            AutomationProperties.SetAutomationId(marker, "liveAnswersTranslationCutOff");
            block.Children.Add(marker);
        }
        AutomationProperties.SetAutomationId(block, "liveAnswersTranslation");
        // The spoken name joins label, stripped text and an optional suffix; for empty text with
        // cutOff it reads "label: . Translation cut off".
        AutomationProperties.SetName(block, ValneLio.Live.Presentation.LiveAnswerCardText.TranslationLabel(card.TranslationLanguage) + ": " + StripMarks(translated) + (cutOff ? ". Translation cut off" : ""));
        return block;
    }

    /// <summary>
    /// Removes bold markers and backticks for spoken names; "use **git** `status`" becomes "use git
    /// status". Other markdown is left as is.
    /// </summary>
    static string StripMarks(string text)
    {
        return text.Replace("**", "", StringComparison.Ordinal).Replace("`", "", StringComparison.Ordinal);
    }

    TextBlock SectionLabel(string text, string brush)
    {
        return new TextBlock { Text = text, FontSize = LabelSize, FontWeight = FontWeights.SemiBold, Foreground = Brush(brush) };
    }

    /// <summary>
    /// Non-error captions are a plain muted TextBlock; errors get a two-column grid with a warning
    /// icon beside the text.
    /// </summary>
    FrameworkElement Caption(string text, bool isError)
    {
        // Errors get the destructive color and a warning glyph, not bare red text.
        var textBlock = new TextBlock
        {
            Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = Brush(isError ? "DestructiveTextBrush" : "OverlayCardMutedBrush"),
        };
        if (!isError)
        {
            return textBlock;
        }

        // Auto column for the icon, star column so the text wraps in the remaining width.
        var grid = new Grid { ColumnSpacing = 4 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Decorative: the text carries the message.
        var icon = new FontIcon
        {
            Glyph = "\uE7BA", FontSize = LabelSize, Foreground = textBlock.Foreground,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0),
        };
        AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw);
        Grid.SetColumn(textBlock, 1);
        grid.Children.Add(icon);
        grid.Children.Add(textBlock);
        // The grid carries the text as its name, so the error reads as one element.
        AutomationProperties.SetName(grid, text);
        return grid;
    }

    /// <summary>
    /// Converts lightly marked-up text into one paragraph: CRLF becomes LF, each line is parsed
    /// into spans, and a LineBreak goes between lines but not after the last. "a\r\nb" yields a,
    /// LineBreak, b; a lone CR is kept.
    /// </summary>
    RichTextBlock Details(string text, double size = DetailsSize, bool muted = false)
    {
        var paragraph = new Paragraph();
        var lines = text.Replace("\r\n", "\n", StringComparison.Ordinal).Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            foreach (var span in InlineMarkdown.Parse(lines[index]))
            {
                // Emphasis becomes semibold in the accent colour (muted when muted), Code becomes
                // an inline chip, and any other style is a plain run.
                paragraph.Inlines.Add(span.Style switch
                {
                    InlineStyle.Emphasis => new Run
                    {
                        Text = span.Text,
                        FontWeight = FontWeights.SemiBold,
                        Foreground = Brush(muted ? "OverlayCardMutedBrush" : "OverlayCardAccentTextBrush"),
                    },
                    InlineStyle.Code => CodeChip(span.Text, size),
                    _ => new Run { Text = span.Text },
                });
            }
            if (index < lines.Length - 1)
            {
                paragraph.Inlines.Add(new LineBreak());
            }
        }
        // Line height is size + 4, or size + 3 when muted: 14 gives 18, a muted 12 gives 15.
        var find = new RichTextBlock
        {
            FontSize = size,
            LineHeight = size + (muted ? 3 : 4),
            Foreground = Brush(muted ? "OverlayCardMutedBrush" : "OverlayCardBodyTextBrush"),
        };
        find.Blocks.Add(paragraph);
        // Screen readers get the text without bold or code marks.
        AutomationProperties.SetName(find, StripMarks(text));
        return find;
    }

    /// <summary>
    /// Hosts a Border inside the text flow so inline code gets its own background; the font is one
    /// point smaller than the text, 13 for the default 14, with Consolas as the fallback family.
    /// </summary>
    InlineUIContainer CodeChip(string text, double size = DetailsSize)
    {
        var chip = new InlineUIContainer
        {
            Child = new Border
            {
                Background = Brush("OverlayInlineCodeBackgroundBrush"),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 0, 4, 0),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = size - 1,
                    FontFamily = new FontFamily("Cascadia Mono, Consolas"),
                    Foreground = Brush("OverlayInlineCodeTextBrush"),
                },
            },
        };
        return chip;
    }

    /// <summary>
    /// A glyph and a sentence in one row, shown above the Summary when ShowsCodingNotice is true
    /// for the card.
    /// </summary>
    UIElement CodingNotice()
    {
        var glyph = new FontIcon
        {
            Glyph = "\uE943", FontSize = LabelSize, FontWeight = FontWeights.SemiBold,
            Foreground = Brush("OverlayCardAccentTextBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Decorative — its name is already in the sentence below.
        AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
        var text = new TextBlock
        {
            Text = "Code is in the coding card", FontSize = TranslationSize,
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brush("OverlayCardMutedBrush"),
        };
        AutomationProperties.SetAutomationId(text, "liveCodingCardNotice");
        return new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Children = { glyph, text },
        };
    }

    /// <summary>
    /// Shows a captured-context notice: an icon column and a text column holding the notice, capped
    /// at two lines, plus a fixed follow-up line, exposed as one named frame.
    /// </summary>
    UIElement ContextCard(LiveContextNotice notice)
    {
        var glyph = new FontIcon
        {
            Glyph = "\uE8A5", FontSize = TranslationSize,
            Foreground = Brush("OverlayCardAccentTextBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        };
        var textStack = new StackPanel { Spacing = 2 };
        textStack.Children.Add(new TextBlock
        {
            Text = notice.Text, FontSize = QuestionSize, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Brush("OverlayCardTextBrush"),
        });
        textStack.Children.Add(new TextBlock
        {
            Text = "Follow-up answers will include it.", FontSize = 12,
            Foreground = Brush("OverlayCardMutedBrush"),
        });
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(textStack, 1);
        row.Children.Add(glyph);
        row.Children.Add(textStack);
        var frame = new Border
        {
            Child = row,
            Padding = new Thickness(12, 8, 12, 8),
            CornerRadius = new CornerRadius(SubCardRadius),
            Background = Brush("OverlayCardInsetBrush"),
            BorderThickness = new Thickness(1),
            BorderBrush = Brush("OverlayCardInsetBorderBrush"),
        };
        AutomationProperties.SetName(frame, notice.Text + ". Follow-up answers will include it.");
        AutomationProperties.SetAutomationId(frame, "liveContextCapturedCard");
        return frame;
    }

    /// <summary>
    /// You maps to the you brush; every other source maps to the them brush.
    /// </summary>
    Brush RoleBrush(ValneLio.Live.Audio.SourceId source)
    {
        return Brush(source == ValneLio.Live.Audio.SourceId.You ? "LiveRoleYouBrush" : "LiveRoleThemBrush");
    }

    /// <summary>
    /// Every colour in this view goes through this lookup by key, resolved against this control.
    /// </summary>
    Brush Brush(string key)
    {
        return ValneLio.App.Theme.ThemeBrushes.Get(this, key);
    }
}
