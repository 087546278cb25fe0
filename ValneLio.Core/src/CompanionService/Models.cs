using System.Text.Json.Serialization;

namespace ValneLio.Core.CompanionService;

/// <summary>One enrolled phone.</summary>
public sealed record CompanionPhone(string Id, string Name, DateTimeOffset? LastSeenAt)
{
    /// <summary>
    /// The generated record ToString would print Id, Name and LastSeenAt; this keeps them out of
    /// logs, including when a Connected state is printed.
    /// </summary>
    public override string ToString() => "CompanionPhone { <redacted> }";
}

/// <summary>Why entering a pairing code failed.</summary>
public abstract record CompanionCodeEntryError
{
    /// <summary>
    /// Only WrongCode and RateLimited can derive, so the set of errors is closed.
    /// </summary>
    private CompanionCodeEntryError() { }

    public sealed record WrongCode : CompanionCodeEntryError;
    public sealed record RateLimited(DateTimeOffset Until) : CompanionCodeEntryError;
}
public enum CompanionPairingIssue
{
    /// <summary>The user has to sign in again.</summary>
    SignedOut,

    /// <summary>We couldn't reach the service at all.</summary>
    Unreachable,

    /// <summary>Windows Credential Manager couldn't be used to set up pairing.</summary>
    KeyStore,
}

public static class CompanionPairingIssueExtensions
{
    /// <summary>
    /// Unreachable and any value outside the enum both fall to the default message.
    /// </summary>
    public static string Message(this CompanionPairingIssue issue) => issue switch
    {
        CompanionPairingIssue.SignedOut => "Sign in again to pair a phone.",
        CompanionPairingIssue.KeyStore => "ValneLio couldn't use Windows Credential Manager to set up pairing. Try again.",
        _ => "ValneLio couldn't reach the service. Check your connection and try again.",
    };
}

/// <summary>
/// What the Settings panel renders. One value, not a handful of booleans and strings that could
/// contradict each other.
/// </summary>
public abstract record CompanionPairingState
{
    /// <summary>
    /// The private constructor lets only the nested records derive, so the set of states is closed.
    /// </summary>
    private CompanionPairingState() { }

    public bool IsConnected => this is Connected;

    public sealed record Restoring : CompanionPairingState;

    public sealed record Idle : CompanionPairingState;

    /// <summary>A code is being sent to the service.</summary>
    public sealed record Submitting : CompanionPairingState;

    public sealed record Connected(CompanionPhone Phone) : CompanionPairingState;

    public sealed record Error(CompanionPairingIssue Issue) : CompanionPairingState;

    /// <summary>Pairing isn't offered.</summary>
    public sealed record NotOffered : CompanionPairingState;
}

/// <summary>Why a pairing ended.</summary>
public enum CompanionPairingEndReason
{
    MacDisconnected,
    PhoneDisconnected,
    SignedOut,
}

public static class CompanionPairingEndReasonExtensions
{
    /// <summary>
    /// SignedOut and any undefined value both map to "signed_out" through the default arm.
    /// </summary>
    public static string WireValue(this CompanionPairingEndReason reason) => reason switch
    {
        CompanionPairingEndReason.MacDisconnected => "mac_disconnected",
        CompanionPairingEndReason.PhoneDisconnected => "phone_disconnected",
        _ => "signed_out",
    };
}
