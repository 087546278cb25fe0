namespace ValneLio.Core.CompanionService;

/// <summary>
/// Caps an unauthenticated connection flood: how many handshakes may run at once, how many a
/// single host may start per window, and how many the whole service accepts per window.
///
/// A connection is refused at the limit rather than queued behind it: a held, empty socket is
/// itself the thing an exhaustion attack spends. The ledger is pruned on every access, so it holds
/// only attempts still inside the window.
/// </summary>
public sealed class CompanionHandshakeLimiter
{
    private readonly TimeSpan _window;
    private readonly List<(string Host, DateTimeOffset At)> _recent = new();

    public CompanionHandshakeLimiter(int maxConcurrent = 2, int maxPerHost = 6,
        int maxGlobal = 30, TimeSpan? window = null)
    {
        _window = window ?? TimeSpan.FromSeconds(60);
        MaxConcurrent = maxConcurrent;
        MaxPerHost = maxPerHost;
        MaxGlobal = maxGlobal;
    }

    /// <summary>Handshakes allowed in flight at once.</summary>
    public int MaxConcurrent { get; }

    /// <summary>Attempts a single host may make per window, successful ones included.</summary>
    public int MaxPerHost { get; }

    /// <summary>Attempts accepted per window, whatever the host.</summary>
    public int MaxGlobal { get; }

    /// <summary>
    /// Whether one more handshake may start, recording it on success. A refused attempt is not
    /// counted, so one flooding host cannot push a caller that arrives later out of its own budget.
    /// </summary>
    /// <param name="host">The connecting host's IP.</param>
    /// <param name="now">When the attempt upgraded.</param>
    /// <param name="inFlight">Handshakes running right now, as counted by the caller.</param>
    public bool Admit(string host, DateTimeOffset now, int inFlight)
    {
        // Prune first so the ledger only holds attempts inside the window.
        _recent.RemoveAll(r => now - r.At >= _window);

        // Limits are checked before recording. With the defaults, the 31st attempt inside 60 s is
        // refused until the oldest one ages out, and an entry exactly one window old is already
        // pruned.
        if (inFlight >= MaxConcurrent || _recent.Count >= MaxGlobal) return false;

        var forHost = 0;
        foreach (var r in _recent)
            if (string.Equals(r.Host, host, StringComparison.Ordinal)) forHost++;
        if (forHost >= MaxPerHost) return false;

        // Only admitted attempts enter the ledger.
        _recent.Add((host, now));
        return true;
    }

    public override string ToString() => $"CompanionHandshakeLimiter {{ Recent = {_recent.Count} }}";
}
