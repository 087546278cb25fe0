namespace ValneLio.Live.Relay;

/// <summary>The bearer token the relay calls carry.</summary>
public interface ILiveRelayTokenProvider
{
    Task<string> BearerTokenAsync(CancellationToken cancellationToken);

    /// <summary>A fresh token after the relay refused <paramref name="rejected"/>.</summary>
    Task<string> RefreshedBearerTokenAsync(string rejected, CancellationToken cancellationToken);

    /// <summary>Fetches a token ahead of the first call.</summary>
    Task PrefetchAsync();

    /// <summary>Forgets the cached token.</summary>
    void Invalidate();
}
