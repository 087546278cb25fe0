/*
 * Profile changes share one path: RunAsync fetches a bearer token, runs the API call with it and
 * turns the three API failure types into AuthenticationException. Each public method then passes
 * the returned user to AuthenticationService.UpdateUser before returning it, so the signed-in user
 * changes only after the server accepts the change.
 */
namespace ValneLio.Core.Auth;

/// <summary>
/// Account profile changes: the handle, the display name, and unlinking a sign-in identity. Every successful
/// change updates the signed-in user.
/// </summary>
public sealed class ProfileService
{
    private readonly IAuthApi _api;
    private readonly AuthenticationService _auth;

    public ProfileService(IAuthApi api, AuthenticationService auth)
    {
        _api = api;
        _auth = auth;
    }

    /// <summary>Saves a new handle and returns the resulting user.</summary>
    public async Task<UserSummary> UpdateHandleAsync(string handle, CancellationToken ct)
    {
        // The handle goes through HandleRules.Normalise, so "  @Chris " is sent as "Chris"; the
        // display-name argument is null.
        var updated = await RunAsync(token => _api.UpdateProfileAsync(HandleRules.Normalise(handle), null, token, ct), ct)
            .ConfigureAwait(false);
        // Skipped when RunAsync throws, so a failed save leaves the signed-in user unchanged.
        _auth.UpdateUser(updated);
        return updated;
    }

    public async Task<UserSummary> UpdateDisplayNameAsync(string displayName, CancellationToken ct)
    {
        // Only surrounding whitespace is trimmed here; the handle argument is null.
        var updated = await RunAsync(token => _api.UpdateProfileAsync(null, displayName.Trim(), token, ct), ct)
            .ConfigureAwait(false);
        _auth.UpdateUser(updated);
        return updated;
    }

    public async Task<UserSummary> UnlinkAsync(AuthProvider provider, CancellationToken ct)
    {
        var updated = await RunAsync(token => _api.UnlinkIdentityAsync(provider, token, ct), ct)
            .ConfigureAwait(false);
        _auth.UpdateUser(updated);
        return updated;
    }

    private async Task<UserSummary> RunAsync(Func<string, Task<UserSummary>> call, CancellationToken ct)
    {
        // This token fetch sits outside the try, so its failures propagate as thrown rather than
        // being wrapped below.
        var bearer = await _auth.ValidAccessTokenAsync(AuthenticationService.DefaultMinimumValidity, ct)
            .ConfigureAwait(false);

        try
        {
            return await call(bearer).ConfigureAwait(false);
        }
        catch (AuthApiException e)
        {
            throw new AuthenticationException(FailureFor(e), e.Code, e);
        }
        catch (AuthUnavailableException e)
        {
            throw new AuthenticationException(AuthFailure.Unavailable, null, e);
        }
        catch (AuthInvalidResponseException e)
        {
            throw new AuthenticationException(AuthFailure.InvalidResponse, null, e);
        }
    }

    /// <summary>
    /// Any code not listed, including null, maps to Unavailable; for example "handle_taken" gives
    /// HandleTaken and "abc" gives Unavailable.
    /// </summary>
    private static AuthFailure FailureFor(AuthApiException e) => e.Code switch
    {
        "handle_change_used" => AuthFailure.HandleChangeUsed,
        "name_change_used" => AuthFailure.NameChangeUsed,
        "handle_reserved" => AuthFailure.HandleReserved,
        "handle_taken" => AuthFailure.HandleTaken,
        "last_identity" => AuthFailure.LastIdentity,
        _ => AuthFailure.Unavailable,
    };
}
