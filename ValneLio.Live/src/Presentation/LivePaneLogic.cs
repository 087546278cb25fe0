using System.Globalization;
using ValneLio.Core.Analysis;
using ValneLio.Core.Models;
using ValneLio.Live.Audio;
using ValneLio.Live.Config;
using ValneLio.Live.Detection;
using ValneLio.Live.Model;
using ValneLio.Live.Session;

namespace ValneLio.Live.Presentation;

/// <summary>
/// Presentation helpers for the Live settings pane. Every member is a constant or a function of its
/// arguments. The class holds no state and none of its members changes its inputs.
/// </summary>
public static class LivePaneLogic
{
    // Intro
    public const string ListeningSubtitle = "Choose who Live listens to, then check your microphone.";
    public const string MeetingModeDetail = "A real call. Live hears you through your mic and the other person through your call app.";
    public const string PracticeModeDetail = "Just you. Live hears only your mic, so you can rehearse your answers on your own.";

    // Call apps
    public const string CallAppsHeading = "Your call apps";
    public const string CallAppsTag = "Meeting only";
    public const string CallAppsSubheading = "Live hears the other person only through these apps. Add the app you take calls in: Zoom, Teams, or your browser for Google Meet.";
    public const string OnCallStartDescription = "What Live does when one of these apps joins a call";

    // Practice footnote
    public const string PracticeAppsNote = "Call apps aren’t used in Practice. Switch to Meeting to choose the apps Live listens to.";

    // Microphone card
    public const string MicrophoneHeading = "Your microphone";
    public const string MicrophoneSubheading = "How Live hears you, and how it keeps the other person’s voice out of your mic.";
    public const string EchoProtectionDescription = "Removes sound your mic picks up from your speakers. Software + Windows adds a short delay.";

    // Screen capture
    public const string RightNowTag = "Right now";
    public const string ScreenCaptureSubtitle = "Stuck on a practice question? ValneLio reads it off your screen and shows you the answer.";
    public const string TriggerHeading = "How do you want to ask?";
    public const string TriggerSubheading = "Pick the way that suits you. The line above updates as you choose.";
    public const string HotCornerTitle = "Hot corner";
    public const string HotCornerDetail = "Move the pointer into a corner of the screen and leave it there. No keys, no clicks.";
    public const string ShortcutTitle = "Keyboard shortcut";
    public const string ShortcutDetail = "Press a few keys together. Nothing happens by accident.";
    public const string ScreenCaptureFact = "Only the display under the pointer is ever read";
    public const string ScreenCapturePracticeLine = "For practice and mock interviews only. Don’t use ValneLio during a real test or assessment.";
    public const string ActivationTimeLabel = "Wait before capturing";
    public const string ActivationTimeDescription = "How long the pointer rests in the corner first. A little longer avoids captures you didn’t mean.";
    /// <summary>
    /// Matches the top of DwellOptions, 2.0 s.
    /// </summary>
    public const string ActivationTimeMaximumLabel = "2 s";

    // Answer page
    public const string OutputPageSubtitle = "After a capture, the answer appears in a small card. Choose where it shows, then how it behaves.";
    public const string DeviceHeading = "Where should answers show?";
    public const string DeviceHeadingDetail = "The line above updates as you change things.";
    public const string ComputerChoiceTitle = "On this computer";
    public const string ComputerChoiceDetail = "A small card appears on the screen you captured, then closes by itself.";
    public const string PhoneChoiceTitle = "On your phone";
    public const string PhoneChoiceDetail = "Answers go to the ValneLio phone app. Nothing shows on this computer.";
    public const string CloseLabel = "Close by itself";
    public const string CloseDescription = "Off keeps each answer until you close it";
    public const string StayLabel = "Stay for";
    public const string MoreOptionsTitle = "More options";
    public const string MoreOptionsDetail = "Copy answers, close with Esc, click through the card";

    // Responses
    public const string AnsweringTitle = "Answering and reading";
    public const string AnsweringSubtitle = "When Live answers a question, and how the teleprompter shows the answer for you to read.";
    public const string AnswerWhenHeading = "When should Live answer?";
    public const string AnswerWhenSubheading = "Live listens for the other person’s questions. The line above updates as you choose.";
    public const string AnswerAutoTitle = "By itself";
    public const string AnswerAutoDetail = "Live answers as soon as it hears a question. You don’t press anything.";
    public const string AnswerKeyTitle = "Only when I press a key";
    public const string AnswerKeyDetail = "Live stays quiet until you ask it to answer what was just said.";
    public const string HoldLabel = "Wait for trailing-off questions";
    /// <summary>
    /// The 0.5 s matches the wording AnsweringRightNow uses for the same setting.
    /// </summary>
    public const string HoldHelper = "Gives a half-finished question up to 0.5 s to finish before answering";
    public const string AnswerNowLabel = "Answer now";
    public const string AnswerNowDetail = "The same key also works while Live answers by itself";
    public const string HowItMovesLabel = "How it moves";
    public const string PhraseSizeLabel = "Phrase size";
    public const string LinesAroundLabel = "Lines around it";
    public const string ShowQuestionLabel = "Show the question";
    public const string ShowQuestionHelp = "Live captions in the panels, and the question on the teleprompter; never saved";
    public const string RarelyChangedTitle = "Rarely changed";
    public const string RarelyChangedDetail = "Click-through, teleprompter hotkeys";
    public const string TeleprompterSampleCaption = "The bright line is the one to read; the amber word is the one you’re saying.";
    public const string TeleprompterSampleQuestion = "How would you build a rate limiter?";
    public const string TeleprompterSampleAnswer = "I’d start with a token bucket per user, kept in Redis so every server sees the same count. Each request takes one token, and tokens refill at a steady rate. When the bucket is empty I return 429 with a retry time.";

    // Privacy
    public const string PrivacyBullet1 = "ValneLio never saves your conversations. Answers use the last 15 minutes of the call: both sides, and what you read aloud from the teleprompter.";
    public const string PrivacyBullet2 = "Once a minute it writes a short note (kept up to 15 minutes) and keeps key facts, like decisions and corrected numbers, until Live stops.";
    public const string PrivacyBullet3 = "Coding requests, and captures you take while Live listens, send the last 3 minutes of the call; a coding request also sends your screen’s text and a screenshot of the display under your pointer.";
    public const string PrivacyBullet4 = "It’s all held in memory only and wiped when Live stops. The AI provider may briefly cache repeated parts, including the earlier conversation (up to an hour), to answer faster.";
    /// <summary>
    /// Built from the same four bullets as PrivacyBullets, so the joined line and the list read the
    /// same.
    /// </summary>
    public const string PrivacyLine = $"• {PrivacyBullet1}\n• {PrivacyBullet2}\n• {PrivacyBullet3}\n• {PrivacyBullet4}";

    // Call apps messages
    public const string AddMeetingAppHint = "Add a meeting app to hear other speakers";
    public const string NoMeetingAppRunningHint = "None of your meeting apps is running — listening to your mic only";
    public const string BrowserCaption = "Google Meet & web calls";
    public const string BrowserCaveat = "A browser shares the sound of all its tabs, so mute other tabs that play audio during a call.";

    // Header strip
    public const string OffStatusText = "Off";
    public const string StripTitleOn = "Live mode is on";
    public const string StripTitleOff = "Live mode is off";

    // Setup banner
    public const string SetupTitle = "Set up Live";
    public const string SetupPrivacyLine = "Speech is turned into text on this computer. ValneLio never saves your conversations.";
    public const string SetupFirstHelp = "Download Live first";
    public const string SetupReadyText = "Live is ready";

    // Settings locked while capturing
    public const string AudioLockedNote = "End Live to change the source, meeting apps or echo protection.";

    // Headphones
    public const string HeadphonesWarningText = "No headphones connected. Your mic may pick up the other person.";
    public const string HeadphonesAdviceText = "Headphones give the best answers.";
    public const string HeadphonesEchoTipText = "Or set Echo protection to Software + Windows.";

