using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using ValneLio.Live.Session;

namespace ValneLio.Live.Presentation;

/// The "use <keys> to get an answer" nudge above the transcript: shown the
/// first three times a detected question has an answer ready, then retired
/// for the session — it teaches a gesture, it is not a permanent fixture.
public sealed class LiveLineKeysHint : ObservableObject
{
    public const double LifetimeSeconds = 5.0;
    public const int AnswersPerSession = 3;
    private readonly Func<double> _now;
    private string? _text;
    private double _shownAt;

    /// the default keys until SetKeys supplies the configured ones.
    private string _keys = LiveHotkeySettings.Defaults.LineKeysHint;

    public LiveLineKeysHint(Func<double>? now = null)
    {
        _now = now ?? (() => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency);
    }

    public string? Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    public int ShownThisSession { get; private set; }

    public void SetKeys(LiveHotkeySettings keys)
    {
        _keys = keys.LineKeysHint;
        // Only a visible hint is rewritten. A hidden one stays null, and the next AnswerShown
        // picks up the new keys.
        if (Text is not null && Text != _keys)
        {
            Text = _keys;
        }
    }

    public void AnswerShown()
    {
        // Once three hints have been shown, further answers do nothing until Reset. Hide and Tick
        // never give a show back.
        if (ShownThisSession >= AnswersPerSession)
        {
            return;
        }

        ShownThisSession++;
        _shownAt = _now();
        Text = _keys;
    }

    public void Tick()
    {
        // This only expires if Tick is called repeatedly. A hint shown at 10.0 s is cleared by the
        // first Tick at or after 15.0 s.
        if (Text is not null && _now() - _shownAt >= LifetimeSeconds)
        {
            Text = null;
        }
    }

    public void Hide() => Text = null;

    public void Reset()
    {
        Hide();
        // This starts a new session: the hint is hidden and three more shows are allowed.
        ShownThisSession = 0;
    }
}

public static class LiveSubTabs
{
    public static string Title(this LiveSubTab tab) => tab switch
    {
        LiveSubTab.PersonalContext => "Personal context",
        _ => tab.ToString(),
    };

    /// <summary>
    /// The id is the enum member name, so renaming a member changes the id.
    /// </summary>
    public static string IdSuffix(this LiveSubTab tab) => tab.ToString();

    /// heading shown above the content column — each child sub-tab keeps
    /// its own title, and the area names the group it lives under.
    public static string AreaTitle(this LiveSubTab tab) => tab switch
    {
        LiveSubTab.Audio => "Listening",
        LiveSubTab.Responses => "Answers",
        LiveSubTab.PersonalContext => "About you",
        LiveSubTab.Analyse => "Code Capture",
        _ => "Code Output",
    };

    public static string AreaId(this LiveSubTab tab) => tab switch
    {
        LiveSubTab.Audio => "Listening",
        LiveSubTab.Responses => "Answers",
        LiveSubTab.PersonalContext => "AboutYou",
        LiveSubTab.Analyse => "ScreenCapture",
        _ => "OnScreenOutput",
    };

    public static string AreaGlyph(this LiveSubTab tab) => tab switch
    {
        LiveSubTab.Audio => "\uE720",
        LiveSubTab.Responses => "\uE8BD",
        LiveSubTab.PersonalContext => "\uE77B",
        LiveSubTab.Analyse => "\uE722",
        _ => "\uE7F4",
    };

    /// <summary>
    /// Only Analyse and Output count as screen analysis. Every other tab, including any value added
    /// later, falls under LiveMode.
    /// </summary>
    public static LiveSubTabGroup Group(this LiveSubTab tab) => tab switch
    {
        LiveSubTab.Analyse or LiveSubTab.Output => LiveSubTabGroup.ScreenAnalysis,
        _ => LiveSubTabGroup.LiveMode,
    };

