using System;
using System.Collections.Generic;
using System.Linq;

namespace ValneLio.Core.Auth;

/// <summary>Account/session metadata carried on the login response and from /me.</summary>
/// <param name="VerifiedEmail">The cloud-verified email address, set only once confirmed.</param>
/// <param name="Handle">The account's public @handle (without the leading @).</param>
/// <param name="CanChangeHandle">Whether the user may still change their @handle.</param>
/// <param name="CanChangeDisplayName">Whether the user may still change their display name.</param>
public sealed record UserSummary(
    string? DisplayName,
    string? VerifiedEmail,
    IReadOnlyList<AuthProvider> LinkedProviders,
    string Handle,
    bool CanChangeHandle = true,
    bool CanChangeDisplayName = true)
{
    /// <summary>
    /// Records compare list members by reference, so this compares providers by content instead.
    /// Order matters: [A,B] and [B,A] are not equal.
    /// </summary>
    public bool Equals(UserSummary? other) =>
        other is not null
        && DisplayName == other.DisplayName
        && VerifiedEmail == other.VerifiedEmail
        && Handle == other.Handle
        && CanChangeHandle == other.CanChangeHandle
        && CanChangeDisplayName == other.CanChangeDisplayName
        && LinkedProviders.SequenceEqual(other.LinkedProviders);

    /// <summary>
    /// Must agree with Equals. Providers are hashed one by one in list order, so lists with equal
    /// content give equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(DisplayName);
        hash.Add(VerifiedEmail);
        hash.Add(Handle);
        hash.Add(CanChangeHandle);
        hash.Add(CanChangeDisplayName);
        foreach (var provider in LinkedProviders)
        {
            hash.Add(provider);
        }
        return hash.ToHashCode();
    }

    /// <summary>
    /// Only the handle and provider names are printed. The display name and e-mail are left out of
    /// logs on purpose.
    /// </summary>
    public override string ToString() =>
        $"UserSummary {{ Handle = {Handle}, Providers = {string.Join(",", LinkedProviders)} }}";
}

/// <summary>The token payload returned by the bootstrap endpoints and POST /complete (§5.5/§7.1).</summary>
public sealed record TokenResponse(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessExpiresAt,
    DateTimeOffset RefreshExpiresAt,
    UserSummary User)
{
    /// <summary>
    /// Leaves out both tokens and the nested user, so logging a response never writes credentials.
    /// </summary>
    public override string ToString() =>
        $"TokenResponse {{ AccessExpiresAt = {AccessExpiresAt:O}, RefreshExpiresAt = {RefreshExpiresAt:O} }}";
}

/// <summary>The device being considered elsewhere — echoed on a §7.3 takeover prompt so the UI can name
/// what would be displaced; nothing secret (§12).</summary>
public sealed record CurrentDevice(string? Name, string Kind, string? OsVersion, DateTimeOffset? LastSeenAt)
{
    /// <summary>
    /// Name is left out, as the text output must not carry device names.
    /// </summary>
    public override string ToString() =>
        $"CurrentDevice {{ Kind = {Kind}, OsVersion = {OsVersion}, LastSeenAt = {LastSeenAt:O} }}";
}

/// <summary>The result of POST /complete on the one-active-device path (§7.3): no tokens are minted yet,
/// so the caller must confirm takeover or cancel.</summary>
public sealed record TakeoverPrompt(string Ticket, DateTimeOffset ExpiresAt, CurrentDevice Device)
{
    /// <summary>
    /// Ticket and device name stay out of the text; only the expiry and device kind are shown.
    /// </summary>
    public override string ToString() =>
        $"TakeoverPrompt {{ ExpiresAt = {ExpiresAt:O}, Kind = {Device.Kind} }}";
}

/// <summary>The outcome of POST /complete: either a verified session, or — under the one-active-device
/// enforcement (§7.3) — a takeover prompt carrying no tokens at all.</summary>
public sealed record CompleteOutcome
{
    /// <summary>
    /// Private, so only the two factories create instances. Each passes null for the other member,
    /// so at most one of Tokens or Takeover is set.
    /// </summary>
    private CompleteOutcome(TokenResponse? tokens, TakeoverPrompt? takeover)
    {
        Tokens = tokens;
        Takeover = takeover;
    }

    /// <summary>The verified session; <c>null</c> when a takeover prompt was returned instead.</summary>
    public TokenResponse? Tokens { get; }

    /// <summary>The takeover prompt; <c>null</c> when a session was established.</summary>
    public TakeoverPrompt? Takeover { get; }

    /// <summary>Creates an outcome for a sign-in that established a verified session.</summary>
    public static CompleteOutcome Session(TokenResponse tokens) => new(tokens, null);

    /// <summary>Creates an outcome for a server request to confirm takeover of another active device first (§7.3).</summary>
    public static CompleteOutcome TakeoverRequired(TakeoverPrompt prompt) => new(null, prompt);
}

/// <summary>GET providers?flow=signin: the available providers plus the signup mode (§7.2).</summary>
public sealed record ProvidersResponse(IReadOnlyList<AuthProvider> Providers, SignupMode SignupMode)
{
    public bool Equals(ProvidersResponse? other) =>
        other is not null
        && SignupMode == other.SignupMode
        && Providers.SequenceEqual(other.Providers);

    /// <summary>
    /// Uses only the count, which equal provider sequences always share. This keeps it consistent
    /// with Equals at the cost of collisions between same-length lists.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(SignupMode, Providers.Count);
}

/// <summary>POST oauth/start: the transaction id plus the URL to open the system browser at (§7.1).</summary>
public sealed record TransactionResponse(string TransactionId, Uri AuthorizationUrl, DateTimeOffset ExpiresAt)
{
    /// <summary>
    /// The transaction id and authorization URL are left out of the text.
    /// </summary>
    public override string ToString() => $"TransactionResponse {{ ExpiresAt = {ExpiresAt:O} }}";
}