    // Language
    public const string TranslationHelper = "Adds a translation under each answer";
    public const string TranslationNextSessionHelper = "Adds a translation under each answer, from the next time Live starts";
    public const string TranslationOffLabel = "Off";
    public const string LanguageHelper = "Beta languages are less accurate";
    public const string BetaTag = "Beta";
    public const string BetaAccessibilityName = "Beta, less accurate";
    public const string LanguageLockedHelp = "End Live to change the language";
    public const string LanguageRowLabel = "Language";
    public const string LanguagePickerHint = "Opens a searchable list of languages";
    public const string LanguageSearchPlaceholder = "Search languages";
    public const string NoLanguageMatch = "No matching language";
    /// <summary>
    /// Used by LanguageMatches. Case, accents and full-width versus half-width forms are all
    /// ignored.
    /// </summary>
    private const CompareOptions SearchOptions = CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreWidth;

    // Areas
    public const string AreaListName = "Analysis sections";
    public const string SidebarPrivacyLabel = "What Live keeps";

    // Personal context
    public const int PreparedQuestionsShown = 4;
    public const int PreparedTopicsShown = 2;
    public const string WhatIsSentExplanation = "Each answer request carries the question, the last 15 minutes of conversation (both sides), recent topics and the last three questions, plus, if you took one while Live was on, your latest LeetCode or Multiple Choice capture. Your Personal context, and a short summary of what the role needs when you attach a job or thesis description, go with every answer, and so do up to three of your prepared answers when they fit the question. With AI notes on, your files are also sent once to write these notes and prepare those answers, which are kept on this computer only. ValneLio stores none of it on its servers; the AI provider may cache your notes and capture for up to an hour to answer faster.";
    public const string WindowsMatchingNote = "Questions are matched to your prepared answers on this computer, never sent to be matched. Matching uses a one-time download of about 90 MB to this computer.";
    public const string PersonalContextTitle = "Personal context";
    public const string PersonalContextInfo = "What you have done, from your own files (resume, work notes). Answers use it as your experience.\n\n" + WhatIsSentExplanation + "\n\n" + WindowsMatchingNote;
    public const string PersonalContextInfoHelp = "What the Personal context is";
    public const string JobDescriptionTitle = "Job description";
    public const string JobDescriptionInfo = "An analysis of your job or thesis description, for you to read before the interview: what the role is about and everything the document says. Answers treat the role as things you can do, not things you've done: asked how you'd build something in it, they answer “I'd build it by…”.";
    public const string JobDescriptionInfoHelp = "What the Job description is";
    public const string JobDescriptionInfoLabel = "About the Job description";
    public const string JobRegenerateTitle = "Regenerate";
    public const string JobRegenerateName = "Analyse the job or thesis description again";
    public const string JobAnalysisReading = "Reading the job or thesis description…";
    public const string FileKindAboutMe = "About you";
    public const string FileKindRole = "Job or thesis description";
    public const string DropHint = "or drop a file here";
    public const string PreparedTitle = "Prepared answers";
    public const string PreparedShowQuestions = "Show prepared questions";
    public const string PreparedHideQuestions = "Hide prepared questions";
    public const string PreparedMatchingNote = "Questions are matched to these answers on this computer and never sent anywhere. Matching uses a one-time download of about 90 MB to this computer.";
    public const string FilesTitle = "Files";
    public const string AddFilesTitle = "Add files…";
    public const string PickerTitle = "Choose files";
    public const string PickerMessage = "Your resume, project notes or anything about your work. Up to 5 files, 5 MB each.";
    public const string NotesTitle = "Notes";
    public const string AiNotesLabel = "Use AI notes";

    // Screen capture "Right now" sentence
    public static IReadOnlyList<RightNowPart> Typed(IReadOnlyList<RightNowPart> parts, int count)
    {
        // Reveals the first count characters across the parts in order, for the typing animation.
        // Every part is still returned, so kinds and positions stay the same. Parts past the cut
        // come back empty. With parts of 6, 6 and 18 characters, a count of 8 gives 6, 2 and 0
        // characters. A negative count shows nothing.
        int remaining = Math.Max(0, count);
        var result = new List<RightNowPart>(parts.Count);
        foreach (RightNowPart part in parts)
        {
            string shown = part.Text.Length <= remaining ? part.Text : part.Text[..remaining];
            // remaining never drops below zero, so once a part is cut every later part is empty
            // rather than sliced with a negative length.
            remaining = Math.Max(0, remaining - part.Text.Length);
            result.Add(part with { Text = shown });
        }
        return result;
    }

    // Length of the sentence, for the typing animation.
    public static int Length(IReadOnlyList<RightNowPart> parts) => parts.Sum(p => p.Text.Length);

    // The whole sentence as one string, for screen readers.
    public static string Text(IReadOnlyList<RightNowPart> parts) => string.Concat(parts.Select(p => p.Text));

    /// <summary>
    /// Any corner not listed reads as bottom right, the same corner PreviewCorner uses for the
    /// shortcut.
    /// </summary>
    public static string CornerCaption(ScreenCorner corner) => corner switch
    {
        ScreenCorner.TopLeft => "Top left",
        ScreenCorner.TopRight => "Top right",
        ScreenCorner.BottomLeft => "Bottom left",
        _ => "Bottom right",
    };

    /// <summary>
    /// Display is what the pane shows. HotKeySpoken gives the same combination for screen readers.
    /// </summary>
    public static string HotKeyDisplay(HotKey hotKey) => LiveKeyCombo.FromCaptureShortcut(hotKey).Display;

    public static string HotKeySpoken(HotKey hotKey) => LiveKeyCombo.FromCaptureShortcut(hotKey).Spoken;

    public static IReadOnlyList<RightNowPart> ScreenCaptureRightNow(ActivationMode mode, ScreenCorner corner, double dwellSeconds, HotKey hotKey)
    {
        if (mode == ActivationMode.Hotkey)
        {
            return
            [
                new RightNowPart("Press ", RightNowKind.Plain),
                new RightNowPart(HotKeyDisplay(hotKey), RightNowKind.Keys),
                new RightNowPart(" to get an answer.", RightNowKind.Plain),
            ];
        }
        // Uses the same 0.05 s threshold as DwellLabel, so "Instant" never shows here: the
        // sentence reads "for an instant", not "for Instant". The dwell time is left out of the
        // typing key, so changing it flashes this part instead of retyping the sentence.
        string timing = dwellSeconds < 0.05 ? "for an instant" : $"for {DwellLabel(dwellSeconds)}";
        return
        [
            new RightNowPart("Rest the pointer in the ", RightNowKind.Plain),
            new RightNowPart($"{CornerCaption(corner).ToLowerInvariant()} corner", RightNowKind.Corner),
            new RightNowPart(" ", RightNowKind.Plain),
            new RightNowPart(timing, RightNowKind.Time),
            new RightNowPart(" to get an answer.", RightNowKind.Plain),
        ];
    }

    /// <summary>
    /// The Keys part is replaced by the spoken form of the hotkey, so a screen reader hears key
    /// names instead of the displayed combination.
    /// </summary>
    public static string ScreenCaptureRightNowSpoken(ActivationMode mode, ScreenCorner corner, double dwellSeconds, HotKey hotKey)
        => string.Concat(ScreenCaptureRightNow(mode, corner, dwellSeconds, hotKey)
            .Select(p => p.Kind == RightNowKind.Keys ? HotKeySpoken(hotKey) : p.Text));

    // Keys the typing animation; changes when any term changes, so the animation reruns only then.
    public static string ScreenCaptureTypingKey(ActivationMode mode, ScreenCorner corner, HotKey hotKey)
        => $"{mode}|{corner}|{hotKey.DisplayValue}";

    // Keys the dwell flash: a changed number counts as a change in the moment of capture.
    public static string ScreenCaptureFlashKey(double dwellSeconds)
        => dwellSeconds.ToString("0.00", CultureInfo.InvariantCulture);

