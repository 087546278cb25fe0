using ValneLio.Core.CompanionService;

namespace ValneLio.Windows.Startup;

/// <summary>
/// The phone's side of the companion channel under UI testing — the test-harness
/// counterpart to <c>UiTestingAnalysisService</c>. This backend drives the phone-side
/// front door, card, reveal and arm-guard for the instruments: a claim of
/// <see cref="GoodCode"/> hands back a fixed phone, and the device list then shows it
/// as paired.
/// </summary>
public sealed class UiTestingCompanionApi : ICompanionApi
{
    /// <summary>The code a test's claim-page fill works with — every four-character
    /// group valid.</summary>
    public const string GoodCode = "K7M2-Q9XD";

    /// <summary>The device a good claim hands back.</summary>
    public const string PhoneName = "Test iPhone";

    private const string PhoneId = "ui-testing-phone";

    private readonly object _gate = new();
    private readonly bool _offered;
    private CompanionDeviceSummary? _paired;

    public UiTestingCompanionApi(bool offered)
    {
        _offered = offered;
    }

    public Task<CompanionClaimedPhone> ClaimAsync(
        string code, string macIdentityPubkey, CancellationToken ct)
    {
        if (!_offered)
        {
            return Task.FromException<CompanionClaimedPhone>(new CompanionApiException(
                CompanionApiFailureKind.Unavailable));
        }

        if (!string.Equals(
                CompanionCodeFormat.FullCode(code) ?? code,
                GoodCode,
                StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromException<CompanionClaimedPhone>(new CompanionApiException(
                CompanionApiFailureKind.InvalidCode));
        }

        lock (_gate)
        {
            _paired = new CompanionDeviceSummary(PhoneId, PhoneName, PhoneIdentityPubkey: macIdentityPubkey);
        }

        return Task.FromResult(
            new CompanionClaimedPhone(PhoneId, PhoneName, macIdentityPubkey));
    }

    public Task<CompanionPairingStatus> PairingStatusAsync(CancellationToken ct)
    {
        if (!_offered)
        {
            return Task.FromException<CompanionPairingStatus>(new CompanionApiException(
                CompanionApiFailureKind.Unavailable));
        }

        return Task.FromResult(new CompanionPairingStatus("ui-testing-computer"));
    }

    public Task<IReadOnlyList<CompanionDeviceSummary>> DevicesAsync(CancellationToken ct)
    {
        if (!_offered)
        {
            return Task.FromException<IReadOnlyList<CompanionDeviceSummary>>(
                new CompanionApiException(CompanionApiFailureKind.Unavailable));
        }

        lock (_gate)
        {
            IReadOnlyList<CompanionDeviceSummary> list = _paired is null
                ? []
                : [_paired];
            return Task.FromResult(list);
        }
    }

    public Task DisconnectDeviceAsync(string id, CancellationToken ct)
    {
        lock (_gate)
        {
            if (_paired?.Id == id)
            {
                _paired = null;
            }
        }

        return Task.CompletedTask;
    }
}
