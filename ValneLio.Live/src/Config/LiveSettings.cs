using System.Text.Json;
using System.Text.Json.Nodes;
using ValneLio.Live.Answer;
using ValneLio.Live.Detection;
using ValneLio.Live.Presentation;

namespace ValneLio.Live.Config;

/// <summary>The Live settings and their JSON shape (camelCase keys).</summary>
public sealed record LiveSettings
{
    public static LiveSettings Defaults { get; } = new();

    /// <summary>
    /// Each array is indexed by the matching enum's numeric value, both in ToJson and in Choice.
    /// Reordering or inserting a name changes what stored values decode to.
    /// </summary>
    private static readonly string[] AudioSources = ["meeting", "practice"];
    private static readonly string[] EchoModes = ["off", "software", "software_aec"];
    private static readonly string[] AnswerStyles = ["technical", "business"];
    private static readonly string[] Advances = ["speech", "timed", "manual"];
    private static readonly string[] PhraseSizes = ["auto", "short", "normal", "long"];
    private static readonly string[] OnCallStarts = ["off", "ask", "start_automatically"];

    private readonly int _contextLines = 1;
    private readonly IReadOnlyList<string> _meetingApps = Array.Empty<string>();

    public LiveAudioSource AudioSource { get; init; }

    /// <summary>Meeting apps, trimmed, with blanks and case-insensitive duplicates dropped.</summary>
    public IReadOnlyList<string> MeetingApps
    {
        get => _meetingApps;
        // Cleaning runs in init, so object initializers and "with" expressions both go through it.
        init => _meetingApps = CleanedApps(value);
    }

    public EchoMode EchoMode { get; init; } = EchoMode.Software;

    public AnswerMode AnswerStyle { get; init; }

    public bool AutoAnswer { get; init; } = true;

    public bool HoldHalfFinished { get; init; }

    public bool ShowTeleprompter { get; init; } = true;

    public bool ShowAnswersPanel { get; init; }

    public TeleprompterAdvance Advance { get; init; }

    public TeleprompterSize PhraseSize { get; init; } = TeleprompterSize.Normal;

    /// <summary>Number of context lines, kept between 1 and 2.</summary>
    public int ContextLines
    {
        get => _contextLines;
        // A value of 0 becomes 1 and 5 becomes 2, so any value outside 1–2 is stored in range.
        init => _contextLines = Math.Clamp(value, 1, 2);
    }

    public bool ClickThrough { get; init; }

    public string ExperienceNotes { get; init; } = "";

    public bool UseAINotes { get; init; } = true;

    public string? ResumePath { get; init; }

    public string? AnswerStyleChosenForResume { get; init; }

    public string? AINotesFilledForResume { get; init; }

    public string SpeechLanguage { get; init; } = DefaultSpeechLanguage;

    /// <summary>Every locale any <see cref="LiveLanguages"/> entry can map to — the allow-list
    /// for SpeechLanguage.</summary>
    public static IReadOnlyList<string> KnownSpeechLocales { get; } =
        LiveLanguages.All.SelectMany(l => l.Locales).ToArray();

    /// <summary>The default/fallback speech-recognition locale.</summary>
    public const string DefaultSpeechLanguage = "en-US";

    /// <summary>Returns <paramref name="locale"/> when a known language contains it,
    /// otherwise <see cref="DefaultSpeechLanguage"/>.</summary>
    public static string ValidSpeechLanguage(string? locale) =>
        LanguageForLocale(locale) != null ? locale! : DefaultSpeechLanguage;

    /// <summary>Finds which <see cref="LiveLanguage"/> entry owns <paramref name="locale"/>,
    /// or null if it is not a known speech locale.</summary>
    public static LiveLanguage? LanguageForLocale(string? locale) =>
        locale is null ? null
            : LiveLanguages.All.FirstOrDefault(l => l.Locales.Contains(locale, StringComparer.Ordinal));

    /// <summary>The <see cref="LiveLanguage"/> entry for <see cref="SpeechLanguage"/>,
    /// English when the locale is unknown.</summary>
    public LiveLanguage SpeechLanguageEntry =>
        LanguageForLocale(SpeechLanguage) ?? LiveLanguages.English;