    // "Answers go to" sentence.
    // keepUntilDismissed: computer answers close by themselves after resultSeconds, or stay.
    public static IReadOnlyList<RightNowPart> OutputRightNow(OutputTarget target, bool keepUntilDismissed, double resultSeconds, bool fallbackToScreen)
    {
        // Every target other than Mac is described as the phone.
        if (target != OutputTarget.Mac)
        {
            return
            [
                new RightNowPart("Answers go to ", RightNowKind.Plain),
                new RightNowPart("your phone", RightNowKind.Place),
                new RightNowPart(fallbackToScreen ? ", and show here " : " ", RightNowKind.Plain),
                new RightNowPart(fallbackToScreen ? "if the phone can’t be reached" : "only", RightNowKind.Time),
                new RightNowPart(".", RightNowKind.Plain),
            ];
        }
        // The cast truncates, so 4.9 s reads "4 s". OutputFlashKey and PreviewFooter truncate the
        // same way, which keeps the three in step. A change from 4.2 to 4.8 s therefore neither
        // changes the text nor flashes.
        string detail = keepUntilDismissed ? "stay until you close them" : $"close after {(int)resultSeconds} s";
        return
        [
            new RightNowPart("Answers appear on ", RightNowKind.Plain),
            new RightNowPart("this computer", RightNowKind.Place),
            new RightNowPart(" and ", RightNowKind.Plain),
            new RightNowPart(detail, RightNowKind.Time),
            new RightNowPart(".", RightNowKind.Plain),
        ];
    }

    /// <summary>
    /// Only target and fallback rerun the typing. Changes to the close time or to
    /// keep-until-dismissed go through OutputFlashKey, so that part flashes instead.
    /// </summary>
    public static string OutputTypingKey(OutputTarget target, bool fallbackToScreen)
        => $"{target}|{fallbackToScreen}";

    // Keys the "show here" flash: any change may be what the reader needs to see.
    public static string OutputFlashKey(double resultSeconds, bool keepUntilDismissed)
        => $"{(int)resultSeconds}|{keepUntilDismissed}";

    // Shortcut capture ignores the corner, so the sample shows bottom-right.
    public static ScreenCorner PreviewCorner(ActivationMode mode, ScreenCorner corner)
        => mode == ActivationMode.HotCorner ? corner : ScreenCorner.BottomRight;

    public static string PreviewSpoken(AppSettings settings)
    {
        string trigger = settings.ActivationMode == ActivationMode.HotCorner
            ? $"{CornerCaption(settings.Corner).ToLowerInvariant()} corner, {DwellLabel(settings.DwellSeconds)}"
            : HotKeySpoken(settings.HotKey);
        // Opacity is truncated to a whole percent.
        return $"Answer card after {trigger}, {(int)settings.BackgroundOpacity}% opacity, {OverlayTextScaling.Label(settings.OverlayTextScale)} text";
    }

    /// <summary>
    /// Truncates seconds the same way as OutputRightNow, so the card and the sentence agree.
    /// </summary>
    public static string PreviewFooter(bool keepUntilDismissed, double resultSeconds) => keepUntilDismissed ? "Esc to close" : $"Closes in {(int)resultSeconds} s";

    // There's nothing to copy on a phone.
    public static bool ShowsMoreOptions(OutputTarget target) => target == OutputTarget.Mac;

    /// <summary>
    /// Anything other than Speech or Timed reads as manual.
    /// </summary>
    public static string AdvanceNote(TeleprompterAdvance advance) => advance switch
    {
        TeleprompterAdvance.Speech => "It moves to the next line as you finish saying this one.",
        TeleprompterAdvance.Timed => "It moves to the next line at a steady reading pace.",
        _ => "It moves to the next line only when you press a key.",
    };

    public static string TeleprompterSampleText(TeleprompterAdvance advance) => TeleprompterSampleCaption + " " + AdvanceNote(advance);

    // Sentence under the "Show answers in" picker, from the settings that produce the answer.
    public static IReadOnlyList<RightNowPart> AnsweringRightNow(LiveSettings live)
    {
        // In manual mode the whole phrase, "only when you press" included, is the Keys part.
        // AnsweringRightNowSpoken replaces that part wholesale, so it has to repeat the wording
        // itself.
        RightNowPart whenAnswers = live.AutoAnswer
            ? new RightNowPart(live.HoldHalfFinished ? "by itself, waiting up to 0.5 s for a question to finish" : "by itself when it hears a question", RightNowKind.Place)
            : new RightNowPart($"only when you press {live.Hotkeys.AnswerNow.Display}", RightNowKind.Keys);
        string advance = live.Advance switch
        {
            TeleprompterAdvance.Speech => "follows your speech",
            TeleprompterAdvance.Timed => "moves at a steady pace",
            _ => "moves when you press a key",
        };
        string phrase = live.PhraseSize switch
        {
            TeleprompterSize.Short => "short",
            TeleprompterSize.Normal => "normal",
            TeleprompterSize.Long => "long",
            _ => "auto-sized",
        };
        return
        [
            new RightNowPart("Live answers ", RightNowKind.Plain),
            whenAnswers,
            new RightNowPart(".\nThe teleprompter ", RightNowKind.Plain),
            new RightNowPart(advance, RightNowKind.Time),
            new RightNowPart(", ", RightNowKind.Plain),
            new RightNowPart(phrase, RightNowKind.Time),
            new RightNowPart(" lines at a time.", RightNowKind.Plain),
        ];
    }

    /// <summary>
    /// The Keys part's text is thrown away here, not patched, so this wording must change whenever
    /// the manual phrase in AnsweringRightNow changes.
    /// </summary>
    public static string AnsweringRightNowSpoken(LiveSettings live)
        => string.Concat(AnsweringRightNow(live).Select(p => p.Kind == RightNowKind.Keys ? $"only when you press {live.Hotkeys.AnswerNow.Spoken}" : p.Text));

    // Keys the typing animation; changes when any term changes, so the animation reruns only then.
    public static string AnsweringTypingKey(LiveSettings live) => $"{live.AutoAnswer}|{live.HoldHalfFinished}|{live.Hotkeys.AnswerNow.Wire}";

    // Keys the show-here flash: any setting may change how answers appear on screen.
    public static string AnsweringFlashKey(LiveSettings live) => $"{live.Advance}|{live.PhraseSize}";

    // Shows how the teleprompter looks mid-answer: the line to read with its amber word, and up to contextLines faded lines either side.
    public static TeleprompterSample SampleTeleprompter(TeleprompterSize phrase, int contextLines)
    {
        int perLine = phrase switch
        {
            TeleprompterSize.Short => 4,
            TeleprompterSize.Long => 8,
            _ => 6,                                      // Normal and Auto sample the middle size.
        };
        // The sample has 42 words. Normal (6 per line) gives 7 full lines, Short (4) gives 11 and
        // Long (8) gives 6, with the last line of each holding the 2 words left over. The indexing
        // below needs at least one word; with none, lines would be empty and current would be -1.
        string[] words = TeleprompterSampleAnswer.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var lines = new List<string[]>();
        for (int i = 0; i < words.Length; i += perLine)
        {
            lines.Add(words[i..Math.Min(i + perLine, words.Length)]);
        }
        int current = Math.Min(2, lines.Count - 1);       // The third line is the one being read.
        string[] line = lines[current];
        int amber = Math.Min(2, line.Length - 1);        // The third word is the one being said.
        // A negative context shows no surrounding lines.
        int context = Math.Max(0, contextLines);

        var above = new List<string>();
        above.AddRange(lines.Skip(Math.Max(0, current - context)).Take(current - Math.Max(0, current - context)).Select(l => string.Join(' ', l)));
        string reading = string.Join(' ', line[..amber]);
        string before = line[amber];
        string after = string.Join(' ', line[(amber + 1)..]);
        var below = new List<string>();
        // Skip and Take stop at the end of the list, so a large context shows every remaining
        // line.
        below.AddRange(lines.Skip(current + 1).Take(context).Select(l => string.Join(' ', l)));

        return new TeleprompterSample(above, reading, before, after, below);
    }

    // Title of the recovery action for an error.
    public static string FixItTitle(LiveFixIt fix) => fix == LiveFixIt.OpenMicrophoneSettings ? "Open Microphone settings" : "Try again";

    /// <summary>
    /// Errors the user can't clear from this pane get no action. Both the listed cases and the
    /// default arm give null, so a new error gets a button only once it is added to one of the
    /// first two arms.
    /// </summary>
    public static LiveFixIt? FixIt(LiveError error) => error switch
    {
        LiveError.MicDenied => LiveFixIt.OpenMicrophoneSettings,
        LiveError.ModelFailed or LiveError.LiveUnavailable or LiveError.WorkerFailed or LiveError.Network => LiveFixIt.TryAgain,
        LiveError.NotSignedIn or LiveError.AppAudioUnsupported or LiveError.DailyLimit or LiveError.NotSetUp or LiveError.Maintenance or LiveError.UnsupportedLanguage => null,
        _ => null,
    };

