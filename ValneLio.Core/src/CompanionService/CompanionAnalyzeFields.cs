namespace ValneLio.Core.CompanionService;

/// <summary>
/// One trigger's analyze request fields, kept together in one record so the two booleans
/// cannot be swapped at a call site. <see cref="ToString"/> leaves the trigger id out.
/// </summary>
public sealed record CompanionAnalyzeFields(string TriggerId, bool Relay, bool LocalLink)
{
    /// <summary>
    /// Adding TriggerId here would print it wherever this record is formatted or logged.
    /// </summary>
    public override string ToString() => $"CompanionAnalyzeFields {{ Relay = {Relay}, LocalLink = {LocalLink} }}";
}