    /// <summary>The chosen translation locale; <c>null</c> means unset.</summary>
    public string? TranslationLanguage { get; init; }

    /// <summary>The locale <see cref="TranslationLanguage"/> actually means: the chosen
    /// language's own <see cref="LiveLanguage.DefaultLocale"/>, or null ("no translation")
    /// when it is unset, unknown or the same language as <see cref="SpeechLanguage"/>.</summary>
    public string? EffectiveTranslationLanguage
    {
        get
        {
            var target = LanguageForLocale(TranslationLanguage);
            // Translation is dropped when both locales belong to the same language, for example
            // two English locales. The result is always the target's DefaultLocale, not the locale
            // as stored.
            return target != null && target.Id != SpeechLanguageEntry.Id ? target.DefaultLocale : null;
        }
    }

    /// <summary>Anything that doesn't resolve to a known language's `DefaultLocale` is
    /// treated as unset.</summary>
    public static string? ValidTranslationLanguage(string? locale) =>
        LanguageForLocale(locale)?.DefaultLocale;

    /// <summary>What to do when an incoming call is detected.</summary>
    public LiveOnCallStart OnCallStart { get; init; } = LiveOnCallStart.Ask;

    /// <summary>Whether the rolling transcript is shown.</summary>
    public bool ShowLiveTranscript { get; init; } = false;

    public ValneLio.Live.Session.LiveHotkeySettings Hotkeys { get; init; } = ValneLio.Live.Session.LiveHotkeySettings.Defaults;

    public bool UseGraphicsCard { get; init; } = true;

    public ValneLio.Live.Speech.SpeechEngineChoice? SpeechEngine { get; init; }

    public override string ToString() =>
        $"LiveSettings {{ AudioSource = {AudioSource}, MeetingApps = {MeetingApps.Count}, EchoMode = {EchoMode} }}";

    /// <summary>Two settings are equal when they encode to the same JSON.</summary>
    public bool Equals(LiveSettings? other) =>
        other is not null && ToJson().ToJsonString() == other.ToJson().ToJsonString();

    /// <summary>
    /// The hash comes from the same JSON string as Equals, so equal settings always hash alike.
    /// Only fields ToJson writes take part.
    /// </summary>
    public override int GetHashCode() =>
        ToJson().ToJsonString().GetHashCode(StringComparison.Ordinal);

    /// <summary>Trims each app name and drops blanks and case-insensitive duplicates.</summary>
    public static IReadOnlyList<string> CleanedApps(IEnumerable<string?>? apps)
    {
        // The first spelling of a name wins and order is kept, so [" Zoom ", "zoom", ""] becomes
        // ["Zoom"]. The set is filled while ToArray enumerates, which happens exactly once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        return (apps ?? Array.Empty<string>())
            .Select(a => a?.Trim() ?? "")
            .Where(a => a.Length > 0 && seen.Add(a))
            .ToArray();
    }

    /// <summary>The five teleprompter playback/display settings, bundled into one value.</summary>
    public TeleprompterSettings Teleprompter => new()
    {
        Display = ShowTeleprompter ? TeleprompterDisplayMode.Teleprompter : TeleprompterDisplayMode.Verbose,
        Advance = Advance,
        Size = PhraseSize,
        ContextLines = ContextLines,
        ClickThrough = ClickThrough,
    };

    // ── Settings encoding ──────────────────────────────────────