    // True while a left-pane change needs End Live: everything the listener reads is fixed
    // when it begins.
    public static bool RestartSettingsLocked(LiveState state) => state.Kind is LiveStateKind.Preparing or LiveStateKind.Listening or LiveStateKind.Stopping;

    // True while Live is running.
    public static bool StripIsOn(LiveState state) => state.IsActive || state.Kind == LiveStateKind.Stopping;

    public static string StripTitle(LiveState state) => StripIsOn(state) ? StripTitleOn : StripTitleOff;

    /// <summary>
    /// The error check comes first, so a failed session shows the warning dot whatever else its
    /// state says.
    /// </summary>
    public static LiveStripDot StripDot(LiveState state) => state.Kind == LiveStateKind.Error ? LiveStripDot.Warning : StripIsOn(state) ? LiveStripDot.On : LiveStripDot.Off;

    // Status under the "Live mode" title. An error shows its own message and recovery action.
    //
    // Right after setup finishes, Off reads "Live is ready" unless a stop notice is pending.
    public static LiveStatusLine Status(LiveState state, string? stopNotice, bool setupJustFinished = false) => state.Kind switch
    {
        LiveStateKind.Off => setupJustFinished && stopNotice is null
            ? new LiveStatusLine(SetupReadyText, LiveStatusTone.Active)
            : new LiveStatusLine(stopNotice ?? OffStatusText, LiveStatusTone.Idle),
        LiveStateKind.Preparing => new LiveStatusLine("Loading the speech model…", LiveStatusTone.Working),
        LiveStateKind.Listening => new LiveStatusLine("Listening", LiveStatusTone.Active),
        LiveStateKind.Stopping => new LiveStatusLine("Stopping…", LiveStatusTone.Working),
        _ => new LiveStatusLine(LiveErrors.Message(state.Error!.Value), LiveStatusTone.Attention, FixIt(state.Error!.Value)),
    };

    /// <summary>
    /// The status while the sidebar is collapsed: hidden when Live is off and the line only
    /// says Off, which the strip's title already says; every other status shows.
    /// </summary>
    public static LiveStatusLine? StripStatusLine(LiveStatusLine line, LiveState state) => state.Kind switch
    {
        LiveStateKind.Off => line is { Tone: LiveStatusTone.Idle, Text: OffStatusText } ? null : line,
        _ => line,
    };

    /// <summary>
    /// Error falls to the default arm, so the button offers Start Live again after a failure.
    /// </summary>
    public static string PrimaryTitle(LiveState state) => state.Kind switch
    {
        LiveStateKind.Preparing or LiveStateKind.Listening => "End Live",
        LiveStateKind.Stopping => "Stopping…",
        _ => "Start Live",
    };

    // Start Live is disabled until setup is ready, over the usage limit and during
    // maintenance; the button is disabled while Live stops.
    public static bool PrimaryEnabled(LiveState state, LiveSetupState setup, LiveUsageLimit? usageLimit = null, bool underMaintenance = false)
        => state.Kind switch
        {
            LiveStateKind.Preparing or LiveStateKind.Listening => true,
            LiveStateKind.Stopping => false,
            _ => setup.IsReady && usageLimit is null && !underMaintenance,
        };

    // Why Start Live is disabled: maintenance first, then the usage limit, then setup.
    public static string? PrimaryHelp(LiveState state, LiveSetupState setup, LiveUsageLimit? usageLimit = null, bool underMaintenance = false)
        => state.IsActive
            ? null
            : underMaintenance
                ? LiveErrors.Message(LiveError.Maintenance)
                : usageLimit is { } limit
                    ? limit.Message
                    : state.Kind is LiveStateKind.Off or LiveStateKind.Error
                      ? setup.IsReady ? null : SetupFirstHelp
                      : null;

    // Only a sign-in failure points the user to signing in.
    public static bool NeedsSignIn(LiveState state) => state.Error == LiveError.NotSignedIn;

    // ---- Ready banner which download is next, and how much it is ---------------

    public static string SetupIntro(long totalBytes) =>
        "Live needs a one-time download of the speech model" +
        (totalBytes > 0 ? $" (about {LiveSetup.Megabytes(totalBytes)} MB)" : "") +
        " and a short setup on this computer.";

    /// <summary>
    /// Only the English quality slot uses the general intro. Any other slot names the language and
    /// the multilingual model. A size of zero or less drops the "(about N MB)" part.
    /// </summary>
    public static string SetupIntroText(LiveModelSlot slot, long bytes, string languageName) =>
        slot == LiveModelSlot.English
            ? SetupIntro(bytes)
            : $"{languageName} needs a one-time download of the multilingual speech model" +
              (bytes > 0 ? $" (about {LiveSetup.Megabytes(bytes)} MB)" : "") +
              " and a short setup on this computer.";

    public static string SetupTitleFor(LiveModelSlot slot, string languageName) =>
        slot == LiveModelSlot.English ? SetupTitle : "Set up Live in " + languageName;

    // The setup banner takes the tab's place only while there is a setup line and no
    // model for another language is installed.
    public static bool SetupBannerReplacesTab(bool hasSetupLine, bool otherModelInstalled)
        => hasSetupLine && !otherModelInstalled;

    // ---- Ready banner -----------------------------------------------------------

    public static LiveSetupLine? SetupLine(LiveSetupState setup, long totalBytes) => setup.Kind switch
    {
        LiveSetupStateKind.Ready => null,
        LiveSetupStateKind.NotInstalled => new LiveSetupLine(SetupIntro(totalBytes), null, null, true, false, false, false, false),
        LiveSetupStateKind.Downloading => DownloadingLine(setup),
        LiveSetupStateKind.Verifying => new LiveSetupLine("Verifying…", 1, null, false, true, false, true, false),
        LiveSetupStateKind.PreparingSpeech => new LiveSetupLine("Setting up speech (one-time)…", null, null, false, false, false, true, false),
        _ => new LiveSetupLine(setup.FailureMessage ?? "", null, null, false, false, true, false, true),
    };

    private static LiveSetupLine DownloadingLine(LiveSetupState setup)
    {
        // The clamp keeps progress reported slightly outside 0 to 1 from producing a bar or
        // percent out of range.
        double fraction = Math.Clamp(setup.Fraction, 0, 1);
        // Floor means 100% shows only when the fraction reaches exactly 1: a fraction of 0.999
        // shows 99%.
        int percent = (int)Math.Floor(fraction * 100);
        string detail = $"{percent}% · {LiveSetup.Megabytes(setup.Bytes)} of {LiveSetup.Megabytes(setup.Total)} MB";
        return new LiveSetupLine("Downloading the speech model…", fraction, detail, false, true, false, true, false);
    }

    // ---- Activation note --------------------------------------------------------

    public static LiveActivationNote? ActivationNote(LiveSettings settings, LiveState state, IReadOnlyList<string>? captured, Func<string, bool> isBrowser)
    {
        // These notes are about hearing the other person, so they show only when the source mixes
        // the mic with call apps.
        if (settings.AudioSource != LiveAudioSource.Meeting)
        {
            return null;
        }
        if (settings.MeetingApps.Count == 0)
        {
            return new LiveActivationNote(AddMeetingAppHint, IsCaveat: false);
        }
        // captured is null until the running session reports which apps it captures. An empty list
        // while running means none of the chosen apps is open.
        if (RestartSettingsLocked(state) && captured is not null && captured.Count == 0)
        {
            return new LiveActivationNote(NoMeetingAppRunningHint, IsCaveat: false);
        }
        // The browser caveat is the only warning note, and it shows only when no earlier note
        // applied.
        if (!settings.MeetingApps.Any(isBrowser))
        {
            return null;
        }
        return new LiveActivationNote(BrowserCaveat, IsCaveat: true);
    }

    // ---- Headphones -------------------------------------------------------------

