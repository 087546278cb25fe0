using ValneLio.Live.Answer;

namespace ValneLio.Live.Relay;

/// <summary>The relay outcomes the product names.</summary>
public enum LiveRelayFailure { AuthenticationRequired, DailyLimitReached, LiveUnavailable, SignedOut, UnderMaintenance }

public static class LiveRelayFailures
{
    /// <summary>
    /// Codes must stay distinct, or From cannot tell failures apart.
    /// </summary>
    public static string Code(this LiveRelayFailure f) => f switch
    {
        LiveRelayFailure.DailyLimitReached => "daily_limit_reached",
        LiveRelayFailure.LiveUnavailable => "live_unavailable",
        LiveRelayFailure.SignedOut => "signed_out",
        LiveRelayFailure.UnderMaintenance => "analysis_paused",
        _ => "authentication_required",
    };

    /// <summary>The analyzing exception the surface and its error language already speak, carrying
    /// the matching code so the failure survives the UI seam unrenamed.</summary>
    public static AnswerStreamException Exception(this LiveRelayFailure f)
    {
        var failure = f switch
        {
            LiveRelayFailure.DailyLimitReached => AnswerFailure.LimitReached,
            LiveRelayFailure.LiveUnavailable or LiveRelayFailure.UnderMaintenance => AnswerFailure.Unavailable,
            _ => AnswerFailure.AuthenticationRequired,
        };
        // Kind is always Unavailable because From only reads codes off that kind. The code, not
        // the AnswerFailure, is what tells LiveUnavailable from UnderMaintenance.
        return new AnswerStreamException(StreamErrorKind.Unavailable, null, null, failure, f.Code());
    }

    /// <summary>The relay failure an analyzing exception carries, if it carries one.</summary>
    public static LiveRelayFailure? From(Exception e)
    {
        if (e is not AnswerStreamException stream
            || stream.Kind != StreamErrorKind.Unavailable
            || stream.ServiceCode is not { } code) return null;
        // The cast to nullable makes an unmatched code yield null instead of
        // default(LiveRelayFailure), which is AuthenticationRequired.
        return Enum.GetValues<LiveRelayFailure>().Cast<LiveRelayFailure?>().FirstOrDefault(f => f!.Value.Code() == code);
    }
}
