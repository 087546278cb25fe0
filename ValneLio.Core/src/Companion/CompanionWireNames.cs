/*
 * Converts several protocol enums to their wire strings and back through switch expressions.
 * Unknown input is handled differently per enum: the result kind, speaker, pairing state and
 * unpair reason parsers fall back to a default value, while the live state and APNs environment
 * parsers throw CompanionJsonException. Each ToWire maps any unlisted enum value to a fixed
 * string, so a change to the strings on one side needs the matching change in its parser or
 * writer.
 */
namespace ValneLio.Core.Companion;

public static class CompanionWireNames
{
    /// <summary>
    /// Any value other than the four listed, Live included, is written as "live".
    /// </summary>
    public static string ToWire(this CompanionResultKind kind)
        => kind switch
        {
            CompanionResultKind.Choice => "choice",
            CompanionResultKind.Answers => "answers",
            CompanionResultKind.Text => "text",
            CompanionResultKind.Leetcode => "leetcode",
            _ => "live",
        };

    /// <summary>
    /// An unknown string becomes Text rather than failing, so "live" reads back as Live but an
    /// unrecognised string such as "poll" reads back as Text.
    /// </summary>
    public static CompanionResultKind ParseResultKind(string wire)
        => wire switch
        {
            "choice" => CompanionResultKind.Choice,
            "answers" => CompanionResultKind.Answers,
            "text" => CompanionResultKind.Text,
            "leetcode" => CompanionResultKind.Leetcode,
            "live" => CompanionResultKind.Live,
            _ => CompanionResultKind.Text,
        };

    /// <summary>
    /// Unlisted speakers are written as "you", and ParseLiveSpeaker likewise turns unknown strings
    /// into You.
    /// </summary>
    public static string ToWire(this CompanionLiveSpeaker speaker)
        => speaker switch
        {
            CompanionLiveSpeaker.You => "you",
            CompanionLiveSpeaker.Interviewer => "interviewer",
            CompanionLiveSpeaker.Suggestion => "suggestion",
            _ => "you",
        };

    public static CompanionLiveSpeaker ParseLiveSpeaker(string wire)
        => wire switch
        {
            "you" => CompanionLiveSpeaker.You,
            "interviewer" => CompanionLiveSpeaker.Interviewer,
            "suggestion" => CompanionLiveSpeaker.Suggestion,
            _ => CompanionLiveSpeaker.You,
        };

    /// <summary>
    /// Unlisted states are written as "ended", but ParseLiveState throws on unknown strings instead
    /// of defaulting.
    /// </summary>
    public static string ToWire(this CompanionLiveState state)
        => state switch
        {
            CompanionLiveState.Transcribing => "transcribing",
            CompanionLiveState.Listening => "listening",
            CompanionLiveState.Ended => "ended",
            _ => "ended",
        };

    public static CompanionLiveState ParseLiveState(string wire)
        => wire switch
        {
            "transcribing" => CompanionLiveState.Transcribing,
            "listening" => CompanionLiveState.Listening,
            "ended" => CompanionLiveState.Ended,
            _ => throw new CompanionJsonException("Unknown live state."),
        };

    public static string ToWire(this CompanionApnsEnvironment environment)
        => environment switch
        {
            CompanionApnsEnvironment.Sandbox => "sandbox",
            CompanionApnsEnvironment.Production => "production",
            _ => "production",
        };

    /// <summary>
    /// Unknown strings throw here, while ToWire writes unlisted values as "production".
    /// </summary>
    public static CompanionApnsEnvironment ParseApnsEnvironment(string wire)
        => wire switch
        {
            "sandbox" => CompanionApnsEnvironment.Sandbox,
            "production" => CompanionApnsEnvironment.Production,
            _ => throw new CompanionJsonException("Unknown APNs environment."),
        };

    public static string ToWire(this CompanionPairingRequestState state)
        => state switch
        {
            CompanionPairingRequestState.Pending => "pending",
            CompanionPairingRequestState.Paired => "paired",
            CompanionPairingRequestState.Expired => "expired",
            _ => "expired",
        };

    /// <summary>
    /// Anything other than "pending" or "paired" parses as Expired, which matches ToWire's
    /// "expired" fallback.
    /// </summary>
    public static CompanionPairingRequestState ParsePairingRequestState(string wire)
        => wire switch
        {
            "pending" => CompanionPairingRequestState.Pending,
            "paired" => CompanionPairingRequestState.Paired,
            _ => CompanionPairingRequestState.Expired,
        };

    /// <summary>
    /// Other is not listed, so it is written as "other" through the default arm. ParseUnpairReason
    /// maps "other" and any other unknown string back to Other.
    /// </summary>
    public static string ToWire(this CompanionUnpairReason reason)
        => reason switch
        {
            CompanionUnpairReason.MacDisconnected => "mac_disconnected",
            CompanionUnpairReason.PhoneDisconnected => "phone_disconnected",
            CompanionUnpairReason.SignedOut => "signed_out",
            CompanionUnpairReason.MacReplaced => "mac_replaced",
            CompanionUnpairReason.AccountDeleted => "account_deleted",
            CompanionUnpairReason.RemovedBySupport => "removed_by_support",
            _ => "other",
        };

    public static CompanionUnpairReason ParseUnpairReason(string wire)
        => wire switch
        {
            "mac_disconnected" => CompanionUnpairReason.MacDisconnected,
            "phone_disconnected" => CompanionUnpairReason.PhoneDisconnected,
            "signed_out" => CompanionUnpairReason.SignedOut,
            "mac_replaced" => CompanionUnpairReason.MacReplaced,
            "account_deleted" => CompanionUnpairReason.AccountDeleted,
            "removed_by_support" => CompanionUnpairReason.RemovedBySupport,
            _ => CompanionUnpairReason.Other,
        };
}