    public static string? HeadphonesWarning(AudioOutputKind output, LiveSettings settings, LiveState state, bool setUp) =>
        output == AudioOutputKind.Speakers && settings.AudioSource == LiveAudioSource.Meeting && setUp && state.Kind != LiveStateKind.Error
            ? HeadphonesWarningText
            : null;

    public static string? HeadphonesAdvice(AudioOutputKind output, LiveSettings settings, LiveState state, bool setUp)
    {
        // Advice exists exactly when the warning does, so both share one set of conditions.
        string? warning = HeadphonesWarning(output, settings, state, setUp);
        if (warning is null)
        {
            return null;
        }
        // The echo tip is left out when the echo mode is already SoftwareAec.
        return settings.EchoMode == EchoMode.SoftwareAec
            ? $"{warning} {HeadphonesAdviceText}"
            : $"{warning} {HeadphonesAdviceText} {HeadphonesEchoTipText}";
    }

    // ---- Delivery & language ----------------------------------------------------

    public static string AdvanceLabel(TeleprompterAdvance advance) => advance switch
    {
        TeleprompterAdvance.Speech => "Follow my speech",
        TeleprompterAdvance.Timed => "Timed",
        _ => "Manual",
    };

    /// <summary>The one-line summary under Answers: the answer format plus which panels are on.</summary>
    public static string DeliveryStyleSummary(LiveSettings live)
        => DeliveryStyleSummary(live, live.AnswerStyle);

    // The format is passed in, not read from live.AnswerStyle, so the summary can show the
    // format the next answer will use.
    public static string DeliveryStyleSummary(LiveSettings live, ValneLio.Live.Answer.AnswerMode resolvedStyle)
    {
        var shown = new List<string>();
        if (live.ShowTeleprompter) shown.Add("Teleprompter");
        if (live.ShowAnswersPanel) shown.Add("Response panel");
        if (live.ShowLiveTranscript) shown.Add("Live transcript");
        // Any format other than Technical is labelled Business.
        string style = resolvedStyle == ValneLio.Live.Answer.AnswerMode.Technical ? "Technical" : "Business";
        string summary = $"{style} · {(shown.Count == 0 ? "No panels" : string.Join(", ", shown))}";
        var translation = TranslationEntry(live);
        // A translation locale that matches no catalog entry adds nothing to the summary.
        return translation is null ? summary : $"{summary} · Translation: {translation.EnglishName}";
    }

    /// <summary>Every language except the speech language, for the Translate picker.</summary>
    public static IReadOnlyList<LiveLanguage> TranslationOptions(LiveSettings live)
    {
        // Exclusion is by catalog id, so no region of the spoken language is offered for
        // translation.
        string spoken = live.SpeechLanguageEntry.Id;
        return LiveLanguages.All.Where(l => l.Id != spoken).ToArray();
    }

    /// <summary>The picker's value: an explicit language's locale, or empty for Off.</summary>
    public static string TranslationSelection(LiveSettings live) => live.EffectiveTranslationLanguage ?? "";

    /// <summary>The catalog entry a translation setting names, when it names one this app offers.</summary>
    public static LiveLanguage? TranslationEntry(LiveSettings live) { var l = live.EffectiveTranslationLanguage; return l is null ? null : LiveSettings.LanguageForLocale(l); }

    /// <summary>
    /// Empty rather than null when the language can be changed.
    /// </summary>
    public static string LanguageHelp(bool locked) => locked ? LanguageLockedHelp : "";

    /// <summary>A catalog entry's picker row, for the "Speech language" picker and its Translate picker.</summary>
    public static string LanguageMenuLabel(LiveLanguage language) => LiveLanguages.MenuLabel(language);

    /// <summary>
    /// Avoids showing a name twice when both names are the same.
    /// </summary>
    public static string LanguageName(LiveLanguage language) => language.NativeName == language.EnglishName
        ? language.EnglishName
        : $"{language.EnglishName} · {language.NativeName}";

    /// <summary>
    /// A language's regional variants, for the companion picker; empty when there is only
    /// one variant. The language's own locale always heads the list.
    /// </summary>
    public static IReadOnlyList<LiveRegionOption> RegionOptions(LiveLanguage language)
    {
        // A language with no variants, or with only one, gets no region picker.
        var options = (language.Variants ?? Array.Empty<LiveLanguage.Variant>())
            .Select(variant => new LiveRegionOption(variant.Locale, variant.Label))
            .ToList();
        if (options.Count <= 1)
        {
            return Array.Empty<LiveRegionOption>();
        }
        if (!options.Any(option => option.Locale == language.DefaultLocale))
        {
            // When no variant carries the default locale, it is added first under the language's
            // English name, so the default can always be picked again.
            options.Insert(0, new LiveRegionOption(language.DefaultLocale, language.EnglishName));
        }
        return options;
    }

    // Picking a new language resets the region to its default; picking the same one
    // changes nothing.
    public static LiveSettings ChoosingLanguage(LiveLanguage language, LiveSettings live)
    {
        // Choosing the same language returns the settings unchanged, so the chosen region
        // survives.
        if (live.SpeechLanguageEntry.Id == language.Id)
        {
            return live;
        }
        // Translating into the language just chosen makes no sense, so that translation
        // is turned off.
        bool samePick = live.TranslationLanguage is { } translation
                        && LiveSettings.LanguageForLocale(translation)?.Id == language.Id;
        // The match is by language id, so a translation into any region of the new speech language
        // is cleared. A translation locale the catalog doesn't know is kept.
        return live with
        {
            SpeechLanguage = language.DefaultLocale,
            TranslationLanguage = samePick ? null : live.TranslationLanguage,
        };
    }

    /// <summary>
    /// Only locales offered as region rows are accepted. For a language with one variant or none,
    /// every region pick is ignored.
    /// </summary>
    public static LiveSettings ChoosingRegion(string locale, LiveSettings live)
        => RegionOptions(live.SpeechLanguageEntry).Any(r => r.Locale == locale)
            ? live with { SpeechLanguage = locale }
            : live;

    // ---- Languages, one catalog -------------------------------------------------

    /// <summary>
    /// The row's flag, built from the locale's region; null where the locale names no
    /// region, and the menu row then shows its name alone.
    /// </summary>
    public static string? Flag(string locale)
    {
        // Each lowercase letter maps to a Unicode regional indicator symbol, starting at U+1F1E6
        // for 'a', and a pair of them renders as a flag. "fr-FR" gives region "fr", which becomes
        // U+1F1EB U+1F1F7.
        string? region = FlagRegion(locale);
        return region is null ? null : string.Concat(region.Select(c => char.ConvertFromUtf32(0x1F1E6 + (c - 'a'))));
    }

    /// <summary>
    /// The region a locale names for its flag, as two lowercase letters, or null where
    /// the locale names none: a bare language ("es"), a locale in
    /// <see cref="FlaglessLocales"/>, or a last subtag that is not two letters ("en-001").
    /// </summary>
    public static string? FlagRegion(string locale)
    {
        // Swift's whitespaces: the tab and the Unicode space separators.
        string key = locale.Trim(SwiftWhitespace).Replace('_', '-').ToLowerInvariant();
        // The check runs after normalizing, so "zh_CN" and " ZH-cn " also hit the set's "zh-cn".
        if (FlaglessLocales.Contains(key))
        {
            return null;
        }
        // Empty subtags are dropped, so "en--us" still yields "us".
        string[] parts = key.Split('-', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return null;
        }
        // The catalog's rule is exactly two ASCII letters, so "12", "012", "1a" and "en-001" name nothing.
        string region = parts[^1];
        // Only the last subtag counts. "zh-Hant-TW" gives "tw", while "sr-Latn" gives null because
        // "latn" has four letters.
        return region.Length == 2 && region.All(c => c is >= 'a' and <= 'z') ? region : null;
    }

    /// <summary>
    /// The locale whose flag and helper a chosen speech language shows: the pick itself
    /// when it is one of the language's region rows, else the language's default.
    /// </summary>
    public static string FlagLocale(LiveLanguage language, string speechLanguage)
        => RegionOptions(language).Any(r => r.Locale == speechLanguage) ? speechLanguage : language.DefaultLocale;

    /// <summary>
    /// Both the query and every searched field pass through this, so "en_US" finds "en-US".
    /// </summary>
    public static string SearchKey(string text) => text.Trim().Replace('_', '-');