    /// <summary>Decodes the Live settings blob (a JSON object of mixed types) — any absent or
    /// invalid field falls back to its default.</summary>
    public static LiveSettings FromJson(JsonElement? stored)
    {
        // A missing element or a non-object value returns the shared Defaults instance.
        if (stored is not { ValueKind: JsonValueKind.Object } o) return Defaults;
        var d = Defaults;
        // Every reader returns null for a wrong JSON type, and "?? d.X" then restores the default.
        // Empty resume strings become null, but AnswerStyleChosenForResume keeps "" as stored.
        // Unknown speech locales become "en-US". The translation locale is normalised to its
        // language's DefaultLocale or null. A "contextLines" of 7 is clamped to 2, while 1.5 is
        // not an Int32 and falls back to 1.
        return new LiveSettings
        {
            AudioSource = Choice(o, "audioSource", AudioSources, d.AudioSource),
            MeetingApps = Strings(o, "meetingApps") ?? d.MeetingApps,
            EchoMode = Choice(o, "echoMode", EchoModes, d.EchoMode),
            AnswerStyle = Choice(o, "answerStyle", AnswerStyles, d.AnswerStyle),
            AutoAnswer = Bool(o, "autoAnswer") ?? d.AutoAnswer,
            HoldHalfFinished = Bool(o, "holdHalfFinished") ?? d.HoldHalfFinished,
            ShowTeleprompter = Bool(o, "showTeleprompter") ?? d.ShowTeleprompter,
            ShowAnswersPanel = Bool(o, "showAnswersPanel") ?? d.ShowAnswersPanel,
            Advance = Choice(o, "advance", Advances, d.Advance),
            PhraseSize = Choice(o, "phraseSize", PhraseSizes, d.PhraseSize),
            ContextLines = o.TryGetProperty("contextLines", out var cl) && cl.ValueKind == JsonValueKind.Number && cl.TryGetInt32(out var clv) ? clv : d.ContextLines,
            ClickThrough = Bool(o, "clickThrough") ?? d.ClickThrough,
            ExperienceNotes = Text(o, "experienceNotes") ?? d.ExperienceNotes,
            UseAINotes = Bool(o, "useAINotes") ?? d.UseAINotes,
            ResumePath = Text(o, "windowsResumePath") is { Length: > 0 } rp ? rp : null,
            AnswerStyleChosenForResume = Text(o, "answerStyleChosenForResume"),
            AINotesFilledForResume = Text(o, "windowsAINotesFilledForResume") is { Length: > 0 } af ? af : null,
            SpeechLanguage = ValidSpeechLanguage(Text(o, "speechLanguage")),
            TranslationLanguage = ValidTranslationLanguage(Text(o, "translationLanguage")),
            OnCallStart = Choice(o, "onCallStart", OnCallStarts, d.OnCallStart),
            ShowLiveTranscript = Bool(o, "showLiveTranscript") ?? d.ShowLiveTranscript,
            Hotkeys = HotkeysFrom(o),
            UseGraphicsCard = Bool(o, "windowsUseGraphicsCard") ?? d.UseGraphicsCard,
            SpeechEngine = ValneLio.Live.Speech.SpeechEngineChoice.FromJson(
                o.TryGetProperty("windowsSpeechEngine", out var se) ? se : null),
        };
    }

    /// <summary>
    /// Hotkeys are read one action at a time. A missing, non-string or unparsable entry keeps that
    /// action's default. MigrateLineKeys runs only when a "windowsHotkeys" object is present, never
    /// on the early default return.
    /// </summary>
    static ValneLio.Live.Session.LiveHotkeySettings HotkeysFrom(JsonElement o)
    {
        var defaults = ValneLio.Live.Session.LiveHotkeySettings.Defaults;
        if (!o.TryGetProperty("windowsHotkeys", out var h) || h.ValueKind != JsonValueKind.Object)
            return defaults;
        var result = defaults;
        foreach (var a in Enum.GetValues<ValneLio.Live.Session.LiveHotkeyAction>())
        {
            var raw = Text(h, ValneLio.Live.Session.LiveHotkeySettings.WireName(a));
            var combo = raw == null ? null : ValneLio.Live.Session.LiveKeyCombo.Parse(raw);
            // A null from Parse means the combo was not understood, so the default binding stays.
            if (combo is not null) result = result.With(a, combo);
        }
        return result.MigrateLineKeys();
    }

