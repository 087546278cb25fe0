namespace ValneLio.Live.Answer;

/// <summary>
/// One inflight provider call's observable state: usage and generated chars. Lock-guarded,
/// since it is written by the call and read from elsewhere.
/// </summary>
internal sealed class InflightCall
{
    private readonly object _gate = new();
    /// <summary>
    /// All four usage fields start null. Each Update merges into this value instead of replacing
    /// it.
    /// </summary>
    private TokenUsage _usage = new(null, null, null, null);
    /// <summary>
    /// Counts only generated output. The request size is kept apart in RequestChars.
    /// </summary>
    private int _chars;

    // Set when this call's card lost the race, so the call can be cancelled.
    private bool _lostRace;

    /// <summary>
    /// Phase, attempt and request size are fixed at construction. Only usage, chars and LostRace
    /// change afterwards, all under _gate.
    /// </summary>
    public InflightCall(string phase, int attempt, int requestChars) =>
        (Phase, Attempt, RequestChars) = (phase, attempt, requestChars);

    public string Phase { get; }
    public int Attempt { get; }
    public int RequestChars { get; }

    public bool LostRace
    {
        get { lock (_gate) return _lostRace; }
        set { lock (_gate) _lostRace = value; }
    }

    /// <summary>Adds generated chars.</summary>
    public void AddChars(int n) { lock (_gate) _chars += n; }

    /// <summary>Generated chars so far.</summary>
    public int DeltaChars
    {
        get
        {
            lock (_gate) return _chars;
        }
    }

    public void Update(TokenUsage u) { lock (_gate) _usage = _usage.Merge(u); }

    public TokenUsage Current { get { lock (_gate) return _usage; } }
}