    /// <summary>
    /// The searchable list's rows for a query, in catalog order: a language matches when
    /// its English name, its own name, its catalog id or any of its locales contains the
    /// query, ignoring case, diacritics and width. An empty query lists every language.
    /// </summary>
    public static IReadOnlyList<LiveLanguage> LanguageMatches(string query, IReadOnlyList<LiveLanguage>? languages = null)
    {
        languages ??= LiveLanguages.All;
        string key = SearchKey(query);
        // A blank or whitespace-only query returns the list exactly as passed in, not a copy.
        if (key.Length == 0)
        {
            return languages;
        }
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        // With SearchOptions, "espanol" finds "Español" regardless of case. Where keeps catalog
        // order.
        return languages.Where(l => new[] { l.EnglishName, l.NativeName, l.Id }.Concat(l.Locales)
                .Any(field => compare.IndexOf(SearchKey(field), key, SearchOptions) >= 0))
            .ToArray();
    }

    /// <summary>Escape clears an active search before closing the search box.</summary>
    public static LanguageEscapeAction EscapeAction(string query) => query.Length > 0 ? LanguageEscapeAction.ClearSearch : LanguageEscapeAction.Close;

    /// <summary>The "N languages" announcement after a search narrows the list; count 0 reads as the empty state.</summary>
    public static string LanguageCountAnnouncement(int count) => count switch
    {
        0 => NoLanguageMatch,
        1 => "1 language",
        _ => $"{count} languages",
    };

    /// <summary>Moving the highlight announces the row; the selected row says so when the highlight reaches it by arrows.</summary>
    public static string LanguageHighlightAnnouncement(LiveLanguage language, bool isSelected)
        => isSelected ? LanguageMenuLabel(language) + ", selected" : LanguageMenuLabel(language);

    /// <summary>The highlight after pressing an arrow key: one row along, clamped at either end, starting at an edge when nothing is highlighted.</summary>
    public static string? MovedHighlight(string? current, int step, IReadOnlyList<string> ids)
    {
        // An empty list has nothing to highlight.
        if (ids.Count == 0)
        {
            return null;
        }
        // A current id no longer in the list, for example one a search filtered out, counts as no
        // highlight.
        int index = current is null ? -1 : IndexOf(ids, current);
        if (index < 0)
        {
            // A zero or forward step starts at the first row, a backward step at the last.
            return step >= 0 ? ids[0] : ids[^1];
        }
        // Clamped, so stepping past the last row stays on it. A step larger than one moves that
        // many rows.
        return ids[Math.Clamp(index + step, 0, ids.Count - 1)];
    }

    /// <summary>The highlight when the list opens: the selected row, or the first row when the selection matches nothing (the search just narrowed it away).</summary>
    public static string? InitialHighlight(string? selected, IReadOnlyList<string> ids)
        => selected is not null && IndexOf(ids, selected) >= 0 ? selected : (ids.Count > 0 ? ids[0] : null);

    /// <summary>
    /// Uses ordinal equality, so ids must match exactly, case included.
    /// </summary>
    private static int IndexOf(IReadOnlyList<string> ids, string id)
    {
        for (int index = 0; index < ids.Count; index++)
        {
            if (ids[index] == id)
            {
                return index;
            }
        }
        return -1;
    }

    public static string ResponsesAdvancedSummary(LiveSettings live)
        => $"{(live.AutoAnswer ? "Answers by itself" : "Answers on a key press")} · {AdvanceLabel(live.Teleprompter.Advance)}";

    /// <summary>
    /// Sub-tabs with Live mode unavailable (<paramref name="hasLive"/> false): just the
    /// screen analysis areas.
    /// </summary>
    public static IReadOnlyList<LiveSubTab> VisibleSubTabs(bool hasLive)
        => hasLive ? Areas : ScreenAnalysisAreas;

    /// <summary>
    /// The sub-tab actually on screen, per <see cref="LiveSubTab"/>'s visibility rule: the
    /// remembered one when it is visible, else the nearest visible one earlier in the full
    /// list, else the first visible one; the page never opens on a tab its sub-tab row does
    /// not show.
    /// </summary>
    public static LiveSubTab ShownSubTab(LiveSubTab remembered, IReadOnlyList<LiveSubTab> visible)
    {
        // The visible list must not be empty, or visible[0] throws.
        if (visible.Contains(remembered))
        {
            return remembered;
        }
        // Walks back through LiveSubTab's numeric values, so the fallback depends on the enum's
        // declared order, not on where tabs appear on screen.
        for (int index = (int)remembered - 1; index >= 0; index--)
        {
            if (visible.Contains((LiveSubTab)index))
            {
                return (LiveSubTab)index;
            }
        }
        return visible[0];
    }

    /// <summary>
    /// The setup banner shows only on the Live mode sub-tabs, and only while it takes the
    /// tab's place.
    /// </summary>
    public static bool ShowsSetupBanner(bool setupBannerReplacesTab, LiveSubTab area)
        => setupBannerReplacesTab && LiveSubTabs.Group(area) == LiveSubTabGroup.LiveMode;

    /// <summary>
    /// Any tab not listed, including tabs added later, gets the answer page's subtitle.
    /// </summary>
    public static string? AreaSubtitle(LiveSubTab area, LiveSettings live) => area switch
    {
        LiveSubTab.Audio => ListeningSubtitle,
        LiveSubTab.Responses => "How answers sound and where they show",
        LiveSubTab.PersonalContext => null,
        LiveSubTab.Analyse => ScreenCaptureSubtitle,
        _ => OutputPageSubtitle,
    };

    public static string Label(this ShowAnswersIn choice) => choice switch
    {
        ShowAnswersIn.Teleprompter => "Teleprompter",
        ShowAnswersIn.Panel => "Response panel",
        ShowAnswersIn.Both => "Both",
        _ => "Hidden",
    };

    /// <summary>The option's identifier: its name, lower-cased.</summary>
    public static string OptionId(this ShowAnswersIn choice) => choice.ToString().ToLowerInvariant();

    /// <summary>The single choice the two independent panel toggles combine into.</summary>
    public static ShowAnswersIn ShowAnswersInChoice(LiveSettings live)
        => (live.ShowTeleprompter, live.ShowAnswersPanel) switch
        {
            (true, false) => ShowAnswersIn.Teleprompter,
            (false, true) => ShowAnswersIn.Panel,
            (true, true) => ShowAnswersIn.Both,
            _ => ShowAnswersIn.Hidden,
        };

    /// <summary>Sets both toggles from one choice. The panel columns follow the toggles, so this is also how the panel layout changes.</summary>
    public static LiveSettings Applying(ShowAnswersIn choice, LiveSettings live)
    {
        // The with copy leaves the caller's settings untouched. Only the copy's two toggles are
        // set, and Hidden clears both.
        var updated = live with
        {
            ShowTeleprompter = choice is ShowAnswersIn.Teleprompter or ShowAnswersIn.Both,
            ShowAnswersPanel = choice is ShowAnswersIn.Panel or ShowAnswersIn.Both,
        };
        return updated;
    }

    /// <summary>The sub-tab row's status for the Audio sub-tab: which sources are listened to.</summary>
    public static string ListeningStatus(LiveSettings live)
    {
        if (live.AudioSource != LiveAudioSource.Meeting)
        {
            return "Microphone only";
        }
        int apps = live.MeetingApps.Count;
        // With no meeting apps the mixed source still hears only the mic, so it reads the same as
        // the mic-only source.
        return apps == 0 ? "Microphone only" : $"{apps} {(apps == 1 ? "app" : "apps")}";
    }

    /// <summary>The format's name, as shown in the segmented picker.</summary>
    public static string StyleLabel(ValneLio.Live.Answer.AnswerMode style)
        => style == ValneLio.Live.Answer.AnswerMode.Technical ? "Technical" : "Business";

    /// <summary>The sub-tab row's status for the Responses sub-tab: how answers look and where.</summary>
    public static string AnswersStatus(LiveSettings live, ValneLio.Live.Answer.AnswerMode style) => $"{StyleLabel(style)} · {Label(ShowAnswersInChoice(live))}";

    public static string AnswersStatus(LiveSettings live) => AnswersStatus(live, live.AnswerStyle);