    public static string Title(this LiveSubTabGroup group) => group switch
    {
        LiveSubTabGroup.LiveMode => "Live Mode",
        _ => "Coding Help",
    };

    public static string Id(this LiveSubTabGroup group) => group.ToString();

    public static IReadOnlyList<LiveSubTab> Areas(this LiveSubTabGroup group)
    {
        List<LiveSubTab> areas = new();
        // Areas come in ascending enum value order. A group with no tabs yields an empty list.
        areas.AddRange(Enum.GetValues<LiveSubTab>().Where(a => a.Group() == group));
        return areas.AsReadOnly();
    }
}

public static class LiveSubPages
{
    /// <summary>
    /// ScreenAdvanced and any unlisted page fall under Output.
    /// </summary>
    public static LiveSubTab Area(this LiveSubPage page) => page switch
    {
        LiveSubPage.AnswersAdvanced
            or LiveSubPage.TeleprompterHotkeys => LiveSubTab.Responses,
        LiveSubPage.PersonalContext
            or LiveSubPage.JobDescription
            or LiveSubPage.PreparedAnswers => LiveSubTab.PersonalContext,
        _ => LiveSubTab.Output,
    };

    /// the page a tool page was opened from, when that differs from its
    /// content area - teleprompter hotkeys belong to Answers, so its back
    /// steps down to the Answering and reading page, never straight to
    /// Answers itself.
    public static LiveSubPage? Parent(this LiveSubPage page) => page switch
    {
        LiveSubPage.TeleprompterHotkeys => LiveSubPage.AnswersAdvanced,
        _ => null,
    };

    public static string Title(this LiveSubPage page) => page switch
    {
        LiveSubPage.AnswersAdvanced => "Answering and reading",
        LiveSubPage.ScreenAdvanced => "More options",
        LiveSubPage.TeleprompterHotkeys => "Teleprompter hotkeys",
        LiveSubPage.PersonalContext => "Personal context",
        LiveSubPage.JobDescription => "Job description",
        _ => "Prepared answers",
    };

    /// the back button names where it returns to — tool pages name that
    /// sub-page's tab, sub-pages the content area they sit under.
    public static string BackTitle(this LiveSubPage page) =>
        page.Parent() is { } parent ? parent.Title() : page.Area().AreaTitle();

    /// stable UIA AutomationId for the page heading.
    public static string TitleAutomationId(this LiveSubPage page) => page switch
    {
        LiveSubPage.AnswersAdvanced => "liveAnswersAdvancedTitle",
        LiveSubPage.TeleprompterHotkeys => "liveTeleprompterHotkeysTitle",
        LiveSubPage.PersonalContext => "livePersonalContextTitle",
        LiveSubPage.JobDescription => "liveJobDescriptionTitle",
        LiveSubPage.PreparedAnswers => "livePreparedAnswersTitle",
        _ => "liveScreenAnalysisAdvancedTitle",
    };
}

/// one section of the analysis output.
public sealed record AnalysisSection(string Heading, IReadOnlyList<string> Lines)
{
    /// <summary>
    /// By default a record would compare the list references. This compares the lines by content,
    /// in order.
    /// </summary>
    public bool Equals(AnalysisSection? other) =>
        other is not null && Heading == other.Heading && Lines.SequenceEqual(other.Lines);

    /// <summary>
    /// Equal sections always share a heading and a line count, so this hash stays consistent with
    /// Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Heading, Lines.Count);
}

public sealed record LiveStatusLine(
    string Text,
    LiveStatusTone Tone,
    LiveFixIt? FixIt = null);

public sealed record LiveSetupLine(
    string Text,
    double? Progress = null,
    string? Detail = null,
    bool ShowsDownload = false,
    bool ShowsCancel = false,
    bool ShowsRetry = false,
    bool IsWorking = false,
    bool IsFailure = false);

public sealed record LiveRegionOption(string Locale, string Label);

public sealed record LiveActivationNote(string Text, bool IsCaveat);
