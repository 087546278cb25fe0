// Test helper: the app model and the companion parts joined as CompositionRoot.BuildReal joins
// them, pointed at the stand-in, with the ValneLio.Core.Testing fakes where the Windows hosts stand (screen, OCR,
// overlay, triggers, clipboard...), a BouncyCastle X25519 in place of the Windows CNG one, and
// an advertiser that only records the port the local link listens on.
using Org.BouncyCastle.Security;
using ValneLio.Core.Analysis;
using ValneLio.Core.Companion;
using ValneLio.Core.CompanionService;
using ValneLio.Core.Models;
using ValneLio.Core.Orchestration;
using ValneLio.Core.Platform;
using ValneLio.Core.Settings;
using ValneLio.Core.Testing;
using ValneLio.Core.Testing.Fakes;
using ValneLio.Windows.ViewModels;
using Rfc7748 = Org.BouncyCastle.Math.EC.Rfc7748.X25519;

namespace ValneLio.Tests.Service;

public sealed class Desk
{
    public Desk(StandIn service, AppSettings? settings = null, ITextRecognizer? ocr = null, IClipboard? clipboard = null)
    {
        Computer = new Computer(service);
        var clock = Computer.Clock;
        var log = Computer.Log;
        var legal = new LegalAcceptance(Path.Combine(Directory.CreateTempSubdirectory("valnelio-").FullName, "legal-acceptance.v1.json"));
        legal.Accept(clock);
        var tokens = CompanionApiClient.TokenSource(Computer.Auth);
        CompanionApi = new CompanionApiClient(service.BaseUrl, tokens, log: log);
        Keys = new CompanionKeyStore(Computer.Secrets);
        var link = new CompanionTcpLocalLink(new BouncyX25519(), Advertiser, log);
        Companion = new CompanionDeviceService(Keys, CompanionApi, link, clock, new ImmediateMainThread(), () => "TEST-PC", log: log);
        Pairing = new CompanionPairingManager(CompanionApi, Keys, clock, log: log);
        var dependencies = new AppModelDependencies(
            new InMemorySettingsStore(settings ?? AppSettings.Defaults with { Configured = true }), legal, Computer.Auth,
            new AnalysisClient(service.BaseUrl, clock: clock), new FakeScreenCapturer(), new FakeImageEncoder(),
            ocr ?? Ocr, new FakeMonitorLocator(), Overlays, new FakeTriggerSource(), clipboard ?? new FakeClipboard(),
            new FakeLaunchAtLogin(), new FakeNotifier(), new FakeSoundPlayer(), new FakeAppRelauncher(), new FakeUpdateService(),
            new FakeAccessibilitySettings(), new ImmediateMainThread(), clock, log, "7.3.0", false)
        {
            Companion = Companion,
            CompanionPairing = Pairing,
            CompanionEvents = new CompanionEventLink(service.BaseUrl, tokens, log: log),
            CompanionManaged = true,
        };
        Model = new AppModel(dependencies);
    }

    public Computer Computer { get; }
    public FakeTextRecognizer Ocr { get; } = new();
    public FakeOverlayPresenter Overlays { get; } = new();
    public RecordingAdvertiser Advertiser { get; } = new();
    public CompanionApiClient CompanionApi { get; }
    public CompanionKeyStore Keys { get; }
    public CompanionDeviceService Companion { get; }
    public CompanionPairingManager Pairing { get; }
    public AppModel Model { get; }

    /// <summary>Pairs the phone whose code this is, as the card's submit does.</summary>
    public async Task PairAsync(string code)
    {
        await Computer.Until(() => Pairing.State is CompanionPairingState.Idle);
        Pairing.CodeEntry = code;
        await Pairing.SubmitAsync();
        Assert.True(Pairing.State.IsConnected);
    }

    /// <summary>The settings window's view models (account pane with its phone card, notices) as the app builds them.</summary>
    public SettingsViewModel Settings() => new(Model, new FakeUpdateService(), Computer.Clock,
        AccountServices.Create(Computer.Auth, Computer.Api, Computer.Clock, Computer.Browser), new TimerScheduler(), log: Computer.Log);
}

public sealed class RecordingAdvertiser : ICompanionServiceAdvertiser
{
    public int Port { get; private set; }

    public void Advertise(int port) => Port = port;

    public void Withdraw() => Port = 0;
}

/// <summary>X25519 over BouncyCastle's RFC 7748 code, for where the Windows CNG one cannot run.</summary>
public sealed class BouncyX25519 : IX25519
{
    private static readonly SecureRandom Random = new();

    public X25519KeyPair GenerateKeyPair()
    {
        var privateKey = new byte[X25519.KeyLength];
        Rfc7748.GeneratePrivateKey(Random, privateKey);
        return KeyPairFromPrivateKey(privateKey);
    }

    public X25519KeyPair KeyPairFromPrivateKey(ReadOnlySpan<byte> privateKey)
    {
        var publicKey = new byte[X25519.KeyLength];
        Rfc7748.GeneratePublicKey(privateKey.ToArray(), 0, publicKey, 0);
        return new X25519KeyPair(privateKey.ToArray(), publicKey);
    }

    public byte[] Agree(ReadOnlySpan<byte> privateKey, ReadOnlySpan<byte> peerPublicKey)
    {
        var secret = new byte[X25519.KeyLength];
        Rfc7748.CalculateAgreement(privateKey.ToArray(), 0, peerPublicKey.ToArray(), 0, secret, 0);
        return secret;
    }
}

/// <summary>The overlay scheduler on timers; posted work runs inline, or on the thread whose post is given
/// (tests have no UI thread of the app's).</summary>
public sealed class TimerScheduler(Action<Action>? post = null) : ValneLio.Windows.Overlay.IOverlayScheduler
{
    private readonly Action<Action> _post = post ?? (action => action());

    public IDisposable After(TimeSpan delay, Action action) => new Timer(_ => _post(action), null, delay, Timeout.InfiniteTimeSpan);

    public IDisposable Every(TimeSpan interval, Action tick) => new Timer(_ => _post(tick), null, interval, interval);

    public void Post(Action action) => _post(action);
}
