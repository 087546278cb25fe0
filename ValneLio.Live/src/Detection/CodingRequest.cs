using ValneLio.Live.Audio;

namespace ValneLio.Live.Detection;

/// <summary>The wire names of a request's intent and origin. Every emitter and parser spells a name through these
/// and only these.</summary>
public static class CodingWireNames
{
    /// <summary>"request" or "follow_up".</summary>
    public static string WireName(this CodingIntent intent) => intent switch
    {
        CodingIntent.Request => "request",
        CodingIntent.FollowUp => "follow_up",
        _ => throw new ArgumentOutOfRangeException(nameof(intent))
    };

    /// <summary>The request's origin, one level finer than its intent: a model's tentative call is a request whose origin
    /// is the model. The names are "rule", "offer" and "model".</summary>
    public static string WireName(this CodingRequestOrigin origin) => origin switch
    {
        CodingRequestOrigin.Rule => "rule",
        CodingRequestOrigin.Offer => "offer",
        CodingRequestOrigin.Model => "model",
        _ => throw new ArgumentOutOfRangeException(nameof(origin))
    };
}

/// <summary>One spoken turn the detector judged a coding request.</summary>
/// <param name="CardId">The current card's id; -1 when no card is up.</param>
public sealed record CodingRequest(
    int CardId,
    string Text,
    string Language,
    SourceId Speaker,
    bool IsFollowUp,
    bool Speculative,
    CodingRequestOrigin Origin = CodingRequestOrigin.Rule,
    bool AsksApproach = false)
{
    /// <summary>Whether a detector, not a model, made this call. A model's tentative "an interviewer is asking for code"
    /// is the one value false; every named intent the rules found, and every cue an operator sets, is true.</summary>
    public bool IsCertain => Origin is not CodingRequestOrigin.Model;

    /// <summary>Leaves the spoken text and its language out.</summary>
    public override string ToString() =>
        $"CodingRequest {{ CardId = {CardId}, Speaker = {Speaker}, IsFollowUp = {IsFollowUp}, Speculative = {Speculative}, Origin = {Origin}, AsksApproach = {AsksApproach} }}";
}
