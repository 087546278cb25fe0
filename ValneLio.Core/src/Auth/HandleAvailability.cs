namespace ValneLio.Core.Auth;

using ValneLio.Core.Platform;

/// <summary>
/// The whole availability contract in one verb: a locally impossible handle never leaves this machine, a
/// handle the downloaded filter does not contain is free without a request, and only a handle the filter
/// might contain reaches the server's exact check.
/// </summary>
public sealed class HandleAvailability
{
    /// <summary>How long a downloaded filter is trusted before the next check asks for its version again.</summary>
    public static readonly TimeSpan FilterRefreshInterval = TimeSpan.FromMinutes(10);

    private readonly IAuthApi _api;
    private readonly IClock _clock;
    private readonly AuthenticationService _auth;
    private readonly SemaphoreSlim _refreshGate = new(1, 1);

    private BloomFilter? _filter;
    /// <summary>
    /// Stays null until the first fetch attempt, so the first check always fetches.
    /// </summary>
    private DateTimeOffset? _lastAttempt;

    public HandleAvailability(IAuthApi api, IClock clock, AuthenticationService auth)
    {
        _api = api;
        _clock = clock;
        _auth = auth;
    }

    /// <summary>
    /// The composition, whose precedence is the contract: NEVER offer a handle that is reserved, even one the
    /// filter thinks is free; and NEVER resolve as Unknown what the filter already answered.
    /// </summary>
    public async Task<HandleCheck> CheckAsync(string handle, CancellationToken ct, string? currentHandle = null)
    {
        // Normalising first lets "@chris" pass the format check.
        var candidate = HandleRules.Normalise(handle);
        if (!HandleRules.IsValidFormat(candidate))
        {
            return HandleCheck.Invalid;
        }

        // the user's own current handle resolves locally as available to them
        if (currentHandle is not null && string.Equals(candidate, currentHandle, StringComparison.OrdinalIgnoreCase))
        {
            return HandleCheck.Available;
        }

        // Runs before the filter, so a reserved handle is never reported Available even when the
        // filter says no.
        if (HandleRules.IsReserved(candidate))
        {
            return HandleCheck.Reserved;
        }

        string bearer;
        try
        {
            // Without a token, no request is made and the answer is Unknown.
            bearer = await _auth.ValidAccessTokenAsync(AuthenticationService.DefaultMinimumValidity, ct)
                .ConfigureAwait(false);
        }
        catch (AuthenticationException)
        {
            return HandleCheck.Unknown;
        }

        var filter = await CurrentFilterAsync(bearer, ct).ConfigureAwait(false);
        // With no usable filter, every well-formed handle goes to the server.
        if (filter is not null && !filter.MightContain(candidate))
        {
            return HandleCheck.Available; // definitive: a bloom filter's "no" is certain
        }

        try
        {
            var result = await _api.HandleAvailabilityAsync(candidate, bearer, ct).ConfigureAwait(false);
            // Available wins over IsReserved when the server sets both.
            return result.Available ? HandleCheck.Available : result.IsReserved ? HandleCheck.Reserved : HandleCheck.Taken;
        }
        catch (Exception e) when (e is AuthApiException or AuthUnavailableException or AuthInvalidResponseException)
        {
            // the server could not answer
            return HandleCheck.Unknown;
        }
    }

    /// <summary>One refresh in flight at a time; a gated caller rechecks the interval rather than piling requests on.</summary>
    private async Task<BloomFilter?> CurrentFilterAsync(string bearer, CancellationToken ct)
    {
        // The wait sits outside the try, so a cancelled wait never releases a gate it did not
        // take.
        await _refreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var now = _clock.UtcNow;
            // The interval counts from the last attempt, not the last success. A failed fetch at
            // time t holds off the next one until t + 10 minutes.
            if (_lastAttempt is { } last && now - last < FilterRefreshInterval)
            {
                return _filter;
            }

            var previousAttempt = _lastAttempt;
            // The stamp is set before the await so that a failing fetch is also rate-limited.
            _lastAttempt = now;
            try
            {
                // Sends the version it already has. Any outcome other than these two cases leaves
                // the current filter in place.
                var outcome = await _api.HandleFilterAsync(_filter?.Version, bearer, ct).ConfigureAwait(false);
                switch (outcome)
                {
                    case HandleFilterOutcome.Payload payload:
                        // A payload that does not parse drops the old filter, so checks fall back
                        // to the server.
                        _filter = BloomFilter.Parse(payload.Filter);
                        break;
                    case HandleFilterOutcome.Unavailable:
                        _filter = null;
                        break;
                }
            }
            catch (OperationCanceledException)
            {
                // a caller bailing out is not evidence the server is down: don't hold back the next check's probe
                _lastAttempt = previousAttempt;
                throw;
            }
            catch (Exception e) when (e is AuthApiException or AuthUnavailableException or AuthInvalidResponseException)
            {
                // keep the filter we already have, if any; the interval gate keeps this from hammering
            }

            return _filter;
        }
        finally
        {
            _refreshGate.Release();
        }
    }
}
