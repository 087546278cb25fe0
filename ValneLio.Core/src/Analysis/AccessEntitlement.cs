using System.Text.Json;

namespace ValneLio.Core.Analysis;

/// <summary>
/// What Mosaic is permitted to do for this person, as the service stated it. A
/// record rather than a fact: it depends on when the service was asked.
///
/// <see cref="CanAnalyze"/> alone is not the whole answer; <see cref="Enforced"/>
/// says whether the service is applying the check at all.
///
/// <see cref="LacksSubscription"/> names the case where being turned down
/// reflects the account: the service is enforcing and answered no.
/// </summary>
public sealed record AccessEntitlement(bool CanAnalyze, bool Enforced)
{
    /// <summary>
    /// When not enforced this is false even if CanAnalyze is false.
    /// </summary>
    public bool LacksSubscription => Enforced && !CanAnalyze;

    /// <summary>
    /// Throws if the JSON is malformed, a key is missing, or a value is not a boolean.
    /// </summary>
    public static AccessEntitlement Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        return new AccessEntitlement(
            root.GetProperty("can_analyze").GetBoolean(),
            root.GetProperty("enforced").GetBoolean());
    }
}