    /// <summary>The sub-tab row's status for the Personal context sub-tab.</summary>
    public static string AboutYouStatus(int fileCount) => fileCount != 0 ? $"{fileCount} {(fileCount == 1 ? "file" : "files")}" : "No files";

    /// <summary>The sub-tab row's status for the Screen analysis sub-tab: how a capture is triggered.</summary>
    public static string ScreenAnalysisStatus(ActivationMode mode) => mode == ActivationMode.HotCorner ? HotCornerTitle : "Shortcut";

    /// <summary>The dwell time as shown: "Instant" near zero, else seconds with one decimal, the formatter pinned to a period.</summary>
    public static string DwellLabel(double seconds) => seconds < 0.05 ? "Instant" : seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// Each marker carries its trailing space, so "-5%" or "*emphasis*" stays ordinary text.
    /// </summary>
    private static readonly string[] BulletMarkers = ["- ", "• ", "* ", "– "];

    /// <summary>Allowed dwell times: 0 to 2 s in tenths.</summary>
    public static IReadOnlyList<double> DwellOptions { get; } = [.. Enumerable.Range(0, 21).Select(i => i / 10.0)];

    /// <summary>
    /// The nearest allowed dwell time to a value persisted by another app: the value
    /// itself when allowed, else the nearest allowed value, the earlier one on a tie
    /// (0.25 → 0.2).
    /// </summary>
    public static double DwellOption(double seconds)
    {
        // The strict comparison keeps the earlier option on a tie. Values above 2 land on 2.0 and
        // negatives on 0. NaN compares false every time and gives 0.
        double best = DwellOptions[0];
        foreach (double option in DwellOptions)
        {
            if (Math.Abs(option - seconds) < Math.Abs(best - seconds))
            {
                best = option;
            }
        }
        return best;
    }

    /// <summary>The nearest allowed dwell time as an automation id, in tenths of a second, formatted invariantly.</summary>
    public static string DwellOptionId(double seconds) => ((int)Math.Round(DwellOption(seconds) * 10, MidpointRounding.AwayFromZero)).ToString(CultureInfo.InvariantCulture);

    // ---- Prepared answers -------------------------------------------------------

    /// <summary>The sections of an analysed job or thesis description, headed with the document's own heading where it has one.</summary>
    public static IReadOnlyList<AnalysisSection> AnalysisSections(string text)
    {
        var sections = new List<(string Heading, List<string> Bullets)>();
        // The document's lines, split at every line break character, including NEL, VT, FF
        // and the Unicode line and paragraph separators.
        var rawLines = text.Split(['\n', '\r', '\u0085', '\u2028', '\u2029', '\u000B', '\u000C'],
            StringSplitOptions.RemoveEmptyEntries);
        // CRLF leaves an empty entry between the two characters, which RemoveEmptyEntries drops.
        // Lines holding only spaces are dropped by the trim below.
        foreach (string raw in rawLines)
        {
            // Only space, tab and no-break space are trimmed. Other whitespace stays part of the
            // line.
            string line = raw.Trim(' ', '\t', '\u00A0');
            if (line.Length == 0)
            {
                continue;
            }

            string? bullet = BulletText(line);
            if (bullet is not null)
            {
                // Bullets before any heading go into a section whose heading is null. This is the
                // only way a heading ends up null.
                if (sections.Count == 0)
                {
                    sections.Add((null!, new List<string>()));
                }
                sections[^1].Bullets.Add(bullet);
            }
            else
            {
                // "## Skills:" becomes "Skills". Only the ends are trimmed, so a colon inside the
                // text stays.
                string heading = TrimWhere(line, c => c is '#' or ':' || char.IsWhiteSpace(c));
                // When trimming leaves nothing, as with "###" or ":", the raw line becomes the
                // heading so the section still has a name.
                sections.Add((heading.Length == 0 ? line : heading, new List<string>()));
            }
        }
        return sections.Select(s => new AnalysisSection(s.Heading, s.Bullets)).ToArray();
    }

    /// <summary>
    /// Returns null for a line with no marker or with nothing after it, and the caller then treats
    /// the line as a heading.
    /// </summary>
    private static string? BulletText(string line)
    {
        foreach (string marker in BulletMarkers)
        {
            if (line.StartsWith(marker, StringComparison.Ordinal))
            {
                string text = line[marker.Length..].Trim(' ', '\t', '\u00A0');
                return text.Length == 0 ? null : text;
            }
        }
        return null;
    }

    // Swift's trimmingCharacters(in:) with a character class: trim from both ends
    // while the character fits, so a character inside the text is never touched.
    private static string TrimWhere(string s, Func<char, bool> trim)
    {
        // end stops at start, so a string that is trimmed away entirely gives an empty result,
        // never an inverted range.
        int start = 0, end = s.Length;
        while (start < end && trim(s[start])) start++;
        while (end > start && trim(s[end - 1])) end--;
        return s[start..end];
    }

    // What there is to show about the prepared answers without opening them.
    public static string PreparedRowSummary(int answers, bool preparing) => preparing ? "Preparing…" : answers != 0 ? $"{answers} {(answers == 1 ? "answer" : "answers")}" : "";

    // The row's "N more topics" pill.
    public static string PreparedMoreTopics(int hidden) => $"{hidden} more {(hidden == 1 ? "topic" : "topics")}";

    // The expanded list's show-all control, with the count of topics behind it.
    public static string PreparedShowMore(int hidden) => $"Show {hidden} more";

    // The Job description area before there is an analysis to show in it.
    public static string JobAnalysisEmpty(bool useAINotes) => useAINotes
        ? "The analysis appears here in a moment."
        : "Turn on AI notes to get an analysis of your job or thesis description.";

    // The section holding the files of one kind: about you (the resume and notes) or a
    // job or thesis description.
    public static string FileKindTitle(ValneLio.Live.Profile.ContextFileKind kind)
        => kind == ValneLio.Live.Profile.ContextFileKind.Role ? FileKindRole : FileKindAboutMe;

    // The section's helper: about you is your experience; the job section tells the AI to
    // answer as if you already do the work.
    public static string FileAreaHelper(ValneLio.Live.Profile.ContextFileKind kind) => kind == ValneLio.Live.Profile.ContextFileKind.Role
        ? "Analysed for you to read. Answers explain these topics as things you’d do."
        : "Your resume and work notes. Written into your Personal context.";

    // The section's add row, which names the kind being added.
    public static string AddFilesTitleFor(ValneLio.Live.Profile.ContextFileKind kind) => kind == ValneLio.Live.Profile.ContextFileKind.Role ? "Add a job or thesis description" : "Add your resume or notes";

    // ---- Files, per kind --------------------------------------------------------

    public static string MoveTitle(ValneLio.Live.Profile.ContextFileKind to) => $"Move to {FileKindTitle(to)}";

    public static string MoveName(ValneLio.Live.Profile.ContextFileKind to, string fileName) => $"{MoveTitle(to)}: {fileName}";

    /// <summary>
    /// The 5 matches the five-file limit in PickerMessage and FilesFullHelper.
    /// </summary>
    public static string FilesCount(int count) => FormattableString.Invariant($"{count} of 5");

    // The toast, from a drop or a filename guess; the name is shown exactly as given.
    public static string KindHint(string name, ValneLio.Live.Profile.ContextFileKind suggested)
        => suggested == ValneLio.Live.Profile.ContextFileKind.Role
            ? $"“{name}” looks like a job or thesis description."
            : $"“{name}” looks like your own work.";

    // Where preparing the answers stands.
    public static string PreparedStatus(bool useAINotes, bool hasFiles, (int Done, int Total)? progress, int answers, int topics, string? error)
        => !hasFiles
            ? "Add files and ValneLio prepares answers to the questions they are likely to raise."
            : !useAINotes
                ? "Turn on AI notes to prepare answers from your files."
                : progress is { } p && p.Total != 0
                    ? FormattableString.Invariant($"Preparing answers… {p.Done} of {p.Total} {(p.Total == 1 ? "topic" : "topics")}")
                    : progress is not null
                        ? "Finding the topics in your files…"
                        : answers > 0
                            ? FormattableString.Invariant($"{answers} {(answers == 1 ? "answer" : "answers")} ready for {topics} {(topics == 1 ? "topic" : "topics")} from your files. ") +
                              "When a question matches one, its answer shows at once. Kept on this computer only."
                            : error ?? "Answers to the questions your files are likely to raise will be prepared here.";