    public JsonObject ToJson()
    {
        // Enum properties are turned into names by array index, so a value outside its array's
        // range throws here.
        var json = new JsonObject
        {
            ["audioSource"] = AudioSources[(int)AudioSource],
            ["meetingApps"] = new JsonArray(MeetingApps.Select(a => (JsonNode?)JsonValue.Create(a)).ToArray()),
            ["echoMode"] = EchoModes[(int)EchoMode],
            ["answerStyle"] = AnswerStyles[(int)AnswerStyle],
            ["autoAnswer"] = AutoAnswer,
            ["holdHalfFinished"] = HoldHalfFinished,
            ["showTeleprompter"] = ShowTeleprompter,
            ["showAnswersPanel"] = ShowAnswersPanel,
            ["advance"] = Advances[(int)Advance],
            ["phraseSize"] = PhraseSizes[(int)PhraseSize],
            ["contextLines"] = ContextLines,
            ["clickThrough"] = ClickThrough,
            ["experienceNotes"] = ExperienceNotes,
            ["speechLanguage"] = SpeechLanguage,
            ["useAINotes"] = UseAINotes,
            ["onCallStart"] = OnCallStarts[(int)OnCallStart],
            ["showLiveTranscript"] = ShowLiveTranscript,
            // Every hotkey action is always present, keyed by its wire name.
            ["windowsHotkeys"] = new JsonObject(Enum.GetValues<ValneLio.Live.Session.LiveHotkeyAction>()
                .Select(a => KeyValuePair.Create<string, JsonNode?>(
                    ValneLio.Live.Session.LiveHotkeySettings.WireName(a), JsonValue.Create(Hotkeys[a].Wire)))),
            ["windowsUseGraphicsCard"] = UseGraphicsCard,
        };
        // The optional keys are omitted while their value is null.
        if (AnswerStyleChosenForResume is { } s) json["answerStyleChosenForResume"] = s;
        if (ResumePath is { } p) json["windowsResumePath"] = p;
        if (AINotesFilledForResume is { } af) json["windowsAINotesFilledForResume"] = af;
        if (TranslationLanguage is { } tl) json["translationLanguage"] = tl;
        if (SpeechEngine is { } engine) json["windowsSpeechEngine"] = engine.ToJson();
        return json;
    }

    /// <summary>Writes <see cref="ToJson"/> over the current stored object, removing the
    /// optional keys when their property is null rather than keeping stale values, so
    /// fields this type doesn't know survive the write.</summary>
    public JsonElement MergeInto(JsonElement? stored)
    {
        // The stored element is re-parsed into a mutable JsonObject so unknown keys come along. A
        // stored value that is not an object is discarded and replaced by a fresh object.
        var root = stored is { ValueKind: JsonValueKind.Object } o
            ? (JsonObject)JsonNode.Parse(o.GetRawText())!
            : new JsonObject();
        // DeepClone is required because every node from ToJson already has that object as its
        // parent, and System.Text.Json refuses to attach a parented node to a second parent.
        foreach (var (name, node) in ToJson())
            root[name] = node?.DeepClone();
        // The loop only overwrites keys that ToJson emits, and ToJson leaves out null optionals.
        // Without these removals, a cleared value would survive from the stored object.
        if (AnswerStyleChosenForResume is null) root.Remove("answerStyleChosenForResume");
        if (ResumePath is null) root.Remove("windowsResumePath");
        if (AINotesFilledForResume is null) root.Remove("windowsAINotesFilledForResume");
        if (TranslationLanguage is null) root.Remove("translationLanguage");
        if (SpeechEngine is null) root.Remove("windowsSpeechEngine");
        // The retired "windowsSpeechBackendProbe" key is swept on every save.
        root.Remove("windowsSpeechBackendProbe");
        // The merged tree is returned as a standalone JsonElement.
        return JsonSerializer.SerializeToElement(root);
    }

    /// <summary>
    /// Stored text must match a name exactly (ordinal, case-sensitive), and its position becomes
    /// the enum value. So "Practice" or a number falls back. Unboxing the int index as T relies on
    /// T's underlying type being int.
    /// </summary>
    static T Choice<T>(JsonElement o, string name, string[] names, T fallback) where T : struct, Enum =>
        o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String &&
        Array.IndexOf(names, p.GetString()) is >= 0 and var i ? (T)(object)i : fallback;

    /// <summary>
    /// Only JSON true/false count; the string "true" reads as absent.
    /// </summary>
    static bool? Bool(JsonElement o, string name) =>
        o.TryGetProperty(name, out var p) && p.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? p.GetBoolean() : null;

    static string? Text(JsonElement o, string name) =>
        o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    /// <summary>
    /// Non-string elements are skipped rather than failing the whole list. An empty array yields an
    /// empty list, not the default, and the MeetingApps init then trims and dedupes it.
    /// </summary>
    static IReadOnlyList<string>? Strings(JsonElement o, string name) =>
        o.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToArray() : null;
}
