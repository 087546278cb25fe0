using System.Threading.Tasks;
using ValneLio.Core.Analysis;

namespace ValneLio.Core.Orchestration;

/// <summary>
/// WHO asked for a code span's screen: a push-to-talk hotkey, or a live moment tied to the card that
/// requested it. Carried PER TURN so the answer, which reports back asynchronously, reads THIS turn's
/// origin.
/// </summary>
public readonly partial record struct LiveCaptureOrigin(int? LiveRequestCardId)
{
    /// <summary>
    /// Hotkey is the default value, with a null card id. Live always carries one.
    /// </summary>
    public static LiveCaptureOrigin Hotkey => default;

    public static LiveCaptureOrigin Live(int cardId) => new(cardId);
}

/// <summary>
/// The SPOKEN words behind a live request, kept separate from whatever the same request is anchored ON.
/// The words are what the model is asked about; the anchor rides beside them as evidence.
/// </summary>
public sealed record LiveSpokenContext
{
    /// <summary>The speaker's words, or the provider's clipped summary. Null adds nothing.</summary>
    public string Request { get; init; }

    /// <summary>The anchor, found as evidence rather than recited.</summary>
    public string Context { get; init; }

    /// <summary>
    /// Language alone makes AddsToRequest true but not CarriesSpokenWords.
    /// </summary>
    public string Language { get; init; }

    public LiveCaptureOrigin Origin { get; init; }

    public int? LiveCardId { get; init; }

    public int? LiveSession { get; init; }

    /// <summary>
    /// The answer the developer had already heard when they said this.
    /// </summary>
    public string PreviousAnswer { get; init; }

    /// <summary>
    /// Where the words came from; absent means they are taken as heard.
    /// </summary>
    public SpokenRequestOrigin? RequestOrigin { get; init; }

    public bool ConfirmFirst { get; init; }

    /// <summary>Whether any words ride this request.</summary>
    public bool AddsToRequest => Request != null || Context != null || Language != null;

    /// <summary>
    /// Whether there are the speaker's words or an anchor.
    /// </summary>
    public bool CarriesSpokenWords => Request != null || Context != null;

    /// <summary>
    /// Whether the words are certain raw text: present and not supplied by the model.
    /// </summary>
    public bool SpokenCertain => Request != null &&
                                 RequestOrigin != SpokenRequestOrigin.Model;

    public bool IsLiveOrigin => Origin.IsLive;

    /// <summary>
    /// Words with no RequestOrigin pass as certain, and Model-supplied words never do.
    /// </summary>
    public SpokenInput ToSpokenInput()
        => new(Request, Context, Language, PreviousAnswer, SpokenCertain);

    /// <summary>
    /// Shows only presence flags and ids, so the spoken words and the previous answer stay out of
    /// logs.
    /// </summary>
    public override string ToString()
        => $"LiveSpokenContext {{ HasRequest = {Request != null}, HasContext = {Context != null}, HasLanguage = {Language != null}, "
           + $"LiveOrigin = {IsLiveOrigin}, LiveCardId = {LiveCardId}, LiveSession = {LiveSession}, HasPreviousAnswer = {PreviousAnswer != null}, "
           + $"RequestOrigin = {RequestOrigin}, ConfirmFirst = {ConfirmFirst} }}";
}

/// <summary>
/// What fills one code span's SCREEN payload: a capture taken now, no screen at all, or a capture
/// prepared earlier at the moment of the request.
/// </summary>
public abstract record AnalysisScreenSource
{
    /// <summary>
    /// The private constructor limits subclasses to the nested records, so CaptureNow, None and
    /// Prepared are the only screen sources.
    /// </summary>
    private AnalysisScreenSource()
    {
    }

    /// <summary>Capture the screen now.</summary>
    public static AnalysisScreenSource Now { get; } = new CaptureNow();

    /// <summary>No screen.</summary>
    public static AnalysisScreenSource NoScreen { get; } = new None();

    /// <summary>
    /// Records compare by value, so a new CaptureNow equals the shared Now instance.
    /// </summary>
    public sealed record CaptureNow : AnalysisScreenSource;

    public sealed record None : AnalysisScreenSource;

    /// <summary>Resolve <paramref name="Frame"/> (an instant's prepared capture) instead of capturing now.</summary>
    public sealed record Prepared(Task<PreparedCapture> Frame) : AnalysisScreenSource
    {
        /// <summary>
        /// Shows only the case name, leaving the task out of the text.
        /// </summary>
        public override string ToString() => "Prepared";
    }
}

/// <param name="Text">The request — what the model sees.</param>
/// <param name="IsFollowUp">The speaker referred back to the previous code, so the card keeps its session.</param>
/// <param name="Speculative">Unconfirmed words behind one screen attempt.</param>
/// <param name="Origin">Where these particular words came from, recorded with those words.</param>
/// <param name="AsksApproach">The speaker is asking for an approach rather than an explanation.</param>
public sealed record LiveCodingRequest(
    int CardId,
    string Text,
    string Language,
    bool IsFollowUp,
    bool Speculative,
    SpokenRequestOrigin Origin = SpokenRequestOrigin.Rule,
    bool AsksApproach = false)
{
    /// <summary>
    /// Text and Language are left out so the request's words stay out of logs.
    /// </summary>
    public override string ToString()
        => $"LiveCodingRequest {{ CardId = {CardId}, IsFollowUp = {IsFollowUp}, Speculative = {Speculative}, Origin = {Origin}, AsksApproach = {AsksApproach} }}";
}