    // The remove button's accessible name.
    public static string PreparedRemoveName(string question) => $"Remove “{question}”";

    // The help affordance beside the Personal context pane header.
    public const string PersonalContextInfoLabel = "About the Personal context";

    // Regenerate the AI notes from the files, or, with AI notes off, read the keywords
    // from the files again: one action, the button's name.
    public static string RegenerateName(bool useAINotes) => useAINotes
        ? "Regenerate AI notes from my files"
        : "Read the keywords from my files again";

    // Replacing notes that carry the user's own edits, so a press never reads as undoing a save.
    public static string RegenerateConfirmMessage(bool useAINotes) => useAINotes
        ? "Your edits are lost. The work text of your files is sent once to write new notes."
        : "Your edits are lost and the keywords are read from your files again.";

    public const string PreparedRegenerateName = "Prepare the answers from my files again";

    public const string PreparedRegenerateTitle = "Regenerate";

    // Edited notes that no longer match the files.
    public static string FilesChangedConfirmMessage(bool useAINotes) => useAINotes
        ? "New notes from all your files replace your edits, and the work text of your files is sent once. Keep my notes leaves them as they are; Regenerate writes new ones later."
        : "New keywords from all your files replace your edits. Keep my notes leaves them as they are; Regenerate writes new ones later.";

    /// <summary>
    /// 2000 is the notes limit, repeated in NotesCountName, NotesOverCap and NotesHelper, so all
    /// four must change together.
    /// </summary>
    public static string NotesCount(int count) => $"{count} / {2000}";

    public static string NotesCountName(int count) => $"{count} of {2000} characters";

    /// <summary>
    /// A count of exactly 2000 is not over the limit.
    /// </summary>
    public static bool NotesOverCap(int count) => count > 2000;

    // The helper under the notes: the character limit when over it, else where the notes came from.
    public static string NotesHelper(ValneLio.Live.Profile.LiveProfileNotesKind? kind, int count, bool hasFiles)
    {
        int limit = 2000;
        if (count > limit)
        {
            return $"Only the first {limit} characters are sent. Put the most important first.";
        }
        // This applies only with no files and notes of no kind. Notes of no kind alongside files
        // fall to the last arm.
        if (!hasFiles && kind is null)
        {
            return "Your own words about your work, sent with answers. Saved on this computer only.";
        }
        return kind switch
        {
            ValneLio.Live.Profile.LiveProfileNotesKind.Ai => "Written once from your files. Edit them freely and add your own lines: answers use your version.",
            ValneLio.Live.Profile.LiveProfileNotesKind.Keywords => "Read from your files on this computer. Edit them freely and add your own lines: answers use your version.",
            _ => "Your own notes. Regenerate writes new ones from your files.",
        };
    }

    /// <summary>
    /// Decimal units are used, so 1,500,000 bytes reads "1.5 MB".
    /// </summary>
    public static string FileSize(long bytes)
    {
        if (bytes >= 1_000_000)
        {
            return (bytes / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
        // 1,500 bytes rounds away from zero to 2 KB. Anything under 500 bytes, 0 included, still
        // shows 1 KB.
        return $"{Math.Max(1L, (long)Math.Round(bytes / 1000d, MidpointRounding.AwayFromZero))} KB";
    }

    /// <summary>
    /// Expects the extension without its dot, in any case. Anything unknown, ".pdf" included, reads
    /// as Text.
    /// </summary>
    public static string FileKind(string extension) => extension.ToLowerInvariant() switch
    {
        "pdf" => "PDF",
        "docx" => "Word",
        "rtf" => "RTF",
        "md" or "markdown" => "Markdown",
        _ => "Text",
    };

    /// <summary>
    /// Uses the same grouping as FileKind, except that Word and RTF share one glyph.
    /// </summary>
    public static string FileGlyph(string extension) => extension.ToLowerInvariant() switch
    {
        "pdf" => "\uEA90",
        "docx" or "rtf" => "\uE8A5",
        "md" or "markdown" => "\uE8E4",
        _ => "\uE7C3",
    };

    /// <summary>
    /// The file card's accessible name: the name, its kind and its size, in that order.
    /// </summary>
    public static string FileCardName(string name, string extension, long bytes) => $"{name}, {FileKind(extension)}, {FileSize(bytes)}";

    // Timing of the typing animation and the flash.
    public static readonly TimeSpan TypingInterval = TimeSpan.FromMilliseconds(24);
    public static readonly TimeSpan FlashIn = TimeSpan.FromMilliseconds(120);
    public static readonly TimeSpan FlashHold = TimeSpan.FromMilliseconds(450);
    public static readonly TimeSpan FlashFade = TimeSpan.FromMilliseconds(1600);

    public const string NotesEmptyPlaceholder = "Nothing yet. Add files, or write a few lines about your work.";

    public const string NotesPreparing = "Preparing notes…";

    public const string NotesPreparingHelper = "Your notes appear here in a moment.";

    public const string NotesEditedTag = "Edited";

    public const string NotesEditButton = "Edit";

    public const string NotesDoneButton = "Done";

    // The "Use AI notes" helper.
    public const string AiNotesHelper = "Short notes written once from all your files, sent with answers";

    public const string RecommendedFromNotes = "Recommended from your notes";

    // Shown once all five files are attached.
    public const string FilesFullHelper = "5 of 5 files attached. Remove one to add another.";

    // "Your files changed." Asks before replacing the notes.
    public const string FilesChangedConfirmTitle = "Your files changed. Write new notes from them?";
    public const string FilesChangedKeepButton = "Keep my notes";

    // Asked before regenerating notes the user edited.
    public const string RegenerateConfirmTitle = "Replace your edited notes with new ones from your files?";
    public const string RegenerateConfirmButton = "Replace";
    public const string RegenerateCancelButton = "Cancel";

    public const string KindHintDismissName = "Dismiss";

    // The files picker's message.
    public const string PickerMessageBothKinds = "Your resume and work notes, or a job or thesis description. Up to 5 files, 5 MB each.";

    // The screen analysis sub-tabs, in display order.
    public static IReadOnlyList<LiveSubTab> ScreenAnalysisAreas { get; } = LiveSubTabs.Areas(LiveSubTabGroup.ScreenAnalysis);

    /// <summary>
    /// Enum.GetValues returns the values sorted by value, which is the same order ShownSubTab falls
    /// back through.
    /// </summary>
    public static IReadOnlyList<LiveSubTab> Areas { get; } = Enum.GetValues<LiveSubTab>();

    /// <summary>The groups in the sidebar's order.</summary>
    public static IReadOnlyList<LiveSubTabGroup> Groups { get; } = [LiveSubTabGroup.LiveMode, LiveSubTabGroup.ScreenAnalysis];

    /// <summary>The choices in segment order.</summary>
    public static IReadOnlyList<ShowAnswersIn> ShowAnswersInOptions { get; } = [ShowAnswersIn.Teleprompter, ShowAnswersIn.Panel, ShowAnswersIn.Both, ShowAnswersIn.Hidden];

    // What Live keeps, one bullet each.
    public static IReadOnlyList<string> PrivacyBullets { get; } =
    [
        PrivacyBullet1,
        PrivacyBullet2,
        PrivacyBullet3,
        PrivacyBullet4,
    ];

    // Swift's whitespaces for the FlagRegion normalizer: the tab and the Unicode space separators.
    private static readonly char[] SwiftWhitespace =
        ['\t', ' ', '\u00A0', '\u1680', '\u2000', '\u2001', '\u2002', '\u2003', '\u2004', '\u2005', '\u2006', '\u2007', '\u2008', '\u2009', '\u200A', '\u202F', '\u205F', '\u3000'];

    /// <summary>
    /// Locales that get no flag although their last subtag has two letters.
    /// </summary>
    public static IReadOnlySet<string> FlaglessLocales { get; } = new HashSet<string>(StringComparer.Ordinal)
    {
        "ar-ar", "es-us", "zh-cn", "zh-tw",
    };
}
